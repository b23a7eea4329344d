/*
 * Tests the pure rule functions without a running world, covering packet and loadout validity, how
 * themed spawns pick a faction and a weapon, which numeric state ranges belong to which state
 * family, the frozen Armadura pose encoding, which states count as attacks, exit choice for a
 * carried companion, and the variant packing round trip. The shared `states` array and the
 * `Family` name-prefix check let the range tests compare each rule against the enum's own member
 * names, so a newly added state is checked with no new test row.
 */
using System;
using System.Linq;

public class RulesTests
{
    /// <summary>
    /// Holds every declared GanadoState value, so the loops below cover every state, including ones
    /// added later.
    /// </summary>
    static readonly GanadoState[] states = Enum.GetValues<GanadoState>();
    /// <summary>
    /// Matches on the member's name, not its number, so a rule passes only when its numeric range
    /// covers exactly the states named with that prefix; renaming a state moves it between
    /// families.
    /// </summary>
    static bool Family(GanadoState s, string prefix) => s.ToString().StartsWith(prefix);

    /// <summary>
    /// Each row builds a packet with WeaponScale 1 and compares its Valid flag; the last two rows
    /// cast the numbers 13 and 200 to a pool and a state that the test expects Valid to reject.
    /// </summary>
    [Theory]
    [InlineData(GanadoPool.Day, GanadoFaction.Village, GanadoState.Idle, true)]
    [InlineData(GanadoPool.Regenerator, GanadoFaction.Village, GanadoState.RegIdle, true)]
    [InlineData(GanadoPool.Armadura, GanadoFaction.Village, GanadoState.ArmorIdle, true)]
    [InlineData(GanadoPool.Garrador, GanadoFaction.Village, GanadoState.GarradorInvestigate, true)]
    [InlineData(GanadoPool.Facility, GanadoFaction.Zealot, GanadoState.Walk, true)]
    [InlineData(GanadoPool.Facility, GanadoFaction.Soldier, GanadoState.Walk, true)]
    [InlineData((GanadoPool)13, GanadoFaction.Village, GanadoState.Idle, false)]
    [InlineData(GanadoPool.Day, GanadoFaction.Village, (GanadoState)200, false)]
    public void PacketPools(GanadoPool pool, GanadoFaction faction, GanadoState state, bool valid)
        => Assert.Equal(valid, new StatePacket { Pool = pool, Faction = faction, State = state, WeaponScale = 1 }.Valid);

    /// <summary>
    /// The trailing 0 goes to Valid as its last argument in every row; an undefined faction cast
    /// from 3 and the Village faction in the Facility pool must both fail.
    /// </summary>
    [Theory]
    [InlineData(GanadoPool.Facility, GanadoFaction.Soldier, VillageWeapon.StunRod, true)]
    [InlineData(GanadoPool.Facility, GanadoFaction.Soldier, VillageWeapon.Rocket, false)]   // not allowed indoors
    [InlineData(GanadoPool.Mob, GanadoFaction.Zealot, VillageWeapon.Dynamite, true)]
    [InlineData(GanadoPool.Night, GanadoFaction.Zealot, VillageWeapon.Hammer, false)]
    [InlineData(GanadoPool.Salvador, GanadoFaction.Zealot, VillageWeapon.None, false)]      // no faction outside the ordinary pools
    [InlineData(GanadoPool.Facility, GanadoFaction.Village, VillageWeapon.None, false)]
    [InlineData(GanadoPool.Facility, (GanadoFaction)3, VillageWeapon.None, false)]
    public void FactionLoadouts(GanadoPool pool, GanadoFaction faction, VillageWeapon weapon, bool valid)
        => Assert.Equal(valid, GanadoFactionRules.Valid(pool, faction, weapon, 0));

    [Theory]
    [InlineData(1, GanadoPool.Facility, GanadoFaction.Soldier)]
    [InlineData(1, GanadoPool.Day, GanadoFaction.Village)]
    [InlineData(2, GanadoPool.Facility, GanadoFaction.Zealot)]
    [InlineData(2, GanadoPool.Mob, GanadoFaction.Zealot)]
    public void ThemedSpawnsPass(int theme, GanadoPool pool, GanadoFaction faction)
    {
        // Theme 1 gives Soldier indoors and Village outdoors, while theme 2 gives Zealot in both
        // places, per the rows.
        Assert.Equal(faction, GanadoFactionRules.Faction(theme, pool == GanadoPool.Facility));
        // For 144 ids, the weapon picked by the matching selector (village picker for Village,
        // indoor picker in the Facility, otherwise the faction picker) must pass Valid, so no
        // picker can produce a loadout the rules refuse.
        for (ulong id = 0; id < 144; id++)
            Assert.True(GanadoFactionRules.Valid(pool, faction, faction == GanadoFaction.Village ? VillageRules.Weapon(id)
                : pool == GanadoPool.Facility ? GanadoFactionRules.IndoorWeapon(faction, id) : GanadoFactionRules.Weapon(faction, id), 0));
    }

