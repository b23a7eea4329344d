/*
 * Exercises each villager and parasite job end to end by building a world through Host.Start,
 * spawning enemies with GanadoPrefab or PlagaSpawns, stepping frames, and asserting on brain
 * states, player health, scan text and captured logs. Start writes both config files inside the
 * options callback, so they exist before the world is built, and then applies any extra options.
 * Field reaches private plug-in state by reflection, such as the visuals and dynamite-flight
 * dictionaries. Until steps frame by frame against the world's own clock, so every time limit is
 * in simulated seconds.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Example;
using UnityEngine;

// The villager jobs (shared/jobs.md), each from the start to its result through the plug-in as loaded in the example's world.
public class VillagerJobTests
{
    /// <summary>
    /// Covers public and non-public, instance and static members, so Field can read private fields
    /// either on an instance or on a type.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Given a Type, this reads a static field with a null target; otherwise it reads an instance
    /// field of the object's runtime type. An unknown name makes GetField return null, and the call
    /// then throws NullReferenceException.
    /// </summary>
    static T Field<T>(object o, string name) => (T)(o as Type ?? o.GetType()).GetField(name, Any).GetValue(o is Type ? null : o);
    /// <summary>
    /// The plug-in's visuals dictionary is keyed by the enemy's NetworkObjectId.
    /// </summary>
    static object Visual(World w, GanadoEnemy e) => Field<IDictionary>(w.Plugin, "visuals")[e.NetworkObjectId];
    static GanadoBrain Brain(World w, GanadoEnemy e) => Host.Brain(w, e);
    /// <summary>
    /// Both files are always written, even as empty strings, so no setting carries over from an
    /// earlier test; set runs only after they exist.
    /// </summary>
    static World Start(string host = "", string client = "", Action<Options> set = null) => Host.Start(o =>
    {
        Directory.CreateDirectory(o.Config);
        File.WriteAllText(Path.Combine(o.Config, "re4enemies.host.cfg"), host); File.WriteAllText(Path.Combine(o.Config, "re4enemies.client.cfg"), client);
        set?.Invoke(o);
    });
    // A villager `ahead` m in front of the local player, facing it.
    static GanadoEnemy Villager(World w, float ahead, VillageWeapon weapon = VillageWeapon.None, GanadoFaction faction = GanadoFaction.Village, float side = 0) =>
        GanadoPrefab.SpawnFactionTest(w.Local.transform.position + new Vector3(side, 0, ahead), 180, faction, weapon);
    /// <summary>
    /// Runs at least one frame even when done is already true, and returns done() once more so a
    /// condition met on the final frame still counts. With seconds 2 starting at Elapsed 3, it
    /// stops at 5 at the latest.
    /// </summary>
    static bool Until(World w, float seconds, Func<bool> done) { float end = w.Elapsed + seconds; do w.Frame(); while (!done() && w.Elapsed < end); return done(); }
    /// <summary>
    /// Reads the first ScanNodeProperties found under the enemy.
    /// </summary>
    static (string, string) Scan(GanadoEnemy e) { var node = e.GetComponentInChildren<ScanNodeProperties>(); return (node.headerText, node.subText); }

    [Fact] // 8
    public void SpawnedVillagerIsRegisteredGivenTheSetsFactionAndBuilt()
    {
        // Set 2 is expected to give the Zealot faction checked below.
        var world = Start("[Spawning]\nGanado set = 2\n");
        var enemy = GanadoPrefab.Spawn(world.Local.transform.position + new Vector3(0, 0, 20), 180, GanadoPool.Day).GetComponent<GanadoEnemy>();
        world.Run(.1f);
        Assert.True(Plugin.IsGanado(enemy) && enemy.LoadoutAssigned);
        Assert.Equal(GanadoFaction.Zealot, enemy.Faction);
        Assert.NotNull(Field<Re4Rig>(Visual(world, enemy), "Rig"));
        Assert.Contains(enemy.GetComponentsInChildren<GanadoHurtRegion>(), r => r.Region == HitRegion.Head);
        Assert.Equal("Hostile zealot", Scan(enemy).Item2);
    }

    [Fact] // 9
    public void HatchetIsShownInTheHandThenWhereItLands()
    {
        var world = Start(); var enemy = Villager(world, 10, VillageWeapon.Hatchet);
        world.Run(.1f);
        // The weapon transform is taken while it is still parented, so the same object can be
        // followed after it is dropped.
        var weapon = Field<GanadoWeapon>(Visual(world, enemy), "Weapon").Root.transform;
        // Passing true to GetComponentInParent includes inactive objects, so the rig is found even
        // if part of the hierarchy is disabled.
        Assert.Same(Field<Re4Rig>(Visual(world, enemy), "Rig"), weapon.parent.GetComponentInParent<Re4Rig>(true));
        Assert.True(Until(world, 5, () => Brain(world, enemy).State == GanadoState.RetrieveWeapon));
        // Once the villager goes to retrieve it, the weapon is detached from the hand.
        Assert.Null(weapon.parent);
        Assert.True(Vector3.Distance(weapon.position, Brain(world, enemy).DropPosition) < .5f);
        world.Run(.5f);  // walking to it, the model is posed from the walk clip
        // A quaternion w below .999 shows that bone has turned away from the identity rotation, so
        // a clip is driving the pose.
        Assert.True(Field<Re4Rig>(Visual(world, enemy), "Rig").Bone(18).localRotation.w < .999f);
    }

    [Fact] // 10
    public void ScanNodeNamesEachKind()
    {
        var world = Start();
        // The two plagas are placed at fixed world points, not relative to the player.
        var villager = Villager(world, 20); var blade = GanadoPrefab.SpawnPlaga(new Vector3(10, 0, 0), 0, PlagaForm.Blade); var crawler = GanadoPrefab.SpawnPlaga(new Vector3(-10, 0, 0), 0, PlagaForm.Crawler);
        world.Run(.1f);
        Assert.Equal(("Ganado", "Hostile villager"), Scan(villager));
        Assert.Equal(("Ganado (Blade Plaga)", "Exposed parasite"), Scan(blade));
        Assert.Equal(("Spider Plaga", "Independent parasite"), Scan(crawler));
    }

    [Fact] // 14
    public void SpiderPlagaKilledWithoutAFlashLeavesACrawlerThatHuntsTheSamePlayer()
    {
        var world = Start(); var spider = GanadoPrefab.SpawnPlaga(world.Local.transform.position + new Vector3(0, 0, 6), 180, PlagaForm.Spider);
        world.Run(.5f);
        // At most 40 hits of 1 damage, each followed by 0.1 s, and the loop stops as soon as the
        // spider is dead; no grenade is used.
        for (int i = 0; i < 40 && !spider.isEnemyDead; i++) { world.Hit(1); world.Run(.1f); }
        world.Run(.5f);
        // Assert.Single requires exactly one enemy in the Parasite pool.
        var crawler = Assert.Single(world.Enemies, e => e.Pool == GanadoPool.Parasite);
        Assert.Same(world.Local, Brain(world, crawler).Target);
        Assert.True(Until(world, 15, () => world.Local.health < 100));
    }

    [Fact] // 15
    public void PlagaSpawnsSpawnPutsTheFormOnTheGroundAndRefusesOffHostOrOffGround()
    {
        // With build false no world is built, and Spawn must refuse with
        // InvalidOperationException.
        Host.Start(build: false);
        Assert.Throws<InvalidOperationException>(() => PlagaSpawns.Spawn(PlagaForm.Blade, Vector3.zero));
        var world = Start(); world.Run(.1f);
        // A point 500 m out on z is expected to have no ground under it.
        Assert.Throws<InvalidOperationException>(() => PlagaSpawns.Spawn(PlagaForm.Blade, new Vector3(0, 0, 500)));
        Assert.Throws<ArgumentOutOfRangeException>(() => PlagaSpawns.Spawn(PlagaForm.None, Vector3.zero));
        var plaga = PlagaSpawns.Spawn(PlagaForm.Biter, new Vector3(20, 1.5f, 20));
        world.Run(.1f);
        // Spawned 1.5 m up, it must end at height 0 to two decimal places.
        Assert.Equal(0, plaga.transform.position.y, 2);
        Assert.Contains(plaga, RoundManager.Instance.SpawnedEnemies);
        Assert.Equal(PlagaForm.Biter, Brain(world, plaga).Plaga);
    }

    [Fact] // 17
    public void VillagerSpawnedNearThePlayerTargetsItAlertsAnotherAndReachesIt()
    {
        var world = Start(); var enemy = Villager(world, 15);
        // This villager stands about 35 m off, since the square root of 25² + 25² is about 35.4,
        // and it must reach Investigate within 2 s.
        var other = GanadoPrefab.SpawnFactionTest(world.Local.transform.position + new Vector3(25, 0, 25), 0, GanadoFaction.Village, VillageWeapon.None);
        Assert.True(Until(world, 2, () => Brain(world, other).State == GanadoState.Investigate));
        Assert.True(Until(world, 10, () => Vector3.Distance(enemy.transform.position, world.Local.transform.position) < 2));
        Assert.Same(world.Local, Brain(world, enemy).Target);
    }

    [Fact] // 18
    public void NeckHoldIsBrokenByQPresses()
    {
        // Q is pressed every 0.15 s from 2 s to just under 6 s, about 27 presses.
        var world = Start(set: o => { for (float t = 2; t < 6; t += .15f) o.Keys.Add((t, "Q")); });
        var enemy = Villager(world, 6);
        Assert.True(Until(world, 5, () => Brain(world, enemy).State == GanadoState.Hold));
        // The hold must give way to NeckEscape within 3 s of starting.
        Assert.True(Until(world, 3, () => Brain(world, enemy).State == GanadoState.NeckEscape));
        Assert.False(world.Local.isPlayerDead);
    }

    [Fact] // 19
    public void ThrownHatchetHitsThePlayerLandsAndIsPickedUpAgain()
    {
        // The player stands still until the hatchet has struck, then backs off from where it lies.
        var world = Start(set: o => { o.Moves.Add((2.7f, new Vector2(0, -1))); o.Moves.Add((4.2f, Vector2.zero)); });
        var enemy = Villager(world, 8, VillageWeapon.Hatchet);
        // The 2.65 s limit ends before the backward move at 2.7 s, so the hit lands on a standing
        // player.
        Assert.True(Until(world, 2.65f, () => world.Local.health < 100));
        // A thrown hatchet is expected to deal exactly 22.
        Assert.Equal(100 - 22, world.Local.health);
        // Armed turning true again shows the hatchet was picked up.
        Assert.True(Until(world, 10, () => Brain(world, enemy).Armed));
    }

    [Fact] // 20
    public void ThrownDynamiteExplodesAtItsFuse()
    {
        var world = Start(); Villager(world, 10, VillageWeapon.Dynamite);
        // This is the live dictionary, so its Count is read afresh on every frame.
        var flights = Field<IDictionary>(world.Plugin, "dynamiteFlights");
        Assert.True(Until(world, 5, () => flights.Count > 0));
        var stick = flights.Values.Cast<DynamiteFlight>().Single();
        Assert.True(Until(world, 3, () => world.Local.health < 100));
        // The player must be hurt within 0.05 s of the stick's fuse time.
        Assert.Equal(stick.Fuse, Plugin.Now, .05);
    }

    [Fact] // 18
    public void SickleVillagerInReachSwingsAndHurtsThePlayer()
    {
        var world = Start(); var enemy = Villager(world, 2, VillageWeapon.Sickle); bool swung = false;
        // The |= keeps swung true once AxeSwing has been seen on any frame, so the condition holds
        // only if the swing state came no later than the damage.
        Assert.True(Until(world, 8, () => (swung |= Brain(world, enemy).State == GanadoState.AxeSwing) && world.Local.health < 100));
    }

    [Theory] // 21
    [InlineData(VillageWeapon.Flail)]
    [InlineData(VillageWeapon.Scythe)]
    public void ZealotsFlailAndScytheHitThePlayer(VillageWeapon weapon)
    {
        var world = Start(); Villager(world, 3, weapon, GanadoFaction.Zealot);
        Assert.True(Until(world, 8, () => world.Local.health < 100));
    }

    // A soldier's bolts and rockets fly along its facing at the player standing in front of it.
    [Theory] // 21
    [InlineData(VillageWeapon.Crossbow)]
    [InlineData(VillageWeapon.Rocket)]
    public void SoldiersBoltsAndRocketsHitTheStandingPlayer(VillageWeapon weapon)
    {
        // At 12 m this is at ranged distance from the player.
        var world = Start(); var enemy = Villager(world, 12, weapon, GanadoFaction.Soldier);
        Assert.True(Until(world, 10, () => world.Local.health < 100));
        Assert.True(Vector3.Distance(enemy.transform.position, world.Local.transform.position) > 8);  // struck from afar, not in melee
    }

    // A Head Biter that attacks from its full reach closes in on the standing player and bites.
    [Fact] // 23
    public void HeadBiterClosesInAndBites()
    {
        // Up to 30 s is allowed for the biter to close in from 6 m.
        var world = Start(); GanadoPrefab.SpawnPlaga(world.Local.transform.position + new Vector3(0, 0, 6), 180, PlagaForm.Biter);
        Assert.True(Until(world, 30, () => world.Local.health < 100));
    }

    // A Spider that spits from its full reach hits the standing player while still more than 4.5 m off.
    [Fact] // 23
    public void SpiderSpitFromItsReachHitsTheStandingPlayer()
    {
        // Spawned 9 m away, so the distance check below shows it spat rather than closed in.
        var world = Start(); var spider = GanadoPrefab.SpawnPlaga(world.Local.transform.position + new Vector3(0, 0, 9), 180, PlagaForm.Spider);
        Assert.True(Until(world, 6, () => world.Local.health < 100));
        Assert.True(Vector3.Distance(spider.transform.position, world.Local.transform.position) > 4.5f);
    }

    [Fact] // 23
    public void KillingBlowBringsOutThePlagaAndAFlashKillsIt()
    {
        var world = Start(); var enemy = GanadoPrefab.SpawnTest(world.Local.transform.position + new Vector3(0, 0, 10), 180, PlagaForm.Blade);
        world.Run(.5f);
        // Six hits of 1 are meant to be the killing blow that brings the plaga out, leaving it at
        // 18 health.
        for (int i = 0; i < 6; i++) { world.Hit(1); world.Run(.1f); }
        Assert.Equal((PlagaForm.Blade, 18f), (Brain(world, enemy).Plaga, world.Inspect(enemy).health));
        // After 2 s, the grenade's flash must finish it.
        world.Run(2); world.Grenade(); world.Run(.5f);
        Assert.True(enemy.isEnemyDead);
    }

    // Each F9+F10 test Ganado, shot down, brings out the form its tip promised, also where its id would have drawn dynamite.
    [Fact] // 16
    public void TestChordsGanadosEachBringOutThePromisedForm()
    {
        // Three chords at 1, 2.5 and 4 s; running 5 s lets all three spawn.
        var world = Start(set: o => o.Keys.AddRange([(1, "F9+F10"), (2.5f, "F9+F10"), (4, "F9+F10")]));
        world.Run(5);
        // Ordering by id lines the test Ganados up with the expected forms, Blade, Biter and
        // Spider.
        var tests = world.Enemies.Where(e => e.Pool == GanadoPool.Night).OrderBy(e => e.NetworkObjectId).ToArray();
        // At least one id must be one that VillageRules.Weapon maps to dynamite.
        Assert.Contains(tests, e => VillageRules.Weapon(e.NetworkObjectId) == VillageWeapon.Dynamite);
        // Each is hit directly through its first collider that carries an IHittable: six hits of
        // 1, 0.1 s apart.
        foreach (var e in tests) for (int i = 0; i < 6; i++) { e.GetComponentsInChildren<Collider>(true).Select(c => c.GetComponent<IHittable>()).First(h => h != null).Hit(1, Vector3.forward, world.Local, true, -1); world.Run(.1f); }
        Assert.Equal(new[] { PlagaForm.Blade, PlagaForm.Biter, PlagaForm.Spider }, tests.Select(e => Brain(world, e).Plaga));
    }

    [Fact] // 31
    public void PlayerInsideTheShipIsLeftAlone()
    {
        // Setting At to the origin places the player where the test treats it as inside the ship;
        // over 15 s there must be no damage and no target.
        var world = Start(set: o => o.At = Vector3.zero); var enemy = Villager(world, 14, VillageWeapon.Hatchet);
        world.Run(15);
        Assert.Equal(100, world.Local.health);
        Assert.Null(Brain(world, enemy).Target);
    }

    [Fact] // 32
    public void ShotsToTheHeadStaggerAndKillInThreeHitsWhereALegShotStumbles()
    {
        // With the companion, health is 3 (base 6 at its 0.5 multiplier) and a head shot deals 1 (1 + 1 for the head, at its 1/4 scale and 2x gun multiplier).
        var world = Start(set: o => o.With.Add("companion")); var enemy = Villager(world, 6);
        // The half second before each hit lets the villager settle between shots.
        void Shoot(string region) { world.Run(.5f); world.Hit(28, region: region); world.Run(.1f); }
        Shoot("legs");
        var (state, health) = world.Inspect(enemy);
        // A leg shot takes 0.5 off the 3 health without staggering the head.
        Assert.Equal(2.5f, health);
        Assert.StartsWith("Leg", state);
        // Three seconds pass so the leg stumble is over before the head shots.
        world.Run(3);
        Shoot("head");
        Assert.Equal(("HeadStagger", 1.5f), world.Inspect(enemy));
        // Two more head shots take it from 1.5 to 0.5, then below zero.
        Shoot("head"); Shoot("head");
        Assert.True(enemy.isEnemyDead);
    }

    [Fact] // 33
    public void CorpseIsGoneTenSecondsAfterDeath()
    {
        var world = Start(); var enemy = Villager(world, 10);
        // Six damage at once kills it in a single hit.
        world.Run(.5f); world.Hit(6);
        Assert.True(enemy.isEnemyDead);
        // At 9.8 s it is still spawned, and by 10.2 s it is gone.
        world.Run(9.8f);
        Assert.True(enemy.IsSpawned);
        world.Run(.4f);
        Assert.False(enemy.IsSpawned);
    }

    [Fact] // 34
    public void AxeSwingsHurtTheLocalPlayerByTheConfiguredDamageAndKillWithTheirCause()
    {
        // With AxeDamage at 30, one swing leaves 70 of 100.
        var world = Start("[Combat]\nAxeDamage = 30\n"); Villager(world, 2, VillageWeapon.Hatchet);
        Assert.True(Until(world, 10, () => world.Local.health < 100));
        Assert.Equal(70, world.Local.health);
        Assert.True(Until(world, 30, () => world.Local.isPlayerDead));
        Assert.Equal(CauseOfDeath.Bludgeoning, world.Local.causeOfDeath);
    }

    [Fact] // 35
    public void HeldPlayerIsLockedToTheHoldAndToldToBreakFree()
    {
        var world = Start(); var enemy = Villager(world, 6);
        Assert.True(Until(world, 6, () => Brain(world, enemy).State == GanadoState.Hold));
        // A backward input is given and must be zeroed within half a second.
        world.Local.moveInputVector = new Vector2(0, -1); world.Run(.5f);
        Assert.Equal("[Q] Break Free", world.Local.cursorTip.text);
        Assert.Equal(Vector2.zero, world.Local.moveInputVector);
        Assert.True(Vector3.Distance(world.Local.transform.position, enemy.transform.position) < 1.5f);
    }

    [Fact] // 38
    public void SoundsPlayAtTheClientVolumeAndAMissingClipWarnsOnce()
    {
        // The clip is looked up in an assets folder beside the plug-in assembly.
        string ignite = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets", "audio", "shared_ignite.wav");
        // Clearing the static clip cache forces a fresh load, so the missing file is noticed; the
        // finally block puts the file back and clears the cache again.
        var sounds = Field<IDictionary>(Field<object>(typeof(GanadoAudio), "sounds"), "clips");
        File.Move(ignite, ignite + ".away"); sounds.Clear();
        try
        {
            var world = Start(client: "[Audio]\nVolume = 0.8\n"); Villager(world, 10, VillageWeapon.Dynamite);
            string log = Host.Logged(() => world.Run(8));
            var shots = UnityEngine.Object.FindObjectsOfType<AudioSource>().SelectMany(s => s.oneShots).ToArray();
            Assert.True(shots.Count(s => s.clip.name == "Unavailable enemy sound" && s.volumeScale == .8f) > 1);
            // The warning itself must appear only once, however many times the clip is asked for.
            Assert.Single(Regex.Matches(log, "Unavailable enemy audio 'shared_ignite'"));
        }
        finally { File.Move(ignite + ".away", ignite); sounds.Clear(); }
    }

    [Fact] // 39
    public void FailingEnemyIsLoggedOnceInTenSecondsWhileOthersGoOn()
    {
        // Two villagers 8 m apart side to side, so one can fail while the other runs.
        var world = Start(); var broken = Villager(world, 15, side: -4); var other = Villager(world, 15, side: 4);
        // Nulling Motion on one visual makes its presentation fail every frame.
        world.Run(.1f); Visual(world, broken).GetType().GetField("Motion").SetValue(Visual(world, broken), null);
        string log = Host.Logged(() => world.Run(12));
        // Over 12 s the failure is logged exactly twice, once per ten-second window.
        Assert.Equal(2, Regex.Matches(log, $"Ganado {broken.NetworkObjectId} presentation failed").Count);
        // The healthy villager must still reach the player.
        Assert.True(Vector3.Distance(other.transform.position, world.Local.transform.position) < 3);
    }
}
