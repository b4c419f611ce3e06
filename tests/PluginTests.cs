using System.Collections.Generic;
using System.IO;
using System.Linq;
using EngiArsenal;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The plugin is loaded once, as the example loads it, in a folder with no config; each test plays a new run.</summary>
public abstract class PluginTest
{
    protected const string Cfg = "BepInEx/config/com.engiarsenal.cfg";
    protected static readonly List<string> Out = new List<string>();
    protected static readonly List<string> LoadOutput;

    static PluginTest()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Engine.Output = Out.Add;
        Host.Load();
        LoadOutput = Out.ToList();
    }

    protected PluginTest() => Host.NewRun();

    protected static CharacterBody Player => Host.Player;
    protected static int Stacks => Player.GetBuffCount(ContentManager.content.buffDefs[0]);
    protected static float Health => Player.healthComponent.health;

    /// <summary>Plays the example's commands and returns the lines they wrote.</summary>
    protected static List<string> Play(params string[] commands)
    {
        Out.Clear();
        foreach (string c in commands) Host.Run(c);
        return Out.ToList();
    }

    /// <summary>Starts the plugin again with the Engineer's prefab missing, so only its config and checks run.</summary>
    protected static List<string> LoadWithoutEngineer()
    {
        const string key = "RoR2/Base/Engi/EngiBody.prefab";
        Object engi = Addressables.assets[key];
        Addressables.assets.Remove(key);
        var host = new GameObject("BepInEx_Manager");
        Out.Clear();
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
        Assert.Equal(37, cfg.Count(line => !line.StartsWith("#") && line.Contains(" = ")));
        Assert.Equal(new[] { "[Twin Guns]", "[Jetpack]", "[HUD]", "[Personal Shield]", "[Cannon Turret]", "[Internal]" }, cfg.Where(line => line.StartsWith("[")));
        Assert.Contains("ConfigVersion = 2", cfg);
    }

    [Fact]
    public void OldConfigIsMigratedOnce()
    {
        string home = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        try
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText(Cfg, "[Jetpack]\nBurnMaxHeight = 9\nBurnRadiusHigh = 7\n[Twin Guns]\nDamagePerShot = 1.5\n[Old]\nRemoved = 1\n");
            LoadWithoutEngineer();
            string cfg = File.ReadAllText(Cfg);
            Assert.Contains("BurnMaxHeight = 5\n", cfg);
            Assert.Contains("BurnRadiusHigh = 4\n", cfg);
            Assert.Contains("DamagePerShot = 1.5\n", cfg);
            Assert.Contains("ConfigVersion = 2\n", cfg);
            Assert.DoesNotContain("Removed", cfg);
            File.WriteAllText(Cfg, cfg.Replace("BurnMaxHeight = 5", "BurnMaxHeight = 9"));
            LoadWithoutEngineer();
            Assert.Contains("BurnMaxHeight = 9\n", File.ReadAllText(Cfg));
        }
        finally
        {
            Directory.SetCurrentDirectory(home);
            LoadWithoutEngineer();
        }
    }

    [Fact]
    public void MissingEngineerAddsNothing()
    {
        List<string> lines = LoadWithoutEngineer();
        Assert.Equal(new[] { "[Error  :EngiArsenal] Could not find the Engineer, no skills were added." }, lines.Where(l => l.StartsWith("[Error")));
        Assert.DoesNotContain(lines, l => l.Contains("loaded"));
        Assert.Equal(2, Player.skillLocator.primary.skillFamily.variants.Length);
    }
}
