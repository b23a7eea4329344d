/*
 * Small encounter helpers. MotionPhase tells when an animation role really changes, EncounterRules
 * gates retrieval and rolls a loot reward, and DeathLootLedger lets each id claim loot only once.
 */
using System;
using System.Collections.Generic;
namespace RE4Ganados;
public sealed class MotionPhase
{
    string role = "";
    double began = double.NaN;

    public bool Enter(string next, double started, bool locomotion)
    {
        // Locomotion roles count as changed only when the role name differs. Other roles also
        // count a new start time, so replaying the same action registers as a change.
        bool changed = next != role || !locomotion && started != began;
        role = next;
        began = started;
        return changed;
    }
}

public static class EncounterRules
{
    public const float ProjectileRadius = .12f;

    public static bool CanRetrieve(bool armed, bool flying, bool lost,
        float playerDistance, double now, double ready)
    {
        // Retrieval needs an unarmed, grounded, not-lost state, a player farther than 2.5 units
        // away, and the ready time reached.
        return !armed && !flying && !lost && playerDistance > 2.5f && now >= ready;
    }

    public static (string Reward, int Amount) Reward(int roll, int amount, bool needsHealth)
    {
        // After clamping to 0–99, rolls 0–19 give a herb (0–34 when health is needed), up to 49
        // handgun ammo, 50–59 shells, 60–64 TMP, 65–69 rifle, and 70–99 pesetas.
        roll = Math.Clamp(roll, 0, 99);
        if (roll < (needsHealth ? 35 : 20))
        {
            return ("Green herb", 1);
        }
        if (roll < 50)
        {
            return ("Handgun ammo", 10);
        }
        if (roll < 60)
        {
            return ("Shotgun shells", 5);
        }
        if (roll < 65)
        {
            return ("TMP ammo", 25);
        }
        if (roll < 70)
        {
            return ("Rifle ammo", 5);
        }
        // The amount is clamped to 0–2, so the payout is 300, 600 or 900.
        return ("Pesetas", 300 * (1 + Math.Clamp(amount, 0, 2)));
    }
}

public sealed class DeathLootLedger
{
    readonly HashSet<ulong> claimed = new();

    /// <summary>
    /// HashSet.Add returns false for an id already claimed, until Clear empties the ledger.
    /// </summary>
    public bool TryClaim(ulong id) => claimed.Add(id);
    public void Clear() => claimed.Clear();
}
