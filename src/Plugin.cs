/*
 * Plugin entry point that adds up to four Engineer loadout skills. Awake binds and migrates the
 * config first, because skill descriptions and the shield cooldown are built from config values at
 * that moment. It then finds the Engineer body's SkillLocator and stops with an error if it is
 * absent. Each skill is created, tuned, recorded in AllSkills and appended as a variant to its
 * slot's family. The turret skill is a copy of the stock turret skill and is skipped if that asset
 * is missing. EngiContent later publishes AllSkills and the shield's buff and sounds, so those
 * must exist before the game collects content.
 */
using BepInEx;
using RoR2;
using RoR2.Skills;
using RoR2.ContentManagement;
using UnityEngine;
using System.Collections.Generic;

namespace EngiArsenal
{
    [BepInPlugin("com.engiarsenal", "EngiArsenal", "1.2.3")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared logger, set first in Awake; Icons and the migration step also log through it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Every SkillDef made by MakeSkill, plus the cloned turret skill; EngiContent registers
        /// exactly this list.
        /// </summary>
        internal static readonly List<SkillDef> AllSkills = new List<SkillDef>();

        /// <summary>
        /// Values baked into the descriptions and the shield cooldown during Awake do not follow
        /// later config changes; other readers go through .Value.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> GunDamage;
        public static BepInEx.Configuration.ConfigEntry<float> GunInterval;
        public static BepInEx.Configuration.ConfigEntry<float> GunSpread;
        public static BepInEx.Configuration.ConfigEntry<float> GunRecoil;
        public static BepInEx.Configuration.ConfigEntry<string> GunSound;
        public static BepInEx.Configuration.ConfigEntry<float> HeatPerShot;
        public static BepInEx.Configuration.ConfigEntry<float> CoolDelay;
        public static BepInEx.Configuration.ConfigEntry<float> CoolSeconds;
        public static BepInEx.Configuration.ConfigEntry<float> OverheatCoolSeconds;
        public static BepInEx.Configuration.ConfigEntry<string> OverheatSound;
        public static BepInEx.Configuration.ConfigEntry<string> DryFireSound;
        public static BepInEx.Configuration.ConfigEntry<bool> OverheatSmoke;
        public static BepInEx.Configuration.ConfigEntry<float> FlightTime;
        public static BepInEx.Configuration.ConfigEntry<float> RefuelTime;
        public static BepInEx.Configuration.ConfigEntry<float> RefuelDelay;
        public static BepInEx.Configuration.ConfigEntry<float> LiftSpeed;
        public static BepInEx.Configuration.ConfigEntry<float> AirSpeed;
        public static BepInEx.Configuration.ConfigEntry<float> BurnDamage;
        public static BepInEx.Configuration.ConfigEntry<float> BurnInterval;
        public static BepInEx.Configuration.ConfigEntry<float> BurnMaxHeight;
        public static BepInEx.Configuration.ConfigEntry<float> BurnRadiusMin;
        public static BepInEx.Configuration.ConfigEntry<float> BurnRadiusMax;
        public static BepInEx.Configuration.ConfigEntry<bool> NoFallDamage;
        public static BepInEx.Configuration.ConfigEntry<bool> AutoBrake;
        public static BepInEx.Configuration.ConfigEntry<float> BrakeFallSpeed;
        public static BepInEx.Configuration.ConfigEntry<float> SafeLandingSpeed;
        public static BepInEx.Configuration.ConfigEntry<bool> ShowHud;
        public static BepInEx.Configuration.ConfigEntry<float> HudSize;
        public static BepInEx.Configuration.ConfigEntry<float> ShieldDuration;
        public static BepInEx.Configuration.ConfigEntry<float> ShieldCooldown;
        public static BepInEx.Configuration.ConfigEntry<float> ShieldRadius;
        public static BepInEx.Configuration.ConfigEntry<float> ShieldHealth;
        public static BepInEx.Configuration.ConfigEntry<float> ExplosionDamage;
        public static BepInEx.Configuration.ConfigEntry<float> ExplosionRadius;
        public static BepInEx.Configuration.ConfigEntry<float> CannonDamage;
        public static BepInEx.Configuration.ConfigEntry<float> CannonFireRate;

        /// <summary>
        /// Stored in the Internal section; MigrateConfig compares it to decide which one-time
        /// resets to apply.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<int> ConfigVersion;

        public static SkillDef TwinGunsSkill;
        public static SkillDef JetpackSkill;
        public static SkillDef PersonalShieldSkill;
        public static SkillDef MissileTurretSkill;

        public void Awake()
        {
            Log = Logger;
            BindConfig();

            // The SkillLocator on the body prefab holds the four slots whose families receive the
            // new variants.
            GameObject engi = Assets.Load<GameObject>("RoR2/Base/Engi/EngiBody.prefab");
            SkillLocator locator = engi ? engi.GetComponent<SkillLocator>() : null;
            if (!locator)
            {
                Log.LogError("Could not find the Engineer, no skills were added.");
                return;
            }

            // {0:0} prints a whole number, so a GunDamage of 0.7 shows as 70%.
            TwinGunsSkill = MakeSkill("EngiArsenalTwinGuns", "Twin Guns",
                string.Format("Rapidly fire both arm cannons for <style=cIsDamage>{0:0}% damage</style> per shot. ", GunDamage.Value * 100f) +
                "Shooting builds <style=cIsUtility>heat</style>; let it max out and the guns <style=cIsHealth>overheat</style> until fully cooled.",
                "TwinGuns", typeof(FireTwinGuns), "Weapon", 0f, 1, typeof(TwinGunsSkillDef));
            // A single stock, a cooldown of 0 and mustKeyPress off let the skill start again while
            // the key is held. Priority Any lets other states cut in.
            TwinGunsSkill.rechargeStock = 1;
            TwinGunsSkill.mustKeyPress = false;
            TwinGunsSkill.cancelSprintingOnActivation = true;
            TwinGunsSkill.interruptPriority = EntityStates.InterruptPriority.Any;

            JetpackSkill = MakeSkill("EngiArsenalJetpack", "Jetpack",
                "Hold to fly. Uses <style=cIsUtility>fuel</style> that refills once you're back on the ground. " +
                "Your exhaust <style=cIsDamage>ignites</style> enemies on the ground below you, and it fires on its own to soften hard landings.",
                "Jetpack", typeof(JetpackFlight), "Body", 0f, 10);
            // Activating never spends a stock, and the normal recharge adds none. requiredStock 1
            // still blocks activation when the stock is at zero.
            JetpackSkill.rechargeStock = 0;
            JetpackSkill.stockToConsume = 0;
            JetpackSkill.requiredStock = 1;
            JetpackSkill.mustKeyPress = true;
            JetpackSkill.isCombatSkill = false;
            JetpackSkill.cancelSprintingOnActivation = false;
            // Fills all ten stocks whenever the skill is equipped.
            JetpackSkill.fullRestockOnAssign = true;
            JetpackSkill.interruptPriority = EntityStates.InterruptPriority.Skill;

            // With the defaults, the description reads 8 seconds, 50% and 250%.
            PersonalShieldSkill = MakeSkill("EngiArsenalPersonalShield", "Personal Shield",
                string.Format("Wrap yourself in a small bubble for <style=cIsUtility>{0:0} seconds</style> that soaks up ", ShieldDuration.Value) +
                string.Format("<style=cIsUtility>{0:0}% of your max health</style> in damage and eats enemy projectiles. ", ShieldHealth.Value * 100f) +
                string.Format("If it breaks, it pulses and <style=cIsDamage>explodes for {0:0}% damage</style>.", ExplosionDamage.Value * 100f),
                "PersonalShield", typeof(ActivatePersonalShield), "Weapon", ShieldCooldown.Value, 1, typeof(PersonalShieldSkillDef));
            // Unlike the other skills, the shield uses the configured cooldown and needs a fresh
            // press each time. PersonalShieldSkillDef also blocks it while the buff is up.
            PersonalShieldSkill.mustKeyPress = true;
            PersonalShieldSkill.isCombatSkill = false;
            PersonalShieldSkill.cancelSprintingOnActivation = false;
            PersonalShieldSkill.interruptPriority = EntityStates.InterruptPriority.Skill;

            // Object.Instantiate copies the stock asset, so the new skill keeps its activation
            // state and stock settings while the stock turret skill stays unchanged. Only the
            // names, description and icon are replaced.
            SkillDef turretTemplate = Assets.Load<SkillDef>("RoR2/Base/Engi/EngiBodyPlaceTurret.asset");
            if (turretTemplate)
            {
                MissileTurretSkill = Object.Instantiate(turretTemplate);
                MissileTurretSkill.name = "EngiArsenalMissileTurret";
                MissileTurretSkill.skillName = "EngiArsenalMissileTurret";
                MissileTurretSkill.skillNameToken = "TR58 Cannon Turret";
                MissileTurretSkill.skillDescriptionToken = "Place a turret that <style=cIsUtility>inherits all your items.</style> It fires slow, heavy " +
                    string.Format("<style=cIsDamage>explosive shells for {0:0}%</style> of a turret shot. They fly straight, so they can miss. Can place up to 2.", CannonDamage.Value * 100f);
                // Falls back to the stock icon when the embedded one is missing.
                MissileTurretSkill.icon = Icons.Load("MissileTurret") ?? turretTemplate.icon;
                // Added by hand because this skill does not go through MakeSkill.
                AllSkills.Add(MissileTurretSkill);
            }

            // AddVariant quietly skips a missing slot, family or skill.
            AddVariant(locator.primary, TwinGunsSkill);
            AddVariant(locator.secondary, JetpackSkill);
            AddVariant(locator.utility, PersonalShieldSkill);
            if (MissileTurretSkill)
            {
                AddVariant(locator.special, MissileTurretSkill);
            }

            // Runs before the provider is registered. EngiContent reads PersonalShield.ShieldBuff,
            // PulseSound and ExplodeSound when the game loads content.
            PersonalShield.CreateContent();

            // The game raises this event while collecting content, and the handler gives it a new
            // EngiContent.
            ContentManager.collectContentPackProviders += add => add(new EngiContent());
            TwinGuns.Init();
            Jetpack.Init();
            PersonalShield.Init();
            MissileTurret.Init();

            Log.LogInfo($"EngiArsenal loaded: {AllSkills.Count} new Engineer skills added to the loadout.");
        }

        /// <summary>
        /// Unity calls OnGUI for each GUI event, which can happen several times in one frame.
        /// </summary>
        private void OnGUI()
        {
            CrosshairHud.Draw();
        }

        private void BindConfig()
        {
            // Each Bind takes a section, key, default and description. An entry already in the
            // file keeps its saved value rather than the default.
            GunDamage = Config.Bind("Twin Guns", "DamagePerShot", 0.7f, "Damage per shot (0.7 = 70%).");
            GunInterval = Config.Bind("Twin Guns", "SecondsBetweenShots", 0.16f, "Time between shots before attack speed.");
            GunSpread = Config.Bind("Twin Guns", "SpreadDegrees", 0.4f, "How far shots can stray from the crosshair, in degrees. 0 is perfectly accurate.");
            GunRecoil = Config.Bind("Twin Guns", "RecoilKick", 0f, "How much the camera kicks per shot. 0 is none, 1 is a lot.");
            GunSound = Config.Bind("Twin Guns", "ShotSound", "Play_commando_M1", "Sound each shot makes. Other gun sounds that work: Play_wPistol (plain pistol), Play_bandit2_m1_rifle (rifle), Play_MULT_m1_smg_shoot (SMG), Play_bandit_M1_shot (old Bandit). Leave it empty for the turret's cannon sound.");
            HeatPerShot = Config.Bind("Twin Guns", "HeatPerShot", 0.05f, "Heat each shot adds (1 is full). 0.05 means about 20 shots to overheat.");
            CoolDelay = Config.Bind("Twin Guns", "CoolDelay", 0.35f, "Seconds after you stop shooting before the guns start cooling.");
            CoolSeconds = Config.Bind("Twin Guns", "CoolSeconds", 1.5f, "Seconds to cool from full heat to zero normally.");
            OverheatCoolSeconds = Config.Bind("Twin Guns", "OverheatCoolSeconds", 3f, "Seconds to cool from full to zero after overheating. You can't shoot until it's empty.");
            OverheatSound = Config.Bind("Twin Guns", "OverheatSound", "Play_UI_podSteamBurst,Play_engi_M2_arm", "Sounds played when the guns jam from overheating, comma separated. Also try Play_item_proc_delicateWatch_break or Play_UI_insufficient_funds.");
            DryFireSound = Config.Bind("Twin Guns", "DryFireSound", "Play_engi_M1_chargeStock", "Click you hear when pulling the trigger while overheated. Leave empty for none. Also try Play_UI_menuClick.");
            OverheatSmoke = Config.Bind("Twin Guns", "OverheatSmoke", true, "Puff smoke out of both cannons while overheated.");
            FlightTime = Config.Bind("Jetpack", "FlightSeconds", 3f, "How many seconds a full tank of fuel lasts. Backup Magazines add 10% each.");
            RefuelTime = Config.Bind("Jetpack", "RefuelSeconds", 4f, "How many seconds it takes to refill an empty tank.");
            RefuelDelay = Config.Bind("Jetpack", "RefuelDelay", 0.5f, "Seconds after you stop flying before fuel starts refilling.");
            LiftSpeed = Config.Bind("Jetpack", "LiftSpeed", 7f, "How fast you rise while flying.");
            AirSpeed = Config.Bind("Jetpack", "AirSpeedMultiplier", 1.25f, "Sideways flying speed compared to your run speed.");
            BurnDamage = Config.Bind("Jetpack", "BurnDamagePerTick", 0.6f, "Damage of each exhaust burst (0.6 = 60%), and it ignites enemies.");
            BurnInterval = Config.Bind("Jetpack", "BurnInterval", 0.25f, "Seconds between exhaust bursts.");
            BurnMaxHeight = Config.Bind("Jetpack", "BurnMaxHeight", 5f, "The exhaust only reaches the ground if you are this close to it, in meters.");
            BurnRadiusMin = Config.Bind("Jetpack", "BurnRadiusLow", 2.5f, "Size of the burn on the ground when you fly low.");
            BurnRadiusMax = Config.Bind("Jetpack", "BurnRadiusHigh", 4f, "Size of the burn on the ground at the top of its reach (the cone spreads out).");
            NoFallDamage = Config.Bind("Jetpack", "AlwaysNoFallDamage", false, "Never take fall damage with the jetpack equipped. Off by default, the auto brake handles landings instead.");
            AutoBrake = Config.Bind("Jetpack", "AutoBrake", true, "When you're about to land hard and have fuel left, the jetpack fires on its own to slow you down. Out of fuel means you take the fall.");
            BrakeFallSpeed = Config.Bind("Jetpack", "BrakeWhenFallingFasterThan", 20f, "The auto brake only kicks in when you fall faster than this.");
            SafeLandingSpeed = Config.Bind("Jetpack", "BrakeToSpeed", 8f, "How slow the auto brake gets you before you touch down.");
            ShowHud = Config.Bind("HUD", "ShowCrosshairHud", true, "Show fuel, heat and shield health as small arcs around the crosshair.");
            HudSize = Config.Bind("HUD", "Size", 1f, "Size of the crosshair arcs (1 is normal).");
            ShieldDuration = Config.Bind("Personal Shield", "DurationSeconds", 8f, "How long the shield lasts.");
            ShieldCooldown = Config.Bind("Personal Shield", "CooldownSeconds", 20f, "Cooldown of the shield.");
            ShieldRadius = Config.Bind("Personal Shield", "BubbleRadius", 2.5f, "Size of the bubble around you.");
            ShieldHealth = Config.Bind("Personal Shield", "ShieldHealth", 0.5f, "How much damage the shield soaks, as a portion of your max health (0.5 = 50%).");
            ExplosionDamage = Config.Bind("Personal Shield", "ExplosionDamage", 2.5f, "Damage when the shield breaks and explodes (2.5 = 250%).");
            ExplosionRadius = Config.Bind("Personal Shield", "ExplosionRadius", 9f, "Size of the explosion when the shield breaks.");
            CannonDamage = Config.Bind("Cannon Turret", "ShellDamage", 2.5f, "Damage of each cannon shell compared to a normal turret bullet (2.5 = 250%).");
            CannonFireRate = Config.Bind("Cannon Turret", "FireRate", 0.35f, "Fire rate compared to a normal turret (0.35 = about a third as fast).");
            // Migration needs the entries above to be bound first, because it resets two of them.
            MigrateConfig();
        }

        private void MigrateConfig()
        {
            // A file without this key starts at version 0.
            ConfigVersion = Config.Bind("Internal", "ConfigVersion", 0, "Used to update old settings. Don't change this.");
            // Older files get BurnMaxHeight and BurnRadiusMax reset to their defaults once. The
            // version is then stored as 2, so later loads keep the user's changes.
            if (ConfigVersion.Value < 2)
            {
                BurnMaxHeight.Value = (float)BurnMaxHeight.DefaultValue;
                BurnRadiusMax.Value = (float)BurnRadiusMax.DefaultValue;
                ConfigVersion.Value = 2;
            }
            // Drop settings that no longer exist.
            try
            {
                // OrphanedEntries holds keys read from the file that this code never bound. It is
                // reached by reflection, and clearing it keeps the following Save from writing
                // them back. If the property is missing, the lookup gives null and the clear is
                // skipped.
                object orphans = typeof(BepInEx.Configuration.ConfigFile)
                    .GetProperty("OrphanedEntries", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    ?.GetValue(Config);
                (orphans as System.Collections.IDictionary)?.Clear();
            }
            catch (System.Exception ex)
            {
                Log.LogWarning("Could not tidy old settings: " + ex.Message);
            }
            // Writes the migrated values and any new defaults to disk.
            Config.Save();
        }

        /// <summary>
        /// Creates the SkillDef as defType when one is given, so subclasses keep their overrides.
        /// It fills in a shared baseline that each caller then adjusts.
        /// </summary>
        private static SkillDef MakeSkill(string id, string name, string desc, string icon, System.Type state, string machine, float cooldown, int stock, System.Type defType = null)
        {
            SkillDef s = (SkillDef)ScriptableObject.CreateInstance(defType ?? typeof(SkillDef));
            s.name = id;
            s.skillName = id;
            s.skillNameToken = name;
            s.skillDescriptionToken = desc;
            s.icon = Icons.Load(icon);
            // Wraps the state type; the skill enters that state on the machine named by
            // activationStateMachineName.
            s.activationState = new EntityStates.SerializableEntityStateType(state);
            s.activationStateMachineName = machine;
            s.baseRechargeInterval = cooldown;
            s.baseMaxStock = stock;
            s.rechargeStock = 1;
            s.requiredStock = 1;
            s.stockToConsume = 1;
            s.beginSkillCooldownOnSkillEnd = false;
            s.canceledFromSprinting = false;
            s.cancelSprintingOnActivation = true;
            s.fullRestockOnAssign = true;
            s.isCombatSkill = true;
            s.mustKeyPress = false;
            s.resetCooldownTimerOnUse = false;
            s.dontAllowPastMaxStocks = false;
            s.keywordTokens = System.Array.Empty<string>();
            // Recording the skill here is what gets it into the content pack.
            AllSkills.Add(s);
            return s;
        }

        /// <summary>
        /// Arrays can't grow, so Array.Resize makes a copy one slot longer and the new skill goes
        /// last; two variants become three, with the new one at index 2. Without assigning the
        /// array back, the family would keep its old array.
        /// </summary>
        private static void AddVariant(GenericSkill slot, SkillDef skill)
        {
            if (!slot || !slot.skillFamily || !skill)
            {
                return;
            }
            SkillFamily family = slot.skillFamily;
            SkillFamily.Variant[] variants = family.variants;
            System.Array.Resize(ref variants, variants.Length + 1);
            variants[variants.Length - 1] = new SkillFamily.Variant
            {
                skillDef = skill,
                viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false, null)
            };
            family.variants = variants;
        }
    }

    /// <summary>
    /// Content pack provider. All the real work happens in LoadStaticContentAsync, which fills the
    /// pack from Plugin's skill list and PersonalShield's assets. The other two steps only copy the
    /// pack out and report completion.
    /// </summary>
    public class EngiContent : IContentPackProvider
    {
        public string identifier => "com.engiarsenal";

        /// <summary>
        /// One pack, filled once and reused by the later steps.
        /// </summary>
        private readonly ContentPack pack = new ContentPack();

        public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // Reads AllSkills at content load time, so every skill added during Awake is included.
            pack.skillDefs.Add(Plugin.AllSkills.ToArray());
            pack.entityStateTypes.Add(new System.Type[] { typeof(FireTwinGuns), typeof(JetpackFlight), typeof(ActivatePersonalShield) });
            pack.buffDefs.Add(new RoR2.BuffDef[] { PersonalShield.ShieldBuff });
            pack.networkSoundEventDefs.Add(new RoR2.NetworkSoundEventDef[] { PersonalShield.PulseSound, PersonalShield.ExplodeSound });
            args.ReportProgress(1f);
            yield break;
        }

        public System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Copies the contents into the game's output pack instead of handing over this
            // instance.
            ContentPack.Copy(this.pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
