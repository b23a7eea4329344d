/*
 * Carries thrown dynamite over the network and through gameplay. DynamitePacket turns
 * DynamiteFlight snapshots into fixed-size Netcode messages and checks decoded ones before use.
 * DynamiteProjectileHit passes hits on a projectile to the plugin by id. DynamiteSupply tracks
 * whether a spare stick may be thrown.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
namespace RE4Ganados;
internal struct DynamitePacket
{
    /// <summary>
    /// Must match the field order in Write/Read: five 8-byte fields, a float, two 3-float vectors
    /// and a bool, which is 69 bytes.
    /// </summary>
    public const int Bytes = 8 + 8 + 8 + 8 + 8 + 4 + (3 * 4) + (3 * 4) + 1;
    public const int MaxBatch = 12;

    public ulong Id;

    public ulong Owner;

    public double At;

    public double Launched;

    public double Fuse;

    public float Scale;

    public Vector3 Position;

    public Vector3 Velocity;

    public bool Resting;

    /// <summary>
    /// Rejects NaN and infinite components, and any vector longer than 1e6 units (squared length
    /// 1e12).
    /// </summary>
    static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z)
        && v.sqrMagnitude < 1e12f;

    /// <summary>
    /// Id 0 is refused. At may sit up to 1 ms before Launched and at most 10 s after Fuse. The fuse
    /// must end within 10 s of launch, and Scale must lie in (0, 10]. For example, Launched 5, Fuse
    /// 7 and At 4.9995 pass.
    /// </summary>
    public bool Valid => Id > 0
        && double.IsFinite(At) && double.IsFinite(Launched) && double.IsFinite(Fuse) && At >= Launched - .001
        && At <= Fuse + 10 && Fuse > Launched && Fuse - Launched <= 10
        && float.IsFinite(Scale) && Scale > 0 && Scale <= 10
        && Finite(Position) && Finite(Velocity);

    /// <summary>
    /// Read reads the fields in the same order, so any new field must be added to both at the same
    /// spot and counted in Bytes.
    /// </summary>
    public void Write(ref FastBufferWriter w)
    {
        w.WriteValueSafe(ref Id);
        w.WriteValueSafe(ref Owner);
        w.WriteValueSafe(ref At);
        w.WriteValueSafe(ref Launched);
        w.WriteValueSafe(ref Fuse);
        w.WriteValueSafe(ref Scale);
        w.WriteValueSafe(ref Position);
        w.WriteValueSafe(ref Velocity);
        w.WriteValueSafe(ref Resting);
    }

    public static DynamitePacket Read(ref FastBufferReader r)
    {
        DynamitePacket p = default;
        r.ReadValueSafe(out p.Id);
        r.ReadValueSafe(out p.Owner);
        r.ReadValueSafe(out p.At);
        r.ReadValueSafe(out p.Launched);
        r.ReadValueSafe(out p.Fuse);
        r.ReadValueSafe(out p.Scale);
        r.ReadValueSafe(out p.Position);
        r.ReadValueSafe(out p.Velocity);
        r.ReadValueSafe(out p.Resting);
        return p;
    }

    /// <summary>
    /// DynamiteFlight uses System.Numerics vectors, so each one is copied into a UnityEngine vector
    /// one component at a time.
    /// </summary>
    public static DynamitePacket From(DynamiteFlight f) => new()
    {
        Id = f.Id, Owner = f.Owner, At = f.At, Launched = f.Launched, Fuse = f.Fuse,
        Scale = f.Scale, Position = new Vector3(f.Position.X, f.Position.Y, f.Position.Z),
        Velocity = new Vector3(f.Velocity.X, f.Velocity.Y, f.Velocity.Z),
        Resting = f.Resting
    };
}
public sealed class DynamiteProjectileHit : MonoBehaviour, IHittable
{
    public ulong Id;
    /// <summary>
    /// A hit with zero or negative force returns false without calling the plugin; otherwise the
    /// result is whatever RequestDynamiteHit returns.
    /// </summary>
    public bool Hit(int force, Vector3 direction,
        PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) =>
        force > 0 && Plugin.Instance.RequestDynamiteHit(Id);
}
public sealed class DynamiteSupply
{
    /// <summary>
    /// These are bits 13 and 16 of the flags value passed to the constructor.
    /// </summary>
    public const uint SpareFlag = 1 << 13;
    public const uint UnlimitedFlag = 1 << 16;
    bool spare;
    readonly bool unlimited;

    public DynamiteSupply(uint flags)
    {
        spare = (flags & SpareFlag) != 0;
        unlimited = (flags & UnlimitedFlag) != 0;
    }

    public bool Available => spare;

    /// <summary>
    /// With the unlimited bit set, spare is never cleared and every Take succeeds; without it, only
    /// the first Take on a spare succeeds.
    /// </summary>
    public bool Take()
    {
        if (!spare)
        {
            return false;
        }
        if (!unlimited)
        {
            spare = false;
        }
        return true;
    }
}
