using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using Random = UnityEngine.Random;

// The special enemies' jobs (22, 24-29), each from a spawn to its result in the example's world.
public class SpecialJobTests
{
    // A fresh world with seeded rolls and the game's own hourly spawns off, so only the test's enemy acts.
    static World Start(Action<Options> set = null, int seed = 1)
    {
        var world = Host.Start(set);
        Random.InitState(seed); RoundManager.Instance.currentMaxInsidePower = RoundManager.Instance.currentMaxOutsidePower = 0;
        return world;
    }

    // Runs the world, giving each frame's time to the player's part first; returns the states the enemy went through.
    static HashSet<string> Watch(World world, GanadoEnemy enemy, float seconds, Action<float> each = null)
    {
        var seen = new HashSet<string>();
        for (float end = world.Elapsed + seconds; world.Elapsed < end && enemy != null;) { each?.Invoke(world.Elapsed); world.Frame(); seen.Add(world.Inspect(enemy).state); }
        return seen;
    }

    static void Step(World world, Vector3 to) => world.Local.transform.position += Vector3.ClampMagnitude(to - world.Local.transform.position, .3f);

    static bool Shoot(World world, Vector3 at) => RE4Company.Controller.SendCombat(world.Local, at - RE4Company.Controller.CombatOrigin(world.Local), 1, false);

    // Dr. Salvador and a Bella sister: the catch leaves 1 HP, then the hold kills unless Q is mashed.
    // The player stands on a 0.2 m step, where the saw's critical grab cannot line up.
    [Theory]
    [InlineData(GanadoPool.Salvador, false)]
    [InlineData(GanadoPool.Bella, true)]
    public void ChainsawCatchesAtOneHealthThenKillsUnlessBrokenFree(GanadoPool pool, bool mash)
    {
        var world = Start(o => { if (mash) o.Keys.AddRange(Enumerable.Range(0, 80).Select(i => (i / 10f, "Q"))); });
        world.Local.transform.position += Vector3.up * .2f;
        GanadoPrefab.SpawnChainsaw(world.Local.transform.position + new Vector3(0, -.2f, 3), 180, pool);
        while (world.Elapsed < 6 && world.Local.health > 1) world.Frame();
        Assert.Equal(1, world.Local.health);
        world.Run(2);
        Assert.Equal(mash, !world.Local.isPlayerDead);
    }

    // Colmillos: a player standing still is pounced on, caught and held, then lashed to death; shot at, it flinches and dodges.
    [Fact]
    public void ColmillosPounceHoldLashAndDodge()
    {
        var world = Start(seed: 5);
        var dog = GanadoPrefab.Spawn(world.Local.transform.position + new Vector3(0, 0, 12), 180, GanadoPool.Colmillos).GetComponent<GanadoEnemy>();
        var seen = Watch(world, dog, 17);
        Assert.Superset(new HashSet<string> { "DogPounce", "DogCatch", "DogHold", "DogRelease", "DogLash", "DogLashHold" }, seen);
        Assert.True(world.Local.isPlayerDead);
        world = Start(o => { o.With.Add("companion"); o.Hits.AddRange(Enumerable.Range(1, 8).Select(i => (i * 1.5f, 1, (string)null))); });
        dog = GanadoPrefab.Spawn(world.Local.transform.position + new Vector3(0, 0, 12), 180, GanadoPool.Colmillos).GetComponent<GanadoEnemy>();
        Assert.Superset(new HashSet<string> { "DogFlinch", "DogDodge" }, Watch(world, dog, 13));
    }

    // Garrador: a player running circles round it is heard; once it has hunted him a while it charges at where he
    // stands by the wall, sticks its claw in the wall, pulls free and claws him.
    [Fact]
    public void GarradorHearsChargesSticksInTheWallAndClaws()
    {
        var world = Start(o => o.At = new Vector3(157, 0, 151.5f));
        world.Local.isSprinting = true;
        var center = new Vector3(160, 0, 151.5f);
        var garrador = GanadoPrefab.Spawn(center, 270, GanadoPool.Garrador).GetComponent<GanadoEnemy>();
        var seen = Watch(world, garrador, 32, t =>
        {
            if (t < 16) world.Local.transform.position = center - new Vector3(Mathf.Cos(t * 2.73f), 0, Mathf.Sin(t * 2.73f)) * 3.3f;
            else Step(world, new Vector3(153 + Mathf.Sin(t * 8) * 1.2f, 0, 153.4f));
        });
        Assert.Superset(new HashSet<string> { "GarradorInvestigate", "GarradorCharge", "GarradorRecover" }, seen);
        Assert.True(world.Local.health < 100);
    }

    // Regenerator: a forearm shot off regrows; in the companion's thermal view its weak points show, and shooting them kills it.
    // The player stands on the ledge, out of its reach.
    [Fact]
    public void RegeneratorRegrowsALimbAndDiesToItsWeakPoints()
    {
        var world = Start(o => { o.At = new Vector3(175, 0, 162.3f); o.With.Add("companion"); });
        world.Local.transform.rotation = Quaternion.Euler(0, 180, 0);
        var gun = RE4Company.Session.Instance.For(0); gun.Weapon = 9;
        var regenerator = GanadoPrefab.SpawnRegeneratorTest(new Vector3(175, 0, 157), 0, false);
        world.Run(5);
        Assert.True(Shoot(world, regenerator.GetComponentsInChildren<Collider>().First(c => c.name == "Left forearm").bounds.center));
        Assert.Contains("RegGrowArm", Watch(world, regenerator, 18));
        gun.Thermal = true;
        var seen = Watch(world, regenerator, 8, t =>
        {
            var marks = regenerator.GetComponentsInChildren<Transform>().Where(m => m.name == "regenerator_weak").ToArray();
            if (marks.Length > 0 && Time.frameCount % 30 == 0) Shoot(world, marks[0].position);
        });
        Assert.Contains("RegDead", seen);
    }

