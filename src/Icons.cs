/*
 * Loads a PNG embedded in the assembly as a sprite pivoted at its center, naming the resource from
 * the prefix, the given name and ".png". A missing resource gives null, and so does any exception,
 * which also logs a warning.
 */
using RoR2;
using UnityEngine;

namespace EngiArsenal
{
    internal static class Icons
    {
        public static Sprite Load(string name)
        {
            try
            {
                using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("EngiArsenal.icons." + name + ".png"))
                {
                    if (s == null)
                    {
                        return null;
                    }
                    byte[] bytes = new byte[s.Length];
                    s.Read(bytes, 0, bytes.Length);
                    // The 2 by 2 size is only a starting size; LoadImage resizes the texture to
                    // match the decoded image.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    ImageConversion.LoadImage(tex, bytes);
                    return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Icon " + name + " failed to load: " + ex.Message);
                return null;
            }
        }
    }
}
