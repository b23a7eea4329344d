namespace RE4Ganados;

using System;
using Numerics = System.Numerics;

/// <summary>Pure constants for the Garrador before Unity and server state are attached.</summary>
internal static class GarradorRules
{
    public const string Name = "Garrador";
    public const int SpawnWeight = 7;
    public const int MaxCount = 1;
    public const float Power = 1f;
    public const float PatrolSpeed = 1.35f;
    public const float ArmorScale = .2f;
    public const float BlockedHearingScale = .45f;
    public const double Windup = .8;
    public const double Recovery = 1.45;
    public const double Stagger = .62;
    public const double Memory = 7;
    public const int ChargeDamage = 36;
    public const int LeftClaw = 16;
    public const int RightClaw = 32;
    /// <summary>
    /// 124 ticks at 30 per second is about 4.13 s.
    /// </summary>
    public const double FatalAt = 124d / 30;

    /// <summary>The action code held in the low four bits of the variant.</summary>
    public static int Action(int variant) => variant & 15;
    /// <summary>
    /// The claw flags 16 and 32 sit above these four bits.
    /// </summary>
    public static Numerics.Vector3 CaptureOffset { get; } = new(-.24115f, 0, .97516f);

    /// <summary>Whether the state is one of the Garrador's own.</summary>
    public static bool State(GanadoState state) => state is GanadoState.GarradorIdle or GanadoState.GarradorInvestigate
        or GanadoState.GarradorWindup or GanadoState.GarradorCharge or GanadoState.GarradorStagger
        or GanadoState.GarradorRecover or GanadoState.GarradorRecoverWait or GanadoState.GarradorFatal;

    public static bool Valid(GanadoPool pool, GanadoState state, VillageWeapon loadout, PlagaForm plaga)
    {
        // Garradors carry no weapon or plaga; other pools never use Garrador states.
        return pool == GanadoPool.Garrador ? (State(state) || state == GanadoState.Dead)
            && loadout == VillageWeapon.None && plaga == PlagaForm.None : !State(state);
    }

    /// <summary>Footstep loudness: silent when crouching or slower than 0.6, louder when sprinting.</summary>
    public static float StepLoudness(float speed, bool crouching, bool sprinting)
    {
        // A non-finite speed is treated as silent.
        return !float.IsFinite(speed) || crouching || speed < .6f ? 0
            : sprinting ? .82f : .35f;
    }

    public static float Audibility(float loudness, float distance, float height, bool clear)
    {
        if (!float.IsFinite(loudness) || !float.IsFinite(distance) || !float.IsFinite(height)
            || loudness <= 0 || height > 2.7f)
        {
            return 0;
        }
        float loud = Math.Clamp(loudness, 0f, 1f);
        // The radius is 5 plus 17 × loudness. A sprint (.82) is heard to 18.94 clear or 8.52
        // blocked, and a walk (.35) to 10.95 or about 4.93.
        float hearing = (5 + loud * 17) * (clear ? 1 : BlockedHearingScale);
        // Loudness falls off linearly, so a sprint at 9.47 clear scores .41.
        return distance >= hearing ? 0 : loud * (1 - distance / hearing);
    }

    /// <summary>Weak-point hits need a shot from behind that is not a blast.</summary>
    public static bool WeakPoint(bool explicitVent, bool precise, bool fromBehind, bool blast)
    {
        // A precise shot must hit the vent itself, while an imprecise one counts from anywhere
        // behind.
        return fromBehind && (explicitVent || !precise) && !blast;
    }
}
