// The host's part: loads the plugin as BepInEx's chainloader does, runs the game's start and a run with
// the plugin's four skills picked, then plays the commands read from standard input, one a line.
using System;
using System.Linq;
using EngiArsenal;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;

public static class Host
{
    /// <summary>
    /// Written instead of a status line when the first word is unknown, an argument is missing, a
    /// number does not parse or a slot name is not one of Slots.
    /// </summary>
    private const string Commands = "commands: hold primary|secondary|utility|special N, wait N, pick primary|secondary|utility|special I, hit D, shoot D, drop H V, hud";
    /// <summary>
    /// The order matches both Slot, which gives primary through special, and Button, which gives
    /// skill1 through skill4, so an index taken from here means the same slot in every method.
    /// </summary>
    private static readonly string[] Slots = { "primary", "secondary", "utility", "special" };
    public static CharacterBody Player;
    /// <summary>
    /// A Monster-team object used as the attacker for hit and shoot, so that this damage comes from
    /// an enemy and not from no attacker.
    /// </summary>
    private static GameObject enemy;

    public static void Main()
    {
        Load();
        // Stops at end of input, when ReadLine gives null. Each line runs on its own, so a bad
        // line only prints the usage.
        for (string line; (line = Console.ReadLine()) != null;) Run(line);
    }

    public static void Load()
    {
        // Created before Game.Start, so that whatever the plugin registers when it is built is in
        // place when Start collects content pack providers and raises onLoad.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Game.Start();
        ContentPack content = ContentManager.content;
        foreach (var s in content.skillDefs) Engine.Write($"skill {s.skillIndex}: {s.skillName}");
        for (int i = 0; i < content.entityStateTypes.Count; i++) Engine.Write($"state {i}: {content.entityStateTypes[i].Name}");
        foreach (var b in content.buffDefs) Engine.Write($"buff {(int)b.buffIndex}: {b.name}");
        foreach (var n in content.networkSoundEventDefs) Engine.Write($"network sound {(int)n.index}: {n.name} ({n.eventName})");
        enemy = new GameObject("Enemy");
        enemy.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
        NewRun();
    }

    public static void NewRun()
    {
        // Equips the last variant of each family. For example, a family of three variants gets
        // index 2.
        Player = Game.StartRun(family => family.variants.Length - 1);
        Engine.Tick();
        for (int i = 0; i < Slots.Length; i++)
        {
            GenericSkill slot = Slot(i);
            Engine.Write($"{Slots[i]}: " + string.Join(", ", slot.skillFamily.variants.Select(v => v.skillDef == slot.skillDef ? $"[{v.skillDef.skillNameToken}]" : v.skillDef.skillNameToken))
                + " - " + slot.skillDef.skillDescriptionToken);
        }
    }

