/*
 * Tests for the plugin that load it once through the Host harness and play each test as typed
 * commands, checking the lines those commands write and the state left on the player's components.
 * Engine.Output sends every written line into the shared static Out list. Play clears that list
 * before each batch of commands, so each result holds only that batch's lines. Out, the current
 * directory and the static Plugin settings are all shared, so the assembly turns off parallel
 * tests, and tests that change a setting put it back in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EngiArsenal;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The plugin is loaded once, as the example loads it, in a folder with no config; each test plays a new run.</summary>
public abstract class PluginTest
{
    /// <summary>
    /// This path is relative, so it resolves inside whatever folder is current: the temp folder set
    /// up below, or the one OldConfigIsMigratedOnce switches to.
    /// </summary>
    protected const string Cfg = "BepInEx/config/com.engiarsenal.cfg";
    protected static readonly List<string> Out = new List<string>();
    /// <summary>
    /// Snapshot of the lines written during the one-time load. Later Play calls clear Out, so load
    /// messages are only available here.
    /// </summary>
    protected static readonly List<string> LoadOutput;

    static PluginTest()
    {
        // A fresh empty folder means the plugin finds no config file and writes its defaults,
        // which LoadTests then checks.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        // Hooked before Load so the load messages are captured too.
        Engine.Output = Out.Add;
        Host.Load();
        LoadOutput = Out.ToList();
    }

    /// <summary>
    /// xUnit builds a new instance for every test, so every test starts from a new run.
    /// </summary>
    protected PluginTest() => Host.NewRun();

    protected static CharacterBody Player => Host.Player;
    /// <summary>
    /// Reads the first registered buff. LoadTests asserts that exactly one buff exists, with index
    /// 0.
    /// </summary>
    protected static int Stacks => Player.GetBuffCount(ContentManager.content.buffDefs[0]);
    protected static float Health => Player.healthComponent.health;

    /// <summary>Plays the example's commands and returns the lines they wrote.</summary>
    protected static List<string> Play(params string[] commands)
    {
        Out.Clear();
        foreach (string c in commands) Host.Run(c);
        // Copied because the next Play clears Out.
        return Out.ToList();
    }

    /// <summary>Starts the plugin again with the Engineer's prefab missing, so only its config and checks run.</summary>
    protected static List<string> LoadWithoutEngineer()
    {
        const string key = "RoR2/Base/Engi/EngiBody.prefab";
        // The prefab is kept so it can be put back after the load. Without it, later loads and
        // runs would also find no Engineer.
        Object engi = Addressables.assets[key];
        Addressables.assets.Remove(key);
        var host = new GameObject("BepInEx_Manager");
        Out.Clear();
        // Adding the Plugin component to a fresh manager object is what starts the plugin a second
        // time here.
        host.AddComponent<Plugin>();
        Object.Destroy(host);
        Addressables.assets[key] = engi;
        return Out.ToList();
    }
}

public class LoadTests : PluginTest
{
    [Fact]
    public void LoadAddsFourSkillsAndWritesTheConfig()
    {
        Assert.Contains("[Info   :EngiArsenal] EngiArsenal loaded: 4 new Engineer skills added to the loadout.", LoadOutput);
        SkillLocator l = Player.skillLocator;
        // Every slot family now holds two variants: the stock one and the new skill at index 1.
        Assert.Equal(new[] { "2 Twin Guns", "2 Jetpack", "2 Personal Shield", "2 TR58 Cannon Turret" },
            new[] { l.primary, l.secondary, l.utility, l.special }.Select(s => s.skillFamily.variants.Length + " " + s.skillFamily.variants[1].skillDef.skillNameToken));
        ContentPack content = ContentManager.content;
        Assert.Equal(new[] { 0, 1, 2, 3 }, content.skillDefs.Select(s => s.skillIndex));
        Assert.All(content.skillDefs, s => Assert.Equal(64, s.icon.texture.width));
        Assert.Equal(3, content.entityStateTypes.Count);
        Assert.Equal((BuffIndex)0, content.buffDefs.Single().buffIndex);
        Assert.Equal(new[] { 0, 1 }, content.networkSoundEventDefs.Select(n => (int)n.index));
        Assert.Equal(typeof(EntityStates.Engi.PlaceTurret), Plugin.MissileTurretSkill.activationState.stateType);
        string[] cfg = File.ReadAllLines(Cfg);
        // 37 settings, counted as uncommented lines of the form "key = value".
        Assert.Equal(37, cfg.Count(line => !line.StartsWith("#") && line.Contains(" = ")));
        Assert.Equal(new[] { "[Twin Guns]", "[Jetpack]", "[HUD]", "[Personal Shield]", "[Cannon Turret]", "[Internal]" }, cfg.Where(line => line.StartsWith("[")));
        Assert.Contains("ConfigVersion = 2", cfg);
    }

    [Fact]
    public void OldConfigIsMigratedOnce()
    {
        // The home folder is restored in finally, so the shared config file and later tests are
        // untouched.
        string home = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        try
        {
            Directory.CreateDirectory("BepInEx/config");
            // An old-style file with no ConfigVersion. On load, BurnMaxHeight 9 and BurnRadiusHigh
            // 7 go back to 5 and 4, DamagePerShot 1.5 is kept, and the unknown [Old] section is
            // dropped.
            File.WriteAllText(Cfg, "[Jetpack]\nBurnMaxHeight = 9\nBurnRadiusHigh = 7\n[Twin Guns]\nDamagePerShot = 1.5\n[Old]\nRemoved = 1\n");
            LoadWithoutEngineer();
            string cfg = File.ReadAllText(Cfg);
            Assert.Contains("BurnMaxHeight = 5\n", cfg);
            Assert.Contains("BurnRadiusHigh = 4\n", cfg);
            Assert.Contains("DamagePerShot = 1.5\n", cfg);
            Assert.Contains("ConfigVersion = 2\n", cfg);
            Assert.DoesNotContain("Removed", cfg);
            // Once version 2 is stamped, a hand-edited value survives the next load, so migration
            // does not run again.
            File.WriteAllText(Cfg, cfg.Replace("BurnMaxHeight = 5", "BurnMaxHeight = 9"));
            LoadWithoutEngineer();
            Assert.Contains("BurnMaxHeight = 9\n", File.ReadAllText(Cfg));
        }
        finally
        {
            Directory.SetCurrentDirectory(home);
            // Loads once more from the home folder, so the plugin's settings come from that
            // folder's config again rather than the migrated one.
            LoadWithoutEngineer();
        }
    }

    [Fact]
    public void MissingEngineerAddsNothing()
    {
        List<string> lines = LoadWithoutEngineer();
        // The error is the only error line, and no "loaded" message follows.
        Assert.Equal(new[] { "[Error  :EngiArsenal] Could not find the Engineer, no skills were added." }, lines.Where(l => l.StartsWith("[Error")));
        Assert.DoesNotContain(lines, l => l.Contains("loaded"));
        // Still two variants: the first load's skills remain and this load added none, otherwise
        // there would be three.
        Assert.Equal(2, Player.skillLocator.primary.skillFamily.variants.Length);
    }
}

public class TwinGunsTests : PluginTest
{
    [Fact]
    public void HoldingFireAlternatesMuzzlesUntilTheGunsOverheat()
    {
        // 240 held steps yield only 20 bullets, because heat builds per shot until the guns lock.
        // The steam-burst sound plays once at that moment.
        List<string> lines = Play("hold primary 240");
        List<string> bullets = lines.Where(l => l.StartsWith("bullet")).ToList();
        Assert.Equal(20, bullets.Count);
        Assert.StartsWith("bullet damage=9.8 muzzle=MuzzleLeft spread=0..0.4 ", bullets[0]);
        Assert.StartsWith("bullet damage=9.8 muzzle=MuzzleRight ", bullets[1]);
        Assert.Equal(20, lines.Count(l => l == "sound Play_commando_M1 from EngiBody(Clone)"));
        Assert.Single(lines, "sound Play_UI_podSteamBurst from EngiBody(Clone)");
        Assert.Contains("effect MuzzleflashSmokeRing at MuzzleLeft", lines);
        Assert.Contains("overheated", lines.Last());
        // After 180 steps of cooling the guns fire again, but 45 held steps give only 5 bullets.
        Assert.Equal(5, Play("wait 180", "hold primary 45").Count(l => l.StartsWith("bullet")));
    }

    [Fact]
    public void HeatCoolsAfterTheDelayAndOverheatCoolsFully()
    {
        Play("hold primary 12");
        GunHeat heat = Player.GetComponent<GunHeat>();
        // 19 steps after release the heat has not moved, so cooling has not begun yet.
        Play("wait 19");
        Assert.Equal(0.1f, heat.heat, 3);
        Play("wait 5");
        // Normal cooling is 1/90 per step, so five steps take 0.1 down by about 0.056.
        Assert.Equal(0.1f - 5f / 90f, heat.heat, 2);
        Play("hold primary 240");
        float full = heat.heat;
        Play("wait 90");
        // Overheated guns cool at half that rate, 1/180 per step, and start at once: 90 steps
        // remove 0.5.
        Assert.Equal(full - 0.5f, heat.heat, 2);
        Assert.True(heat.overheated);
        // With full = 1, this waits 92 more steps, 182 in total, which is past the 180 needed to
        // reach zero. The 2-step margin covers the int truncation. Overheat clears only then.
        Play($"wait {(int)(full * 180f) - 88}");
        Assert.False(heat.overheated);
        Assert.Contains(Play("hold primary 1"), l => l.StartsWith("bullet"));
    }

    [Fact]
    public void OverheatedGunsAreNotReadyAndClick()
    {
        Play("hold primary 240");
        GenericSkill primary = Player.skillLocator.primary;
        // A stock is still held, so not being ready here comes from the heat lock and not from
        // stock.
        Assert.Equal(1, primary.stock);
        Assert.False(primary.skillDef.IsReady(primary));
        List<string> lines = Play("hold primary 60");
        Assert.DoesNotContain(lines, l => l.StartsWith("bullet"));
        // Each blocked attempt plays a click instead of firing: 3 in 60 held steps.
        Assert.Equal(3, lines.Count(l => l == "sound Play_engi_M1_chargeStock from EngiBody(Clone)"));
    }
}

public class JetpackTests : PluginTest
{
    [Fact]
    public void FlightRisesSpendsFuelAndBurnsTheGround()
    {
        // 60 steps of flight burn a third of the fuel, so a full tank lasts 180 steps.
        List<string> lines = Play("hold secondary 60");
        JetpackFuel fuel = Player.GetComponent<JetpackFuel>();
        Assert.Equal(2f / 3f, fuel.fuel, 2);
        Assert.Equal(7, Player.skillLocator.secondary.stock);
        Assert.InRange(Player.transform.position.y, 5f, 6f);
        // Split on space and '=' puts the radius at index 2. The radius grows from 2.58 to 3.79 as
        // the player climbs.
        Assert.Equal(new[] { "2.58", "2.76", "3.27", "3.79" },
            lines.Where(l => l.StartsWith("blast")).Select(l => l.Split(' ', '=')[2]));
        Assert.All(lines.Where(l => l.StartsWith("blast")), l => Assert.Contains(" damage=8.4 type=IgniteOnHit ", l));
        // At the height of 5–6 reached above, the burn no longer reaches the ground, so only
        // thrust effects appear.
        lines = Play("hold secondary 30");
        Assert.DoesNotContain(lines, l => l.StartsWith("blast"));
        Assert.Equal(2, lines.Count(l => l.StartsWith("effect MuzzleflashFireMeatBall")));
        Play("wait 180");
        Assert.Equal(0f, Player.transform.position.y);
    }

    [Fact]
    public void AutoBrakeSparesHardLandingsWhileFuelLasts()
    {
        // The auto-brake fires the jetpack during the fall, costing about a tenth of the tank and
        // leaving health at the full 130.
        List<string> lines = Play("drop 30 25", "wait 60");
        Assert.Contains(lines, l => l.StartsWith("effect MuzzleflashFireMeatBall"));
        Assert.InRange(Player.GetComponent<JetpackFuel>().fuel, 0.85f, 0.95f);
        Play("wait 60");
        Assert.Equal(130f, Health);
        // With an empty tank the brake cannot fire, and the landing takes about 49.5 health.
        Player.GetComponent<JetpackFuel>().fuel = 0f;
        Play("drop 30 25", "wait 120");
        Assert.Equal(80.5f, Health, 1);
        Plugin.AutoBrake.Value = false;
        Plugin.NoFallDamage.Value = true;
        try
        {
            Play("drop 30 25", "wait 120");
            // NoFallDamage, set mid-run, does not spare this landing. It applies only once the new
            // run below starts.
            Assert.True(Health < 80f);
            Host.NewRun();
            Play("drop 30 25", "wait 120");
            Assert.Equal(130f, Health);
        }
        finally
        {
            // These are static settings shared by all tests, so the defaults must come back even
            // when an assertion fails.
            Plugin.AutoBrake.Value = true;
            Plugin.NoFallDamage.Value = false;
        }
    }

    [Fact]
    public void FuelRefillsOnlyAfterTheDelayOnTheGround()
    {
        Play("hold secondary 60", "wait 60");
        JetpackFuel fuel = Player.GetComponent<JetpackFuel>();
        float left = fuel.fuel;
        Assert.Equal(0f, Player.transform.position.y);
        // The first 15 grounded steps add no fuel. Refilling has started by step 30, and the tank
        // is full again 240 steps later.
        Play("wait 15");
        Assert.Equal(left, fuel.fuel);
        Play("wait 15");
        Assert.True(fuel.fuel > left);
        Play("wait 240");
        Assert.Equal(1f, fuel.fuel);
    }
}

public class PersonalShieldTests : PluginTest
{
    [Fact]
    public void ShieldAbsorbsThenBreaksAndExplodes()
    {
        Assert.Contains("sound Play_engi_shift_start from EngiBody(Clone)", Play("hold utility 1"));
        Assert.Equal(100, Stacks);
        MeshRenderer bubble = Player.gameObject.GetComponentsInChildren<MeshRenderer>(true).Single();
        // The bubble is a child mesh with no collider, so it does not block movement or hits.
        Assert.Equal(0.25f, bubble.transform.localScale.x, 2);
        Assert.Null(bubble.GetComponent<Collider>());
        Play("hit 40");
        // The first 40-damage hit is fully absorbed and takes stacks from 100 to 39. The second
        // breaks the shield, letting 15 damage through.
        Assert.Equal(130f, Health);
        Assert.Equal(39, Stacks);
        List<string> lines = Play("hit 40");
        Assert.Equal(115f, Health);
        // After the break the count reads 200 until the explosion 30 steps later sets it to 0 and
        // removes the bubble.
        Assert.Equal(200, Stacks);
        Assert.Contains("effect BubbleShieldEndEffect at (0, 1, 0) scale=2.5", lines);
        Assert.Contains("sound Play_engi_shift_end at (0, 1, 0)", lines);
        Assert.DoesNotContain(Play("wait 29"), l => l.StartsWith("blast"));
        lines = Play("wait 1");
        Assert.Contains("blast radius=9 damage=35 type=Generic falloff=SweetSpot at (0, 1, 0)", lines);
        Assert.Contains("sound Play_item_proc_vagrantNova_explode at (0, 1, 0)", lines);
        Assert.Contains("sound Stop_engi_shift_loop from EngiBody(Clone)", lines);
        Assert.Equal(0, Stacks);
        Assert.Empty(Player.gameObject.GetComponentsInChildren<MeshRenderer>(true));
    }

    [Fact]
    public void ShieldEatsEnemyProjectilesOnly()
    {
        // The jetpack component is removed and the stock secondary picked, so the later drop lands
        // with no auto-brake.
        Object.Destroy(Player.GetComponent<JetpackFuel>());
        Play("pick secondary 0", "hold utility 1", "shoot 20");
        Assert.Equal(130f, Health);
        // A 20-damage enemy projectile costs 30 stacks and no health.
        Assert.Equal(70, Stacks);
        GameObject own = Host.Projectile(20f, TeamIndex.Player);
        Play("wait 1");
        // A projectile from the player's own team is left alive and costs no stacks.
        Assert.True(own);
        Assert.Equal(70, Stacks);
        Object.Destroy(own);
        Play("drop 30 0", "wait 120");
        // Fall damage bypasses the shield entirely: health drops and stacks stay at 70.
        Assert.Equal(130f - 42.4f, Health, 0);
        Assert.Equal(70, Stacks);
    }

    [Fact]
    public void ShieldDropsQuietlyAfterItsDuration()
    {
        // The shield lasts more than 470 steps and less than 485. Its quiet expiry stops the loop
        // sound but sets off no blast.
        Play("hold utility 1", "wait 470");
        Assert.Equal(100, Stacks);
        List<string> lines = Play("wait 15");
        Assert.Equal(0, Stacks);
        Assert.DoesNotContain(lines, l => l.StartsWith("blast"));
        Assert.Contains("sound Stop_engi_shift_loop from EngiBody(Clone)", lines);
    }

    [Fact]
    public void ShieldIsNotReadyWhileUpThenWaitsForItsCooldown()
    {
        Play("hold utility 1");
        GenericSkill utility = Player.skillLocator.utility;
        utility.stock = 1;
        // While the shield is up, the skill is not ready even with a stock in hand.
        Assert.False(utility.skillDef.IsReady(utility));
        Assert.Equal(100, Stacks);
        utility.stock = 0;
        Play("wait 600");
        Assert.Equal(0, Stacks);
        Assert.False(utility.skillDef.IsReady(utility));
        // Stock was zeroed, so readiness returns only after the cooldown refills it, between 600
        // and 1210 steps after activation.
        Play("wait 610");
        Assert.True(utility.skillDef.IsReady(utility));
    }
}

public class CannonTurretTests : PluginTest
{
    private static int Shells(List<string> lines) => lines.Count(l => l.StartsWith("projectile"));
    private static int Bullets(List<string> lines) => lines.Count(l => l.StartsWith("bullet"));

    [Fact]
    public void CannonTurretFiresShells()
    {
        // The last line reports one turret placed. In 120 steps the new turret fires 2 grenade
        // shells and no bullets.
        List<string> lines = Play("hold special 1", "wait 120");
        Assert.Contains("turrets 1", lines.Last());
        Assert.Contains("projectile ToolbotGrenadeLauncherProjectile damage=24.5 from EngiTurretBody along (0, 0, 1)", lines);
        Assert.Equal(2, lines.Count(l => l == "sound Play_MULT_m1_grenade_launcher_shoot from EngiTurretBody"));
        Assert.Equal(0, Bullets(lines));
    }

    [Fact]
    public void StockTurretKeepsItsBulletsAndFireRate()
    {
        List<string> lines = Play("pick special 0", "hold special 1", "wait 120");
        // The stock turret fires 5 bullets of 9.8 damage in the same 120 steps.
        Assert.Equal(5, lines.Count(l => l == "bullet damage=9.8 muzzle=Muzzle spread=0..0 from EngiTurretBody along (0, 0, 1)"));
        Assert.Equal(0, Shells(lines));
    }

    [Fact]
    public void FireRateScalesTheCannonTurretWithinItsClamp()
    {
        // Both turrets run for 600 steps. The stock one fires 21 bullets, and the cannon at the
        // default rate of 0.35 fires 8 shells.
        List<string> lines = Play("hold special 1", "wait 1", "pick special 0", "hold special 1", "wait 600");
        Assert.Equal(21, Bullets(lines));
        Assert.Equal(8, Shells(lines));
        Plugin.CannonFireRate.Value = 3f;
        try
        {
            Host.NewRun();
            // A rate of 3 would give about 63 shells, but only 21 come out, the stock turret's
            // count, so the clamp caps the rate there.
            Assert.Equal(21, Shells(Play("hold special 1", "wait 601")));
        }
        finally
        {
            Plugin.CannonFireRate.Value = 0.35f;
        }
    }
}

public class CrosshairHudTests : PluginTest
{
    private static List<string> Dots() => Play("hud").Where(l => l.StartsWith("draw")).ToList();

    [Fact]
    public void HudShowsFuelHeatAndShieldArcs()
    {
        Play("hold primary 60", "hold secondary 30", "hold utility 1");
        List<string> dots = Dots();
        // Three arcs of 16 dots each. Unlit dots are drawn in translucent black.
        Assert.Equal(48, dots.Count);
        Assert.StartsWith("draw 982.7,573.5 5×5 ", dots[0]);
        // The first arc has 14 amber dots lit, the second only 1 lit, and all 16 of the shield arc
        // are blue.
        Assert.Equal(14, dots.Take(16).Count(d => d.EndsWith("rgba(1,0.75,0.25,0.9)")));
        Assert.Equal(1, dots.Skip(16).Take(16).Count(d => !d.EndsWith("rgba(0,0,0,0.35)")));
        Assert.Equal(16, dots.Skip(32).Count(d => d.EndsWith("rgba(0.5,0.85,1,0.9)")));
        Play("wait 600");
        // After 600 idle steps nothing is drawn at all.
        Assert.Empty(Dots());
    }

    [Fact]
    public void NothingIsDrawnWhenTheHudIsOffOrThePlayerIsDead()
    {
        Play("hold utility 1", "wait 10");
        Assert.NotEmpty(Dots());
        Plugin.ShowHud.Value = false;
        try
        {
            Play("wait 10");
            Assert.Empty(Dots());
        }
        finally
        {
            Plugin.ShowHud.Value = true;
        }
        // At zero health the HUD is hidden even though ShowHud is on.
        Player.healthComponent.health = 0f;
        Play("wait 10");
        Assert.Empty(Dots());
    }
}