    // A Regenerator's catch holds the player, an Iron Maiden's impales him: the long catch's hand reaches him where he stands.
    [Theory]
    [InlineData(false, "RegHold")]
    [InlineData(true, "RegImpale")]
    public void RegeneratorCatchesAndIronMaidenImpales(bool ironMaiden, string caught)
    {
        var world = Start(o => o.At = new Vector3(160, 0, 146));
        var regenerator = GanadoPrefab.SpawnRegeneratorTest(new Vector3(160, 0, 140), 0, ironMaiden);
        var seen = Watch(world, regenerator, 7);
        Assert.Superset(new HashSet<string> { "RegLongCatch", "RegPull", caught }, seen);
        Assert.True(world.Local.health < 100);
    }

    // Armadura: frozen in the flashlight's beam; a head shot there breaks its armour once the light is off, and a flash kills
    // the bared core.
    [Fact]
    public void ArmaduraFreezesInTheBeamAndItsCoreDiesToAFlash()
    {
        var world = Start(o => { o.At = new Vector3(160, 0, 146); o.With.Add("companion"); o.Grenades.Add(8); });
        world.Local.transform.rotation = Quaternion.Euler(0, 180, 0);
        var armadura = GanadoPrefab.Spawn(new Vector3(160, 0, 138), 0, GanadoPool.Armadura).GetComponent<GanadoEnemy>();
        Assert.Equal(new HashSet<string> { "ArmorFrozen" }, Watch(world, armadura, 1));
        Assert.True(Shoot(world, armadura.transform.position + Vector3.up * 2.1f));
        Assert.Equal(new HashSet<string> { "ArmorFrozen" }, Watch(world, armadura, 2));
        world.Flashlight.isBeingUsed = false;
        var seen = Watch(world, armadura, 6);
        Assert.Superset(new HashSet<string> { "ArmorHead", "ArmorRun", "ArmorDead" }, seen);
    }

    // Armadura: head shots, or body shots that take it below half health, bare its core; the core's strike (mode 5)
    // then hurts the standing player in its first attack, the core's neck turning to a player off to the side.
    [Theory]
    [InlineData(2.1f, 0f)]
    [InlineData(1.2f, 0f)]
    [InlineData(2.1f, 40f)]
    public void ArmaduraWithItsCoreBaredAttacksWithTheCore(float shotHeight, float side)
    {
        var world = Start(o => { o.At = new Vector3(160, 0, 146); o.With.Add("companion"); });
        world.Flashlight.isBeingUsed = false;
        world.Local.transform.rotation = Quaternion.Euler(0, 180, 0);
        var armadura = GanadoPrefab.Spawn(new Vector3(160, 0, 142), 0, GanadoPool.Armadura).GetComponent<GanadoEnemy>();
        world.Run(.5f);
        var brain = Host.Brain(world, armadura);
        for (int i = 0; i < 20 && (brain.Anatomy & 0x10000) == 0 && brain.State != GanadoState.ArmorHeavy; i++) { Shoot(world, armadura.transform.position + Vector3.up * shotHeight); world.Run(1); }
        world.Local.transform.position = armadura.transform.position + Quaternion.Euler(0, side, 0) * (world.Local.transform.position - armadura.transform.position);
        int health = world.Local.health; bool struck = false, attacked = false, after = false;
        var seen = Watch(world, armadura, 12.5f, t =>
        {
            bool attacking = brain.State == GanadoState.ArmorCoreAttack; after |= attacked && !attacking; attacked |= attacking;
            struck |= !after && world.Local.health < health && (brain.CoreState & 15) == 5; health = world.Local.health;
        });
        Assert.NotEqual(0u, brain.Anatomy & 0x10000);
        Assert.Contains("ArmorCoreAttack", seen);
        Assert.True(struck);
    }

    // A Garrador that hears a player behind the facility's closed door pushes it open and comes through.
    [Fact]
    public void IndoorEnemyPushesTheDoorOpen()
    {
        var world = Start(o => { o.At = new Vector3(160, 0, 159); o.Moves.AddRange(Enumerable.Range(0, 20).Select(i => (i * .3f, new Vector2(0, i % 2 * 2 - 1)))); });
        world.Local.isSprinting = true;
        var garrador = GanadoPrefab.Spawn(new Vector3(160, 0, 151), 0, GanadoPool.Garrador).GetComponent<GanadoEnemy>();
        Watch(world, garrador, 6);
        Assert.True(world.Door.GetComponent<AnimatedObjectTrigger>().boolValue);
        Assert.False(world.Door.GetComponent<Collider>().enabled);
    }

    // A Ganado climbs the ladder to a player on the ledge; with the companion, Q kicks the climber off.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void GanadoClimbsTheLadderUnlessKickedOff(bool kick)
    {
        var world = Start(o => { o.At = new Vector3(172.4f, 0, 163); if (kick) { o.With.Add("companion"); o.Keys.AddRange(Enumerable.Range(0, 50).Select(i => (i * .2f, "Q"))); } });
        world.Local.transform.rotation = Quaternion.Euler(0, 270, 0);
        var ganado = GanadoPrefab.Spawn(new Vector3(167, 0, 163), 90, GanadoPool.Facility).GetComponent<GanadoEnemy>();
        var seen = Watch(world, ganado, 9);
        Assert.Superset(new HashSet<string> { "LadderMount", "LadderClimb", kick ? "LadderFall" : "LadderTop" }, seen);
        Assert.Equal(kick ? 0 : 3, ganado.transform.position.y, .01f);
    }
}
