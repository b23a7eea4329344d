namespace RE4Ganados;

using System.Collections.Generic;
using UnityEngine;

/// <summary>One ordinary Ganado faction per round, picked from the map seed, and the cap on facility Ganados.</summary>
internal static class GanadoThemes
{
    private static int current = 1;
    private static bool selected;
    private static readonly HashSet<ulong> facility = new();
    internal static int Current
    {
        get
        {
            // Nothing is latched until StartOfRound exists, so reads made before then return 1 and
            // the seed is still used on a later read.
            if (!selected && StartOfRound.Instance is not null)
            {
                current = GanadoFactionRules.Theme(
                    StartOfRound.Instance.randomMapSeed,
                    EnemySettings.Current.GanadoSet);
                selected = true;
            }
            return current;
        }
    }

    internal static GanadoFaction Assign(GanadoPool pool)
    {
        return !GanadoFactionRules.Ordinary(pool)
            ? GanadoFaction.Village
            : GanadoFactionRules.Faction(Current, pool == GanadoPool.Facility);
    }

    /// <summary>
    /// The cap is five distinct facility Ganados for the round.
    /// </summary>
    internal static bool FacilityFull => facility.Count >= GanadoFactionRules.FacilityLimit;

    internal static bool Register(GanadoEnemy enemy)
    {
        // Mark live facility Ganados taken for this run and stop new picks once the cap is reached.
        if (enemy.Pool != GanadoPool.Facility)
        {
            return true;
        }
        // A Ganado already counted stays allowed and does not take a second slot when it registers
        // again.
        if (facility.Contains(enemy.NetworkObjectId))
        {
            return true;
        }
        if (FacilityFull)
        {
            return false;
        }
        facility.Add(enemy.NetworkObjectId);
        // Checked again after adding, so the fifth registration itself turns further facility
        // spawning off.
        if (FacilityFull)
        {
            GanadoPrefab.TypeFor(GanadoPool.Facility).spawningDisabled = true;
        }
        return true;
    }

    internal static void Clear()
    {
        // Start this round unchosen and with no saved picks.
        selected = false;
        current = 1;
        facility.Clear();
    }
}
