/// <summary>
/// Pins the damage and perception rules to fixed numbers: each theory feeds rows of inputs to one
/// static rule and compares the result exactly, except ToHealth, which compares to four decimal
/// places. Faction and Critical both call FactionDamage. Faction turns the critical flag off and
/// passes 255 for every roll, while Critical passes the rolls it is given. Boundary rows come in
/// pairs on either side of a cutoff (5.9 and 6 m, roll 243 and 244, view .5 and .51), so moving a
/// threshold fails one row of its pair.
/// </summary>
public class DamageRulesTests
{
    /// <summary>
    /// Every row fits health = native / 100 × multiplier: 600 × .5 / 100 = 3, and 350 / 100 = 3.5.
    /// The last argument of Assert.Equal compares to four decimal places, so float rounding does
    /// not fail a row.
    /// </summary>
    [Theory]
    [InlineData(600, .5f, 3f)]     // default base 6 becomes 3 HP at the 2x firearm multiplier
    [InlineData(4000, 1f, 40f)]    // Garrador health, standalone
    [InlineData(4000, .5f, 20f)]
    [InlineData(350, 1f, 3.5f)]    // the 0.2 s ladder fall
    public void ToHealth(int native, float multiplier, float health)
        => Assert.Equal(health, OriginalWeaponDamage.ToHealth(native, multiplier), 4);

    /// <summary>
    /// NativeWeapon gives -1 for an id it does not map (24 and the negative -5 here), and
    /// ValidWeapon must agree with that sign, so the two cannot drift apart. Of these ids, only 33
    /// is a shotgun.
    /// </summary>
    [Theory]
    [InlineData(2, 2, false)]
    [InlineData(33, 33, true)]
    [InlineData(24, -1, false)]
    [InlineData(-5, -1, false)]
    public void Weapons(int weapon, int native, bool shotgun)
    {
        Assert.Equal(native, OriginalWeaponDamage.NativeWeapon(weapon));
        Assert.Equal(native >= 0, OriginalWeaponDamage.ValidWeapon(weapon));
        Assert.Equal(shotgun, OriginalWeaponDamage.Shotgun(weapon));
    }

    /// <summary>
    /// The village rows fit 100 + 20 × level, with the level capped at 6: level 2 gives 140, and
    /// level 9 gives the same 220 as level 6. Weapon 7 does twice as much at 5.9 m as at 6 m, so
    /// its near bonus ends at 6. Weapon 24, which NativeWeapon rejects, does 0.
    /// </summary>
    [Theory]
    [InlineData(GanadoFaction.Village, false, 2, 0, 1f, 100)]
    [InlineData(GanadoFaction.Village, false, 2, 2, 1f, 140)]
    [InlineData(GanadoFaction.Village, false, 2, 9, 1f, 220)]     // levels stop at 6
    [InlineData(GanadoFaction.Zealot, false, 2, 0, 1f, 56)]
    [InlineData(GanadoFaction.Zealot, true, 2, 0, 1f, 15)]
    [InlineData(GanadoFaction.Soldier, false, 2, 0, 1f, 46)]
    [InlineData(GanadoFaction.Zealot, true, 13, 0, 1f, 2778)]     // rockets skip the armour
    [InlineData(GanadoFaction.Village, false, 7, 0, 5.9f, 400)]
    [InlineData(GanadoFaction.Village, false, 7, 0, 6f, 200)]
    [InlineData(GanadoFaction.Village, false, 24, 3, 1f, 0)]
    public void Faction(GanadoFaction faction, bool armor, int weapon, int level, float distance, int damage)
        => Assert.Equal(damage, OriginalWeaponDamage.FactionDamage(faction, armor, weapon, level, false, distance, 255, 255, 255, false, false));

