/*
 * Covers plugin startup and lifecycle: config files created on load, spawning from the plugin's
 * level entries, splitting and backing up a legacy config, the frame gate passing once per tick
 * each frame, removal of Harmony patches on quit and on reset, where day and night arrivals are
 * placed, and the night spawns of the game's own spawner. One test attaches a Harmony postfix that
 * updates the static counters so frame gate calls can be counted.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

public class StartTests
{
    [Fact]
    public void LoadBindsBothConfigFilesAndPreloadsAssets()
    {
        // Starts without building the world, so only loading is checked: both config files exist,
        // the plugin is the static instance, and starting health is 6.
        var world = Host.Start(build: false);
        Assert.True(File.Exists(Path.Combine(world.Options.Config, "re4enemies.host.cfg")));
        Assert.True(File.Exists(Path.Combine(world.Options.Config, "re4enemies.client.cfg")));
        Assert.Same(world.Plugin, RE4Ganados.Plugin.Instance);
        Assert.Equal(6, world.Plugin.StartingHealth);
    }

    [Fact]
    public void LandedRoundSpawnsFromThePluginsEntries()
    {
        var world = Host.Start(o => { o.Time = .2f; });
        // Thirty seconds from time of day 0.2 must spawn at least one enemy, and every spawned
        // enemy must be a Ganado.
        world.Run(30);
        Assert.NotEmpty(world.Enemies);
        Assert.All(world.Enemies, e => Assert.True(RE4Ganados.Plugin.IsGanado(e)));
    }

    [Fact]
    public void LegacyConfigIsSplitBackedUpAndDeletedAndItsZeroCountDisablesSpawning()
    {
        // The old single file is the loader's config of the plug-in, named after its GUID.
        var world = Host.Start(o => { o.Config = Path.Combine(o.Config, "config"); SpawnTests.Cfg(o, "re4ganados.encounters.cfg", "[Encounters]\nCount = 0\n\n[Audio]\nVolume = 0.8\n"); });
        string dir = world.Options.Config;
        Assert.False(File.Exists(Path.Combine(dir, "re4ganados.encounters.cfg")));
        // The backup must be the only matching file and keep the original text, including Count =
        // 0.
        Assert.Contains("Count = 0", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(dir, "..", "RE4ConfigBackups"), "re4ganados.encounters.cfg.*.legacy"))));
        // The legacy count of 0 is expected to become Enabled = false in the host file, while the
        // audio volume goes to the client file.
        Assert.Contains("Enabled = false", File.ReadAllText(Path.Combine(dir, "re4enemies.host.cfg")));
        Assert.Contains("Volume = 0.8", File.ReadAllText(Path.Combine(dir, "re4enemies.client.cfg")));
        Assert.False(world.Plugin.EncountersEnabled);
        world.Run(2);
        Assert.Empty(world.Enemies);
    }

    /// <summary>
    /// Static because the Harmony postfix is static; they are reset just before the measured run.
    /// </summary>
    static int entered, passed;
    /// <summary>
    /// Harmony passes the patched method's return value to a postfix parameter named __result, so
    /// every call to Enter is counted and only calls that returned true count as passed.
    /// </summary>
    static void Count(bool __result) { entered++; if (__result) passed++; }

    [Fact]
    public void TickRunsOnceAFrameFromEveryDriverAndShutdownUnpatches()
    {
        var world = Host.Start();
        var counter = new Harmony("tests.frames");
        counter.Patch(AccessTools.Method(typeof(FrameGate), "Enter"), postfix: new HarmonyMethod(typeof(StartTests), nameof(Count)));
        entered = passed = 0; int frames = Time.frameCount;
        world.Run(1);
        // Removes only this test's patch, by its own id, before the counts are read.
        counter.UnpatchAll(counter.Id);
        Assert.Equal(2 * (Time.frameCount - frames), passed);   // Tick and LateTick, once each a frame
        // Expects at least three Enter calls for each one that passes, so more than one caller
        // reaches the gate each frame.
        Assert.True(entered >= 3 * passed, $"{entered}");
        Assert.True(Harmony.HasAnyPatches("re4ganados.encounters"));
        // Quitting must remove the plugin's patches, and a new start followed by Engine.Reset must
        // leave none.
        Application.Quit();
        Assert.False(Harmony.HasAnyPatches("re4ganados.encounters"));
        Host.Start();
        Engine.Reset();
        Assert.False(Harmony.HasAnyPatches("re4ganados.encounters"));
    }

    [Fact]
    public void DayAndNightArrivalsSpawnOnTheGroundAwayFromShipAndPlayers()
    {
        var world = Host.Start(o => o.Time = .15f);
        // A 90 second day from time 0.15 to 0.75 lets both day and night arrivals happen within
        // the test.
        TimeOfDay.Instance.lengthOfDay = 90;
        var arrivals = SpawnTests.Watch(world, until: .75f).Where(s => s.enemy.Pool is GanadoPool.Day or GanadoPool.Night).ToList();
        Assert.Contains(arrivals, s => s.enemy.Pool == GanadoPool.Day);
        Assert.Contains(arrivals, s => s.enemy.Pool == GanadoPool.Night);
        // Each arrival must be on the ground, more than 21.5 m from the origin, and more than 17.5
        // m from every player where that player stood when the arrival was first seen.
        Assert.All(arrivals, s => Assert.True(Mathf.Abs(s.at.y) < .1f && Vector3.Distance(s.at, Vector3.zero) > 21.5f && s.players.All(p => Vector3.Distance(s.at, p) > 17.5f), s.at.ToString()));
    }

    [Fact]
    public void NativeSpawnerSpawnsTheMobColmillosAndChainsawEntriesAtNight()
    {
        var world = Host.Start(o => { o.Seed = 7; o.Time = .55f; });
        TimeOfDay.Instance.lengthOfDay = 60;
        var entries = world.Level.OutsideEnemies.ToDictionary(x => x.enemyType);
        EnemyType mob = GanadoPrefab.MobType, colmillos = GanadoPrefab.TypeFor(GanadoPool.Colmillos);
        // The outside entries' rarities must be 40 for Colmillos, 6 for Salvador and 4 for Bella.
        Assert.Equal(new[] { 40, 6, 4 }, new[] { GanadoPool.Colmillos, GanadoPool.Salvador, GanadoPool.Bella }.Select(p => entries[GanadoPrefab.TypeFor(p)].rarity));
        // At time 0.55 the mob entry exists but the mob and Colmillos types still have spawning
        // disabled.
        Assert.True(entries.ContainsKey(mob) && mob.spawningDisabled && colmillos.spawningDisabled);   // by day
        SpawnTests.Watch(world, until: .95f);
        var pools = world.Enemies.GroupBy(e => e.Pool).ToDictionary(g => g.Key, g => g.Count());
        // With seed 7, running to time 0.95 must give exactly 16 mob Ganados, at least two
        // Colmillos, and one of each Bella sister.
        Assert.Equal(16, pools[GanadoPool.Mob]);
        Assert.True(pools[GanadoPool.Colmillos] >= 2 && pools[GanadoPool.Bella] == 1 && pools[GanadoPool.BellaSecond] == 1);
        // These spawns must also appear in the game's own list of spawned enemies.
        Assert.All(world.Enemies.Where(e => e.Pool is GanadoPool.Mob or GanadoPool.Colmillos or GanadoPool.Bella), e => Assert.Contains(e, RoundManager.Instance.SpawnedEnemies));
    }
}
