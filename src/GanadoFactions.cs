/*
 * Holds shared Ganado types: faction and spawn-pool enums, a PCM WAV decoder and a per-frame
 * navigation limiter. WaveData.Read checks the RIFF/WAVE framing, walks the chunks to collect the
 * format and sample bytes, and then converts those bytes to floats. NavigationBudget keeps only a
 * frame number, a count and the time of the frame's first request, so every caller sharing one
 * instance draws on one budget.
 */
using System;
using System.IO;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace RE4Ganados
{
    // Ganado faction groups.
    public enum GanadoFaction : byte { Village = 0, Zealot = 1, Soldier = 2,
        /// <summary>
        /// Every alias has value 0, so each one compares equal to Village, and parsing any of these
        /// names yields Village.
        /// </summary>
        None = Village, Ordinary = Village, Original = Village, Ganados = Village, Civilian = Village, Military = Village, Ganado = Village }

    // PCM WAV decoding (8- or 16-bit) into interleaved float samples.
    public sealed class WaveData
    {
        public int Channels;
        public int Rate;
        public float[] Samples = Array.Empty<float>();

        public static WaveData Read(byte[] file)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(file), Encoding.ASCII))
            {
                if (file.Length < 12 || new string(reader.ReadChars(4)) != "RIFF")
                    throw new InvalidDataException("Missing RIFF header");
                int riffSize = reader.ReadInt32();
                // The RIFF size counts the bytes after its own 8-byte header; adding 8 as a long
                // keeps a huge size from overflowing the comparison with the file length.
                if (riffSize < 4 || riffSize + 8L > file.Length ||
                    new string(reader.ReadChars(4)) != "WAVE")
                    throw new InvalidDataException("Invalid WAVE header");
                int channels = 0; int rate = 0; int bits = 0;
                byte[] data = null;
                // Stops once fewer than 8 bytes, one chunk header, remain inside the declared RIFF
                // span, so bytes past that span are ignored.
                while (reader.BaseStream.Position + 8 <= riffSize + 8L)
                {
                    string id = new string(reader.ReadChars(4));
                    int size = reader.ReadInt32();
                    long next = reader.BaseStream.Position + size;
                    if (size < 0 || next > riffSize + 8L)
                        throw new InvalidDataException("Truncated wave chunk");
                    if (id == "fmt ")
                    {
                        // Format code 1 is uncompressed PCM, and a fmt chunk shorter than 16 bytes
                        // cannot hold the fields read below.
                        if (size < 16 || reader.ReadInt16() != 1)
                            throw new InvalidDataException("Only PCM WAV is supported");
                        channels = reader.ReadInt16(); rate = reader.ReadInt32();
                        reader.ReadInt32(); reader.ReadInt16(); bits = reader.ReadInt16();
                    }
                    else if (id == "data") data = reader.ReadBytes(size);
                    // Chunks are padded to an even length, so a 3-byte chunk advances 4; this seek
                    // also skips any fmt bytes past the first 16.
                    reader.BaseStream.Position = next + (size & 1);
                }
                // A missing fmt chunk leaves channels at 0 and fails here. With 2 channels at 16
                // bits, 8 data bytes pass and 6 bytes fail, because they are not whole frames.
                if (data == null || data.Length == 0 || channels < 1 || channels > 8 ||
                    rate < 8000 || rate > 192000 || (bits != 8 && bits != 16) ||
                    data.Length % (channels * (bits / 8)) != 0)
                    throw new InvalidDataException("Invalid PCM format/data");
                float[] samples = new float[data.Length / (bits / 8)];
                // 16-bit samples are signed little-endian, so bytes 0x00,0x80 give -32768, which
                // is -1.0. 8-bit samples are unsigned around 128, so 255 gives 127/128.
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = bits == 16 ? (short)(data[i * 2] | (data[i * 2 + 1] << 8)) /
                        32768f : (data[i] - 128) / 128f;
                return new WaveData { Channels = channels, Rate = rate, Samples = samples };
            }
        }
    }

    // At most two navigation requests per frame, the second only within 2 ms
    // of the frame's first request.
    public sealed class NavigationBudget
    {
        private int frame = -1; private int used;
        private double started;
        public bool TryTake(int currentFrame, double nowMilliseconds)
        {
            if (frame != currentFrame) { frame = currentFrame; used = 0;
                started = nowMilliseconds; }
            // The first request in a frame always passes. A second passes only inside the window:
            // with the first at 10.0 ms, a second at 11.5 ms passes and one at 12.0 ms fails. A
            // third never passes.
            if (used >= 2 || (used > 0 &&
                nowMilliseconds - started >= 2.0d)) return false;
            ++used;
            return true;
        }
        /// <summary>
        /// Frame -1 makes the next TryTake open a fresh window.
        /// </summary>
        public void Reset() { frame = -1; used = 0; }
    }

    public enum GanadoPool : byte
    {
        Day = 0, Night = 1, Mob = 2, Parasite = 3, IndoorParasite = 4,
        Salvador = 5, Bella = 6, BellaSecond = 7, Colmillos = 8,
        Regenerator = 9, Armadura = 10, Garrador = 11, Facility = 12
    }
}
