/*
 * Entity state for the shield skill. On entry it finds or adds the shield controller on the body
 * and, on the server only, arms it for the configured duration. After 0.2 seconds the authority
 * sends the machine back to its main state.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace EngiArsenal
{
    public class ActivatePersonalShield : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            PersonalShieldController c = gameObject.GetComponent<PersonalShieldController>()
                ?? gameObject.AddComponent<PersonalShieldController>();
            if (UnityEngine.Networking.NetworkServer.active)
            {
                c.ActivateServer(Plugin.ShieldDuration.Value);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= 0.2f)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
