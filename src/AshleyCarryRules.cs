/*
 * Holds the tuning constants and the checks for the Ashley carry sequence: which Ganado states
 * belong to it, when a carry may start, whether a point is in the contact box, and how exit
 * candidates rank.
 */
namespace RE4Ganados;

using System;

public static class AshleyCarryRules
{
    public const double ExitTime = 1.0;
    public const float TurnSpeed = 168.75f, ExitDistance = 0.8f;

    public static bool State(GanadoState state) => state is GanadoState.AshleyLift or GanadoState.AshleyCarry or GanadoState.AshleyExit;
    /// <summary>
    /// A carry needs every blocking flag false, clear true, distance at most 1.1 and a vertical
    /// offset within 0.30 either way; nativeType values 2, 10, 13 and 24 are refused outright.
    /// </summary>
    public static bool CanStart(bool parasite, bool chainsaw, bool shield, int nativeType, bool held, bool damaged, bool climbing, float distance, float dy, bool clear) =>
        !parasite && !chainsaw && !shield && nativeType is not (2 or 10 or 13 or 24) && !held && !damaged && !climbing && clear && distance <= 1.1f && Math.Abs(dy) <= 0.30f;
    public static bool Contact(float x, float y, float z, bool clear) =>
        clear && x > -0.40f && x < 0.40f && y >= -0.50f && y <= 0.50f && z >= 0f && z <= 0.90f;
    public static bool PreferExit(float angle, float distanceSquared, float bestAngle, float bestDistanceSquared) =>
        angle < Math.PI / 2.0 ? bestAngle < angle : bestAngle < Math.PI / 2.0 || distanceSquared < bestDistanceSquared;
}
