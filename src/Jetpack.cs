/*
 * Gives bodies whose secondary skill is the configured jetpack a fuel-limited flight state and an
 * automatic landing brake. When a body starts, Init attaches a JetpackFuel component and, where
 * the server is active and the option is on, sets the flag to ignore fall damage. JetpackFlight
 * drains that component's fuel each tick while the secondary button is held, eases velocity toward
 * a lift speed and a steered air speed, and fires a ground-burn blast at intervals. JetpackFuel's
 * own FixedUpdate, run only on the body's authority, brakes hard falls when not flying, refuels
 * after an idle delay on the ground, and mirrors fuel into the skill's stock icons. The flying and
 * braking flags are also read by the crosshair HUD.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EngiArsenal
{
    internal static class Jetpack
    {
        /// <summary>
        /// Either prefab may be null if loading failed; every spawn below checks it first, so a
        /// missing prefab only drops that visual.
        /// </summary>
        public static GameObject BurnEffect;
        public static GameObject ExhaustEffect;

        public static void Init()
        {
            BurnEffect = Assets.Load<GameObject>("RoR2/Base/IgniteOnKill/IgniteExplosionVFX.prefab");
            ExhaustEffect = Assets.Load<GameObject>("RoR2/Base/FireballsOnHit/MuzzleflashFireMeatBall.prefab");

            // Runs for every body that starts, so the fuel component is added once per body, and
            // only to jetpack users.
            CharacterBody.onBodyStartGlobal += body =>
            {
                if (!HasJetpack(body)) return;
                if (!body.GetComponent<JetpackFuel>()) body.gameObject.AddComponent<JetpackFuel>();
                // Only takes effect where NetworkServer is active; elsewhere this branch does
                // nothing.
                if (NetworkServer.active && Plugin.NoFallDamage.Value)
                    body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            };
        }

        /// <summary>
        /// Returns false for a missing body, skill locator or secondary slot, and true only when
        /// the secondary's current skill def is the jetpack skill.
        /// </summary>
        public static bool HasJetpack(CharacterBody body)
        {
            return body && body.skillLocator && body.skillLocator.secondary &&
                   body.skillLocator.secondary.skillDef == Plugin.JetpackSkill;
        }
    }

    // Shared state between flight ticks, the auto-brake and the HUD.
    // Lives on the body so flight/landing logic survives state exits.
    public class JetpackFuel : MonoBehaviour
    {
        /// <summary>
        /// Range 0 to 1, a share of a full tank; Capacity turns it into seconds.
        /// </summary>
        public float fuel = 1f; // global jetpack fuel: flying and auto-braking both spend it
        public bool flying;
        public bool braking;
        /// <summary>
        /// Seconds spent grounded without flying or braking; any other tick resets it, which
        /// restarts the refuel delay.
        /// </summary>
        private float idleTime;
        /// <summary>
        /// Throttles brake exhaust effects to one per 0.15 s.
        /// </summary>
        private float exhaustTimer;
        private CharacterBody body;

        // Seconds of boost, stretched by stocks beyond ten
        public float Capacity()
        {
            // Example: FlightTime 3 with maxStock 20 gives mult 2 and 6 s; maxStock 5 gives max(1,
            // 0.5) = 1 and 3 s. The 0.1 floor keeps the per-tick drains from dividing by zero.
            GenericSkill jet = body && body.skillLocator ? body.skillLocator.secondary : null;
            float mult = jet ? Mathf.Max(1f, jet.maxStock / 10f) : 1f;
            return Mathf.Max(0.1f, Plugin.FlightTime.Value * mult);
        }

        private void FixedUpdate()
        {
            if (!body) body = GetComponent<CharacterBody>();
            // The body is cached lazily; on peers without effective authority nothing here runs,
            // so fuel is only simulated where the body is controlled.
            if (!body || !body.hasEffectiveAuthority) return;

            // Brake first so a landing this tick still counts as "not safely grounded"
            braking = !flying && TryAutoBrake();

            // With no motor, grounded is false, so refuelling cannot start.
            bool grounded = body.characterMotor && body.characterMotor.isGrounded;
            if (flying || braking || !grounded)
                idleTime = 0f;
            else
            {
                // Example: RefuelTime 2 adds fixedDeltaTime / 2 per tick, so an empty tank fills
                // in 2 s once RefuelDelay has passed; Min caps it at 1.
                idleTime += Time.fixedDeltaTime;
                if (idleTime >= Plugin.RefuelDelay.Value)
                    fuel = Mathf.Min(1f, fuel + Time.fixedDeltaTime / Mathf.Max(0.1f, Plugin.RefuelTime.Value));
            }

            // Stock icons show the fuel as discrete tanks
            GenericSkill jet = body.skillLocator ? body.skillLocator.secondary : null;
            // Skipped if the secondary slot no longer holds the jetpack, so other skills' stocks
            // are left alone.
            if (jet && jet.skillDef == Plugin.JetpackSkill)
            {
                // Any fuel at all keeps the last tank charged - icons only drop to zero when empty
                int stock = fuel <= 0.0001f ? 0 : Mathf.CeilToInt(fuel * jet.maxStock - 0.0001f);
                // Example: maxStock 4, fuel 0.3 gives ceil(1.1999) = 2 tanks; fuel 0.25 gives
                // ceil(0.9999) = 1, the epsilon keeping exact multiples from showing an extra
                // tank.
                jet.stock = Mathf.Clamp(stock, 0, jet.maxStock);
            }
        }

        private bool TryAutoBrake()
        {
            // No brake with the option off or the tank empty.
            if (!Plugin.AutoBrake.Value || fuel <= 0f) return false;
            CharacterMotor motor = body.characterMotor;
            if (!motor || motor.isGrounded) return false;

            // Positive while moving down; rising or slow falls return before any raycast.
            float fall = -motor.velocity.y;
            if (fall < Plugin.BrakeFallSpeed.Value) return false;

            // Look further ahead the faster the fall
            float triggerDist = fall * 0.6f + 1f;
            // Example: a fall of 30 looks 19 m ahead from just above the feet; only world geometry
            // counts and triggers are ignored.
            if (!Physics.Raycast(body.footPosition + Vector3.up * 0.2f, Vector3.down, triggerDist,
                                 LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;

            Vector3 v = motor.velocity;
            // Vertical speed moves toward -|SafeLandingSpeed| by at most 120 per second each tick;
            // with a 0.02 s tick that is 2.4, so slowing from -30 to -5 takes about 11 ticks. Abs
            // keeps a negative setting pointing downward.
            v.y = Mathf.MoveTowards(v.y, -Mathf.Abs(Plugin.SafeLandingSpeed.Value), 120f * Time.fixedDeltaTime);
            motor.velocity = v;

            // Braking drains at the same rate as flight, so Capacity seconds of braking empty a
            // full tank.
            fuel = Mathf.Max(0f, fuel - Time.fixedDeltaTime / Capacity());
            exhaustTimer -= Time.fixedDeltaTime;
            if (exhaustTimer <= 0f && Jetpack.ExhaustEffect)
            {
                exhaustTimer = 0.15f;
                EffectManager.SpawnEffect(Jetpack.ExhaustEffect, new EffectData
                {
                    origin = body.footPosition,
                    rotation = Quaternion.LookRotation(Vector3.down)
                }, true);
            }
            // True makes FixedUpdate treat this tick as braking, which also resets the refuel idle
            // time.
            return true;
        }
    }

    public class JetpackFlight : GenericCharacterMain
    {
        private JetpackFuel fuel;
        private float burnTimer;

        public override void OnEnter()
        {
            base.OnEnter();
            // Reuses the fuel component on the body or adds one if none is attached.
            fuel = gameObject.GetComponent<JetpackFuel>() ?? gameObject.AddComponent<JetpackFuel>();
            // While set, JetpackFuel neither auto-brakes nor counts idle time.
            fuel.flying = true;

            if (NetworkServer.active && Plugin.NoFallDamage.Value && characterBody)
                characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;

            // Unground for 0.1 s so the motor can leave the ground on the first tick.
            if (isAuthority && characterMotor)
                characterMotor.Motor.ForceUnground(0.1f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !characterMotor) return;

            bool held = inputBank && inputBank.skill2.down;

            // Fuel is shared with the auto-brake and only refills on the ground
            fuel.fuel -= Time.fixedDeltaTime / fuel.Capacity();
            // Fuel is drained before the check, so it can dip below zero; it is clamped to 0 and
            // control returns to the main state.
            if (!held || fuel.fuel <= 0f)
            {
                fuel.fuel = Mathf.Max(0f, fuel.fuel);
                outer.SetNextStateToMain();
                return;
            }

            // Keeps ungrounding while touching ground so the lift is not cancelled.
            if (characterMotor.isGrounded)
                characterMotor.Motor.ForceUnground(0.1f);

            Vector3 v = characterMotor.velocity;
            // Vertical speed approaches LiftSpeed by at most 50 per second each tick.
            v.y = Mathf.MoveTowards(v.y, Plugin.LiftSpeed.Value, 50f * Time.fixedDeltaTime);

            // Example: move speed 7, AirSpeed 1.5 and full stick give a horizontal target of 10.5,
            // approached at 45 per second each tick.
            Vector3 target = (inputBank ? inputBank.moveVector : Vector3.zero) * moveSpeedStat * Plugin.AirSpeed.Value;
            v.x = Mathf.MoveTowards(v.x, target.x, 45f * Time.fixedDeltaTime);
            v.z = Mathf.MoveTowards(v.z, target.z, 45f * Time.fixedDeltaTime);
            characterMotor.velocity = v;

            burnTimer -= Time.fixedDeltaTime;
            if (burnTimer <= 0f)
            {
                // The interval is floored at 0.05 s; the first tick burns at once because
                // burnTimer starts at 0.
                burnTimer = Mathf.Max(0.05f, Plugin.BurnInterval.Value);
                Burn();
            }
        }

        // Ground burn: the radius grows with the height above the ground under the player
        private void Burn()
        {
            Vector3 origin = characterBody.footPosition;
            if (Jetpack.ExhaustEffect)
                EffectManager.SpawnEffect(Jetpack.ExhaustEffect, new EffectData
                {
                    origin = origin,
                    rotation = Quaternion.LookRotation(Vector3.down)
                }, true);

            float reach = Mathf.Max(1f, Plugin.BurnMaxHeight.Value);
            // The ray starts 0.25 above the feet and is lengthened by the same amount, so reach is
            // measured from the feet; no ground within reach means no blast.
            if (!Physics.Raycast(origin + Vector3.up * 0.25f, Vector3.down, out RaycastHit hit, reach + 0.25f,
                                 LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return;

            // At reach the radius is BurnRadiusMax, touching the ground it is BurnRadiusMin.
            float heightShare = Mathf.Clamp01(hit.distance / reach);
            // Example: reach 10 and a hit 5 below give share 0.5; with min 3 and max 9 the radius
            // is 6.
            float radius = Mathf.Lerp(Plugin.BurnRadiusMin.Value, Plugin.BurnRadiusMax.Value, heightShare);

            // Damage is the damage stat times BurnDamage, with no falloff or knockback, and it
            // ignites on hit but never hits the user.
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = TeamComponent.GetObjectTeam(gameObject),
                position = hit.point + Vector3.up * 0.5f,
                radius = radius,
                baseDamage = damageStat * Plugin.BurnDamage.Value,
                baseForce = 0f,
                procCoefficient = 0.5f,
                crit = RollCrit(),
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageType = DamageType.IgniteOnHit
            }.Fire();

            if (Jetpack.BurnEffect)
                EffectManager.SpawnEffect(Jetpack.BurnEffect, new EffectData
                {
                    origin = hit.point,
                    scale = radius
                }, true);
        }

        public override void OnExit()
        {
            // Clearing the flag lets JetpackFuel resume braking and refuelling.
            if (fuel) fuel.flying = false;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only interrupts of at least skill priority can end the flight.
            return InterruptPriority.Skill;
        }
    }
}
