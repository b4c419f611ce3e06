// Stand-in for the game's own assembly (RoR2 and the namespaces under it), which no registry serves: the
// members that the plugin and the example call, doing plain versions of the game's work, and Game, the
// game's start and a run. What the game would show or play is written as one line through Engine.Write.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags { None = 0, IgnoreFallDamage = 1 }

        public static Action<CharacterBody> onBodyStartGlobal;
        public BodyFlags bodyFlags;
        public CharacterMaster master;
        public BodyIndex bodyIndex = BodyIndex.None;
        public Transform coreTransform;
        public float baseDamage, baseAttackSpeed, baseMoveSpeed, baseCrit;
        private Dictionary<BuffIndex, int> buffs;

        public float attackSpeed { get; private set; }
        public float damage { get; private set; }
        public float moveSpeed { get; private set; }
        public float crit { get; private set; }
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public Vector3 footPosition => transform.position;
        /// <summary>
        /// Always one unit above the transform, ignoring coreTransform. The game uses
        /// coreTransform's position when it is set.
        /// </summary>
        public Vector3 corePosition => transform.position + Vector3.up;
        /// <summary>
        /// Always true here, so every body acts as if it had authority. In the game this follows
        /// network ownership.
        /// </summary>
        public bool hasEffectiveAuthority => true;

        public int GetBuffCount(BuffDef buffDef) => buffs != null && buffs.TryGetValue(buffDef.buffIndex, out int n) ? n : 0;

        public void SetBuffCount(BuffIndex buffType, int newCount) => (buffs ?? (buffs = new Dictionary<BuffIndex, int>()))[buffType] = newCount;

        public bool RollCrit() => Util.random.NextDouble() * 100.0 < crit;

        /// <summary>Would widen the crosshair.</summary>
        public void AddSpreadBloom(float value) { }

        public void RecalculateStats() => On.RoR2.CharacterBody.Chain(this);

        /// <summary>
        /// Copies the base stats and nothing else. The game also adds level growth, items and
        /// buffs, and works out health and armor in this step.
        /// </summary>
        internal void OrigRecalculateStats()
        {
            attackSpeed = baseAttackSpeed;
            damage = baseDamage;
            moveSpeed = baseMoveSpeed;
            crit = baseCrit;
        }

        private void Start()
        {
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        private static uint lastNetId;
        public NetworkInstanceId netId;
        internal CharacterBody body;

        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

        public CharacterBody GetBody() => body;

        /// <summary>
        /// Numbers masters 1, 2, 3 in the order they wake. In the game the networking layer assigns
        /// netId when the object spawns.
        /// </summary>
        private void Awake() => netId = new NetworkInstanceId(++lastNetId);
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    /// <summary>A skill slot: spends stock on use and recharges it over the skill's recharge interval.</summary>
    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily skillFamily;
        public SkillDef skillDef;
        public int stock;
        private float rechargeStopwatch;

        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;

        public bool ExecuteIfReady()
        {
            EntityStateMachine machine = gameObject.components.OfType<EntityStateMachine>().FirstOrDefault(m => m.customName == skillDef.activationStateMachineName);
            if (!skillDef.IsReady(this) || !machine || !machine.CanInterruptState(skillDef.interruptPriority)) return false;
            machine.SetNextState((EntityState)Activator.CreateInstance(skillDef.activationState.stateType));
            stock -= skillDef.stockToConsume;
            return true;
        }

        private void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock || skillDef.rechargeStock <= 0)
            {
                rechargeStopwatch = 0f;
                return;
            }
            rechargeStopwatch += Time.fixedDeltaTime;
            // Counts against baseRechargeInterval alone. The game shortens the interval by the
            // body's cooldown reduction.
            if (rechargeStopwatch >= skillDef.baseRechargeInterval)
            {
                rechargeStopwatch = 0f;
                stock = Math.Min(maxStock, stock + skillDef.rechargeStock);
            }
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType mainStateType;
        public EntityState state;
        private EntityState nextState;

        public bool CanInterruptState(InterruptPriority interruptPriority) => (nextState ?? state).GetMinimumInterruptPriority() <= interruptPriority;

        public void SetNextState(EntityState newNextState) => nextState = newNextState;

        public void SetNextStateToMain() => SetNextState((EntityState)Activator.CreateInstance(mainStateType.stateType));

        private void Start()
        {
            SetNextStateToMain();
            SetState();
        }

        private void FixedUpdate()
        {
            state.FixedUpdate();
            if (nextState != null) SetState();
        }

        private void SetState()
        {
            state?.OnExit();
            state = nextState;
            nextState = null;
            state.outer = this;
            state.OnEnter();
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public ButtonState skill1, skill2, skill3, skill4;
        public Vector3 moveVector;

        public struct ButtonState
        {
            private bool wasDown;
            public bool down { get; private set; }
            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }
    }

    /// <summary>
    /// Applies gravity and velocity each tick and grounds the body at y = 0; a landing faster than
    /// FallDamageSpeed deals that speed as fall damage, unless the body ignores fall damage.
    /// </summary>
    public class CharacterMotor : MonoBehaviour
    {
        public const float Gravity = 30f, FallDamageSpeed = 25f;
        public Vector3 velocity;
        public bool isGrounded = true;
        private float ungroundTimer;

        public CharacterMotor Motor => this;

        public void ForceUnground(float time)
        {
            isGrounded = false;
            ungroundTimer = time;
        }

        private void FixedUpdate()
        {
            ungroundTimer -= Time.fixedDeltaTime;
            if (isGrounded) return;
            velocity.y -= Gravity * Time.fixedDeltaTime;
            Vector3 p = transform.position + velocity * Time.fixedDeltaTime;
            if (p.y <= 0f)
            {
                p.y = 0f;
                if (ungroundTimer <= 0f) Land();
            }
            transform.position = p;
        }

        private void Land()
        {
            float speed = -velocity.y;
            velocity.y = 0f;
            isGrounded = true;
            CharacterBody body = GetComponent<CharacterBody>();
            // Here a landing faster than 25 deals its own speed as damage, so a landing at 40
            // deals 40. The game instead works out fall damage from the body's full health.
            if (speed > FallDamageSpeed && (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == 0)
                body.healthComponent.TakeDamage(new DamageInfo { damage = speed, damageType = DamageType.FallDamage });
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, fullCombinedHealth;
        public bool alive => health > 0f;

        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.Chain(this, damageInfo);

        internal void OrigTakeDamage(DamageInfo damageInfo)
        {
            // Only subtracts, stopping at 0. None of the game's armor, shield, barrier,
            // invincibility or death handling runs here.
            if (!damageInfo.rejected) health = Math.Max(0f, health - damageInfo.damage);
        }
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public float damage;
        public bool rejected;
        public DamageTypeCombo damageType;
    }

    [Flags]
    public enum DamageType { Generic = 0, IgniteOnHit = 1, FallDamage = 2 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo { damageType = damageType };
    }

    public enum DamageColorIndex { Default }

    public enum AttackerFiltering { Default, NeverHitSelf }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet }

        public GameObject owner, weapon, tracerEffectPrefab, hitEffectPrefab;
        public Vector3 origin, aimVector;
        public float minSpread, maxSpread, damage, force, radius, procCoefficient;
        public uint bulletCount;
        public string muzzleName;
        public bool isCrit, smartCollision;
        public FalloffModel falloffModel;

        public void Fire() => On.RoR2.BulletAttack.Chain(this);

        /// <summary>
        /// Only writes a line: no ray is cast and nothing is hit. The game's bullet attack traces
        /// its rays and damages what they strike.
        /// </summary>
        internal void OrigFire() =>
            Engine.Write($"bullet damage={damage:0.##} muzzle={muzzleName} spread={minSpread:0.##}..{maxSpread:0.##} from {owner.name} along {aimVector}");
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, SweetSpot }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius, baseDamage, baseForce, procCoefficient;
        public bool crit;
        public FalloffModel falloffModel;
        public AttackerFiltering attackerFiltering;
        public DamageTypeCombo damageType;

        /// <summary>
        /// Only writes a line and damages no one. The game's blast attack hits the bodies inside
        /// its radius.
        /// </summary>
        public void Fire() =>
            Engine.Write($"blast radius={radius:0.##} damage={baseDamage:0.##} type={damageType.damageType} falloff={falloffModel} at {position}");
    }

    public enum TeamIndex { None = -1, Player, Monster }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            TeamComponent team = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation;
        public float scale = 1f;
    }

    public static class EffectManager
    {
        /// <summary>
        /// Each call here only writes a line and ignores transmit. The game spawns the effect
        /// prefab and, with transmit set, sends it to other players.
        /// </summary>
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit) =>
            Engine.Write($"effect {effectPrefab.name} at {muzzleName}");

        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) =>
            Engine.Write($"effect {effectPrefab.name} at {effectData.origin} scale={effectData.scale:0.##}");

        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 position, bool transmit) =>
            Engine.Write($"sound {ContentManager.content.networkSoundEventDefs[(int)soundEventIndex].eventName} at {position}");
    }

    public static class Util
    {
        internal static readonly System.Random random = new System.Random();

        /// <summary>
        /// Writes the sound's name instead of posting the event to the sound engine, as the game
        /// does.
        /// </summary>
        public static void PlaySound(string soundString, GameObject gameObject) => Engine.Write($"sound {soundString} from {gameObject.name}");

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => Quaternion.LookRotation(forward);
    }

    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex { intVal = Physics.GroundLayer };
        public static readonly LayerIndex projectile = new LayerIndex { intVal = 14 };
        public int intVal;
        public int mask => 1 << intVal;
    }

    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public bool canStack, isDebuff, isHidden;
        public Color buffColor;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public enum NetworkSoundEventIndex { Invalid = -1 }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
        public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
    }

    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        internal static readonly List<string> bodyNames = new List<string>();

        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)bodyNames.IndexOf(bodyName);
    }

    public static class RoR2Application
    {
        public static Action onLoad;
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public static Action<Run> onRunStartGlobal;
    }

    public class LocalUser
    {
        public CharacterBody cachedBody;
    }

    public static class LocalUserManager
    {
        private static readonly LocalUser first = new LocalUser();

        /// <summary>
        /// Always gives the same user, even before any body exists. The game gives null when there
        /// is no local user.
        /// </summary>
        public static LocalUser GetFirstLocalUser() => first;
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            /// <summary>
            /// Ignores its arguments, so no viewables tree is built. The game's node joins its
            /// parent's children.
            /// </summary>
            public Node(string name, bool isFolder, Node parent) { }
        }
    }

    /// <summary>The game's start, a run, and the turrets that the stock turret skill places.</summary>
    public static class Game
    {
        private static readonly List<GameObject> spawned = new List<GameObject>();

        /// <summary>
        /// Collects the content pack providers, runs their three steps, gives each skill, state, buff and
        /// network sound its catalog index, indexes the bodies, then raises RoR2Application.onLoad.
        /// </summary>
        public static void Start()
        {
            var providers = new List<IContentPackProvider>();
            ContentManager.collectContentPackProviders?.Invoke(providers.Add);
            foreach (IContentPackProvider provider in providers)
            {
                var output = new ContentPack();
                Drain(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                Drain(provider.GenerateContentPackAsync(new GetContentPackAsyncArgs { output = output }));
                Drain(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                ContentPack.Copy(output, ContentManager.content);
            }
            ContentPack content = ContentManager.content;
            for (int i = 0; i < content.skillDefs.Count; i++) content.skillDefs[i].skillIndex = i;
            for (int i = 0; i < content.buffDefs.Count; i++) content.buffDefs[i].buffIndex = (BuffIndex)i;
            for (int i = 0; i < content.networkSoundEventDefs.Count; i++) content.networkSoundEventDefs[i].index = (NetworkSoundEventIndex)i;
            // Only these two body names are known here, so any other name gives BodyIndex.None.
            // The game catalogs every body.
            BodyCatalog.bodyNames.AddRange(new[] { "EngiBody", "EngiTurretBody" });
            RoR2Application.onLoad?.Invoke();
        }

        private static void Drain(IEnumerator step)
        {
            // Runs each step to its end at once, ignoring what it yields. The game spreads these
            // steps over frames.
            while (step.MoveNext()) { }
        }

        /// <summary>Ends the last run, starts a new one and spawns the player with the variant that pick chooses in each family.</summary>
        public static CharacterBody StartRun(Func<SkillFamily, int> pick)
        {
            foreach (GameObject o in spawned) UnityEngine.Object.Destroy(o);
            spawned.Clear();
            Run.instance = Spawn("Run").AddComponent<Run>();
            Run.onRunStartGlobal?.Invoke(Run.instance);
            CharacterMaster master = Spawn("EngiMaster").AddComponent<CharacterMaster>();
            GameObject engi = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Engi/EngiBody.prefab").WaitForCompletion());
            spawned.Add(engi);
            CharacterBody body = engi.GetComponent<CharacterBody>();
            body.master = master;
            master.body = body;
            body.bodyIndex = BodyCatalog.FindBodyIndex("EngiBody");
            SkillLocator locator = body.skillLocator;
            foreach (GenericSkill slot in new[] { locator.primary, locator.secondary, locator.utility, locator.special })
            {
                slot.skillDef = slot.skillFamily.variants[pick(slot.skillFamily)].skillDef;
                slot.stock = slot.maxStock;
            }
            LocalUserManager.GetFirstLocalUser().cachedBody = body;
            return body;
        }

        /// <summary>A turret owned by the owner's master, with the owner's damage, firing gauss shots.</summary>
        internal static void SpawnTurret(CharacterBody owner)
        {
            CharacterMaster master = Spawn("EngiTurretMaster").AddComponent<CharacterMaster>();
            master.gameObject.AddComponent<MinionOwnership>().ownerMaster = owner.master;
            GameObject turret = Spawn("EngiTurretBody");
            turret.transform.position = owner.transform.position + Vector3.forward * 2f;
            CharacterBody body = turret.AddComponent<CharacterBody>();
            body.master = master;
            master.body = body;
            body.bodyIndex = BodyCatalog.FindBodyIndex("EngiTurretBody");
            body.baseDamage = owner.damage;
            body.baseAttackSpeed = 1f;
            turret.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            EntityStateMachine weapon = turret.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon";
            weapon.mainStateType = new SerializableEntityStateType(typeof(EntityStates.EngiTurret.EngiTurretWeapon.FireGauss));
        }

        private static GameObject Spawn(string name)
        {
            var go = new GameObject(name);
            spawned.Add(go);
            return go;
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public string[] keywordTokens;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority;
        public float baseRechargeInterval;
        public int baseMaxStock, rechargeStock, requiredStock, stockToConsume;
        public int skillIndex = -1;
        public bool beginSkillCooldownOnSkillEnd, canceledFromSprinting, cancelSprintingOnActivation, fullRestockOnAssign,
            isCombatSkill, mustKeyPress, resetCooldownTimerOnUse, dontAllowPastMaxStocks;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants;

        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}

namespace RoR2.ContentManagement
{
    public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public static class ContentManager
    {
        public static Action<AddContentPackProviderDelegate> collectContentPackProviders;

        /// <summary>All loaded content; an item's place in its list is its catalog index.</summary>
        public static readonly ContentPack content = new ContentPack();
    }

    public class NamedAssetCollection<T> : List<T>
    {
        public void Add(T[] items) => AddRange(items);
    }

    public class ContentPack
    {
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new NamedAssetCollection<NetworkSoundEventDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.skillDefs.AddRange(src.skillDefs);
            dest.entityStateTypes.AddRange(src.entityStateTypes);
            dest.buffDefs.AddRange(src.buffDefs);
            dest.networkSoundEventDefs.AddRange(src.networkSoundEventDefs);
        }
    }

    /// <summary>Loading progress would fill the game's loading bar.</summary>
    public class LoadStaticContentAsyncArgs
    {
        public void ReportProgress(float progress) { }
    }

    public class GetContentPackAsyncArgs : LoadStaticContentAsyncArgs
    {
        public ContentPack output;
    }

    public class FinalizeAsyncArgs : LoadStaticContentAsyncArgs { }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public TeamFilter teamFilter => GetComponent<TeamFilter>();
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
    }

    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
    }

    public class ProjectileManager
    {
        public static readonly ProjectileManager instance = new ProjectileManager();

        /// <summary>
        /// Only writes a line. The game instantiates the projectile prefab with these settings.
        /// </summary>
        public void FireProjectile(FireProjectileInfo fireProjectileInfo) =>
            Engine.Write($"projectile {fireProjectileInfo.projectilePrefab.name} damage={fireProjectileInfo.damage:0.##} from {fireProjectileInfo.owner.name} along {fireProjectileInfo.rotation.forward}");
    }
}

// The game has these namespaces; the plugin names them, and calls nothing in them.
namespace RoR2.CharacterAI { internal class Namespace { } }
namespace RoR2.UI { internal class Namespace { } }