    public static void Run(string line)
    {
        // Repeated spaces give no empty words. An empty line gives an empty array, so w[0] throws
        // IndexOutOfRangeException and the usage is printed.
        string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (w[0])
            {
                case "hold": Hold(SlotIndex(w[1]), int.Parse(w[2])); break;
                // A count of zero or less runs no tick but still prints the status.
                case "wait": for (int i = int.Parse(w[1]); i > 0; i--) Engine.Tick(); break;
                case "pick":
                    GenericSkill slot = Slot(SlotIndex(w[1]));
                    // An index outside the family's variants throws IndexOutOfRangeException,
                    // which is caught below. The stock is refilled to the new skill's maxStock, so
                    // the switched skill starts with full charges.
                    slot.skillDef = slot.skillFamily.variants[int.Parse(w[2])].skillDef;
                    slot.stock = slot.maxStock;
                    break;
                // Goes through TakeDamage, so every hook added to
                // On.RoR2.HealthComponent.TakeDamage sees this damage.
                case "hit": Player.healthComponent.TakeDamage(new DamageInfo { attacker = enemy, damage = float.Parse(w[1]) }); break;
                case "shoot": Shoot(float.Parse(w[1])); break;
                case "drop":
                    // drop H V puts the body at height H moving down at V. Clearing isGrounded
                    // makes the motor apply gravity and land the body at y = 0 on later ticks.
                    Player.transform.position = new Vector3(0f, float.Parse(w[1]), 0f);
                    Player.characterMotor.velocity = new Vector3(0f, -float.Parse(w[2]), 0f);
                    Player.characterMotor.isGrounded = false;
                    break;
                case "hud": Engine.Repaint(); break;
                // Returns before the status, so an unknown command prints only the usage.
                default: Engine.Write(Commands); return;
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
        {
            Engine.Write(Commands);
            return;
        }
        // Printed after every command that ran, including wait 0.
        Engine.Write(Status());
    }

    /// <summary>
    /// A name not in Slots throws FormatException, so it takes the same usage path as a bad number.
    /// </summary>
    private static int SlotIndex(string name) => Array.IndexOf(Slots, name) is int i && i >= 0 ? i : throw new FormatException();

    private static GenericSkill Slot(int i) => new[] { Player.skillLocator.primary, Player.skillLocator.secondary, Player.skillLocator.utility, Player.skillLocator.special }[i];

    /// <summary>Holds the slot's key down for the ticks, then lets go.</summary>
    private static void Hold(int slot, int ticks)
    {
        // Runs ticks + 1 passes. The first ticks passes push the key down and tick; the last pass
        // pushes every key up without ticking. For hold primary 2, passes 0 and 1 press and tick,
        // and pass 2 releases. Only pass 0 sees justPressed, because wasDown is false only then,
        // so a mustKeyPress skill fires once per hold.
        for (int t = 0; t <= ticks; t++)
        {
            for (int k = 0; k < Slots.Length; k++) Button(k).PushState(k == slot && t < ticks);
            if (t < ticks) Engine.Tick();
        }
    }

    /// <summary>
    /// Returns by ref because ButtonState is a struct. PushState on a copy would leave the bank's
    /// field unchanged.
    /// </summary>
    private static ref InputBankTest.ButtonState Button(int slot)
    {
        InputBankTest bank = Player.inputBank;
        switch (slot)
        {
            case 0: return ref bank.skill1;
            case 1: return ref bank.skill2;
            case 2: return ref bank.skill3;
            // Any index past 2 gives skill4.
            default: return ref bank.skill4;
        }
    }

    /// <summary>A projectile of the team, carrying the damage, at the player's core.</summary>
    public static GameObject Projectile(float damage, TeamIndex team)
    {
        // Nothing moves this object, so it stays at the player's core until something destroys it.
        var projectile = new GameObject("Projectile") { layer = LayerIndex.projectile.intVal };
        projectile.transform.position = Player.corePosition;
        projectile.AddComponent<Collider>();
        projectile.AddComponent<ProjectileController>();
        projectile.AddComponent<TeamFilter>().teamIndex = team;
        projectile.AddComponent<ProjectileDamage>().damage = damage;
        return projectile;
    }

    /// <summary>An enemy projectile appears at the player; if it is still there a tick later, it hits.</summary>
    private static void Shoot(float damage)
    {
        GameObject projectile = Projectile(damage, TeamIndex.Monster);
        // One tick lets other code react. A projectile destroyed during that tick compares as null
        // in Unity, and then no damage is dealt.
        Engine.Tick();
        if (!projectile) return;
        Player.healthComponent.TakeDamage(new DamageInfo { attacker = enemy, damage = damage });
        UnityEngine.Object.Destroy(projectile);
    }

    private static string Status()
    {
        // Either component may be missing. The status line then shows heat 0 and fuel 1.
        GunHeat heat = Player.GetComponent<GunHeat>();
        JetpackFuel fuel = Player.GetComponent<JetpackFuel>();
        BodyIndex turret = BodyCatalog.FindBodyIndex("EngiTurretBody");
        // Counts every CharacterBody found whose index is the turret body's, whoever owns it.
        int turrets = UnityEngine.Object.FindObjectsOfType<CharacterBody>().Count(b => b.bodyIndex == turret);
        return $"health {Player.healthComponent.health:0.#} | heat {(heat ? heat.heat : 0f):0.00}{(heat && heat.overheated ? " overheated" : "")}"
            + $" | fuel {(fuel ? fuel.fuel : 1f):0.00}{(fuel && fuel.flying ? " flying" : fuel && fuel.braking ? " braking" : "")}"
            + $" | jetpack stock {Player.skillLocator.secondary.stock} | shield {Player.GetBuffCount(ContentManager.content.buffDefs[0])}"
            + $" | height {Player.transform.position.y:0.0} vspeed {Player.characterMotor.velocity.y:0.0} | turrets {turrets}";
    }
}
