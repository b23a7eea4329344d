/*
 * Parses a binary FCV animation into tracks of three keyed axes and samples them by Hermite
 * interpolation. The constructor validates the header, compression codes, key counts, key times
 * and values, and throws InvalidDataException on the first bad field. RootDistance samples the
 * first root track at frame 0 and at MaxFrame.
 */
using System;
using System.IO;

namespace RE4Ganados;

public sealed class FcvClip {
	public readonly int MaxFrame;
	public readonly Track[] Tracks;
	public FcvClip(byte[] data) {
		using var reader = new BinaryReader(new MemoryStream(data));
		float Value(int format) => format switch {
			0 => reader.ReadSingle(),
			1 => reader.ReadInt16()*0.0001f,
			2 => reader.ReadSByte()*0.0001f,
			_ => throw new InvalidDataException("Invalid FCV value format"),
		};
		// Only the low 14 bits hold the last frame.
		MaxFrame = reader.ReadUInt16()&0x3fff;
		int count = reader.ReadByte();
		if (count<1||count>128||MaxFrame>10000) throw new InvalidDataException("Invalid FCV header");
		var ids = new ushort[count];
		for (var i=0;i<count;i++) ids[i] = reader.ReadUInt16();
		var parts = reader.ReadBytes(count);
		// Rounds 3+3*count up to a multiple of 4. For count 2 that is 9, giving 12.
		reader.BaseStream.Position = (3+3*count+3)&~3;
		reader.ReadUInt32();
		var offsets = new uint[count];
		for (var i=0;i<count;i++) offsets[i] = reader.ReadUInt32();
		Tracks = new Track[count];
		for (var i=0;i<count;i++) {
			// The top four bits pick the formats. Compression 6 means value format 1 (int16 ×
			// 0.0001) and tangent format 2 (sbyte × 0.0001). Compression 15 means raw floats with
			// zero tangents.
			var compression = ids[i]>>12;
			var valueFormat = compression/4;
			var tangentFormat = compression%4;
			var raw = compression==15;
			if (!raw&&(valueFormat>2||tangentFormat>2)) throw new InvalidDataException("Invalid FCV compression");
			if (offsets[i]>=data.Length) throw new InvalidDataException("FCV track outside file");
			reader.BaseStream.Position = offsets[i];
			var track = new Track{Kind=ids[i]&255,Part=parts[i],Channel=ids[i]>>8&15,Axes=new Axis[3]};
			Tracks[i] = track;
			for (var a=0;a<3;a++) {
				int keys = reader.ReadUInt16();
				if (keys<1||keys>10001) throw new InvalidDataException("Invalid FCV key count");
				var axis = new Axis{Frames=new ushort[keys],Values=new float[keys],In=new float[keys],Out=new float[keys]};
				track.Axes[a] = axis;
				for (var k=0;k<keys;k++) {
					axis.Frames[k] = reader.ReadUInt16();
					// Frames may repeat but must never decrease, and none may pass MaxFrame.
					if (axis.Frames[k]>MaxFrame||k>0&&axis.Frames[k]<axis.Frames[k-1]) throw new InvalidDataException("Invalid FCV key times");
				}
				for (var k=0;k<keys;k++) {
					axis.Values[k] = Value(raw?0:valueFormat);
					if (!raw) {
						axis.In[k] = Value(tangentFormat);
						axis.Out[k] = Value(tangentFormat);
					}
					if (float.IsNaN(axis.Values[k])||float.IsInfinity(axis.Values[k])) throw new InvalidDataException("Invalid FCV value");
				}
			}
		}
	}
	public float RootDistance {
		get {
			foreach (var track in Tracks) {
				if (track.Kind!=AnimKind.Root) continue;
				double sum = 0;
				foreach (var axis in track.Axes) {
					var delta = axis.At(MaxFrame)-axis.At(0);
					sum += delta*delta;
				}
				// Straight-line displacement scaled by 0.001. Deltas of 300, 400 and 0 give 500,
				// which returns 0.5.
				return (float)Math.Sqrt(sum)*0.001f;
			}
			return 0;
		}
	}
	public sealed class Axis {
		public ushort[] Frames = Array.Empty<ushort>();
		public float[] Values = Array.Empty<float>();
		public float[] In = Array.Empty<float>();
		public float[] Out = Array.Empty<float>();
		public float At(float frame) {
			if (Frames.Length==0) return 0;
			if (frame<=Frames[0]) return Values[0];
			var last = Frames.Length-1;
			if (frame>=Frames[last]) return Values[last];
			var index = Array.BinarySearch(Frames,(ushort)frame);
			// A miss gives the insertion point, so ~index-1 is the key before frame. The loop then
			// steps past equal frames, because BinarySearch may land on any duplicate.
			if (index<0) index = ~index-1;
			while (index<last&&frame>=Frames[index+1]) index++;
			if (index>=last) return Values[last];
			float t = (frame-Frames[index])/Math.Max(1,Frames[index+1]-Frames[index]);
			var t2 = t*t;
			var t3 = t2*t;
			// Cubic Hermite between the two keys, using the left key's Out and the right key's In
			// as tangents unchanged. The Max(1, …) prevents division by zero.
			return (2*t3-3*t2+1)*Values[index]+(t3-2*t2+t)*Out[index]+(-2*t3+3*t2)*Values[index+1]+(t3-t2)*In[index+1];
		}
	}
	public sealed class Track {
		public int Kind;
		public int Part;
		public int Channel;
		public Axis[] Axes = Array.Empty<Axis>();
	}
}

/// <summary>
/// Track kinds read from the id's low byte; the root track is kind 1.
/// </summary>
public static class AnimKind {
	public const int Root = 1;
}
