/*
 * Chooses a Ganado's next reaction state from a hit, and sorts states into falling, getting-up,
 * down-hit and front-recovery groups that Select and IsReaction reuse. Select tests its cases in a
 * fixed priority order, and the first match wins. The order is a kick, then a blocked hit or a
 * fall already under way, then a prone target, heavy impacts, disarming, knee falls, head hits,
 * running, and finally leg or body flinches. Guard and DownWait turn a state or a variant number
 * into tuning values.
 */
using System;
namespace RE4Ganados;
public static class DamageReactionRules
{
    public static bool Falling(GanadoState s) => s is GanadoState.Knockdown or GanadoState.LegCollapse
        or GanadoState.RunTrip or GanadoState.KneeFall or GanadoState.ForwardKnockdown or GanadoState.GrabEscape;
    public static bool GettingUp(GanadoState s) => s is GanadoState.GetUp or GanadoState.GetUpFront;
    public static bool DownHit(GanadoState s) => s is GanadoState.DownHitFront or GanadoState.DownHitBack;
    /// <summary>
    /// Select uses this set to pick DownHitFront over DownHitBack when the target is prone.
    /// </summary>
    public static bool UsesFrontRecovery(GanadoState s) => s is GanadoState.LegCollapse
        or GanadoState.KneeFall
        or GanadoState.GetUpFront or GanadoState.DownHitFront
        or GanadoState.ForwardKnockdown or GanadoState.GrabEscape;
    public static bool IsReaction(GanadoState s)
    {
        return Falling(s) || GettingUp(s) || DownHit(s) || GanadoRules.IsOpening(s)
            || s is GanadoState.Flinch or GanadoState.LegFlinch or GanadoState.LegPain
                or GanadoState.RunStumble or GanadoState.BackFlinch or GanadoState.Disarm;
    }
    /// <summary>
    /// Head and flash staggers give one half; every other state gives one third.
    /// </summary>
    public static double Guard(GanadoState s) => s is GanadoState.HeadStagger or GanadoState.FlashStagger
        ? .5 : 1.0 / 3.0;
    /// <summary>
    /// The variant is integer-divided by 3, made positive, then taken mod 61, which adds 0 to 60
    /// thirtieths to 2, a range of 2 to 4. For example, variant 100 gives 33 % 61 = 33, and 2 +
    /// 33/30 = 3.1.
    /// </summary>
    public static float DownWait(int variant) => 2f + (Math.Abs(variant / 3) % 61) / 30f;
    public static GanadoState? Select(GanadoState current, HitRegion region,
        bool ankle, int roll, bool blocked, bool prone, bool kneeling,
        bool kick, ImpactKind kind = ImpactKind.Bullet, bool fromFront = true, bool armed = false)
    {
        // A kick is checked before blocking, so a blocked kick still knocks the target down,
        // facing by hit direction.
        if (kick)
        {
            return fromFront ? GanadoState.Knockdown : GanadoState.ForwardKnockdown;
        }
        // Because && binds tighter than ||, this reads as blocked, or falling while not prone, so
        // a falling target that is prone goes on to the down-hit case.
        if (blocked || Falling(current) && !prone)
        {
            return null;
        }
        if (prone)
        {
            return UsesFrontRecovery(current)
                ? GanadoState.DownHitFront : GanadoState.DownHitBack;
        }
        // Heavy impact kinds come before the region checks, so a shotgun head shot knocks the
        // target down instead of giving HeadStagger.
        if (kind is ImpactKind.Shotgun or ImpactKind.Heavy or ImpactKind.Blast)
        {
            return fromFront ? GanadoState.Knockdown : GanadoState.ForwardKnockdown;
        }
        if (armed && region == HitRegion.RightArm)
        {
            return GanadoState.Disarm;
        }
        // This case sits above the head check, so a kneeling target in LegStagger falls to its
        // knees whatever region was hit.
        if (current == GanadoState.LegStagger && kneeling)
        {
            return GanadoState.KneeFall;
        }
        if (region == HitRegion.Head)
        {
            return GanadoState.HeadStagger;
        }
        if (current == GanadoState.Run)
        {
            return region == HitRegion.Leg ? GanadoState.RunTrip : GanadoState.RunStumble;
        }
        // Leg hits pass the roll and the ankle flag to GanadoRules.LegReaction; other regions
        // flinch forward or backward by hit direction.
        return region == HitRegion.Leg ? GanadoRules.LegReaction(roll, ankle)
            : fromFront ? GanadoState.Flinch : GanadoState.BackFlinch;
    }
}
