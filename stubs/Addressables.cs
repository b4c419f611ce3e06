// Stand-in for Unity's Addressables and the game's assets in it, which no registry serves: the Engineer body
// prefab, the stock turret skill, the bubble shield prefabs and a blank GameObject for each effect prefab
// the plugin loads. Other keys give null. Prefabs sit under an inactive holder, so nothing in them runs.
using System.Collections.Generic;
using System.IO;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static GameObject holder;
        public static readonly Dictionary<string, Object> assets = Build();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : class =>
            new AsyncOperationHandle<T>(assets.TryGetValue((string)key, out Object asset) ? asset as T : null);

        private static Dictionary<string, Object> Build()
        {
            holder = new GameObject("Assets");
            // Unity's Addressables loads prefabs as assets outside any scene. Here they are scene
            // objects kept under an inactive holder.
            holder.SetActive(false);
            GameObject engi = EngiBody();
            var built = new Dictionary<string, Object>
            {
                ["RoR2/Base/Engi/EngiBody.prefab"] = engi,
                ["RoR2/Base/Engi/EngiBodyPlaceTurret.asset"] = engi.GetComponent<SkillLocator>().special.skillFamily.variants[0].skillDef,
                ["RoR2/Base/Engi/EngiBubbleShield.prefab"] = Bubble("EngiBubbleShield", 20f),
                ["RoR2/Base/Engi/EngiBubbleShieldGhost.prefab"] = Bubble("EngiBubbleShieldGhost", 12f),
            };
            foreach (string key in new[]
            {
                "RoR2/Base/Commando/TracerCommandoDefault.prefab", "RoR2/Base/Commando/HitsparkCommando.prefab",
                "RoR2/Base/Common/VFX/Muzzleflash1.prefab", "RoR2/Base/Common/VFX/MuzzleflashSmokeRing.prefab",
                "RoR2/Base/IgniteOnKill/IgniteExplosionVFX.prefab", "RoR2/Base/FireballsOnHit/MuzzleflashFireMeatBall.prefab",
                "RoR2/Base/Engi/BubbleShieldEndEffect.prefab", "RoR2/Base/Common/VFX/OmniExplosionVFX.prefab",
                "RoR2/Base/Toolbot/ToolbotGrenadeLauncherProjectile.prefab",
            })
            {
                built[key] = Prefab(Path.GetFileNameWithoutExtension(key));
            }
            return built;
        }

        private static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            return go;
        }

        /// <summary>Health 130, damage 14, attack speed 1, move speed 7, crit 0.</summary>
        private static GameObject EngiBody()
        {
            GameObject engi = Prefab("EngiBody");
            CharacterBody body = engi.AddComponent<CharacterBody>();
            body.baseDamage = 14f;
            body.baseAttackSpeed = 1f;
            body.baseMoveSpeed = 7f;
            SkillLocator locator = engi.AddComponent<SkillLocator>();
            locator.primary = Slot(engi, "Stock primary", typeof(Idle), 1, 0f);
            locator.secondary = Slot(engi, "Stock secondary", typeof(Idle), 1, 0f);
            locator.utility = Slot(engi, "Stock utility", typeof(Idle), 1, 0f);
            locator.special = Slot(engi, "Stock turret", typeof(EntityStates.Engi.PlaceTurret), 2, 30f);
            Machine(engi, "Body", typeof(GenericCharacterMain));
            Machine(engi, "Weapon", typeof(Idle));
            engi.AddComponent<CharacterMotor>();
            engi.AddComponent<InputBankTest>();
            HealthComponent health = engi.AddComponent<HealthComponent>();
            health.health = health.fullCombinedHealth = 130f;
            engi.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            engi.AddComponent<Animator>().layers.AddRange(new[] { "Base Layer", "Gesture Left Cannon, Additive", "Gesture Right Cannon, Additive" });
            return engi;
        }

        private static GenericSkill Slot(GameObject body, string name, System.Type state, int stock, float cooldown)
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = def.skillNameToken = def.skillDescriptionToken = name;
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = "Weapon";
            def.baseMaxStock = stock;
            def.baseRechargeInterval = cooldown;
            def.rechargeStock = def.requiredStock = def.stockToConsume = 1;
            def.mustKeyPress = true;
            def.interruptPriority = InterruptPriority.Skill;
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            GenericSkill slot = body.AddComponent<GenericSkill>();
            slot.skillFamily = family;
            slot.skillDef = def;
            return slot;
        }

        private static void Machine(GameObject body, string name, System.Type main)
        {
            EntityStateMachine machine = body.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.mainStateType = new SerializableEntityStateType(main);
        }

        /// <summary>A dome mesh of the given size with its renderer, and a collider that a visual copy strips.</summary>
        private static GameObject Bubble(string name, float size)
        {
            GameObject root = Prefab(name);
            var dome = new GameObject("Dome");
            dome.transform.SetParent(root.transform, false);
            dome.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Dome", bounds = new Bounds(Vector3.up * (size / 4f), Vector3.one * size) };
            dome.AddComponent<MeshRenderer>();
            dome.AddComponent<Collider>();
            return root;
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;
        public AsyncOperationHandle(T result) { this.result = result; }
        /// <summary>
        /// Gives the stored result at once. Unity's handle blocks here until the load finishes.
        /// </summary>
        public T WaitForCompletion() => result;
    }
}
