/*
 * Turns numeric native hit codes into impact kinds and armor reactions. It also counts guarded
 * hits, picks crawler reactions, and says which dog reaction animations play mirrored.
 */
using System;
namespace RE4Ganados;
public static class EnemyHitRules
{
    /// <summary>
    /// Codes 7, 8 and 33 count as Shotgun only within 6 units, negative codes use the caller's
    /// fallback, and unlisted codes are Bullet.
    /// </summary>
    public static ImpactKind VillageKind(int native, float distance, ImpactKind fallback) => native switch
    {
        7 or 8 or 33 => distance < 6 ? ImpactKind.Shotgun : ImpactKind.Bullet,
        5 or 6 or 13 or 15 or 18 or 19 or 28 or 41 or 44 or 45 => ImpactKind.Heavy,
        < 0 => fallback,
        _ => ImpactKind.Bullet
    };

    /// <summary>
    /// While hits is above zero, each call uses one guarded hit and returns true. At zero, it
    /// returns false and reloads 2–4 hits from the roll; for example, roll −5 gives |−2| = 2, so 4
    /// hits.
    /// </summary>
    public static bool Guarded(ref int hits, int roll)
    {
        if (hits > 0)
        {
            hits -= 1;
            return true;
        }
        hits = 2 + Math.Abs(roll % 3);
        return false;
    }

    public static GanadoState? Crawler(bool reacting, int first, int second)
    {
        // A reaction happens only when not already reacting and first is even; second with its low
        // two bits clear (one value in four) gives SpiderBlown.
        if (!reacting && (first & 1) == 0)
        {
            return (second & 3) != 0 ? GanadoState.SpiderFlinch : GanadoState.SpiderBlown;
        }
        return null;
    }

    public static bool ArmorReaction(GanadoState state) => state is GanadoState.ArmorFlinch
        or GanadoState.ArmorHeavy or GanadoState.ArmorHead;

    public static GanadoState? ArmorBody(int native, bool near, bool belowHalf, bool exposed,
        int roll, int shotgunRoll)
    {
        // Below half health with the parasite not exposed, every body hit is heavy, ahead of the
        // code checks.
        if (belowHalf && !exposed)
        {
            return GanadoState.ArmorHeavy;
        }
        if (native is 7 or 8 or 33)
        {
            // For codes 7, 8 and 33, a far hit gets no reaction, and a near one is heavy only when
            // shotgunRoll % 10 is above 4; negative rolls leave a remainder of 4 or less, so they
            // get none.
            if (!near || shotgunRoll % 10 <= 4)
            {
                return null;
            }
            return GanadoState.ArmorHeavy;
        }
        if (native is 0 or 1 or 2 or 3 or 4 or 9 or 10 or 11 or 12 or 14 or 16 or 17
            or 27 or 29 or 38 or 39 or 40 or 43)
        {
            return null;
        }
        // Any other code is heavy when either low bit of roll is set, three values in four, and a
        // flinch otherwise.
        return (roll & 3) != 0 ? GanadoState.ArmorHeavy : GanadoState.ArmorFlinch;
    }

    /// <summary>
    /// Variant 5 mirrors the blown and dead animations, and any odd variant mirrors dodge and
    /// flinch.
    /// </summary>
    public static bool Mirrored(GanadoState state, int variant) => state switch
    {
        GanadoState.DogBlown or GanadoState.DogDead => variant == 5,
        GanadoState.DogDodge or GanadoState.DogFlinch => (variant & 1) != 0,
        _ => false
    };
}
