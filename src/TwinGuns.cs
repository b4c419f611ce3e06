/*
 * Holds shared gun effect prefabs and the shot sound lookup. It also defines a shield skill that
 * is not ready while the shield buff is on the body, and a component that marks a gun side.
 * GetSound prefers the configured sound. If that is blank, it reads the turret attack sound once
 * by reflection and caches it.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;
using BepInEx;

namespace EngiArsenal
{
    internal static class TwinGuns
    {
        public static GameObject Tracer;
        public static GameObject Impact;
        public static GameObject Muzzleflash;
        public static GameObject Smoke;
        public static string TurretSound;

        public static void Init()
        {
            Tracer = Assets.Load<GameObject>("RoR2/Base/Commando/TracerCommandoDefault.prefab");
            Impact = Assets.Load<GameObject>("RoR2/Base/Commando/HitsparkCommando.prefab");
            Muzzleflash = Assets.Load<GameObject>("RoR2/Base/Common/VFX/Muzzleflash1.prefab");
            Smoke = Assets.Load<GameObject>("RoR2/Base/Common/VFX/MuzzleflashSmokeRing.prefab");
        }

        public static string GetSound()
        {
            string s = Plugin.GunSound.Value;
            if (!string.IsNullOrWhiteSpace(s))
            {
                return s.Trim();
            }
            if (TurretSound != null)
            {
                return TurretSound;
            }
            // A missing field or a non-string value gives an empty string. That result is cached
            // too, since it is not null, so the lookup runs only once.
            TurretSound = typeof(EntityStates.EngiTurret.EngiTurretWeapon.FireGauss)
                .GetField("attackSoundString", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                ?.GetValue(null) as string ?? "";
            return TurretSound;
        }
    }

    public class PersonalShieldSkillDef : SkillDef
    {
        public override bool IsReady(GenericSkill skillSlot)
        {
            CharacterBody body = skillSlot ? skillSlot.GetComponent<CharacterBody>() : null;
            bool active = body && PersonalShield.ShieldBuff && body.GetBuffCount(PersonalShield.ShieldBuff) > 0;
            // The base readiness check still applies; this adds that the skill can't start while
            // any shield stacks remain, including the pulse marker.
            return base.IsReady(skillSlot) && !active;
        }
    }

    public class GunSide : MonoBehaviour
    {
        public bool left;
    }
}
