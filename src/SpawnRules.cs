using System;
using System.Linq;

namespace RE4Ganados;

/// <summary>
/// Spawn weights, power costs, phase averages and arrival timing. Kept
/// Unity-free.
/// </summary>
public static class SpawnRules
{
    /// <summary>Members of one mob.</summary>
    public const int MobSize = 16;

    /// <summary>Power charged for a mob.</summary>
    public const float MobPower = 3f;

    /// <summary>Day arrivals start at DayStart; night arrivals run from
    /// Sundown to LastArrival.</summary>
    public const float DayStart = .08f, Sundown = .63f, LastArrival = .94f;

    /// <summary>Twice the configured weight, clamped to 0-1000; facility
    /// copies take half of that.</summary>
    public static int SelectionWeight(int configured) => 2 * Math.Clamp(configured, 0, 1000);
    /// <summary>
    /// Doubling then halving gives back the clamped value, so 7 becomes 14 and then 7, and 1500
    /// becomes 1000.
    /// </summary>
    public static int FacilityWeight(int configured) => SelectionWeight(configured) / 2;

    /// <summary>Power of one member of each pool.</summary>
    public static float Power(GanadoPool pool) => pool switch
    {
        GanadoPool.Facility => 1f,
        GanadoPool.Mob => .1875f,
        GanadoPool.Salvador => 2f,
        GanadoPool.Bella or GanadoPool.BellaSecond => 1f,
        GanadoPool.Colmillos => ColmillosRules.Power,
        GanadoPool.Regenerator => 2f,
        GanadoPool.Armadura => 2f,
        GanadoPool.Garrador => GarradorRules.Power,
        GanadoPool.IndoorParasite => 1f,
        _ => 0
    };

    /// <summary>Power charged for a whole encounter: a mob costs MobPower,
    /// Bella Sisters and Colmillos come in pairs.</summary>
    public static float EncounterPower(GanadoPool pool) => pool switch
    {
        GanadoPool.Mob => MobPower,
        GanadoPool.Bella => 2f * Power(pool),
        GanadoPool.Colmillos => 2f * Power(pool),
        _ => Power(pool),
    };

    public static bool Crawler(GanadoPool pool) => pool is GanadoPool.Parasite or GanadoPool.IndoorParasite;

    /// <summary>An outdoor night arrival of power 2 or more.</summary>
    public static bool Major(bool outside, bool daytime, float power) =>
        outside && !daytime && power >= 2f;

    /// <summary>Baseline from the risk rating, falling back to the outdoor
    /// power; 0 disables the phase outright.</summary>
    public static int Baseline(string rating, int outdoorPower)
    {
        // A non-positive outdoor power disables the phase before the rating is read.
        if (outdoorPower <= 0) return 0;
        // A null rating counts as empty. Spaces are dropped and case is ignored, so "risk level:
        // b" matches B.
        string tier = (rating ?? "").Trim().ToUpperInvariant().Replace(" ", "");
        // Drops the 10-character prefix.
        if (tier.StartsWith("RISKLEVEL:")) tier = tier[10..];
        if (tier is "D" or "C") return 3;
        if (tier is "B" or "A") return 4;
        // S followed only by S or + gives 5, as in "S", "SS" and "S+". A bare "S" passes because
        // its tail is empty.
        if (tier.Length > 0 && tier[0] == 'S' && tier[1..].All(c => c is 'S' or '+')) return 5;
        // Unrecognised or empty ratings use power: 13 and up gives 5, 7-12 gives 4, and 1-6 gives
        // 3.
        return outdoorPower > 12 ? 5 : outdoorPower > 6 ? 4 : 3;
    }

    /// <summary>
    /// The configured value is clamped to 0-8, scaled by baseline/4, and rounded half away from
    /// zero. Example: 6 with baseline 5 gives 7.5, so 8; with baseline 3 it gives 4.5, so 5.
    /// </summary>
    public static int PhaseAverage(int configured, int baseline, bool scale) =>
        baseline == 0 ? 0 : Math.Clamp((int)Math.Round(Math.Clamp(configured, 0, 8) * (scale ? baseline / 4d : 1), MidpointRounding.AwayFromZero), 0, 8);

    public static int NightAverage(int configured, int baseline, bool scale)
    {
        var average = PhaseAverage(configured, baseline, scale);
        // The +2 applies only when the phase is on, so night averages are 0 or 3-10, matching
        // ArrivalPlan's night clamp.
        return average == 0 ? 0 : average + 2;
    }

    /// <summary>Twice the larger phase average.</summary>
    public static int LivingLimit(int day, int night) => 2 * Math.Max(day, night);

    public static double NightChance(double majorPower, bool mobAlive) => .5;

    /// <summary>The given percentage of the other pools' weight, rounded and
    /// floored at 1, then doubled like every selection weight.</summary>
    public static int MobWeight(int otherMajorWeight, int percent) =>
        2 * Math.Max(1, (int)Math.Round(Math.Max(0, otherMajorWeight) * Math.Clamp(percent, 0, 100) / 100.0));

    /// <summary>Night only, no mob seen yet, and at least 3 power left.</summary>
    public static bool MobEligible(bool enabled, bool night, bool majorAlive, bool mobSeen, float capacity, float spent) =>
        enabled && night && !mobSeen && capacity - spent >= MobPower;

}

/// <summary>
/// One day's arrival plan: twice the day average of day arrivals spread from
/// DayStart to 0.6, then twice the night average of night arrivals spread from
/// Sundown to LastArrival, each with its own selection roll.
/// </summary>
public sealed class ArrivalPlan
{
    public readonly (float Time, GanadoPool Pool, double Selection)[] Entries;
    private int cursor;

    /// <summary>
    /// Entry i sits 20-80% of the way through its own equal slot, so times rise strictly within a
    /// phase. Day times end before 0.6 &lt; Sundown, so the whole array is time-ordered, which the
    /// cursor relies on.
    /// </summary>
    public ArrivalPlan(int seed, int dayAverage, int nightAverage)
    {
        // The same seed rebuilds the same plan.
        var random = new Random(seed);
        // Up to 16 day and 20 night arrivals; averages of 0 give an empty plan.
        int day = 2 * Math.Clamp(dayAverage, 0, 8);
        int night = 2 * Math.Clamp(nightAverage, 0, 10);
        Entries = new (float, GanadoPool, double)[day + night];
        for (int i = 0; i < day + night; i++)
        {
            bool dayPhase = i < day;
            int local = dayPhase ? i : i - day, rows = dayPhase ? day : night;
            float start = dayPhase ? SpawnRules.DayStart : SpawnRules.Sundown,
                end = dayPhase ? .6f : SpawnRules.LastArrival;
            // Each entry draws its time and then its selection, in that order, and changing that
            // shifts every later entry. Example: day = 4, i = 1, draw 0.5 gives .08 + .52 × 1.5/4
            // = 0.275.
            Entries[i] = (start + (end - start) * (float)((local + .2 + .6 * random.NextDouble()) / rows),
                dayPhase ? GanadoPool.Day : GanadoPool.Night,
                random.NextDouble());
        }
    }

    /// <summary>
    /// Passes over due entries without returning them, and the cursor never moves back.
    /// </summary>
    public void SkipThrough(float time)
    {
        while (cursor < Entries.Length && Entries[cursor].Time <= time) cursor++;
    }

    public bool Next(float time, out (float Time, GanadoPool Pool, double Selection) entry)
    {
        // Returns at most one due entry per call, so callers loop to drain several.
        if (cursor >= Entries.Length || Entries[cursor].Time > time) { entry = default; return false; }
        entry = Entries[cursor++]; return true;
    }
}
