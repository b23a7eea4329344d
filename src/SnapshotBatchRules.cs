using Unity.Collections;
using UnityEngine;

namespace RE4Ganados
{
    // A snapshot batch holds 1 to MaxCount packets that fill the remaining
    // bytes exactly.
    public static class SnapshotBatchRules
    {
        public const int PacketBytes = 252;
        public const int MaxCount = 4;

        public static bool Valid(int count, int remaining)
        {
            // For example, 3 packets need exactly 756 remaining bytes. A count of 0 or above 4 is
            // refused even if the sizes match.
            return count >= 1 && count <= MaxCount && remaining == count * PacketBytes;
        }
    }
}
