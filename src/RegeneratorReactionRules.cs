namespace RE4Ganados;

public enum RegeneratorReaction { None, Normal, Big, Down, DownJump }

/// <summary>Selects the Regenerator's hit reactions and their clips by weapon
/// code.</summary>
public static class RegeneratorReactionRules
{
    /// <summary>Weapon codes of the light reaction tree.</summary>
    public static bool Small(int weapon) => weapon is 0 or 1 or 2 or 3 or 4 or 11 or 12 or 16 or 17 or 20 or 21 or 27 or 29 or 38 or 39 or 43;

    /// <summary>
    /// Checks run in order: 7, 8 and 33 tear only when near; 5, 6, 9, 10, 15, 40 and 44 always
    /// tear; 28 tears unless floored or airborne. Light weapons tear only when not airborne and the
    /// roll ends in 5: roll 25 tears, but 24 and -5 do not.
    /// </summary>
    public static bool Tears(int weapon, bool near, int roll, bool floor, bool leap)
        => weapon is 7 or 8 or 33 ? near
            : weapon is >= 5 and <= 6 or 15 or 44 ? true
            : weapon is 9 or 10 or 40 ? true
            : !floor && !leap && weapon == 28 ? true
            : !leap && Small(weapon) && roll % 10 == 5;

    /// <summary>Reaction family for a hit: airborne first, then floored, then
    /// by weapon code.</summary>
    public static RegeneratorReaction Select(int weapon, bool near, bool floor, bool leap, bool severed)
    {
        // Airborne beats floored, and both beat the weapon code, so even a light weapon gives
        // DownJump in the air.
        if (leap) return RegeneratorReaction.DownJump;
        if (floor) return RegeneratorReaction.Down;
        // Light weapons stagger only once a limb is severed.
        if (Small(weapon)) return severed ? RegeneratorReaction.Normal : RegeneratorReaction.None;
        if (weapon is 7 or 8 or 33) return near ? RegeneratorReaction.Normal : RegeneratorReaction.None;
        if (weapon is 13 or 18 or 19 or 23 or 41 or 42 or 45) return RegeneratorReaction.Big;
        if (weapon is 5 or 6 or 9 or 10 or 15 or 28 or 40 or 44) return RegeneratorReaction.Normal;
        return RegeneratorReaction.None;
    }

    /// <summary>Front/back clip for the hit limb in the normal reaction.</summary>
    public static int NormalClip(int limb, bool front) => limb switch
    {
        1 => front ? 88 : 89,
        2 or 3 => front ? 74 : 75,
        4 or 5 => front ? 76 : 78,
        _ => front ? 91 : 92,
    };

    /// <summary>Packs the clip into the second byte of the variant word, with
    /// the mirror flag in bit 3.</summary>
    public static int WithClip(int variant, int clip, bool mirror) => (variant & 7) | (clip << 8) | (mirror ? 8 : 0);

    /// <summary>
    /// Only the listed clips are accepted. Anything else, including 0 from a variant with no packed
    /// clip, gives the fallback. Example: WithClip(5, 74, true) = 5 | 74&lt;&lt;8 | 8 = 18957, and
    /// Clip(18957, x) = 74.
    /// </summary>
    public static int Clip(int variant, int fallback)
    {
        int clip = (variant >> 8) & 0xFF;
        return clip is 72 or 73 or 74 or 75 or 76 or 78 or 80 or 88 or 89 or 91 or 92 or 94 ? clip : fallback;
    }

    /// <summary>Whether the reaction plays mirrored for the given state and
    /// variant.</summary>
    public static bool Mirror(GanadoState state, int variant) => state switch
    {
        GanadoState.RegFall or GanadoState.RegFlinch => (variant & 8) != 0,
        GanadoState.RegSwing => (variant & 1) != 0,
        GanadoState.RegWeakHit => (variant & 8) != 0,
        _ => false,
    };
}
