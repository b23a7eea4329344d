namespace RE4Ganados;

using System;
using Numerics = System.Numerics;

/// <summary>Pure Garrador charge geometry and steering.</summary>
internal static class GarradorChargeRules
{
    internal const float LookAhead = 2.8f;
    internal const float ProbeHeight = .5f;
    internal const int PullOnly = 64;

    internal static bool Ahead(float x, float y, float z)
    {
        // A narrow box in front of the capsule centre, 2.5 metres deep.
        return x > -.3f && x < .3f && y > -.5f && y < .5f && z > 0f && z < 2.5f;
    }

    internal static bool Steer(float distanceSquared, float facing, bool previous)
    {
        // Steering continues only while already steering, more than 7 metres away (49 is 7
        // squared) and within 30 degrees of facing (cos 30° ≈ .866).
        return previous && distanceSquared > 49f && facing > .8660254f;
    }

    internal static bool TurnPullout(float facing)
    {
        // cos 110° ≈ -.342, so a target more than 110 degrees off the facing triggers the pull-out
        // turn.
        return facing < (float)Math.Cos(110d * Math.PI / 180d);
    }
}

/// <summary>Eased claw blade positions and scales.</summary>
internal sealed class GarradorClaws
{
    internal Numerics.Vector3 Left = new(-.16f, 0f, .12f);
    internal Numerics.Vector3 Right = new(.16f, 0f, .12f);
    internal Numerics.Vector3 LeftScale = new(.4f, 1f, .6f);
    internal Numerics.Vector3 RightScale = new(.4f, 1f, .6f);
    private bool initialized;

    internal void Step(bool left, bool right, float seconds)
    {
        // The first step uses 1000 ticks so the blades snap straight to their pose. Later steps
        // cap a hitch at a quarter second, which is 7.5 ticks or .375 units of position.
        float ticks = initialized ? Math.Clamp(seconds, 0f, .25f) * 30f : 1000f;
        initialized = true;
        // Ease positions and scales toward the open or tucked pose at 30 ticks per second.
        Left = Move(Left, new(left ? -.35922f : -.16f, 0f, left ? .10602f : .12f), .05f * ticks);
        Right = Move(Right, new(right ? .35922f : .16f, 0f, right ? .10602f : .12f), .05f * ticks);
        LeftScale = Move(LeftScale, left ? Numerics.Vector3.One : new(.4f, 1f, .6f), .1f * ticks);
        RightScale = Move(RightScale, right ? Numerics.Vector3.One : new(.4f, 1f, .6f), .1f * ticks);
    }

    private static Numerics.Vector3 Move(Numerics.Vector3 value, Numerics.Vector3 target, float step)
    {
        // Step toward the target without overshooting it.
        Numerics.Vector3 offset = target - value;
        float distance = offset.Length();
        // The tiny-distance test keeps the division away from zero.
        return distance <= step || distance < 1e-8f ? target : value + offset * (step / distance);
    }
}
