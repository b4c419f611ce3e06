// Stand-in for the game's entity states (EntityStates), which no registry serves: the base states the
// plugin's states build on, the main states, the stock turret's placement and its gauss shot.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill }

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public Type stateType { get; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        protected float attackSpeedStat, damageStat, moveSpeedStat;

        public GameObject gameObject => outer.gameObject;
        protected bool isAuthority => true;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        protected InputBankTest inputBank => outer.GetComponent<InputBankTest>();

        public virtual void OnEnter()
        {
            if (!characterBody) return;
            attackSpeedStat = characterBody.attackSpeed;
            damageStat = characterBody.damage;
            moveSpeedStat = characterBody.moveSpeed;
        }

        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;

        public virtual void OnExit() { }

        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        /// <summary>The character aims straight ahead from its core.</summary>
        protected Ray GetAimRay() => new Ray(characterBody.corePosition, Vector3.forward);

        /// <summary>Would turn the character toward its aim; it already faces it.</summary>
        protected void StartAimMode(Ray aimRay, float duration) { }

        protected bool RollCrit() => characterBody.RollCrit();

        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) =>
            Engine.Write($"recoil {verticalMin:0.##}..{verticalMax:0.##} {horizontalMin:0.##}..{horizontalMax:0.##}");

        protected Animator GetModelAnimator() => outer.GetComponent<Animator>();

        protected void PlayAnimation(string layerName, string animationStateName) => Engine.Write($"animation {layerName}: {animationStateName}");
    }

    public class BaseSkillState : EntityState { }

    /// <summary>The weapon's main state: nothing happens.</summary>
    public class Idle : EntityState { }

    /// <summary>The body's main state: executes each skill whose key is down (just pressed for mustKeyPress).</summary>
    public class GenericCharacterMain : EntityState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            SkillLocator locator = outer.GetComponent<SkillLocator>();
            InputBankTest bank = inputBank;
            if (!isAuthority || !locator || !bank) return;
            Perform(locator.primary, bank.skill1);
            Perform(locator.secondary, bank.skill2);
            Perform(locator.utility, bank.skill3);
            Perform(locator.special, bank.skill4);
        }

        private static void Perform(GenericSkill slot, InputBankTest.ButtonState button)
        {
            if (slot && slot.skillDef && (slot.skillDef.mustKeyPress ? button.justPressed : button.down)) slot.ExecuteIfReady();
        }
    }
}

namespace EntityStates.Engi
{
    /// <summary>The stock turret skill's state: places a turret in front of the Engineer at once.</summary>
    public class PlaceTurret : EntityState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Game.SpawnTurret(characterBody);
            outer.SetNextStateToMain();
        }
    }
}

namespace EntityStates.EngiTurret.EngiTurretWeapon
{
    /// <summary>
    /// The turret's main state: it holds fire at an enemy ahead, so each time the duration (base duration /
    /// attack speed) runs out the state starts again and fires one more bullet.
    /// </summary>
    public class FireGauss : EntityState
    {
        public static string attackSoundString = "Play_turret_gauss_shot";
        public static float baseDuration = 0.5f;
        public static float damageCoefficient = 0.7f;
        private float duration;

        public override void OnEnter() => On.EntityStates.EngiTurret.EngiTurretWeapon.FireGauss.Chain(this);

        internal void OrigOnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            Util.PlaySound(attackSoundString, gameObject);
            Ray aim = GetAimRay();
            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aim.origin,
                aimVector = aim.direction,
                damage = damageStat * damageCoefficient,
                muzzleName = "Muzzle"
            }.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
    }
}
