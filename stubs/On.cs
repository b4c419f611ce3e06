// Stand-in for the generated On.* hook assembly, which no registry serves. Each event holds the hooks that
// the stand-in's own method runs through: the newest hook is outermost, and its orig calls the next one in,
// down to the stand-in's original method.
using System;

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        internal static orig_TakeDamage Chain = (self, damageInfo) => self.OrigTakeDamage(damageInfo);

        public static event hook_TakeDamage TakeDamage
        {
            add { orig_TakeDamage next = Chain; Chain = (self, damageInfo) => value(next, self, damageInfo); }
            // Removing a hook throws NotSupportedException here. The generated On.* events take a
            // hook back out on -=.
            remove => throw new NotSupportedException();
        }
    }

    public static class BulletAttack
    {
        public delegate void orig_Fire(global::RoR2.BulletAttack self);
        public delegate void hook_Fire(orig_Fire orig, global::RoR2.BulletAttack self);
        internal static orig_Fire Chain = self => self.OrigFire();

        public static event hook_Fire Fire
        {
            add { orig_Fire next = Chain; Chain = self => value(next, self); }
            remove => throw new NotSupportedException();
        }
    }

    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        internal static orig_RecalculateStats Chain = self => self.OrigRecalculateStats();

        public static event hook_RecalculateStats RecalculateStats
        {
            add { orig_RecalculateStats next = Chain; Chain = self => value(next, self); }
            remove => throw new NotSupportedException();
        }
    }
}

namespace On.EntityStates.EngiTurret.EngiTurretWeapon
{
    public static class FireGauss
    {
        public delegate void orig_OnEnter(global::EntityStates.EngiTurret.EngiTurretWeapon.FireGauss self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.EngiTurret.EngiTurretWeapon.FireGauss self);
        internal static orig_OnEnter Chain = self => self.OrigOnEnter();

        public static event hook_OnEnter OnEnter
        {
            add { orig_OnEnter next = Chain; Chain = self => value(next, self); }
            remove => throw new NotSupportedException();
        }
    }
}
