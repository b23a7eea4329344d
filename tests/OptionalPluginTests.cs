using System;
using System.IO;
using Dawn;
using RE4Company;
using UnityEngine;

// Jobs 36, 37 and 33's loot: the optional plug-ins' stand-ins loaded beside the plug-in, or neither.
public class OptionalPluginTests
{
    static (Example.World world, string log) Start(params string[] with)
    {
        Example.World world = null;
        string log = Host.Logged(() => world = Host.Start(o => o.With.AddRange(with)));
        return (world, log);
    }
    static GanadoEnemy Villager(Example.World world, float x) => GanadoPrefab.SpawnFactionTest(world.Local.transform.position + new Vector3(x, 0, 1.5f), 180, GanadoFaction.Village, VillageWeapon.None);

    [Fact]
    public void CompanionDirectorCarriesHitsAndTakesLoot()
    {
        var (world, log) = Start("companion");
        Assert.Contains("Optional RE4 Gameplay hit-region, kick and stagger-prompt integration installed.", log);
        Assert.Equal(3, world.Plugin.StartingHealth);
        var first = Villager(world, 0); world.Run(.2f);
        // The plug-in's prefixes on the director: a shot of 28 lands as 1 x 0.25 x 2, the knife as 1.
        Assert.True(world.Hit(28)); Assert.Equal(2.5f, world.Inspect(first).health);
        Assert.True(world.Hit(1, melee: true)); Assert.Equal(1.5f, world.Inspect(first).health);
        world.Hit(280); world.Run(.5f);
        var second = Villager(world, 1); world.Run(.2f);
        world.Hit(280); world.Run(.5f);
        Assert.True(first.isEnemyDead && second.isEnemyDead);
        // The original table's first two rolls: no drop, then a flash grenade where the second fell.
        var drop = Assert.Single(Director.Instance.World.Loot);
        Assert.Equal(("Flash grenade", 1), (drop.Kind, drop.Count));
        Assert.True(Vector3.Distance(drop.Position, second.transform.position) < .01f);
    }

    [Fact]
    public void DawnLibDefinesEachPoolsEnemyType()
    {
        var (world, log) = Start("dawnlib");
        Assert.Contains("DawnLib: registered", log);
        foreach (var pool in new[] { GanadoPool.Day, GanadoPool.Mob, GanadoPool.Colmillos, GanadoPool.Garrador })
        {
            var info = GanadoPrefab.TypeFor(pool).GetDawnInfo();
            Assert.Equal("re4enemies:ganado_" + pool.ToString().ToLowerInvariant(), info.Key.ToString());
            Assert.Contains(DawnLibTags.IsExternal, info.Tags);
        }
    }

    [Fact]
    public void WithNeitherHitsStayNativeAndNothingDrops()
    {
        var (world, log) = Start();
        Assert.Contains("RE4 Gameplay absent: native hit forwarding remains available; supply drops unavailable.", log);
        Assert.DoesNotContain("DawnLib", log);
        Assert.Equal(6, world.Plugin.StartingHealth);
        var enemy = Villager(world, 0); world.Run(.2f);
        Assert.True(world.Hit(1)); world.Run(.1f);
        Assert.Equal(5f, world.Inspect(enemy).health);
        Assert.Null(GanadoPrefab.TypeFor(GanadoPool.Day).GetDawnInfo());
    }
}
