/*
 * Yields a repeatable byte stream from a 16-bit state: each Next mixes shifted halves of the state
 * into a new state and returns its high byte.
 */
namespace RE4Ganados;

/// <summary>
/// Native switch-seed byte stream.
/// </summary>
public sealed class OriginalRandom
{
    ushort state;
    public OriginalRandom(ushort seed = 0xd37) => this.state = seed;
    public void Reset(ushort seed = 0xd37) => state = seed;

    public byte Next()
    {
        var input = (uint)state;
        var value = (((input >> 1) + (input >> 8)) & byte.MaxValue) << 8 | (input >> 1) & byte.MaxValue;
        var mixed = value & 0xffff;
        // A state that would map to itself is shifted by 0x101 instead.
        if (mixed == input) mixed = value + 0x101;
        state = (ushort)mixed;
        return (byte)(mixed >> 8);
    }
}
