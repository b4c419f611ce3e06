using System;
using System.Collections.Generic;
using EntityStates.EngiTurret.EngiTurretWeapon;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EngiArsenal
{
    internal static class MissileTurret
    {
        private static GameObject shellPrefab;
        /// <summary>
        /// Set only for the duration of a cannon turret's FireGauss.OnEnter, so the bullet hook
        /// replaces only that turret's shots.
        /// </summary>
        private static CharacterBody firingTurret;
        /// <summary>
        /// None until the catalog has loaded; no body matches it before then.
        /// </summary>
        private static BodyIndex turretBodyIndex = BodyIndex.None;
        private static readonly HashSet<NetworkInstanceId> knownCannonTurrets = new HashSet<NetworkInstanceId>();

        // attackSpeed has a non-public setter
        private static readonly System.Reflection.MethodInfo setAttackSpeed =
            typeof(CharacterBody).GetProperty("attackSpeed",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic)?.GetSetMethod(true);

        public static void Init()
        {
            shellPrefab = Assets.Load<GameObject>("RoR2/Base/Toolbot/ToolbotGrenadeLauncherProjectile.prefab");

            // The body catalog is only ready once the game has loaded
            RoR2Application.onLoad += delegate { turretBodyIndex = BodyCatalog.FindBodyIndex("EngiTurretBody"); };

            // Identity is per-run: a stale list from the previous run would mark NetworkInstanceId
            // numbers that get reused, and turn innocent turrets' shells into grenades
            Run.onRunStartGlobal += _ => knownCannonTurrets.Clear();

            // Mark the turret while its gauss shot fires, so its bullet can be swapped for a shell
            On.EntityStates.EngiTurret.EngiTurretWeapon.FireGauss.OnEnter += (orig, self) =>
            {
                CharacterBody body = self.outer ? self.outer.GetComponent<CharacterBody>() : null;
                bool cannon = IsCannonTurret(body);
                firingTurret = cannon ? body : null;
                // Cleared in finally so an exception in the original cannot leave later bullets
                // swapped.
                try { orig(self); }
                finally { firingTurret = null; }

                // Launcher sound from the turret itself
                if (cannon) Util.PlaySound("Play_MULT_m1_grenade_launcher_shoot", body.gameObject);
            };

            On.RoR2.BulletAttack.Fire += (orig, self) =>
            {
                // Matches by owner, so bullets from other sources during the same call still fire
                // normally.
                if (firingTurret && shellPrefab && self.owner == firingTurret.gameObject)
                {
                    FireShell(self);
                    return;
                }
                orig(self);
            };

            // Scale the cannon turret's attack speed by the configured fire rate
            On.RoR2.CharacterBody.RecalculateStats += (orig, self) =>
            {
                orig(self);
                // Runs after the original so it scales the final attack speed; e.g. rate 0.5
                // halves fire rate, clamped to 0.05..1.
                if (setAttackSpeed == null || !self || self.bodyIndex != turretBodyIndex ||
                    !IsCannonTurret(self)) return;
                float mult = Mathf.Clamp(Plugin.CannonFireRate.Value, 0.05f, 1f);
                setAttackSpeed.Invoke(self, new object[] { self.attackSpeed * mult });
            };
        }

        // Owner lookup once, then remembered by network identity - the owner may be gone
        // by the time a later shot fires
        public static bool IsCannonTurret(CharacterBody turret)
        {
            if (!turret || !Plugin.MissileTurretSkill) return false;
            CharacterMaster tm = turret.master;
            if (!tm) return false;
            NetworkInstanceId turretId = tm.netId;
            if (knownCannonTurrets.Contains(turretId)) return true;

            CharacterMaster om = tm.minionOwnership ? tm.minionOwnership.ownerMaster : null;
            CharacterBody ownerBody = om ? om.GetBody() : null;
            if (ownerBody && ownerBody.skillLocator && ownerBody.skillLocator.special &&
                ownerBody.skillLocator.special.skillDef == Plugin.MissileTurretSkill)
            {
                knownCannonTurrets.Add(turretId);
                return true;
            }
            return false;
        }

        // Fire a grenade shell along the bullet's aim instead of the bullet
        private static void FireShell(BulletAttack bullet)
        {
            // A near-zero aim falls back to world forward so the rotation stays defined.
            Vector3 aim = bullet.aimVector.sqrMagnitude > 0.001f ? bullet.aimVector : Vector3.forward;
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = shellPrefab,
                position = bullet.origin,
                rotation = Util.QuaternionSafeLookRotation(aim.normalized),
                owner = bullet.owner,
                damage = bullet.damage * Plugin.CannonDamage.Value,
                force = 600f,
                crit = bullet.isCrit,
                damageColorIndex = DamageColorIndex.Default
            });
        }
    }
}
