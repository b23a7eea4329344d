namespace RE4Ganados;
/// <summary>
/// How Regenerators and Armaduras find, hear, lead and pick attacks. Distances are in indoor
/// scale units and squared where the name says so.
/// </summary>
public static class IndoorPerceptionRules
{
    /// <summary>
    /// Ticks at 30 per second before a long catch is allowed: roll (0-149) on spawning, 150 more
    /// after a long catch or pull, so 5 to 10 s.
    /// </summary>
    public static int FindWait(int roll, bool first) => (first ? 0 : 150) + roll;

    /// <summary>
    /// An Armadura sees 20 ahead within 60° and hears steps within 5; a Regenerator sees 10 within
    /// 90° and hears steps within 15. Blocked, neither sees, and steps carry .45 as far, as for
    /// the Garrador (GarradorRules.BlockedHearingScale).
    /// </summary>
    public static bool Find(bool armor, float squared, float view, bool stepping, bool clear)
        => clear && squared < (armor ? 400 : 100) && view > (armor ? .5f : 0)
            || stepping && squared < (armor ? 25 : 225) * (clear ? 1 : .2025f);

    /// <summary>
    /// A noise within 25 (the HearIndoor radius) is followed when the walk to it is under 25 too,
    /// or under 11.25 when blocked.
    /// </summary>
    public static bool Hear(float squared, float route, bool clear) => squared < 625 && route < (clear ? 25 : 11.25f);

    /// <summary>
    /// Standing, 18 frames, as for the Armadura's .6 s; a crawler is slower to close and leads a
    /// full second.
    /// </summary>
    public static int PredictionFrames(bool legsLost) => legsLost ? 30 : 18;

    /// <summary>
    /// The companion is carried off, so an armless Regenerator regrows an arm first; otherwise it
    /// catches within 1.5 and below .5 height.
    /// </summary>
    public static GanadoState? CompanionAttack(float squared, float height, bool armless)
        => armless ? GanadoState.RegGrowArm : squared < 2.25f && height < .5f ? GanadoState.RegCatch : null;

    /// <summary>
    /// IronMaidenRules.Attack standing, with arms for spines. The long catch is the same. An
    /// armless Regenerator leaps within 3.5, below .5 and inside cos 45°. Within 1.5 and below .5,
    /// roll%10 of 5-9 catches, a one-armed one with the lost catch, and 0-4 or a negative
    /// remainder swings.
    /// </summary>
    public static GanadoState? StandingAttack(float squared, float height, float dot, bool missing, bool armless,
        bool findReady, int roll)
    {
        if (findReady && !missing && squared > 2.25f && squared < 12.25f && height < .25f && dot > .70710677f)
            return GanadoState.RegLongCatch;
        if (armless) return squared < 12.25f && height < .5f && dot > .70710677f ? GanadoState.RegLeap : null;
        if (squared >= 2.25f || height >= .5f) return null;
        return roll % 10 <= 4 ? GanadoState.RegSwing : missing ? GanadoState.RegLostCatch : GanadoState.RegCatch;
    }
}
