/*
 * Loads a game asset synchronously by addressable key, blocking until the load finishes.
 */
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace EngiArsenal
{
    internal static class Assets
    {
        public static T Load<T>(string key) where T : Object
        {
            try
            {
                T asset = Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
                if (!asset)
                {
                    Plugin.Log.LogWarning("Asset not found: " + key);
                }
                return asset;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Asset failed to load: " + key + " (" + e.GetType().Name + ")");
                // A load that throws also yields null, so callers handle both failures with one
                // check.
                return null;
            }
        }
    }
}
