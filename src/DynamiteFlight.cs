/*
 * Simulates a thrown dynamite stick in fixed ticks of 30 per second, using System.Numerics
 * vectors. Step brings the simulated time At forward to the caller's clock in whole ticks. Each
 * tick applies gravity, asks a caller-supplied sweep for contacts, and bounces or comes to rest.
 * Step reports when the fuse time is reached, and Finish lets the caller mark the stick done
 * exactly once.
 */
using System;
using System.Numerics;
namespace RE4Ganados;
public readonly struct DynamiteCollision
{
    public readonly Vector3 Point;

    public readonly Vector3 Normal;

    public DynamiteCollision(Vector3 point, Vector3 normal)
    {
        Point = point;
        Normal = normal;
    }
}

public sealed class DynamiteFlight
{
    public readonly ulong Id;

    public readonly ulong Owner;

    public readonly double Launched;

    public readonly double Fuse;

    public readonly float Scale;

    public Vector3 Position;

    public Vector3 Velocity;

    public double At;

    public bool Resting;

    public bool Done;

    public DynamiteFlight(ulong id, ulong owner, Vector3 position, Vector3 velocity,
        float scale, double launched, int fuse)
    {
        Id = id;
        Owner = owner;
        Position = position;
        Velocity = velocity;
        Scale = scale;
        Launched = At = launched;
        // The fuse is given in ticks, so a fuse of 90 ends 3 seconds after launch.
        Fuse = launched + fuse / 30.0;
    }

    public bool Step(double now, Func<Vector3, Vector3, float, DynamiteCollision?> collision)
    {
        if (Done)
        {
            return false;
        }
        // Simulation stops one tick before the fuse, so the last simulated position is where the
        // stick detonates.
        double end = Math.Min(now, Fuse - 1.0 / 30);
        // This counts whole ticks since At, capped at 15 per call, and the tiny epsilon stops
        // floating-point rounding from dropping a tick. For example, At 1.0 and now 1.1 give 3
        // ticks.
        int count = Math.Min(15, Math.Max(0, (int)Math.Floor((end - At) * 30 + .0000001)));
        for (int i = 0; i < count; i += 1)
        {
            At += 1.0 / 30;
            if (Resting)
            {
                continue;
            }
            Velocity.Y -= OriginalAxe.Gravity(Scale) / 30f;
            Vector3 movement = Velocity / 30f;
            // The sweep gets the start point, this tick's displacement and a radius of .1 × Scale,
            // and returns null when nothing is hit.
            DynamiteCollision? contact = collision(Position, movement, .1f * Scale);
            if (contact is DynamiteCollision c)
            {
                Vector3 normal = Vector3.Normalize(c.Normal);
                // The stick is pushed out along the normal by its radius plus 5 mm, so the next
                // sweep does not start inside the surface.
                Position = c.Point + normal * ((.1f * Scale) + .005f);
                Velocity = Vector3.Reflect(Velocity, normal) * .5f;
                // The stick rests only on a surface facing mostly upward (normal Y above .6) and
                // once the halved bounce speed is under 2.
                if (normal.Y > .6f && Velocity.Length() < 2f)
                {
                    Resting = true;
                    Velocity = Vector3.Zero;
                }
            }
            else
            {
                Position += movement;
            }
        }
        // This returns true from the fuse time onward on every call until Done is set, so Finish
        // is what guards against detonating twice.
        return now >= Fuse;
    }

    public bool Finish()
    {
        if (Done)
        {
            return false;
        }
        Done = true;
        return true;
    }
}
