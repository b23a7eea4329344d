// Stand-in for Unity Netcode's FastBufferWriter/FastBufferReader: unmanaged values as their raw little-endian bytes.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
namespace Unity.Netcode;

public sealed class FastBufferWriter : IDisposable
{
    byte[] buffer; readonly int max;
    public int Position { get; private set; }
    public int Length { get; private set; }
    /// <summary>
    /// The allocator is ignored and the bytes live in a managed array, where Unity Netcode
    /// allocates native memory with it.
    /// </summary>
    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { buffer = new byte[size]; max = Math.Max(size, maxSize); }
    public void WriteValueSafe<T>(in T value) where T : unmanaged
    {
        int end = Position + Unsafe.SizeOf<T>();
        if (end > buffer.Length)
        {
            if (end > max) throw new OverflowException($"Writing past the end of the buffer ({end} > {max} bytes)");
            Array.Resize(ref buffer, Math.Min(max, Math.Max(end, buffer.Length * 2)));
        }
        MemoryMarshal.Write(buffer.AsSpan(Position), in value);
        Position = end; Length = Math.Max(Length, end);
    }
    public byte[] ToArray() => buffer[..Length];
    public void Dispose() => buffer = null;
}

public sealed class FastBufferReader
{
    readonly byte[] data;
    public int Position { get; private set; }
    public int Length => data.Length;
    public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0) => data = buffer.AsSpan(offset, length < 0 ? buffer.Length - offset : length).ToArray();
    public void ReadValueSafe<T>(out T value) where T : unmanaged
    {
        int size = Unsafe.SizeOf<T>();
        if (Position + size > data.Length) throw new OverflowException($"Reading past the end of the buffer ({Position + size} > {data.Length} bytes)");
        value = MemoryMarshal.Read<T>(data.AsSpan(Position)); Position += size;
    }
}
