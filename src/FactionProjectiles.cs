/*
 * Holds the state of a faction projectile and places a carried shield on its carrier's hand bone.
 */
using UnityEngine;

namespace RE4Ganados;

internal sealed class FactionProjectile {
	internal const int Bytes = 65;
	internal ulong Id, Owner;
	internal byte Kind;
	internal Vector3 Start, Position, Velocity;
	internal float Scale;
	internal double Launched, At;
	internal GameObject Model;
	internal bool Rocket => Kind == 2;
	internal bool Scythe => Kind == 3;
	/// <summary>
	/// Seconds in flight: a rocket gets 5/0.3, about 16.7, a scythe 20, and any other kind 3.
	/// </summary>
	internal double Lifetime => Rocket ? 5.0/0.3 : Scythe ? 20.0 : 3.0;
}

internal static class FactionShieldPose {
	internal static void Apply(Re4Rig carrier, Transform shield) {
		var hand = carrier.Bone(16);
		// Without bone 16 the shield keeps its current transform.
		if (hand == null) return;
		shield.position = hand.TransformPoint(new(-0.237f,2e-5f,-0.014f));
		shield.rotation = hand.rotation * Quaternion.AngleAxis(90, Vector3.up);
		shield.localScale = Vector3.one;
	}
}
