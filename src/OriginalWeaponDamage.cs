using System;
namespace RE4Ganados;
/// <summary>
/// Original weapon power in native units, where 100 is a level-0 handgun shot. The companion's
/// weapon ids are the native codes; ids without a row here are not valid.
/// </summary>
public static class OriginalWeaponDamage
{
    const int Kill = 99999;

    /// <summary>
    /// 100 native is one health point times the multiplier. Default base 6 is 600 native, so 3 HP
    /// at multiplier .5 still takes six handgun shots; the Garrador's 4000 gives 40, or 20.
    /// </summary>
    public static float ToHealth(int native, float multiplier) => native * multiplier / 100f;

    public static bool ValidWeapon(int weapon) => Power(weapon, 0, true) > 0;
    /// <summary>-1 for an unknown weapon, which the hit rules read as "no native weapon".</summary>
    public static int NativeWeapon(int weapon) => ValidWeapon(weapon) ? weapon : -1;
    public static bool Shotgun(int weapon) => NativeWeapon(weapon) is 7 or 8 or 33;
    internal static bool Handgun(int native) => native is 0 or 1 or 2 or 3 or 4 or 17 or 27 or 29 or 38 or 39 or 43;

    /// <summary>
    /// Levels run 0-6, 6 being the exclusive upgrade. A shotgun deals full power only when near,
    /// half otherwise. Example: level-2 handgun 140, shotgun at level 0 400 near and 200 far.
    /// </summary>
    internal static int Power(int native, int level, bool near)
    {
        level = Math.Clamp(level, 0, 6);
        return native switch
        {
            11 or 12 => 40 + 10 * level,
            16 => 50,
            7 or 8 or 33 => (400 + 50 * level) / (near ? 1 : 2),
            9 or 10 or 40 => 400 + 100 * level,
            5 or 6 or 15 or 41 or 44 or 45 => 1300 + 200 * level,
            // Rockets; explosives match the thrown grenade's 2500 (GameplayBridge.Consumable).
            13 or 18 => 5000,
            14 or 19 or 21 or 28 => 2500,
            20 or 22 or 23 or 42 or 46 or 48 => 300,
            _ when Handgun(native) => 100 + 20 * level,
            _ => 0
        };
    }

    /// <summary>
    /// A head or parasite hit kills outright (Kill) unless armoured, on an exposed plaga or on a
    /// chainsaw enemy: a handgun for a roll of 244 or more (12 in 256), or the level-6 native 2
    /// also for an exclusive roll of 196 or more; a shotgun within 6 units for a roll of 128 or
    /// more. Otherwise Zealots take floor(power/1.8)+1 and Soldiers floor(power/2.2)+1, and
    /// armour then quarters it as floor(/4)+1, except for rockets (13, 18); villagers take power.
    /// Example: a level-0 handgun on an armoured Zealot gives 56, then 15.
    /// </summary>
    public static int FactionDamage(GanadoFaction faction, bool armor, int weapon, int level, bool critical,
        float distance, byte roll, byte shotgunRoll, byte exclusiveRoll, bool exposed, bool chainsaw)
    {
        int native = NativeWeapon(weapon), damage = Power(native, level, distance < 6);
        if (critical && !armor && !exposed && !chainsaw && (Shotgun(weapon) ? distance < 6 && shotgunRoll >= 128
            : Handgun(native) && (roll >= 244 || native == 2 && level >= 6 && exclusiveRoll >= 196)))
        {
            return Kill;
        }
        if (faction != GanadoFaction.Village)
        {
            damage = (int)(damage * (faction == GanadoFaction.Zealot ? 0.5555556f : 0.45454544f)) + 1;
        }
        return armor && native is not (13 or 18) ? damage / 4 + 1 : damage;
    }

    /// <summary>Colmillos take the weapon's power, doubled once the plaga is out.</summary>
    public static int Colmillos(int weapon, int level, float distance, bool exposed)
        => Power(NativeWeapon(weapon), level, distance < 6) * (exposed ? 2 : 1);
}

public static class GarradorWeaponDamage
{
    /// <summary>The steel claws on both wrists (rig bones 10 and 16, ClawContact's wrists).</summary>
    public static bool Armored(int part) => part is 11 or 17;

    /// <summary>
    /// The same split as non-native hits in HitGarrador: the back plaga (part 37) takes double,
    /// heavy weapons land in full, claws 1/32 and the rest 1/8; then 15% off (AtRank10). Example:
    /// a level-0 handgun gives 170 on the plaga and 10 on the body.
    /// </summary>
    public static int Damage(int weapon, int level, float distance, int part)
    {
        int native = OriginalWeaponDamage.NativeWeapon(weapon), power = OriginalWeaponDamage.Power(native, level, distance < 6);
        return ReceivedDamageRules.AtRank10(GanadoPool.Garrador, part == 37 ? power * 2
            : EnemyHitRules.VillageKind(native, distance, ImpactKind.Bullet) == ImpactKind.Heavy ? power
            : Armored(part) ? power / 32 : power / 8);
    }
}

public static class IndoorDamage
{
    /// <summary>
    /// An Armadura's armour turns handgun, machine-pistol and knife hits to a quarter; the
    /// Regenerator takes every weapon in full.
    /// </summary>
    public static int Native(GanadoPool pool, int native, int level, bool near)
    {
        int power = OriginalWeaponDamage.Power(native, level, near);
        return pool == GanadoPool.Armadura && (OriginalWeaponDamage.Handgun(native) || native is 11 or 12 or 16) ? power / 4 : power;
    }
}
