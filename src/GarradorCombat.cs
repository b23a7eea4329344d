namespace RE4Ganados;

using System;
using GameNetcodeStuff;
using Numerics = System.Numerics;

/// <summary>Garrador attack selection at 30 ticks per second, critical windows and strike windows.</summary>
internal sealed class GarradorCombat
{
    internal const int WalkingDamage = 53;
    internal double AttackTicks { get; private set; }
    // Ticks left before a ranged attack may be chosen while the target is found.
    internal double CriticalTicks { get; private set; } = 450;

    internal void Advance(double seconds, bool found)
    {
        // Negative time counts as zero, so the timers never grow here.
        double ticks = Math.Max(0, seconds) * 30;
        AttackTicks = Math.Max(0, AttackTicks - ticks);
        if (found)
        {
            CriticalTicks = Math.Max(0, CriticalTicks - ticks);
        }
    }

    internal void BeginCritical()
    {
        CriticalTicks = 450;
    }

    internal void Wait(int ticks)
    {
        AttackTicks = ticks;
    }

    /// <summary>Returns 0 for no attack, 2 for a close strike, 1 for a far strike and 3 for a walking attack.</summary>
    internal int Select(float distance, float flat, float height, float facing,
        bool clear, bool found, Func<int> roll, bool burst = false)
    {
        // Waiting, obstructed, unknown or wrong-storey targets keep the claws idle.
        if (AttackTicks > 1e-7 || !clear || !found || Math.Abs(height) > 1.5f)
        {
            return 0;
        }
        // A close strike needs a flat distance of 1.4 or less and a facing within 45 degrees (cos
        // 45° ≈ .7071). The critical timer does not gate it.
        if (flat <= 1.4f && facing >= .70710677f)
        {
            return 2;
        }
        // Ranged picks need the critical timer spent and a distance from 3.5 to 15. 450 ticks is
        // 15 seconds.
        if (CriticalTicks > 1e-7 || distance < 3.5f || distance > 15f)
        {
            return 0;
        }
        // One roll in four (low two bits zero) skips the attack and rearms the timer for 150
        // ticks, or 5 seconds. A burst never skips.
        if ((roll() & 3) == 0 && !burst)
        {
            CriticalTicks = 150;
            return 0;
        }
        // Beyond 5 is always a far strike. From 3.5 to 5 a second roll decides: a remainder of 5
        // to 9 gives a far strike, anything else a walking attack.
        if (distance > 5f || distance > 3f && roll() % 10 > 4)
        {
            return 1;
        }
        return 3;
    }

    internal static bool Window(MotionSequence sequence, double previous, double age, byte mask,
        bool loop, out double sample)
    {
        // Scan every tick since the previous sample, newest first, for a flagged frame.
        sample = age;
        int index = (int)Math.Floor(Math.Max(0, age) * 30);
        // At most nine ticks are scanned: the current one and eight before it, never reaching back
        // to the previous sample's tick. For example, previous .1 and age .5 scan ticks 15 down to
        // 7.
        int oldest = Math.Max(0, Math.Max((int)Math.Floor(previous * 30) + 1, index - 8));
        if (oldest > index)
        {
            // Always check the current tick.
            oldest = index;
        }
        for (int tick = index; tick >= oldest; tick--)
        {
            // A non-looping clip has no frames past its end, so those ticks are skipped.
            if (!loop && tick >= sequence.Count)
            {
                continue;
            }
            int frame = loop ? tick % sequence.Count : tick;
            if ((sequence.Flags[frame] & mask) != 0)
            {
                // The time of the flagged tick is reported so the caller can pose the strike at
                // that frame.
                sample = tick / 30.0;
                return true;
            }
        }
        return false;
    }

    internal static bool LeftHand(MotionSequence sequence, double sample, bool loop)
    {
        // Flag bit 2 marks a left-hand strike frame.
        int tick = (int)Math.Floor(Math.Max(0, sample) * 30 + 1e-7);
        int frame = loop ? tick % sequence.Count : Math.Min(sequence.Count - 1, tick);
        return (sequence.Flags[frame] & 2) != 0;
    }

    /// <summary>Counts control-flagged frames and clip ends passed since the previous sample.</summary>
    internal static int Controls(MotionSequence sequence, double previous, double age)
    {
        int oldest = Math.Max(0, (int)Math.Floor(previous * 30) + 1);
        int index = (int)Math.Floor(Math.Max(0, age) * 30);
        int passed = 0;
        // This scans forward at most nine ticks and always wraps. The last frame of each cycle
        // counts as a clip end.
        for (int tick = Math.Max(oldest, index - 8); tick <= index; tick++)
        {
            bool hit = (sequence.Flags[tick % sequence.Count] & 4) != 0
                || tick % sequence.Count == sequence.Count - 1;
            if (!hit)
            {
                continue;
            }
            ++passed;
        }
        return passed;
    }

    internal static Numerics.Vector3 Travel(string role, double previous, double age)
    {
        // Sum reaction travel over each clip cycle crossed, looking back at most a quarter second.
        if (age <= previous)
        {
            return Numerics.Vector3.Zero;
        }
        double cycle = MotionBank.Duration(role);
        if (cycle <= 0)
        {
            return Numerics.Vector3.Zero;
        }
        // The look-back is clamped to a quarter second and never starts before zero.
        previous = Math.Max(0, Math.Max(previous, age - .25));
        Numerics.Vector3 total = Numerics.Vector3.Zero;
        while (previous < age - 1e-9)
        {
            // Each piece is measured in clip-local time. With a 1 s cycle, .9 to 1.1 adds the
            // steps .9–1.0 and 0–.1.
            double number = Math.Floor(previous / cycle);
            double end = Math.Min(age, (number + 1) * cycle);
            // This stops the loop if rounding leaves no forward progress.
            if (end <= previous + 1e-9)
            {
                break;
            }
            total += MotionBank.ReactionStep(role, previous - number * cycle, end - number * cycle);
            previous = end;
        }
        return total;
    }
}

/// <summary>Garrador damage delays and flinch decisions.</summary>
public static class GarradorHitRules
{
    public static double DamageWait(int weapon)
    {
        // Weapons 13, 18, 19, 41 and 45 wait a full second. Heavy impacts wait 10/60 s, and
        // everything else waits one tick.
        return weapon is 13 or 18 or 19 or 41 or 45 ? 1d
            : EnemyHitRules.VillageKind(weapon, 0, ImpactKind.Bullet) == ImpactKind.Heavy ? 10d / 60 : 1d / 30;
    }

    /// <summary>Weapons 23 and 42 never flinch; 7, 8 and 33 only on part 37. Part 37 and heavy kinds always flinch; unarmoured part 5 flinches by roll.</summary>
    public static bool Flinch(int weapon, int part, ImpactKind fallback, int armorRoll, int headRoll)
    {
        // Because && binds tighter than ||, the roll branch needs armorRoll's low two bits zero
        // (one in four) and headRoll's nonzero (three in four). A negative weapon uses the
        // fallback kind directly.
        return weapon is not (23 or 42) && (weapon is 7 or 8 or 33 ? part == 37
            : part == 37
            || (weapon < 0 ? fallback : EnemyHitRules.VillageKind(weapon, 0, fallback)) is ImpactKind.Shotgun
                or ImpactKind.Heavy or ImpactKind.Blast
            || !GarradorWeaponDamage.Armored(part) && part == 5 && (armorRoll & 3) == 0 && (headRoll & 3) != 0);
    }
}
