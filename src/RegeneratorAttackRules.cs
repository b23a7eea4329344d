/*
 * Pure timing and geometry rules for regenerator attacks: packing mirror and rear flags into a
 * variant, deciding per state and age whether the attack holds its spot, how many lead frames
 * apply, which state follows, whether a five-point swing touches a player capsule, and root-motion
 * steps taken from OriginalRootMotion.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace RE4Ganados;

/// <summary>Regenerator attack timing, recovery and contact rules.</summary>
public static class RegeneratorAttackRules {
    public const int Rear = 16;
    /// <summary>Keeps bits 2 and 4, then sets the mirror bit and the rear bit when facing away.</summary>
    public static int Variant(int old, bool mirror, float predictedForward) =>
        (old & 6) | (mirror ? 1 : 0) | (predictedForward <= 0 ? Rear : 0);
    public static bool Back(int variant) => (variant & Rear) != 0;
    public static bool Home(GanadoState state,int variant,double age,bool seq8) => state switch {
        GanadoState.RegSwing => !Back(variant) && age < 1,
        GanadoState.RegCatch or GanadoState.RegLongCatch or GanadoState.RegLostCatch => seq8, GanadoState.RegLeap => age < 1, _ => false,
    };
    /// <summary>
    /// The catch states count down from 18 frames at age 0 to 0 at 0.6 s, while a swing keeps 18
    /// until 23/30 s and then drops to 0.
    /// </summary>
    public static float LeadFrames(GanadoState state,double age) => state switch {
        GanadoState.RegSwing => age < 23.0/30 ? 18 : 0,
        GanadoState.RegCatch or GanadoState.RegLongCatch or GanadoState.RegLostCatch => Math.Max(0, 18-(float)(age*30)),
        GanadoState.RegLeap => 0, _ => 18,
    };
    public static GanadoState Recovery(GanadoState state,bool hit)=>state switch{
        GanadoState.RegSwing=>hit?GanadoState.RegThreat:GanadoState.RegWalk,
        GanadoState.RegLeap=>GanadoState.RegDownIdle,_=>GanadoState.RegWalk,
    };
    /// <summary>
    /// Needs exactly five points in each span. Each point's motion since the previous sample is
    /// swept against a capsule padded by 0.4 times the scale, and the first contact ends the test.
    /// </summary>
    public static bool SwingContact(ReadOnlySpan<System.Numerics.Vector3> previous,ReadOnlySpan<System.Numerics.Vector3> current,
        System.Numerics.Vector3 center,System.Numerics.Vector3 axis,float playerRadius,float scale) {
        if (previous.Length != 5 || current.Length != 5) return false;
        for (int i=0;i<5;i++) if (ProjectileRules.CapsuleContact(previous[i], current[i],
            center - axis, center + axis, playerRadius + .4f * scale, out _)) return true;
        return false;
    }
    public static (System.Numerics.Vector3, float) Root(string role,double prior,double age,bool mirror) =>
        OriginalRootMotion.Step(role, prior, age, mirror);
}