    /// <summary>
    /// 99999 is the kill result. For weapon 2 at level 0, a plain roll of 244 kills and 243 does
    /// not. With roll 255, the helmet row drops to 26 and the exposed and chainsaw rows stay at the
    /// plain 100. The exclusive roll kills at 196 for weapon 2 at level 6. For weapon 8, a shotgun
    /// roll of 128 kills at plain roll 0; with plain roll 255, shotgun roll 127 leaves 400 at 5 m,
    /// and shotgun roll 255 leaves 200 at 6 m.
    /// </summary>
    [Theory]
    [InlineData(2, 0, 1f, 244, 0, 0, false, false, false, 99999)]
    [InlineData(2, 0, 1f, 243, 0, 0, false, false, false, 100)]
    [InlineData(2, 0, 1f, 255, 0, 0, true, false, false, 26)]      // helmet
    [InlineData(2, 0, 1f, 255, 0, 0, false, true, false, 100)]     // exposed plaga
    [InlineData(2, 0, 1f, 255, 0, 0, false, false, true, 100)]     // chainsaw enemy
    [InlineData(2, 6, 1f, 0, 0, 196, false, false, false, 99999)]  // exclusive upgrade
    [InlineData(2, 5, 1f, 0, 0, 255, false, false, false, 200)]
    [InlineData(3, 6, 1f, 0, 0, 255, false, false, false, 220)]
    [InlineData(8, 0, 5f, 0, 128, 0, false, false, false, 99999)]
    [InlineData(8, 0, 5f, 255, 127, 0, false, false, false, 400)]
    [InlineData(8, 0, 6f, 255, 255, 0, false, false, false, 200)]
    [InlineData(9, 0, 1f, 255, 255, 255, false, false, false, 400)] // rifles never crit
    public void Critical(int weapon, int level, float distance, int roll, int shotgunRoll, int exclusiveRoll, bool armor, bool exposed, bool chainsaw, int damage)
        => Assert.Equal(damage, OriginalWeaponDamage.FactionDamage(GanadoFaction.Village, armor, weapon, level, true, distance,
            (byte)roll, (byte)shotgunRoll, (byte)exclusiveRoll, exposed, chainsaw));

    /// <summary>
    /// The level passed is always 0. An exposed target doubles weapon 2's result from 100 to 200.
    /// </summary>
    [Theory]
    [InlineData(2, 1f, false, 100)]
    [InlineData(2, 1f, true, 200)]
    [InlineData(33, 8f, true, 400)]
    public void Colmillos(int weapon, float distance, bool exposed, int damage)
        => Assert.Equal(damage, OriginalWeaponDamage.Colmillos(weapon, 0, distance, exposed));

    /// <summary>
    /// Parts 11 and 17 are the armoured ones (see GarradorArmor). Weapon 2 falls from 10 on part 1
    /// to 2 on part 11, while weapon 41 still deals 1105 on part 17.
    /// </summary>
    [Theory]
    [InlineData(2, 1f, 37, 170)]
    [InlineData(2, 1f, 1, 10)]
    [InlineData(2, 1f, 11, 2)]       // claw
    [InlineData(7, 3f, 1, 42)]       // a near shotgun is not heavy
    [InlineData(41, 1f, 17, 1105)]   // heavy lands in full, even on a claw
    [InlineData(15, 0f, 1, 1105)]    // the thrown grenade's row (GameplayBridge.Consumable)
    [InlineData(13, 9f, 5, 4250)]    // a rocket outlasts 4000 native health
    public void Garrador(int weapon, float distance, int part, int damage)
        => Assert.Equal(damage, GarradorWeaponDamage.Damage(weapon, 0, distance, part));

    /// <summary>
    /// Only these four parts are checked: 11 and 17 armoured, 5 and 37 not.
    /// </summary>
    [Theory]
    [InlineData(11, true)]
    [InlineData(17, true)]
    [InlineData(5, false)]
    [InlineData(37, false)]
    public void GarradorArmor(int part, bool armored) => Assert.Equal(armored, GarradorWeaponDamage.Armored(part));

    /// <summary>
    /// Every row passes level 0. Near doubles weapon 33 against Armadura, from 200 to 400. The same
    /// native 2 does 25 to Armadura but 100 to a Regenerator.
    /// </summary>
    [Theory]
    [InlineData(GanadoPool.Armadura, 2, true, 25)]
    [InlineData(GanadoPool.Regenerator, 2, true, 100)]
    [InlineData(GanadoPool.Armadura, 16, true, 12)]
    [InlineData(GanadoPool.Armadura, 33, true, 400)]
    [InlineData(GanadoPool.Armadura, 33, false, 200)]
    public void Indoor(GanadoPool pool, int native, bool near, int damage)
        => Assert.Equal(damage, IndoorDamage.Native(pool, native, 0, near));

    /// <summary>
    /// 63 fits Indoor's 25 for Armadura at native 2, tripled to 75, cut by 15 % to 63.75 and
    /// dropped to a whole number. 340 likewise fits 400 × .85. The Regenerator rows show that its
    /// cutoff is exclusive: 3.9 m still gets 400, and 4 m gets 200.
    /// </summary>
    [Theory]
    [InlineData(GanadoPool.Armadura, 2, 0f, true, 63)]       // head triples, then 15% off
    [InlineData(GanadoPool.Regenerator, 8, 3.9f, false, 400)] // Regenerator's near cutoff is 4
    [InlineData(GanadoPool.Regenerator, 8, 4f, false, 200)]
    [InlineData(GanadoPool.Armadura, 8, 5f, false, 340)]      // Armadura's is 6
    public void IndoorWeapon(GanadoPool pool, int native, float distance, bool head, int damage)
        => Assert.Equal(damage, IndoorWeaponRules.Damage(pool, native, 0, distance, head));

