using System;
using System.Linq;
using System.Numerics;

namespace RE4Ganados;

/// <summary>World-root track from the original .fcv; bone motion is sampled separately.</summary>
public static class OriginalRootMotion
{
    // The step between the game times prior and age plus the facing delta.
    // Mirrored motion negates both the X step and the facing delta.
    public static (Vector3 Step, float Yaw) Step(string role, double prior, double age, bool mirror = false)
    {
        // Zero or negative elapsed time gives no movement and no turn.
        if (age <= prior) return (Vector3.Zero, 0f);
        var track = MotionBank.Clips[role].Tracks.FirstOrDefault(t => t.Kind == 0x40);
        float Y(float f) => track?.Axes[1].At(f) ?? 0;
        // A negative prior time clamps to the clip start.
        var b = MotionBank.Frame(role, Math.Max(0, prior), false);
        var a = MotionBank.Frame(role, age, false);
        var heading = Y(b);
        // The step is turned by the root heading at the prior frame.
        var step = Vector3.Transform(MotionBank.ReactionStep(role, prior, age),
            Quaternion.CreateFromAxisAngle(Vector3.UnitY, heading));
        // The yaw is the negated change in root heading between the two frames.
        var yaw = -(Y(a) - heading);
        if (mirror) { step.X = -step.X; yaw = -yaw; }
        return (step, yaw);
    }
}
