/*
 * Builds the content and hooks for a utility-slot personal shield. CreateContent makes a hidden
 * stacking buff and two network sound events; Init loads the Engi bubble and explosion prefabs and
 * attaches a PersonalShieldController to each starting body whose utility skill is the shield. A
 * hook on HealthComponent.TakeDamage, active only where the server runs, hands damage to that
 * controller's Absorb before the original handler runs, skipping self-inflicted and fall damage.
 * MakeVisual builds a renderer-only copy of the bubble dome's largest mesh, parented to a
 * transform and sized to a radius.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EngiArsenal
{
    // Personal shield for the utility slot: a hidden stacking buff tracks its charge,
    // and at PulseStacks it is ready to pulse
    internal static class PersonalShield
    {
        /// <summary>
        /// The stack count is the shield's charge; the HUD reads it, and PulseStacks stacks mean a
        /// pulse is ready.
        /// </summary>
        public static BuffDef ShieldBuff;
        public static NetworkSoundEventDef PulseSound;
        public static NetworkSoundEventDef ExplodeSound;
        /// <summary>
        /// The HUD shows stacks / 100 as the arc fill, so a full arc appears at half of this count.
        /// </summary>
        public const int PulseStacks = 200;
        private static GameObject bubblePrefab;
        private static GameObject bubbleGhostPrefab;
        public static GameObject PulseEffect;
        public static GameObject ExplosionEffect;

        public static void CreateContent()
        {
            ShieldBuff = ScriptableObject.CreateInstance<BuffDef>();
            ShieldBuff.name = "EngiArsenalPersonalShield";
            // Stacking lets the count serve as the charge value.
            ShieldBuff.canStack = true;
            ShieldBuff.isDebuff = false;
            // Hidden, so no buff icon shows for it.
            ShieldBuff.isHidden = true;
            ShieldBuff.buffColor = new Color(0.55f, 0.85f, 1f);

            PulseSound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            PulseSound.name = "EngiArsenalShieldPulse";
            PulseSound.eventName = "Play_engi_shift_end";

            ExplodeSound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            ExplodeSound.name = "EngiArsenalShieldExplode";
            ExplodeSound.eventName = "Play_item_proc_vagrantNova_explode";
        }

        public static void Init()
        {
            // Any of these may be null if loading failed; MakeVisual skips a missing bubble
            // prefab.
            bubblePrefab = Assets.Load<GameObject>("RoR2/Base/Engi/EngiBubbleShield.prefab");
            bubbleGhostPrefab = Assets.Load<GameObject>("RoR2/Base/Engi/EngiBubbleShieldGhost.prefab");
            PulseEffect = Assets.Load<GameObject>("RoR2/Base/Engi/BubbleShieldEndEffect.prefab");
            ExplosionEffect = Assets.Load<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab");

            CharacterBody.onBodyStartGlobal += body =>
            {
                // Checked once at body start; the controller is added only if absent, so a body
                // never gets two.
                if (!HasShieldSkill(body)) return;
                if (!body.GetComponent<PersonalShieldController>())
                    body.gameObject.AddComponent<PersonalShieldController>();
            };

            On.RoR2.HealthComponent.TakeDamage += (orig, self, damageInfo) =>
            {
                // Skipped unless the server is active, and the controller is consulted only when
                // CanAbsorb holds, the attacker is not the victim itself and the damage is not
                // fall damage.
                if (damageInfo != null && self && NetworkServer.active)
                {
                    PersonalShieldController shield = self.GetComponent<PersonalShieldController>();
                    if (shield && shield.CanAbsorb && damageInfo.attacker != self.gameObject && !IsFallDamage(damageInfo))
                        shield.Absorb(damageInfo);
                }
                // The original always runs afterward, with the same damageInfo object that Absorb
                // received.
                orig(self, damageInfo);
            };
        }

        public static bool HasShieldSkill(CharacterBody body)
        {
            // False for a missing body, locator or utility slot.
            return body && body.skillLocator && body.skillLocator.utility &&
                   body.skillLocator.utility.skillDef == Plugin.PersonalShieldSkill;
        }

        /// <summary>
        /// Bit test on the damage type flags, so fall damage mixed with other flags still counts.
        /// </summary>
        private static bool IsFallDamage(DamageInfo info) => (info.damageType.damageType & DamageType.FallDamage) != 0;

        // Renderer-only clone of the Engi bubble dome, scaled to the given radius
        public static GameObject MakeVisual(Transform follow, float radius)
        {
            try
            {
                MeshFilter source = null;
                // Size of the current pick; a mesh must beat it to replace source.
                float best = 0f;
                // Pick the largest rendered mesh from both prefabs
                System.Collections.Generic.List<MeshFilter> meshes = new System.Collections.Generic.List<MeshFilter>();
                if (bubblePrefab) meshes.AddRange(bubblePrefab.GetComponentsInChildren<MeshFilter>(true));
                if (bubbleGhostPrefab) meshes.AddRange(bubbleGhostPrefab.GetComponentsInChildren<MeshFilter>(true));
                foreach (MeshFilter mf in meshes)
                {
                    if (!mf.sharedMesh) continue;
                    // Size is the diagonal of the mesh bounds scaled by the object's world scale;
                    // meshes with no MeshRenderer are never picked.
                    float size = Vector3.Scale(mf.sharedMesh.bounds.size, mf.transform.lossyScale).magnitude;
                    if (size > best && mf.GetComponent<MeshRenderer>()) { source = mf; best = size; }
                }
                // Null when neither prefab loaded or none has a rendered mesh.
                if (!source) return null;

                // Built inside an inactive holder so nothing runs or renders before it is stripped
                GameObject holder = new GameObject("PersonalShieldHolder");
                // Children of an inactive holder are inactive too, so the copy's components never
                // start.
                holder.SetActive(false);
                GameObject visual = UnityEngine.Object.Instantiate(source.gameObject, holder.transform);
                // Strip everything but transforms, meshes, renderers and particles
                for (int pass = 0; pass < 2; pass++) // second pass catches components others depended on
                    foreach (Component comp in visual.GetComponentsInChildren<Component>(true))
                        if (comp && !(comp is Transform) && !(comp is MeshFilter) && !(comp is Renderer) && !(comp is ParticleSystem))
                            UnityEngine.Object.DestroyImmediate(comp);
                // Reparented after stripping with local values kept, so the holder no longer owns
                // it.
                visual.transform.SetParent(follow, false);
                visual.transform.localRotation = Quaternion.identity;

                // Center the mesh on the follow point and scale it to the radius
                Bounds mb = source.sharedMesh.bounds;
                Vector3 sz = mb.size;
                float maxDim = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
                // Example: a largest extent of 4 and radius 3 give scale 1.5, so that extent spans
                // 6, the diameter; a degenerate mesh keeps scale 1.
                float scale = maxDim > 0.001f ? radius * 2f / maxDim : 1f;
                visual.transform.localScale = Vector3.one * scale;
                // Shifting by the scaled bounds center puts the mesh's middle on the follow point.
                visual.transform.localPosition = -mb.center * scale;

                // The visual was moved out first, so destroying the empty holder leaves it intact.
                UnityEngine.Object.Destroy(holder);
                visual.SetActive(true);
                return visual;
            }
            catch (Exception e)
            {
                // Failures are logged and return null, the same result as finding no mesh.
                Plugin.Log.LogWarning("Personal shield visual failed: " + e.Message);
                return null;
            }
        }
    }
}
