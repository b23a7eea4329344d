/*
 * Integration tests that start a simulated host world, spawn enemies through each entry point or
 * through key chords, and step frames to check registration, brain state, level entries taken from
 * config, faction visuals and where test spawns land. `Get` reads any instance field by
 * reflection, so tests can check spawn fields and the plugin's private visuals. `Cfg` writes a
 * config file while the world is being set up. `Watch` steps frames and records each enemy the
 * first time it appears, together with its position and the positions of all players at that
 * moment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using UnityEngine;

public class SpawnTests
{
    /// <summary>
    /// Looks the field up on the runtime type by exact name, public or not; a missing field makes
    /// GetField return null and the call throw, and a wrong T makes the cast throw.
    /// </summary>
    internal static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    /// <summary>
    /// Creates the config directory first because File.WriteAllText does not create missing
    /// directories; the tests call it from the Host.Start options callback.
    /// </summary>
    internal static void Cfg(Options o, string file, string text) { Directory.CreateDirectory(o.Config); File.WriteAllText(Path.Combine(o.Config, file), text); }
    // Runs until the clock passes `until` (or `seconds` pass), noting each new enemy where it first stands, with the players then.
    internal static List<(GanadoEnemy enemy, Vector3 at, Vector3[] players)> Watch(World world, float until = 1, float seconds = 1e4f)
    {
        var seen = new List<(GanadoEnemy, Vector3, Vector3[])>();
        // Stops at whichever comes first: `seconds` of world time past the start, or the
        // normalized time of day reaching `until`; the defaults leave only the day's end as the
        // real limit.
        for (float end = world.Elapsed + seconds; world.Elapsed < end && TimeOfDay.Instance.normalizedTimeOfDay < until;)
        {
            world.Frame();
            // The list starts empty on each call, so the first frame records every enemy already
            // present, not only new arrivals; the player positions are copied into an array on
            // that frame.
            foreach (var e in world.Enemies.Where(e => seen.All(s => s.Item1 != e))) seen.Add((e, e.transform.position, world.Players.Select(p => p.transform.position).ToArray()));
        }
        return seen;
    }
    /// <summary>
    /// Looks up the plugin's private `visuals` map by the enemy's network id.
    /// </summary>
    static object Visual(World world, GanadoEnemy e) => Get<IDictionary>(world.Plugin, "visuals")[e.NetworkObjectId];

    [Theory]
    [InlineData("Spawn")] [InlineData("SpawnPlaga")] [InlineData("SpawnTest")] [InlineData("SpawnChainsaw")] [InlineData("SpawnRegeneratorTest")] [InlineData("SpawnFactionTest")]
    public void EachSpawnPathGivesARegisteredEnemyTheHostBrainTicks(string path)
    {
        var world = Host.Start();
        var at = new Vector3(0, 0, -60);
        // Each arm yields the spawned enemy, the pool that path should give it, and a check on the
        // field that path sets; the default arm is the SpawnFactionTest row, and only Spawn
        // returns a GameObject that needs GetComponent.
        var (e, pool, fields) = path switch
        {
            "Spawn" => (GanadoPrefab.Spawn(at, 0, GanadoPool.Day).GetComponent<GanadoEnemy>(), GanadoPool.Day, (Func<GanadoEnemy, bool>)(e => true)),
            "SpawnPlaga" => (GanadoPrefab.SpawnPlaga(at, 0, PlagaForm.Blade), GanadoPool.Night, e => Get<PlagaForm>(e, "InitialPlaga") == PlagaForm.Blade),
            "SpawnTest" => (GanadoPrefab.SpawnTest(at, 0, PlagaForm.Spider), GanadoPool.Night, e => Get<PlagaForm>(e, "TestPlaga") == PlagaForm.Spider),
            "SpawnChainsaw" => (GanadoPrefab.SpawnChainsaw(at, 0, GanadoPool.Salvador), GanadoPool.Salvador, e => e.Loadout == VillageWeapon.Chainsaw),
            "SpawnRegeneratorTest" => (GanadoPrefab.SpawnRegeneratorTest(at, 0, true), GanadoPool.Regenerator, e => Get<bool>(e, "IronMaiden")),
            _ => (GanadoPrefab.SpawnFactionTest(at, 0, GanadoFaction.Soldier, VillageWeapon.StunRod), GanadoPool.Night, e => e.Faction == GanadoFaction.Soldier && e.Loadout == VillageWeapon.StunRod),
        };
        // One second of frames gives the spawn time to register and its brain time to tick before
        // the checks.
        world.Run(1);
        Assert.True(e.IsSpawned && Plugin.IsGanado(e) && e.Pool == pool && fields(e));
        Assert.Contains(e, world.Enemies);
        // A state other than "unbuilt" shows the host brain was built and ticked.
        Assert.NotEqual("unbuilt", world.Inspect(e).state);
    }

    [Fact]
    public void LandingPutsIndoorEntriesInTheLevelAndTheIndoorSpawnerSpawnsAnIronMaiden()
    {
        // Leaves Regenerator as the only indoor pool with weight and sets the Iron Maiden share to
        // 100 percent.
        var world = Host.Start(o => Cfg(o, "re4enemies.host.cfg", "[Spawning]\nRegenerator weight = 50\nArmadura weight = 0\nGarrador weight = 0\nIndoor Ganado weight = 0\nIndoor spider weight = 0\n[Indoor enemies]\nIronMaidenPercent = 100\n"));
        var rarity = world.Level.Enemies.ToDictionary(x => x.enemyType, x => x.rarity);
        // The configured weight of 50 is expected to appear as a rarity of 100 on the level's
        // Regenerator entry.
        Assert.Equal(100, rarity[GanadoPrefab.TypeFor(GanadoPool.Regenerator)]);
        // Zero-weight pools must keep a rarity of 0 and also have their enemy type's spawning
        // disabled.
        Assert.All(new[] { GanadoPool.Armadura, GanadoPool.Garrador, GanadoPool.Facility, GanadoPool.IndoorParasite }, p => Assert.True(rarity[GanadoPrefab.TypeFor(p)] == 0 && GanadoPrefab.TypeFor(p).spawningDisabled));
        world.Run(1);
        // Exactly one enemy must exist after a second, and it must be indoors, come from the
        // Regenerator pool and be an Iron Maiden.
        var e = Assert.Single(world.Enemies);
        Assert.True(e.Pool == GanadoPool.Regenerator && Get<bool>(e, "IronMaiden") && Plugin.IsGanado(e) && !e.isOutside);
        Assert.StartsWith("Reg", world.Inspect(e).state);
    }

    [Fact]
    public void FactionTestSoldierAndZealotGetARiggedModelTheirGearAndWeapon()
    {
        var world = Host.Start();
        // Spawns the two faction tests 10 m apart so each gets its own visual.
        var both = new[] { GanadoPrefab.SpawnFactionTest(new Vector3(-5, 0, -60), 0, GanadoFaction.Soldier, VillageWeapon.StunRod), GanadoPrefab.SpawnFactionTest(new Vector3(5, 0, -60), 0, GanadoFaction.Zealot, VillageWeapon.Scythe) };
        world.Run(.5f);
        Assert.All(both, e =>
        {
            var v = Visual(world, e);
            // The visual's root object is named with the faction's prefix, which shows the faction
            // model was chosen.
            Assert.StartsWith(GanadoFactionRules.Prefix(e.Faction), Get<GameObject>(v, "Root").name);
            Assert.True(Get<Re4Rig>(v, "Rig") != null && Get<object>(v, "FactionGear") != null && Get<GanadoWeapon>(v, "Weapon") != null);
        });
    }

    [Fact]
    public void FactionTestRowsAreFactionsAndWeaponsTheRulesAccept()
        => Assert.All(Enumerable.Range(0, FactionTestRules.Count).Select(FactionTestRules.At), r => Assert.True(GanadoFactionRules.Valid(GanadoPool.Night, r.Faction, r.Weapon, 0) && GanadoLoadouts.Valid(r.Weapon), r.ToString()));

    [Theory]
    [InlineData("F9+F10", "Spawned test Iron Maiden", "guaranteed Blade Plaga", GanadoPool.Regenerator, GanadoPool.Night)]
    [InlineData("F9+F11", "Spawned test Zealot / Flail", "Spawned Dr. Salvador", GanadoPool.Night, GanadoPool.Salvador)]
    [InlineData("F9+F12", "Spawned two Colmillos", "Spawned two Colmillos", GanadoPool.Colmillos, GanadoPool.Colmillos)]
    public void ChordSpawnsInFrontOfTheShipWithItsTipOnceASecond(string keys, string tip, string tip2, GanadoPool pool, GanadoPool pool2)
    {
        // Declared outside the lambda because Host.Logged runs it and returns only the captured
        // log text.
        List<(GanadoEnemy enemy, Vector3 at, Vector3[] players)> first = null, later = null;
        string log = Host.Logged(() =>
        {
            // Presses the chord at 1, 1.5 and 2.2 seconds, starting at time of day 0.1.
            var world = Host.Start(o => { o.Time = .1f; o.Keys.AddRange([(1, keys), (1.5f, keys), (2.2f, keys)]); });
            // Keeps only enemies first seen within 30 m of the origin, which drops the world's
            // other spawns.
            first = Watch(world, seconds: 2).Where(s => s.at.magnitude < 30).ToList();
            later = Watch(world, seconds: .5f).Where(s => s.at.magnitude < 30).ToList();
        });
        // Orders both lists, so the two expected pools can arrive in either order; for F9+F12 both
        // are Colmillos.
        Assert.Equal(new[] { pool, pool2 }.Order(), first.Select(s => s.enemy.Pool).Order());
        // Every test spawn must stand on the ground in a 6 m by 9 m patch between 12 and 18 m
        // along negative z.
        Assert.All(first, s => Assert.True(s.at.z is > -18 and < -12 && Mathf.Abs(s.at.x) < 4.5f && Mathf.Abs(s.at.y) < .1f, s.at.ToString()));
        Assert.Contains("[Tip] Ganado test: " + tip, log);
        Assert.Contains(tip2, log);
        Assert.NotEmpty(later);
    }

    [Fact]
    public void ChordsRefuseBeforeTheShipHasLanded()
    {
        string log = Host.Logged(() =>
        {
            // Presses all four keys at once, one second in.
            var world = Host.Start(o => o.Keys.Add((1, "F9+F10+F11+F12")));
            // Set after Host.Start, so every chord press finds the ship not yet landed.
            StartOfRound.Instance.shipHasLanded = false;
            world.Run(1.5f);
            Assert.DoesNotContain(world.Enemies, e => e.transform.position.magnitude < 30);
        });
        // Splitting on the tip gives one more piece than the number of matches, so the refusal
        // must be logged exactly four times.
        Assert.Equal(4, log.Split("[Tip] Ganado test: Land the ship before spawning a test Ganado.").Length - 1);
    }
}