    /// <summary>
    /// The rows fit ticks = roll on the first wait and roll + 150 after it: roll 149 gives 149
    /// first and 299 later.
    /// </summary>
    [Theory]
    [InlineData(0, true, 0)]
    [InlineData(149, true, 149)]
    [InlineData(0, false, 150)]
    [InlineData(149, false, 299)]
    public void FindWait(int roll, bool first, int ticks) => Assert.Equal(ticks, IndoorPerceptionRules.FindWait(roll, first));

    /// <summary>
    /// The arguments are armour, squared distance, view dot, whether the target is stepping and
    /// whether the line is clear. Unarmoured, sight at squared 99 needs a positive dot and a clear
    /// line, and a stepping target behind (dot -1) is found at 224, just under 15² = 225. Armoured,
    /// sight reaches squared 399 but needs a dot above .5, and a stepping target at squared 26 is
    /// not found.
    /// </summary>
    [Theory]
    [InlineData(false, 99f, .1f, false, true, true)]
    [InlineData(false, 99f, -.1f, false, true, false)]   // behind a Regenerator
    [InlineData(false, 99f, 1f, false, false, false)]    // blocked
    [InlineData(false, 224f, -1f, true, true, true)]     // steps within 15
    [InlineData(false, 46f, -1f, true, false, false)]    // blocked steps carry .45
    [InlineData(true, 399f, .51f, false, true, true)]
    [InlineData(true, 399f, .5f, false, true, false)]
    [InlineData(true, 26f, -1f, true, true, false)]
    public void Find(bool armor, float squared, float view, bool stepping, bool clear, bool found)
        => Assert.Equal(found, IndoorPerceptionRules.Find(armor, squared, view, stepping, clear));

    /// <summary>
    /// A sound is heard only with a squared distance under 625 (25²), a route under 25 and a clear
    /// path: 624 with 24.9 is heard, but 625, a route of 25, or a blocked path even at 100 and 12
    /// is not.
    /// </summary>
    [Theory]
    [InlineData(624f, 24.9f, true, true)]
    [InlineData(625f, 1f, true, false)]
    [InlineData(100f, 25f, true, false)]
    [InlineData(100f, 12f, false, false)]
    public void Hear(float squared, float route, bool clear, bool heard) => Assert.Equal(heard, IndoorPerceptionRules.Hear(squared, route, clear));

    [Fact]
    public void Prediction()
    {
        Assert.Equal(18, IndoorPerceptionRules.PredictionFrames(false));
        Assert.Equal(30, IndoorPerceptionRules.PredictionFrames(true));
    }

    /// <summary>
    /// At squared 1, height .4 and dot 0, the roll picks the attack: 5 catches, 4 or -7 swings, and
    /// with an arm missing 9 gives RegLostCatch. Squared 2.25 or height .5 gives no attack. The
    /// long catch at squared 6 needs ready and both arms, and the leap at squared 12 needs dot .8,
    /// not .7.
    /// </summary>
    [Theory]
    [InlineData(6f, .2f, .8f, false, false, true, 0, GanadoState.RegLongCatch)]
    [InlineData(6f, .2f, .8f, false, false, false, 0, null)]          // still waiting
    [InlineData(6f, .2f, .8f, true, false, true, 0, null)]             // needs both arms
    [InlineData(12f, .4f, .8f, true, true, true, 0, GanadoState.RegLeap)]
    [InlineData(12f, .4f, .7f, true, true, true, 0, null)]
    [InlineData(1f, .4f, 0f, false, false, false, 5, GanadoState.RegCatch)]
    [InlineData(1f, .4f, 0f, true, false, false, 9, GanadoState.RegLostCatch)]
    [InlineData(1f, .4f, 0f, true, false, false, 4, GanadoState.RegSwing)]
    [InlineData(1f, .4f, 0f, false, false, false, -7, GanadoState.RegSwing)]
    [InlineData(2.25f, .4f, 0f, false, false, false, 5, null)]
    [InlineData(1f, .5f, 0f, false, false, false, 5, null)]
    public void Standing(float squared, float height, float dot, bool missing, bool armless, bool ready, int roll, GanadoState? attack)
        => Assert.Equal(attack, IndoorPerceptionRules.StandingAttack(squared, height, dot, missing, armless, ready, roll));

    /// <summary>
    /// Armless at squared 50, the companion attack grows an arm. Otherwise the catch comes at
    /// squared 2 and nothing comes at 2.3.
    /// </summary>
    [Theory]
    [InlineData(50f, 2f, true, GanadoState.RegGrowArm)]
    [InlineData(2f, .4f, false, GanadoState.RegCatch)]
    [InlineData(2.3f, .4f, false, null)]
    public void Companion(float squared, float height, bool armless, GanadoState? attack)
        => Assert.Equal(attack, IndoorPerceptionRules.CompanionAttack(squared, height, armless));
}
