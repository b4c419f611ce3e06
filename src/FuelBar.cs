/*
 * Draws an IMGUI fuel bar for the first local user's body when the config toggle is on and the
 * body has a jetpack. Draw reads Event.current, so it belongs in an OnGUI callback; it paints only
 * on Repaint, eases a static shown value toward the clamped fuel, and builds its texture and style
 * on first use.
 */
using UnityEngine;
using RoR2;

namespace EngiArsenal
{
    // A small IMGUI fuel bar; only shows when the local player has jetpack fuel.
    internal static class FuelBar
    {
        private static Texture2D white;
        private static GUIStyle labelStyle;
        private static float shownFuel = 1f;

        public static void Draw()
        {
            if (!Plugin.ShowFuelBar.Value) return;
            // Skipping non-Repaint events keeps the easing step from running several times per
            // frame.
            if (Event.current.type != EventType.Repaint) return;
            if (!Run.instance) return;

            var localUser = LocalUserManager.GetFirstLocalUser();
            var body = localUser?.cachedBody;
            if (!body || !Jetpack.HasJetpack(body)) return;

            var fuel = body.GetComponent<JetpackFuel>();
            float target = fuel ? Mathf.Clamp01(fuel.fuel) : 1f;
            // At 3 units per second the bar moves at most 0.05 per frame at 60 fps. Unscaled time
            // keeps it moving while the game is paused or slowed.
            shownFuel = Mathf.MoveTowards(shownFuel, target, Time.unscaledDeltaTime * 3f);

            if (!white)
            {
                white = new Texture2D(1, 1);
                white.SetPixel(0, 0, Color.white);
                white.Apply();
            }
            if (labelStyle == null)
                labelStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };

            // Sizes are set for a 1080-pixel-high screen; at 1440 high, s is 1.333, so the bar is
            // about 293 by 16 pixels.
            float s = Screen.height / 1080f;               // UI scale
            const float iw = 220f, ih = 12f;
            float x = (Screen.width - iw * s) / 2f;
            float y = Screen.height * Mathf.Clamp01(Plugin.FuelBarHeight.Value);

            var oldColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);        // backing
            GUI.DrawTexture(new Rect(x - 2f * s, y - 2f * s, iw * s + 4f * s, ih * s + 4f * s), white);

            bool active = fuel && (fuel.flying || fuel.braking);
            GUI.color = shownFuel <= 0.2f ? new Color(1f, 0.3f, 0.25f, 0.95f)   // red when low
                      : active            ? new Color(1f, 0.6f, 0.15f, 0.95f)   // orange while burning
                                          : new Color(1f, 0.82f, 0.35f, 0.85f); // gold idle
            GUI.DrawTexture(new Rect(x, y, iw * s * shownFuel, ih * s), white);

            GUI.color = new Color(1f, 1f, 1f, 0.9f);
            labelStyle.fontSize = Mathf.Max(10, Mathf.RoundToInt(14f * s));
            GUI.Label(new Rect(x, y - 22f * s, iw * s, 20f * s), "FUEL", labelStyle);

            // Restoring the colour stops the tint from reaching later IMGUI drawing.
            GUI.color = oldColor;
        }
    }
}
