/*
 * Runs a timed state machine with six modes, packing the mode and two flags into one integer that
 * picks an animation clip, looping and attack timing. Callers drive it with Step each tick, which
 * leaves a mode once its clip's duration has passed. Attack, Hurt and Hit are events. Damage
 * reports whether a hit is due now. Pause freezes the clock, and Resume shifts every stored time
 * forward by the frozen span.
 */
using System;

namespace RE4Ganados;

public sealed class ArmaduraCore
{
    public int Mode { get; private set; } = 1;
    public double Started { get; private set; }
    private bool raised, alternate, attackHit, lastAlternate;
    /// <summary>
    /// A pausedAt of -1 means running; any nonnegative value is the moment the pause began.
    /// </summary>
    private double hitReady, previous, pausedAt = -1;
    public ArmaduraCore(double now) { Started = previous = now; }
    /// <summary>
    /// While paused, every time query sees the pause moment, so elapsed times stop growing.
    /// </summary>
    private double Clock(double now) => pausedAt >= 0 ? pausedAt : now;
    /// <summary>
    /// Clearing attackHit on every entry lets each new mode-5 attack land once.
    /// </summary>
    private void Enter(int mode, double now) { Mode = mode; Started = Clock(now); previous = Started; attackHit = false; }
    public void Pause(double now) { if (pausedAt < 0) pausedAt = now; }
    public double Resume(double now)
    {
        if (pausedAt < 0) return 0;
        var frozen = Math.Max(0, now - pausedAt);
        // Shifting every stored time keeps elapsed spans and the hitReady cooldown unchanged;
        // paused at 10 and resumed at 12, a Started of 9 becomes 11 and 2 is returned.
        Started += frozen; previous += frozen; hitReady += frozen; pausedAt = -1;
        return frozen;
    }
    /// <summary>
    /// Bits 0-3 hold the mode, bit 4 the raised flag and bit 5 the alternate flag; mode 5, raised
    /// and alternate gives 5|16|32 = 53.
    /// </summary>
    public int Packet => Mode | (raised ? 16 : 0) | (alternate ? 32 : 0);
    public static bool Valid(int packet) =>
        packet == 0 || (packet > 0 && (packet & ~63) == 0 && (packet & 15) >= 1 && (packet & 15) <= 6);
    public static string Clip(int packet)
    {
        var raisedPacket = (packet & 16) != 0;
        var alternateMotion = (packet & 32) != 0;
        // Modes 3 and 4 share a clip; mode 5 splits on the alternate bit, mode 6 on raised, and
        // any other mode on raised, then alternate.
        var id = (packet & 15) switch
        {
            2 => 81,
            3 or 4 => 80,
            5 => alternateMotion ? 85 : 84,
            6 => raisedPacket ? 83 : 79,
            _ => raisedPacket ? 82 : alternateMotion ? 78 : 77
        };
        return "armadura_" + id.ToString("x3");
    }
    public static bool Loop(int packet) => (packet & 15) == 1;
    /// <summary>
    /// Frames at 30 per second: a normal attack waits 34 frames and hits within the next 8, and an
    /// alternate one waits 28 and then 6.
    /// </summary>
    public static int Delay(int packet) => (packet & 32) != 0 ? 28 : 34;
    public static int Window(int packet) => (packet & 32) != 0 ? 6 : 8;
    public void Hurt(double now) => Enter(6, now);
    public void Attack(double now, int roll)
    {
        // Alternate can never be chosen twice in a row, because it needs the previous choice to
        // have been false.
        if (raised) { alternate = !lastAlternate && (roll & 1) == 0; lastAlternate = alternate; Enter(5, now); }
        else Enter(4, now);
    }
    public int Damage(double now, out double sample)
    {
        var clock = Clock(now);
        var elapsed = Math.Max(0, clock - Started);
        sample = elapsed;
        if (pausedAt >= 0) return 0;
        // Outside mode 5, Hit sets a 3-second cooldown in hitReady, so a raised mode 1 deals 500
        // at most once per cooldown.
        if (Mode == 1 && raised && now >= hitReady) return 500;
        if (Mode != 5 || attackHit) return 0;
        var delay = Delay(Packet) / 30d;
        var finish = (Delay(Packet) + Window(Packet)) / 30d;
        // The window closes on the last Step time, not on now: a normal attack opens at 34/30 ≈
        // 1.133 s and closes only after a Step at or past 42/30 = 1.4 s.
        if (elapsed < delay || Math.Max(0, previous - Started) >= finish) return 0;
        // The reported sample is clamped just inside the window end, so a late call still samples
        // a time within the window.
        sample = Math.Min(elapsed, finish - 1d / 3000d);
        return 800;
    }
    public void Hit(double now)
    {
        if (Mode == 5) attackHit = true;
        else hitReady = now + 3;
    }
    public bool Step(double now, float distance, Func<int> roll)
    {
        if (pausedAt >= 0) return false;
        var elapsed = now - Started;
        previous = now;
        // Modes 3 and 2 flip the raised flag partway through their clips, at 80/120 and 144/120
        // seconds.
        if (Mode == 3 && elapsed >= 80d/120) raised = true;
        if (Mode == 2 && elapsed >= 144d/120) raised = false;
        if (elapsed < MotionBank.Duration(Clip(Packet))) return false;
        if (Mode == 1)
        {
            var value = roll();
            // One roll in four, or a far distance, makes a raised mode 1 lower. An unraised one
            // raises on that roll or when closer than 5. Otherwise mode 1 repeats with a fresh
            // alternate bit.
            if (raised && (value & 3) == 0 && distance > 7) Enter(2, now);
            else if (!raised && ((value & 3) == 0 || distance < 5)) Enter(3, now);
            else { alternate = (roll() & 1) != 0; Enter(1, now); }
        }
        else if (Mode == 4)
        {
            raised = true;
            alternate = !lastAlternate && (roll() & 1) == 0;
            lastAlternate = alternate;
            Enter(5, now);
        }
        else { if (Mode == 2) raised = false; Enter(1, now); alternate = (roll() & 1) != 0; }
        return true;
    }
}
