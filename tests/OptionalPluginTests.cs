using System;
using System.IO;
using System.Linq;
using Dawn;
using RE4Company;
using UnityEngine;

// Jobs 30, 36, 37 and the companion's parts of 23, 32, 33 and 35: the optional plug-ins' stand-ins loaded beside the plug-in, or neither.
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

    // The companion's knife on faction Ganados. A torso blow on the armoured soldier (native type 24, ids 8 mod 9) is
    // quartered as the torso's armour asks. A swing that starts inside the shield strikes the plank it touches, not one
    // picked by the world's origin, so the same swing breaks the same plank on either side of it.
    [Fact]
    public void KnifeMeetsTheArmourAndShieldPlankItTouches()
    {
        (Example.World, GanadoEnemy) Close(GanadoFaction faction, VillageWeapon weapon, Func<ulong, bool> id, float z)
        {
            var (world, _) = Start("companion"); world.Run(.2f);
            var at = world.Local.transform.position;
            GanadoEnemy enemy;
            do enemy = GanadoPrefab.SpawnFactionTest(at + new Vector3(20, 0, 0), 0, faction, weapon); while (!id(enemy.NetworkObjectId));
            enemy.transform.SetPositionAndRotation(at + new Vector3(0, 0, z), Quaternion.Euler(0, z > 0 ? 180 : 0, 0)); world.Run(.2f);
            return (world, enemy);
        }
        float Torso(bool armoured)
        {
            var (world, soldier) = Close(GanadoFaction.Soldier, VillageWeapon.Hammer, id => id % 9 == 8 == armoured, -.5f);
            Assert.True(world.Hit(1, melee: true)); world.Run(.1f);
            return world.Inspect(soldier).health;
        }
        Assert.True(Torso(true) > Torso(false));
        uint Plank(float z)
        {
            var (world, zealot) = Close(GanadoFaction.Zealot, VillageWeapon.Flail, id => (id / 3 & 1) != 0, z);
            var brain = Host.Brain(world, zealot);
            for (int i = 0; i < 8 && (brain.Anatomy & GanadoFactionRules.Planks) == 0; i++) { world.Hit(1, melee: true); world.Run(.1f); }
            return brain.Anatomy & GanadoFactionRules.Planks;
        }
        uint broken = Plank(1.5f);
        Assert.NotEqual(0u, broken); Assert.Equal(broken, Plank(-1.5f));
    }

    // Job 30: a villager targets the NPC beside the player, lifts it and carries it to an exit, where it is lost.
    [Fact]
    public void VillagerLiftsTheCompanionNpcAndCarriesItToAnExit()
    {
        var (world, _) = Start("companion"); world.Run(.5f);
        var npc = AshleyCompanion.EnemyTarget(); var start = npc.transform.position;
        var villager = GanadoPrefab.SpawnFactionTest(start + new Vector3(0, 0, -8), 0, GanadoFaction.Village, VillageWeapon.None);
        var seen = new System.Collections.Generic.HashSet<string>();
        for (float end = world.Elapsed + 20; world.Elapsed < end && !npc.isPlayerDead;) { world.Frame(); seen.Add(world.Inspect(villager).state); }
        Assert.Superset(new System.Collections.Generic.HashSet<string> { "AshleyLift", "AshleyCarry", "AshleyExit" }, seen);
        Assert.True(npc.isPlayerDead && Vector3.Distance(npc.transform.position, start) > 5);
    }

    // The companion's thrown items through its consumable hook: a flash kills a Plaga that is out, a hand grenade's blast a villager.
    [Fact]
    public void CompanionsFlashKillsAnExposedPlagaAndItsGrenadeAVillager()
    {
        var (world, _) = Start("companion");
        var enemy = GanadoPrefab.SpawnTest(world.Local.transform.position + new Vector3(-3, 0, 10), 180, PlagaForm.Blade);
        world.Run(.5f); world.Hit(280); world.Run(2);
        Assert.Equal(PlagaForm.Blade, Host.Brain(world, enemy).Plaga);
        world.Throw("flash"); world.Run(.5f);
        Assert.True(enemy.isEnemyDead);
        var villager = Villager(world, -3); world.Run(.2f);
        world.Throw("grenade"); world.Run(.1f);
        Assert.Equal("DeadBlownBack", world.Inspect(villager).state);
    }

    // Job 35 with the companion: the held player's camera takes the holder's view.
    [Fact]
    public void HeldPlayersCameraTakesTheHoldersView()
    {
        var (world, _) = Start("companion");
        var villager = GanadoPrefab.SpawnFactionTest(world.Local.transform.position + new Vector3(-2, 0, 6), 180, GanadoFaction.Village, VillageWeapon.None);
        var eye = world.Local.gameplayCamera.transform;
        for (float end = world.Elapsed + 8; world.Elapsed < end && !world.Plugin.Grabbed(world.Local);) world.Frame();
        world.Run(.5f);
        var view = CombatImpact.CaptureCamera(world.Local.actualClientId);
        Assert.True(Vector3.Distance(world.Local.transform.TransformPoint(view[1]), eye.position) < .01f);
        Assert.True(Vector3.Dot(eye.forward, (view[0] - eye.position).normalized) > .99f);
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
