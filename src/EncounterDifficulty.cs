/*
 * Turns a risk-level text such as "Risk level: S+" into an index from 0 to 5, then reads a count
 * for that level from a six-entry table.
 */
using System;
namespace RE4Ganados;
public static class EncounterDifficulty
{
    public static readonly string[] Ratings = { "D", "C", "B", "A", "S", "S+" };
    public static readonly int[] Defaults = { 5, 7, 9, 11, 13, 15 };

    public static int Index(string rating)
    {
        // A null rating becomes empty, and spaces are removed before uppercasing, so "risk level:
        // a" becomes "RISKLEVEL:A" and then "A".
        string key = (rating ?? "").Trim().ToUpperInvariant().Replace(" ", "");
        if (key.StartsWith("RISKLEVEL:"))
        {
            key = key.Substring(10);
        }
        return key switch
        {
            "D" => 0,
            "C" => 1,
            "B" => 2,
            "A" => 3,
            "S" => 4,
            "S+" => 5,
            _ => -1
        };
    }

    public static int Count(string rating, int[] configured, int fallback)
    {
        int index = Index(rating);
        // An unknown rating, or a table that does not have exactly six entries, uses the fallback;
        // the result is always clamped to 0–64.
        int value = index >= 0 && configured.Length == 6 ? configured[index] : fallback;
        return Math.Clamp(value, 0, 64);
    }
}