    [Fact]
    public void RangesHoldTheirFamilies()
    {
        // Each predicate must be true exactly on its family, so a range one too wide or too narrow
        // at either end fails on the neighbouring state.
        foreach (var s in states)
        {
            Assert.Equal(Family(s, "Dog"), ColmillosRules.IsDog(s));
            Assert.Equal(Family(s, "Faction"), FactionCombatRules.State(s));
            Assert.Equal(Family(s, "Reg"), IndoorRules.State(s));
            Assert.Equal(Family(s, "Reg"), IndoorRules.Valid(GanadoPool.Regenerator, s, 0));
            Assert.Equal(Family(s, "Armor"), IndoorRules.Valid(GanadoPool.Armadura, s, 0));
            // Only these four Regenerator states count as Iron Maiden states.
            Assert.Equal(s is GanadoState.RegSpine or GanadoState.RegDownSpine or GanadoState.RegImpale or GanadoState.RegImpaleFatal, IronMaidenRules.State(s));
        }
        // Pins Grd173 as the highest state value, so a state appended after it fails here until
        // the range rules and this check are updated.
        Assert.Equal(GanadoState.Grd173, states.Max());
    }

    [Fact]
    public void FrozenArmorKeepsItsPose()
    {
        // For each Armor state, the frozen state's data carries that state's low 8 bits in the
        // second byte and 1 in the low byte, and the role must match the role of that state with
        // data 1; ArmorDead and ArmorFrozen are compared against ArmorIdle instead.
        foreach (var s in states.Where(s => Family(s, "Armor")))
            Assert.Equal(IndoorRules.Role(s is GanadoState.ArmorDead or GanadoState.ArmorFrozen ? GanadoState.ArmorIdle : s, 1),
                IndoorRules.Role(GanadoState.ArmorFrozen, (byte)s << 8 | 1));
    }

    /// <summary>
    /// Attack motions, including a ladder climb, count as attacking, while walking, guard walking
    /// and flinching do not.
    /// </summary>
    [Theory]
    [InlineData(GanadoState.HoeThrust, true)]
    [InlineData(GanadoState.BombThrow, true)]
    [InlineData(GanadoState.SawSwing, true)]
    [InlineData(GanadoState.LadderClimb, true)]
    [InlineData(GanadoState.GuardWalk, false)]
    [InlineData(GanadoState.Walk, false)]
    [InlineData(GanadoState.Flinch, false)]
    public void Attacking(GanadoState state, bool attacking) => Assert.Equal(attacking, GanadoRules.Attacking(state));

    // Exits for a carried companion: one away from the player (angle to the player of 90 degrees or more) beats one toward
    // the player, the nearer of two away, the wider of two toward.
    [Theory]
    [InlineData(2.0f, 100f, 0.5f, 1f, true)]
    [InlineData(1.0f, 1f, 2.5f, 4f, false)]
    [InlineData(2.0f, 9f, 2.5f, 4f, false)]
    [InlineData(0.3f, 4f, 0.5f, 1f, false)]
    [InlineData(0.8f, 4f, 0.5f, 1f, true)]
    public void ExitsAwayFromThePlayerWin(float angle, float distanceSquared, float bestAngle, float bestDistanceSquared, bool preferred)
        => Assert.Equal(preferred, AshleyCarryRules.PreferExit(angle, distanceSquared, bestAngle, bestDistanceSquared));

    [Fact]
    public void VariantPacking()
    {
        foreach (var weapon in Enum.GetValues<VillageWeapon>())
            foreach (var faction in new[] { GanadoFaction.Village, GanadoFaction.Zealot, GanadoFaction.Soldier })
            {
                // Packs with the extra argument 3 and pitch 510; only weapon, faction and pitch
                // are read back, for every weapon and each of the three factions.
                int variant = FactionCombatRules.Pack(faction, weapon, 3, 510);
                Assert.Equal((weapon, faction, 510), (FactionCombatRules.Weapon(variant), FactionCombatRules.Faction(variant), FactionCombatRules.Pitch(variant)));
            }
        // Every possible byte roll from 0 to 255 must select a posture that counts as attached.
        for (int roll = 0; roll < 256; roll++) Assert.True(ParasitePosture.Attached(PlagaRules.Select((byte)roll)));
    }
}
