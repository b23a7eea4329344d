/*
 * Supports ganado enemies on the host and on clients. It spawns a plaga onto the navigation mesh
 * of a landed moon and registers it with the round, eases a tracking yaw over time and twists rig
 * bones by it, and carries the full replicated enemy state as a fixed-order packet with a validity
 * check. It also forwards hits to the owning enemy, sweeps spheres against capsules, solves
 * two-bone limbs and scales damage for armoured pools. The rig and tracking code share one
 * contract: Re4Rig.PrepareNativeScale flattens the bone hierarchy under the rig root and records
 * each bone's original parent, and PlagaTracking.Turn uses that parent table to carry a rotation
 * down to descendants itself.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace RE4Ganados;

/// <summary>Host-only plaga spawning on the nearest navigation surface of a landed moon.</summary>
public static class PlagaSpawns {
    /// <summary>
    /// Every check throws instead of returning null, so a caller gets either a registered enemy or
    /// an exception; the checks run in order of host, form, round phase, finite input and then
    /// navigation.
    /// </summary>
    public static GanadoEnemy Spawn(PlagaForm form, Vector3 position, float yaw = 0f) {
        if (Plugin.Instance == null || !Plugin.Instance.IsHost) throw new InvalidOperationException(
            "Plaga spawning requires the active host.");
        // Rejects None and every form at or above Sprawl, so Sprawl itself cannot be spawned here
        // even though StatePacket.Valid accepts it as a plaga value.
        if (form is PlagaForm.None or >= PlagaForm.Sprawl) throw new ArgumentOutOfRangeException(nameof(form));
        StartOfRound round = StartOfRound.Instance;
        RoundManager rounds = RoundManager.Instance;
        // Requires the ship to be landed and neither leaving nor in the ship phase, which also
        // covers the case where either singleton is not yet present.
        if (round == null || rounds == null || round.inShipPhase || round.shipIsLeaving || !round.shipHasLanded)
            throw new InvalidOperationException("A landed moon is required.");
        // NaN or infinite coordinates are rejected before they reach the navigation query; a
        // non-finite yaw is reported under the position argument name.
        if (!float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z) || !float.IsFinite(yaw))
            throw new ArgumentOutOfRangeException(nameof(position));
        // Searches up to 2 units from the requested point across all areas, and the enemy is
        // placed at the sampled surface point, not at the requested one.
        if (!UnityEngine.AI.NavMesh.SamplePosition(position, out UnityEngine.AI.NavMeshHit navigation, 2f,
                UnityEngine.AI.NavMesh.AllAreas)) throw new InvalidOperationException("No nearby navigation surface for the Plaga.");
        GanadoEnemy plaga = GanadoPrefab.SpawnPlaga(navigation.position, yaw, form);
        // Adding the plaga to SpawnedEnemies makes the round manager's enemy list include it like
        // any naturally spawned enemy.
        rounds.SpawnedEnemies.Add(plaga);
        return plaga;
    }
}

/// <summary>Sampled body yaw with a client-local pivot drained at 168.75 deg/s.</summary>
public sealed class PlagaTracking {
    /// <summary>
    /// NaN means no sample has been taken yet, so the next Step only records its time.
    /// </summary>
    double previous = double.NaN;
    public float Yaw { get; private set; }

    public void Reset() { previous = double.NaN; Yaw = 0f; }
    /// <summary>
    /// desired is clamped to ±90 degrees first. With spider set and center clear, the yaw moves at
    /// a fixed 168.75 deg/s: a 0.1 s step allows at most 16.875 degrees. Otherwise it eases
    /// exponentially toward desired, or toward 0 when center is set. That ease keeps a fraction
    /// 0.9^(30·delta) of the remaining gap, so one 1/30 s step from 0 toward 90 reaches 9, and two
    /// 1/60 s steps give the same result.
    /// </summary>
    public void Step(double now, float desired, bool spider = false, bool center = false) {
        desired = Mathf.Clamp(desired, -90f, 90f);
        // The first call, or a time earlier than the last one, only rebases the clock and leaves
        // Yaw unchanged, so a reset or clock jump never produces a large negative or huge delta.
        if (double.IsNaN(previous) || now < previous) { previous = now; return; }
        double delta = now - previous;
        previous = now;
        if (spider && !center) {
            Yaw = Mathf.MoveTowards(Yaw, desired, (float)(168.75 * delta));
            return;
        }
        Yaw += ((center ? 0f : desired) - Yaw) * (float)(1 - Math.Pow(.9, delta * 30));
    }
    /// <summary>
    /// Works in the body's local frame and ignores height. Zero yaw points along local -Z, so a
    /// target at local (-1, 0, -1) gives atan2(1, 1) = 45 degrees. A target almost straight above
    /// or below, with a horizontal length squared under 1e-6, gives 0, and larger angles are
    /// clamped to ±90.
    /// </summary>
    public static float Desired(Transform body, Vector3 target) {
        Vector3 local = body.InverseTransformDirection(target - body.position);
        return local.x * local.x + local.z * local.z < 1e-6f ? 0f :
            Mathf.Clamp(Mathf.Atan2(-local.x, -local.z) * Mathf.Rad2Deg, -90f, 90f);
    }
    /// <summary>Pitches bone 0 locally and splits the yaw half/half over bones 1 and 2 about world up.</summary>
    public static void Apply(Re4Rig rig, float yaw, float pitch) {
        // The yaw axis is world up expressed in the rig root's space, because after
        // PrepareNativeScale every bone's local frame is the rig root.
        Turn(rig, 0, Quaternion.AngleAxis(pitch, Vector3.right), true);
        Turn(rig, 1, Quaternion.AngleAxis(yaw * .5f, rig.transform.InverseTransformDirection(Vector3.up)), false);
        Turn(rig, 2, Quaternion.AngleAxis(yaw * .5f, rig.transform.InverseTransformDirection(Vector3.up)), false);
    }
    /// <summary>
    /// Does nothing when the id is not in Ids or the parent table has not been prepared to match
    /// Bones. With local set, the correction is conjugated by the bone's rotation so that it acts
    /// about the bone's own axes; otherwise it acts in rig-root space. Because the bones are
    /// flattened under the rig, Unity does not propagate the turn, so this loop rotates the bone
    /// and every native descendant about the bone's position.
    /// </summary>
    internal static void Turn(Re4Rig rig, int id, Quaternion correction, bool local) {
        int index = Array.IndexOf(rig.Ids, id);
        if (index < 0 || rig.NativeParents.Length != rig.Bones.Length) return;
        Transform bone = rig.Bones[index];
        Vector3 pivot = bone.localPosition;
        Quaternion turn = local ? bone.localRotation * correction * Quaternion.Inverse(bone.localRotation) : correction;
        for (int descendant = 0; descendant < rig.Bones.Length; descendant++) {
            int ancestor = descendant;
            while (ancestor >= 0 && ancestor != index) ancestor = rig.NativeParents[ancestor];
            if (ancestor < 0) continue;
            Transform child = rig.Bones[descendant];
            // For the turned bone the offset from the pivot is zero, so only its rotation changes.
            child.localPosition = pivot + turn * (child.localPosition - pivot);
            child.localRotation = turn * child.localRotation;
        }
    }
}
/// <summary>Authoritative replicated ganado state.</summary>
public struct StatePacket {
    public int CoreState;
    public double CoreStarted, VictimAt;
    public ulong VictimClient;
    public bool VictimActive, VictimMirror;
    public GanadoFaction Faction;
    public uint Anatomy;
    public double AnatomyAt;
    public PlagaForm Plaga;
    public double PlagaAt;
    public double PoisonAt,CoreAttackAt;
    public bool PoisonActive;
    public Vector3 PoisonPosition,PoisonVelocity;
    public GanadoPool Pool;
    public VillageWeapon Loadout;
    public float PoseFrame,PoseRate;
    public ulong Id, TargetClient;
    public GanadoState State;
    public int Variant,Health;
    public double Started,Sent;
    public Vector3 Position;
    public Vector3 DropPosition,TargetPoint;
    public float Yaw;
    public bool Armed, InFlight;
    public bool WeaponLost;
    public Vector3 WeaponVelocity;
    public double Launched;
    public float WeaponYaw,RemainingHealth;
    public double WeaponAt;
    public float WeaponScale;
    public bool WeaponLit;
    public double FuseAt;
    public uint ExplosionSerial;
    public Vector3 ExplosionPosition;
    public const int Bytes = 252;
    /// <summary>
    /// Checks the decoded values, since Read casts raw bytes straight into enums. The rules covered
    /// are: Pool, Plaga and State must lie within their last declared members, and every float,
    /// double and vector must be finite. VictimAt, CoreAttackAt and PoseFrame may not go below -1,
    /// PoseRate must lie in [0, 1000), WeaponScale in (0, 100), and RemainingHealth may not be
    /// negative. An armed weapon cannot also be in flight or lost. The allowed anatomy bits differ
    /// between Military and other factions, and the dog states and the Colmillos pool require each
    /// other.
    /// </summary>
    public bool Valid => (Pool==GanadoPool.Armadura?ArmaduraCore.Valid(CoreState):ParasitePosture.Attached(Plaga)?
            ParasitePosture.Valid(Plaga,CoreState):CoreState==(int)PlagaCore.None) &&
        double.IsFinite(CoreStarted) && double.IsFinite(VictimAt) && VictimAt>=-1 &&(IndoorRules.VictimPool(Pool) ||
        Faction!=GanadoFaction.Military || !VictimActive)&& double.IsFinite(AnatomyAt) &&(Faction==GanadoFaction.Military?
        (Anatomy & 0xfff80000u)==0:(Anatomy&0xffe7fe00u)==0)
        && (!IronMaidenRules.Is(Anatomy) || Pool==GanadoPool.Regenerator)&&
        (IndoorRules.Pool(Pool) || Faction!=GanadoFaction.Military || Anatomy==0)&&
        GanadoFactionRules.Valid(Pool,Faction,Loadout,Anatomy) && IndoorRules.Valid(Pool,State,Variant) &&
        (!IronMaidenRules.State(State)||IronMaidenRules.Is(Anatomy))&&
        (int)Plaga <= (int)PlagaForm.Sprawl && double.IsFinite(CoreAttackAt) && CoreAttackAt>=-1 &&
        double.IsFinite(PlagaAt) && double.IsFinite(PoisonAt) && float.IsFinite(PoisonPosition.x) &&
        float.IsFinite(PoisonPosition.y) && float.IsFinite(PoisonPosition.z) && float.IsFinite(PoisonVelocity.x) &&
        float.IsFinite(PoisonVelocity.y) && float.IsFinite(PoisonVelocity.z) && (int)Pool <= (int)GanadoPool.Facility &&
        GarradorRules.Valid(Pool,State,Loadout,Plaga) &&
        (Pool != GanadoPool.Colmillos || (Loadout==VillageWeapon.None && Plaga==PlagaForm.None &&
        ColmillosRules.IsDog(State))) && (Pool==GanadoPool.Colmillos || !ColmillosRules.IsDog(State)) &&
        GanadoLoadouts.Valid(Loadout) && (!FactionCombatRules.State(State) || (Faction!=GanadoFaction.Military &&
        FactionCombatRules.Faction(Variant)==Faction && FactionCombatRules.Weapon(Variant)==Loadout)) &&
        (Pool != GanadoPool.Mob || Faction!=GanadoFaction.Military || Loadout != VillageWeapon.Dynamite) &&
        float.IsFinite(PoseFrame) && PoseFrame >= -1 && float.IsFinite(PoseRate) && PoseRate >= 0 && PoseRate < 1000 &&
        double.IsFinite(FuseAt) && float.IsFinite(ExplosionPosition.x) &&
        float.IsFinite(ExplosionPosition.y) && float.IsFinite(ExplosionPosition.z) && double.IsFinite(WeaponAt) &&
        float.IsFinite(WeaponScale) && WeaponScale>0 && WeaponScale<100 && float.IsFinite(RemainingHealth) &&
        RemainingHealth>=0 && (int)State <= (int)GanadoState.Grd173 && float.IsFinite(WeaponVelocity.x) &&
        float.IsFinite(WeaponVelocity.y) && float.IsFinite(WeaponVelocity.z) && float.IsFinite(WeaponYaw) &&
        !double.IsNaN(Launched) && !double.IsInfinity(Launched) &&
        (!Armed || (!InFlight && !WeaponLost)) && !double.IsNaN(Started) && !double.IsInfinity(Started) &&
        !double.IsNaN(Sent) && !double.IsInfinity(Sent) && float.IsFinite(Position.x) && float.IsFinite(Position.y) &&
        float.IsFinite(Position.z) && float.IsFinite(Yaw) && float.IsFinite(DropPosition.x) &&
        float.IsFinite(DropPosition.y) && float.IsFinite(DropPosition.z) && float.IsFinite(TargetPoint.x) &&
        float.IsFinite(TargetPoint.y) && float.IsFinite(TargetPoint.z);

    /// <summary>
    /// Field order here is the wire format and differs from the declaration order, so Read must
    /// list the same fields in the same order and with the same widths. Pool, Loadout, State,
    /// Faction and Plaga are each sent as one byte.
    /// </summary>
    public void Write(ref FastBufferWriter w) {
        w.WriteValueSafe((byte)Faction);
        w.WriteValueSafe(CoreState);
        w.WriteValueSafe(CoreStarted);
        w.WriteValueSafe(VictimAt);
        w.WriteValueSafe(VictimClient);
        w.WriteValueSafe(VictimActive);
        w.WriteValueSafe(VictimMirror);
        w.WriteValueSafe(Anatomy);
        w.WriteValueSafe(AnatomyAt);
        w.WriteValueSafe((byte)Pool);
        w.WriteValueSafe((byte)Loadout);
        w.WriteValueSafe(PoseFrame);
        w.WriteValueSafe(PoseRate);
        w.WriteValueSafe(Id);
        w.WriteValueSafe((byte)State);
        w.WriteValueSafe(Variant);
        w.WriteValueSafe(Started);
        w.WriteValueSafe(Position);
        w.WriteValueSafe(Yaw);
        w.WriteValueSafe(Health);
        w.WriteValueSafe(Sent);
        w.WriteValueSafe(Armed);
        w.WriteValueSafe(DropPosition);
        w.WriteValueSafe(TargetPoint);
        w.WriteValueSafe(InFlight);
        w.WriteValueSafe(WeaponLost);
        w.WriteValueSafe(WeaponVelocity);
        w.WriteValueSafe(Launched);
        w.WriteValueSafe(WeaponYaw);
        w.WriteValueSafe(RemainingHealth);
        w.WriteValueSafe(TargetClient);
        w.WriteValueSafe(WeaponAt);
        w.WriteValueSafe(WeaponScale);
        w.WriteValueSafe(WeaponLit);
        w.WriteValueSafe(FuseAt);
        w.WriteValueSafe(ExplosionSerial);
        w.WriteValueSafe(ExplosionPosition);
        // The plaga, poison and core-attack fields come last, after the explosion fields, and Read
        // takes them in that same position.
        w.WriteValueSafe((byte)Plaga);
        w.WriteValueSafe(PlagaAt);
        w.WriteValueSafe(PoisonActive);
        w.WriteValueSafe(PoisonPosition);
        w.WriteValueSafe(PoisonVelocity);
        w.WriteValueSafe(PoisonAt);
        w.WriteValueSafe(CoreAttackAt);
    }

    /// <summary>
    /// Starts from a zeroed packet and mirrors Write field for field. Enum bytes are cast without a
    /// range check, so Valid is what rejects an out-of-range value.
    /// </summary>
    public static StatePacket Read(ref FastBufferReader r) {
        StatePacket result=default;
        r.ReadValueSafe(out byte faction);
        result.Faction=(GanadoFaction)faction;
        r.ReadValueSafe(out result.CoreState);
        r.ReadValueSafe(out result.CoreStarted);
        r.ReadValueSafe(out result.VictimAt);
        r.ReadValueSafe(out result.VictimClient);
        r.ReadValueSafe(out result.VictimActive);
        r.ReadValueSafe(out result.VictimMirror);
        r.ReadValueSafe(out result.Anatomy);
        r.ReadValueSafe(out result.AnatomyAt);
        r.ReadValueSafe(out byte pool);
        result.Pool=(GanadoPool)pool;
        r.ReadValueSafe(out byte loadout);
        result.Loadout=(VillageWeapon)loadout;
        r.ReadValueSafe(out result.PoseFrame);
        r.ReadValueSafe(out result.PoseRate);
        r.ReadValueSafe(out result.Id);
        r.ReadValueSafe(out byte state);
        result.State=(GanadoState)state;
        r.ReadValueSafe(out result.Variant);
        r.ReadValueSafe(out result.Started);
        r.ReadValueSafe(out result.Position);
        r.ReadValueSafe(out result.Yaw);
        r.ReadValueSafe(out result.Health);
        r.ReadValueSafe(out result.Sent);
        r.ReadValueSafe(out result.Armed);
        r.ReadValueSafe(out result.DropPosition);
        r.ReadValueSafe(out result.TargetPoint);
        r.ReadValueSafe(out result.InFlight);
        r.ReadValueSafe(out result.WeaponLost);
        r.ReadValueSafe(out result.WeaponVelocity);
        r.ReadValueSafe(out result.Launched);
        r.ReadValueSafe(out result.WeaponYaw);
        r.ReadValueSafe(out result.RemainingHealth);
        r.ReadValueSafe(out result.TargetClient);
        r.ReadValueSafe(out result.WeaponAt);
        r.ReadValueSafe(out result.WeaponScale);
        r.ReadValueSafe(out result.WeaponLit);
        r.ReadValueSafe(out result.FuseAt);
        r.ReadValueSafe(out result.ExplosionSerial);
        r.ReadValueSafe(out result.ExplosionPosition);
        r.ReadValueSafe(out byte form);
        result.Plaga=(PlagaForm)form;
        r.ReadValueSafe(out result.PlagaAt);
        r.ReadValueSafe(out result.PoisonActive);
        r.ReadValueSafe(out result.PoisonPosition);
        r.ReadValueSafe(out result.PoisonVelocity);
        r.ReadValueSafe(out result.PoisonAt);
        r.ReadValueSafe(out result.CoreAttackAt);
        return result;
    }
}

/// <summary>Forwards hits to the owning enemy while it is alive.</summary>
public sealed class GanadoHit : MonoBehaviour, IHittable {
    public EnemyAI Enemy;
    /// <summary>
    /// Returns false without forwarding when there is no enemy or it is dead, and otherwise passes
    /// every argument unchanged to the enemy's local hit handler.
    /// </summary>
    public bool Hit(int force, Vector3 direction, GameNetcodeStuff.PlayerControllerB player, bool playHitSFX, int hitID) {
        if (Enemy == null || Enemy.isEnemyDead) return false;
        Enemy.HitEnemyOnLocalClient(force, direction, player, playHitSFX, hitID);
        return true;
    }
}
/// <summary>Deterministic interpolation/contact/geometry rules.</summary>
public static class ProjectileRules {
    /// <summary>Swept sphere against a capsule: start overlap, end-cap spheres, or cylinder side.</summary>
    public static bool CapsuleContact(System.Numerics.Vector3 start,System.Numerics.Vector3 end,System.Numerics.Vector3 a,
        System.Numerics.Vector3 b,float radius,out float fraction){
        // A negative or non-finite radius means no contact, with fraction left at 0.
        fraction=0;if(radius<0||!float.IsFinite(radius))return false;
        System.Numerics.Vector3 axis=b-a;float axis2=axis.LengthSquared();
        // Nearest point on segment a-b to the start. A zero-length axis uses a, which turns the
        // capsule into a sphere.
        System.Numerics.Vector3 nearest=a+axis*(axis2>1e-8f?Math.Clamp(System.Numerics.Vector3.Dot(start-a,axis)/axis2,0f,1f):0f);
        // Already overlapping at the start counts as contact at fraction 0.
        if(System.Numerics.Vector3.DistanceSquared(start,nearest)<=radius*radius)return true;
        // A sweep shorter than 1e-7 that did not start in contact cannot reach the capsule.
        System.Numerics.Vector3 delta=end-start;float length=delta.Length();if(length<1e-7f)return false;
        System.Numerics.Vector3 direction=delta/length;float best=float.PositiveInfinity;
        // Ray against an end-cap sphere: t = -c - sqrt(h) is the first entry distance, and it is
        // kept only when it lies within the sweep.
        void Sphere(System.Numerics.Vector3 center){
            System.Numerics.Vector3 m=start-center;float c=System.Numerics.Vector3.Dot(m,direction),
                h=c*c-m.LengthSquared()+radius*radius;
            if(h<0)return;float t=-c-MathF.Sqrt(h);if(t>=0&&t<=length)best=MathF.Min(best,t);
        }
        Sphere(a);Sphere(b);
        // Ray against the infinite cylinder around the axis. y is the hit's projection on the axis
        // scaled by the axis length, so 0 ≤ y ≤ axis2 keeps only hits between the caps. When q is
        // near zero the motion runs along the axis, and the caps handle that case.
        if(axis2>1e-8f){
            System.Numerics.Vector3 m=start-a;float d=System.Numerics.Vector3.Dot(axis,direction),n=System.Numerics.Vector3.Dot(axis,m),
                k=System.Numerics.Vector3.Dot(direction,m),q=axis2-d*d,r=axis2*k-n*d,s=axis2*m.LengthSquared()-n*n-radius*radius*axis2,
                z=r*r-q*s;
            if(q>1e-8f&&z>=0){float t=(-r-MathF.Sqrt(z))/q,y=n+t*d;if(t>=0&&t<=length&&y>=0&&y<=axis2)best=MathF.Min(best,t);}
        }
        // fraction is the share of the sweep travelled before first contact. For example, a sweep
        // from (0,0,-2) to (0,0,2) against a=(0,-1,0), b=(0,1,0) and radius 0.5 hits the side at
        // t=1.5, so fraction is 0.375.
        if(!float.IsFinite(best))return false;fraction=best/length;return true;
    }
}
/// <summary>Bone map of a rig with native parent data and two-bone limb IK.</summary>
public sealed class Re4Rig : MonoBehaviour {
    public Re4Rig SharedRig;
    /// <summary>
    /// Bones, Ids, NativeParents and NativeRest are parallel arrays indexed alike. NativeParents
    /// holds indices into Bones, or -1 for a parent outside it.
    /// </summary>
    public Transform[] Bones = Array.Empty<Transform>();
    public int[] Ids = Array.Empty<int>();
    public int[] NativeParents = Array.Empty<int>();
    public Vector3[] NativeRest = Array.Empty<Vector3>();
    public bool NativeScaleCompensate;
    /// <summary>
    /// Id-to-bone lookup, filled on the first Bone call.
    /// </summary>
    readonly Dictionary<int, Transform> map = new();
    /// <summary>
    /// Runs only with compensation enabled and only once, because after the first pass
    /// NativeParents already matches Bones in length. Parents and rest positions are recorded
    /// before reparenting. If the reparenting ran first, every recorded parent would be the rig
    /// root. SetParent keeps world poses, so the model does not move, but Unity no longer carries
    /// parent motion to children.
    /// </summary>
    public void PrepareNativeScale() {
        if (!NativeScaleCompensate || NativeParents.Length == Bones.Length) return;
        NativeParents = new int[Bones.Length];
        NativeRest = new Vector3[Bones.Length];
        for (int i = 0; i < Bones.Length; i++) {
            NativeParents[i] = Array.IndexOf(Bones, Bones[i].parent);
            NativeRest[i] = Bones[i].localPosition;
        }
        foreach (Transform bone in Bones) bone.SetParent(transform, true);
    }
    public Transform Bone(int id) {
        // Built once while the map is empty, so Ids must be at least as long as Bones, a repeated
        // id keeps its last bone, and later changes to the arrays are not seen.
        if (map.Count == 0) for (int i = 0; i < Bones.Length; i++) map[Ids[i]] = Bones[i];
        return map.TryGetValue(id, out Transform result) ? result : null;
    }
    /// <summary>
    /// Bone lengths are measured from the current pose, and the target distance is clamped 0.001
    /// inside the reachable range. With d0 = d1 = 1, a target 3 away is treated as 1.999 away along
    /// the same direction. The upper bone is rotated first so the elbow lands on the point computed
    /// from the pole plane. Only then is the elbow rotated, using its new position, so the end
    /// points at the clamped target.
    /// </summary>
    public static void SolveLimb(Transform upper, Transform elbow, Transform end, Vector3 target, Vector3 pole) {
        float d0 = Vector3.Distance(upper.position, elbow.position), d1 = Vector3.Distance(elbow.position, end.position);
        Vector3 offsetTarget = target - upper.position;
        float length = Mathf.Clamp(offsetTarget.magnitude, Mathf.Abs(d0 - d1) + .001f, d0 + d1 - .001f);
        Vector3 direction = offsetTarget.normalized;
        // A target at the upper joint leaves no usable direction, so the limb reaches straight
        // down instead.
        if (direction.sqrMagnitude < .01f) direction = Vector3.down;
        target = upper.position + direction * length;
        Vector3 plane = Vector3.ProjectOnPlane(pole - upper.position, direction).normalized;
        // A pole on the reach line gives no bend plane, so the upper bone's right axis, projected
        // the same way, is used.
        if (plane.sqrMagnitude < .01f) plane = Vector3.ProjectOnPlane(upper.right, direction).normalized;
        float axial = MotionRules.ElbowAlong(d0, d1, length);
        // The elbow's distance from the reach line follows from the upper bone length and the
        // elbow's distance along the line given by MotionRules.ElbowAlong.
        float orthogonal = Mathf.Sqrt(Mathf.Max(0, d0 * d0 - axial * axial));
        Vector3 desiredElbow = upper.position + direction * axial + plane * orthogonal;
        upper.rotation = Quaternion.FromToRotation(elbow.position - upper.position, desiredElbow - upper.position) *
            upper.rotation;
        elbow.rotation = Quaternion.FromToRotation(end.position - elbow.position, target - elbow.position) * elbow.rotation;
    }
}
/// <summary>Received damage scaling for armoured pools.</summary>
public static class ReceivedDamageRules {
    /// <summary>Armadura and Garrador take 15% less damage.</summary>
    public static int AtRank10(GanadoPool pool,int power)=>
        pool==GanadoPool.Armadura||pool==GanadoPool.Garrador?(int)(power*0.85f):power;
}
