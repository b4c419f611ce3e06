/*
 * Runs the personal shield on one body. The server arms it with a health pool and a duration. Each
 * physics step it drains that pool through absorbed hits and through enemy projectiles it
 * destroys. When the pool empties, the shield pulses for half a second and then fires a blast.
 * Clients learn the server state only through the shield buff count, which holds either remaining
 * health as 1 to 100 or the pulse marker. Update reads that count to show or hide the bubble, the
 * hum and the throb.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace EngiArsenal
{
    public class PersonalShieldController : MonoBehaviour
    {
        // hp counts down as the shield soaks damage.
        private float hp;
        /// <summary>
        /// Pool size from the last activation, at least 1; SyncStacks divides hp by it to get a
        /// percentage.
        /// </summary>
        private float maxHp;
        /// <summary>
        /// Seconds of shield left; 0 means the shield is not armed.
        /// </summary>
        private float remaining;
        private bool pulsing;
        private float pulseTimer;
        private const string HumStart = "Play_engi_shift_start";
        private const string HumStop = "Stop_engi_shift_loop";

        /// <summary>
        /// Hits can be absorbed only while the shield is armed and has pool left, and not during
        /// the pulse. Damage taken in the half second before the blast therefore goes through.
        /// </summary>
        public bool CanAbsorb => remaining > 0f && !pulsing && hp > 0f;

        private CharacterBody body;
        /// <summary>
        /// Fetches the CharacterBody on first use and caches it; Unity's destroyed-object check
        /// makes it fetch again if the cached component is gone.
        /// </summary>
        private CharacterBody Body => body ? body : (body = GetComponent<CharacterBody>());

        public void ActivateServer(float duration)
        {
            if (!UnityEngine.Networking.NetworkServer.active || !Body || !Body.healthComponent)
            {
                return;
            }
            // Example: 400 combined health with ShieldHealth 0.5 gives a 200 pool. The config
            // factor is floored at 0.01 and the pool at 1.
            maxHp = Mathf.Max(1f, Body.healthComponent.fullCombinedHealth * Mathf.Max(0.01f, Plugin.ShieldHealth.Value));
            hp = maxHp;
            remaining = duration;
            pulsing = false;
            SyncStacks();
        }

        public void Absorb(DamageInfo damageInfo)
        {
            // Only the part of the hit that the pool can cover is taken. 150 damage against a pool
            // of 100 lets 50 through and breaks the shield. 60 damage against 100 is fully
            // rejected and leaves 40.
            float take = Mathf.Min(damageInfo.damage, hp);
            hp -= take;
            damageInfo.damage -= take;
            if (damageInfo.damage <= 0f)
            {
                damageInfo.damage = 0f;
                damageInfo.rejected = true;
            }
            if (hp <= 0f)
            {
                StartPulse();
            }
            else
            {
                SyncStacks();
            }
        }

        private void FixedUpdate()
        {
            if (!UnityEngine.Networking.NetworkServer.active || !Body)
            {
                return;
            }
            // Once pulsing, the duration no longer matters; the blast fires when the 0.5 second
            // timer set by StartPulse runs out.
            if (pulsing)
            {
                pulseTimer -= Time.fixedDeltaTime;
                if (pulseTimer <= 0f)
                {
                    Explode();
                }
                return;
            }
            if (remaining <= 0f)
            {
                return;
            }
            remaining -= Time.fixedDeltaTime;
            // Running out of time clears the buff without a blast.
            if (remaining <= 0f)
            {
                remaining = 0f;
                SyncStacks();
                return;
            }
            EatProjectiles();
        }

        private void EatProjectiles()
        {
            if (!Body.teamComponent)
            {
                return;
            }
            TeamIndex team = Body.teamComponent.teamIndex;
            Vector3 center = Body.corePosition;
            float radius = Plugin.ShieldRadius.Value;
            // Triggers are included so that projectiles whose colliders are triggers are found
            // too.
            Collider[] hits = Physics.OverlapSphere(center, radius, LayerIndex.projectile.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i];
                // The controller may sit on a parent of the hit collider. Projectiles without a
                // team filter, or on the shield's own team, are left alone.
                RoR2.Projectile.ProjectileController projectile = col ? col.GetComponentInParent<RoR2.Projectile.ProjectileController>() : null;
                if (!projectile || !projectile.teamFilter || projectile.teamFilter.teamIndex == team)
                {
                    continue;
                }
                RoR2.Projectile.ProjectileDamage pd = projectile.GetComponent<RoR2.Projectile.ProjectileDamage>();
                // Each eaten projectile costs its damage value, or nothing if it has no
                // ProjectileDamage. The pool can go below zero here; StartPulse then sets it back
                // to 0.
                hp -= pd ? pd.damage : 0f;
                Destroy(projectile.gameObject);
                if (hp <= 0f)
                {
                    StartPulse();
                    return;
                }
            }
            // Syncs once after the loop instead of once per projectile.
            SyncStacks();
        }

        private void StartPulse()
        {
            hp = 0f;
            pulsing = true;
            pulseTimer = 0.5f;
            SyncStacks();
            if (PersonalShield.PulseEffect)
            {
                EffectManager.SpawnEffect(PersonalShield.PulseEffect, new EffectData
                {
                    origin = Body.corePosition,
                    scale = Plugin.ShieldRadius.Value
                }, true);
            }
            if (PersonalShield.PulseSound)
            {
                EffectManager.SimpleSoundEffect(PersonalShield.PulseSound.index, Body.corePosition, true);
            }
        }

        private void Explode()
        {
            // Ending the pulse and zeroing remaining drops the buff to 0, so clients hide the
            // bubble as the blast goes off.
            pulsing = false;
            remaining = 0f;
            SyncStacks();
            float radius = Mathf.Max(1f, Plugin.ExplosionRadius.Value);
            // Base damage is the body's damage stat times ExplosionDamage, for example 12 × 2.5 =
            // 30. The radius is floored at 1.
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = TeamComponent.GetObjectTeam(gameObject),
                position = Body.corePosition,
                radius = radius,
                baseDamage = Body.damage * Plugin.ExplosionDamage.Value,
                baseForce = 1500f,
                procCoefficient = 1f,
                crit = Body.RollCrit(),
                falloffModel = BlastAttack.FalloffModel.SweetSpot,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
            if (PersonalShield.ExplosionEffect)
            {
                EffectManager.SpawnEffect(PersonalShield.ExplosionEffect, new EffectData
                {
                    origin = Body.corePosition,
                    scale = radius
                }, true);
            }
            if (PersonalShield.ExplodeSound)
            {
                EffectManager.SimpleSoundEffect(PersonalShield.ExplodeSound.index, Body.corePosition, true);
            }
        }

        /// <summary>
        /// Starts at -1 so the first SyncStacks always sends, since any computed count is 0 or
        /// more.
        /// </summary>
        private int lastSentStacks = -1;
        private void SyncStacks()
        {
            int stacks;
            if (pulsing)
            {
                stacks = PersonalShield.PulseStacks;
            }
            else if (remaining > 0f && hp > 0f)
            {
                // Percentage of the pool left, rounded up so a nearly empty shield still shows 1.
                // A pool of 0.3 out of 200 gives 1; 150 out of 200 gives 75.
                stacks = Mathf.Clamp(Mathf.CeilToInt((hp / maxHp) * 100f), 1, 100);
            }
            else
            {
                stacks = 0;
            }

            // Skips SetBuffCount when the count hasn't changed, so repeated calls every step don't
            // resend the same value.
            if (stacks == lastSentStacks)
            {
                return;
            }
            lastSentStacks = stacks;
            Body.SetBuffCount(PersonalShield.ShieldBuff.buffIndex, stacks);
        }

        private bool shown;
        private GameObject visual;
        private Vector3 visualBaseScale;

        /// <summary>
        /// Works only from the buff count, not from the server fields, so it follows the shield
        /// wherever that buff is replicated.
        /// </summary>
        private void Update()
        {
            if (!Body || !PersonalShield.ShieldBuff)
            {
                return;
            }
            int stacks = Body.GetBuffCount(PersonalShield.ShieldBuff);
            if (stacks > 0 && !shown)
            {
                shown = true;
                // You hear the shield come on.
                Util.PlaySound(HumStart, gameObject);
                Transform parent = Body.coreTransform ? Body.coreTransform : transform;
                visual = PersonalShield.MakeVisual(parent, Plugin.ShieldRadius.Value);
                if (visual)
                {
                    visualBaseScale = visual.transform.localScale;
                }
            }
            else if (stacks == 0 && shown)
            {
                Hide();
            }

            // Throb while the shield is pulsing before it explodes.
            if (visual)
            {
                // At or above the pulse count, the scale swings between 1 and 1.25 times the base
                // size, about eight throbs a second.
                float pulse = stacks >= PersonalShield.PulseStacks ? 1f + 0.25f * Mathf.Abs(Mathf.Sin(Time.time * 25f)) : 1f;
                visual.transform.localScale = visualBaseScale * pulse;
            }
        }

        private void Hide()
        {
            shown = false;
            // Shut the hum off when the bubble drops.
            Util.PlaySound(HumStop, gameObject);
            if (visual)
            {
                Destroy(visual);
            }
            visual = null;
        }

        /// <summary>
        /// Disabling or destroying the component while the bubble is shown stops the hum and
        /// removes the bubble, so neither outlives the controller.
        /// </summary>
        private void OnDisable()
        {
            if (shown)
            {
                Hide();
            }
        }

        private void OnDestroy()
        {
            if (shown)
            {
                Hide();
            }
        }
    }
}
