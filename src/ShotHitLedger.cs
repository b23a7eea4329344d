using System.Collections.Generic;

namespace RE4Ganados;

/// <summary>A multi-target explosion consumes its shot once: one damage application per (shot, enemy).</summary>
public sealed class ShotHitLedger
{
    readonly Dictionary<long, HashSet<ulong>> shots = new();
    readonly Queue<long> order = new();

    public bool Claim(long shot, ulong enemy)
    {
        // Only the last 1024 shots are remembered. Once the oldest is dropped, its id can claim
        // enemies again.
        if (!shots.TryGetValue(shot, out var hit)) { shots.Add(shot, hit = new()); order.Enqueue(shot); if (order.Count > 1024) shots.Remove(order.Dequeue()); }
        // True only for the first hit of each shot and enemy pair.
        return hit.Add(enemy);
    }

    public void Clear() { shots.Clear(); order.Clear(); }
}
