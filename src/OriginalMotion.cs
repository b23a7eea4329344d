/*
 * Poses a Re4Rig from MotionBank clips and keeps the motion state between frames. PlayRole picks a
 * role from the state and faction settings. It advances either a distance-driven phase or a
 * time-based frame, resets the bones to rest and applies the clip's tracks. It then composes
 * native-scale hierarchies, mirrors if needed and blends from the pose captured when the role
 * began. SampleRole and SampleAction sample a named role directly, and SampleAction blends from
 * the pose held when a new action starts. Apply passes limb targets through the targets and
 * targetRotations dictionaries to either its own world-space solve or SolveIndoorIk. Layouts are
 * cached statically per clip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RE4Ganados;

/// <summary>
/// Samples original .fcv bone tracks onto a Re4Rig skeleton. Tracks without a
/// matching bone on the rig are skipped.
/// </summary>
public sealed class OriginalMotion
{
    /// <summary>
    /// Written by PlayRole, SampleRole and FactionAimPose; it is the clamped or computed frame
    /// actually applied.
    /// </summary>
    public float CurrentFrame { get; private set; }

    /// <summary>
    /// Empty until the first sample, which SampleAction uses to decide whether to snap or blend.
    /// </summary>
    public string CurrentRole => playing;

    /// <summary>
    /// These five fields feed FactionMotion.Role in PlayRole; Style 8 also selects plaga_biter_walk
    /// for PlagaWalk and removes the one-second offset from PlagaAttack.
    /// </summary>
    public GanadoFaction Faction;
    public bool Shield;
    public VillageWeapon Weapon;
    public int Style;
    public bool Armed;

    readonly Re4Rig rig;
    /// <summary>
    /// Rig-space bone positions captured at construction, keyed by bone id; they give limb lengths
    /// and the bend-axis reference for both IK solvers.
    /// </summary>
    readonly Dictionary<int, Vector3> bind = new();
    /// <summary>
    /// True only for native-scale rigs on objects named regenerator, regenerator_alt or armadura;
    /// it moves limb solving from Apply into SolveIndoorIk.
    /// </summary>
    readonly bool indoorIk;
    /// <summary>
    /// Limb end positions and rotations collected by Apply and consumed by the IK pass of the same
    /// sample.
    /// </summary>
    readonly Dictionary<int, Vector3> targets = new();
    readonly Dictionary<int, Quaternion> targetRotations = new();
    /// <summary>
    /// Chains are the tracks with bit 0x30 set, Kind not 0x40 and channel below 6; Ends holds the
    /// end bone id for parts 7, 13, 18 and 22, or -1 for any other part.
    /// </summary>
    sealed class Layout { public FcvClip.Track[] Chains = Array.Empty<FcvClip.Track>(); public HashSet<int> Ends = new(); }
    /// <summary>
    /// Static, so one layout per clip is shared by every instance and never evicted.
    /// </summary>
    static readonly Dictionary<FcvClip, Layout> layouts = new();
    /// <summary>
    /// Set by Apply so SolveIndoorIk knows which chains the last clip had.
    /// </summary>
    Layout appliedLayout;
    /// <summary>
    /// sampledAction is set by SampleAction and makes the next PlayRole restart its role and
    /// recapture the blend source.
    /// </summary>
    bool sampledAction, actionBlend;
    /// <summary>
    /// Scratch copy of the pose so mirroring can read bones it is also overwriting.
    /// </summary>
    readonly (Vector3, Quaternion, Vector3)[] mirrorPose;
    /// <summary>
    /// For each bone index, the index of the bone whose pose it takes when mirrored, or -1 when the
    /// partner id is not on this rig.
    /// </summary>
    readonly int[] mirrorIndices;
    readonly int[] canineMirrorIndices;
    readonly int[] identityIndices;
    readonly int[] regeneratorMirrorIndices;
    /// <summary>
    /// rest is the pose every sample starts from; from and rotations hold the pose a blend starts
    /// from.
    /// </summary>
    readonly Vector3[] rest, from;
    readonly Quaternion[] rotations;
    string playing = "";
    readonly MotionPhase clock = new();
    /// <summary>
    /// phase is in frames, which is why PlayRole divides it by 30 before passing it where other
    /// branches pass age.
    /// </summary>
    float phase, blend;
    string actionRole = "";
    /// <summary>
    /// NaN never equals a start time, so the first action always counts as new.
    /// </summary>
    double actionStarted = double.NaN;
    Vector3 last;
    /// <summary>
    /// False until the first PlayRole, so that call measures zero speed instead of a distance from
    /// the origin.
    /// </summary>
    bool tracked;

    public OriginalMotion(Re4Rig rig)
    {
        this.rig = rig;
        rig.PrepareNativeScale();
        // Indoor IK needs native-scale composition, because SolveIndoorIk works on composed local
        // positions.
        indoorIk = rig.NativeScaleCompensate && (rig.gameObject.name == "regenerator" || rig.gameObject.name == "regenerator_alt" || rig.gameObject.name == "armadura");
        mirrorPose = new (Vector3, Quaternion, Vector3)[rig.Bones.Length];
        // Array.IndexOf yields -1 for a partner id the rig lacks; MirrorWithIndices skips those
        // bones.
        mirrorIndices = rig.Ids.Select(id => Array.IndexOf(rig.Ids, Swap(id))).ToArray();
        var regeneratorFlip = new[] { 0, 1, 2, 3, 4, 11, 12, 13, 14, 15, 16, 5, 6, 7, 8, 9, 10, 17, 22, 23, 24, 25, 18, 19, 20, 21, 27, 26, 28, 29, 30, 31, 35, 36, 37, 32, 33, 34, 38, 39, 40, 42, 41, 44, 43, 45 };
        // Ids inside the table are replaced by the table entry at that id; ids outside it,
        // including negatives, map to themselves.
        regeneratorMirrorIndices = rig.Ids.Select(id => Array.IndexOf(rig.Ids, id >= 0 && id < regeneratorFlip.Length ? regeneratorFlip[id] : id)).ToArray();
        identityIndices = Enumerable.Range(0, rig.Ids.Length).ToArray();
        canineMirrorIndices = rig.Ids.Select(id => Array.IndexOf(rig.Ids, DogSwap(id))).ToArray();
        factionPosition = new Vector3[rig.Bones.Length];
        factionRotation = new Quaternion[rig.Bones.Length];
        // Native rest is cloned so that writing bones never alters the rig's array.
        rest = rig.NativeScaleCompensate ? (Vector3[])rig.NativeRest.Clone() : rig.Bones.Select(b => b.localPosition).ToArray();
        from = rig.Bones.Select(b => b.localPosition).ToArray();
        rotations = rig.Bones.Select(b => b.localRotation).ToArray();
        // InverseTransformPoint stores world bone positions in the rig's space, so later length
        // and axis math ignores where the actor stands.
        for (var i = 0; i < rig.Bones.Length; i++)
            bind[rig.Ids[i]] = rig.transform.InverseTransformPoint(rig.Bones[i].position);
    }

    /// <summary>
    /// Pairs 7↔8, 9–12↔13–16 and 18–21↔22–25; for example 10 becomes 14 and 14 becomes 10.
    /// </summary>
    static int DogSwap(int id) => id switch { 7 => 8, 8 => 7, >= 9 and <= 12 => id + 4, >= 13 and <= 16 => id - 4,
        >= 18 and <= 21 => id + 4, >= 22 and <= 25 => id - 4, _ => id };

    /// <summary>
    /// Pairs 5↔11, 26↔27, 6–10↔12–16 and 18–21↔22–25; for example 8 becomes 14, and any id outside
    /// these ranges is its own partner.
    /// </summary>
    static int Swap(int id) => id switch { 5 => 11, 11 => 5, 26 => 27, 27 => 26, >= 6 and <= 10 => id + 6, >= 12 and <= 16 => id - 6,
        >= 18 and <= 21 => id + 4, >= 22 and <= 25 => id - 4, _ => id };

    static Vector3 Sample(FcvClip.Track t, float f) => new(t.Axes[0].At(f), t.Axes[1].At(f), t.Axes[2].At(f));
    /// <summary>
    /// Flips the z axis and scales by 0.001, so (100, 0, 250) becomes (0.1, 0, -0.25).
    /// </summary>
    static Vector3 Position(Vector3 v) => new Vector3(v.x, v.y, -v.z) * 0.001f;
    /// <summary>
    /// Input angles are radians; the product applies -x about right first, then -y about up, then z
    /// about forward.
    /// </summary>
    static Quaternion Rotation(Vector3 v) => Quaternion.AngleAxis(v.z * Mathf.Rad2Deg, Vector3.forward)
        * Quaternion.AngleAxis(-v.y * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(-v.x * Mathf.Rad2Deg, Vector3.right);

    public void Play(GanadoState state, double age, int variant, double started, float explicitFrame = -1f)
        => PlayRole(state, age, variant, started, explicitFrame, null);

    public void PlayRole(GanadoState state, double age, int variant, double started, float explicitFrame, string roleOverride)
    {
        var role = roleOverride
            ?? (state == GanadoState.PlagaWalk && Style == 8 ? "plaga_biter_walk" : FactionMotion.Role(Faction, state, variant, Weapon, Style, Armed, Shield));
        var clip = MotionBank.Clips[role];
        // Horizontal distance moved since the previous call, measured per call rather than per
        // second; moves of 2 or more are treated as teleports and give zero speed.
        var displacement = rig.transform.position - last;
        displacement.y = 0; var speed = tracked && displacement.magnitude < 2f ? displacement.magnitude : 0f;
        last = rig.transform.position; tracked = true;
        // Grounded states advance by distance travelled so feet track ground speed; the others
        // advance by age.
        var grounded = state is GanadoState.GarradorInvestigate or GanadoState.GarradorCharge || IndoorRules.Locomotion(state) || ColmillosRules.Locomotion(state) || state is GanadoState.SpiderWalk or GanadoState.SpiderRun || state == GanadoState.PlagaWalk
            || state == GanadoState.Investigate || state == GanadoState.GuardWalk || state == GanadoState.Walk || state == GanadoState.Run || state == GanadoState.Search || state == GanadoState.RetrieveWeapon;
        // When clock.Enter returns true, or after any SampleAction, the role restarts: phase and
        // blend go to zero and the current pose becomes the blend source.
        if (clock.Enter(role, started, grounded) || sampledAction)
        {
            sampledAction = false;
            playing = role; phase = 0f; blend = 0f;
            for (var i = 0; i < from.Length; i++) { from[i] = rig.Bones[i].localPosition; rotations[i] = rig.Bones[i].localRotation; }
        }
        float frame;
        if (grounded)
        {
            // A loop is as long as the role's frame sequence when one exists, otherwise as long as
            // the clip's MaxFrame.
            var loopFrames = MotionBank.Sequences.TryGetValue(role, out var sequence) ? sequence.Count : clip.MaxFrame;
            // Dividing by the actor's vertical scale, floored at 0.01, means a larger actor covers
            // more ground per cycle.
            phase = GanadoRules.AdvanceCycle(phase, speed / Mathf.Max(0.01f, rig.transform.lossyScale.y), clip.RootDistance, loopFrames);
            frame = MotionBank.Frame(role, phase / 30d + (state == GanadoState.GarradorCharge ? 0.1 : 0), loop: true);
        }
        else
        {
            // Idle and Wait shift time by (variant % 19) × 0.31 so actors drift apart; variant 20
            // gives 0.31 seconds.
            frame = MotionBank.Frame(role, state switch
            {
                GanadoState.Idle or GanadoState.Wait => age + variant % 19 * 0.31,
                GanadoState.SawSwing => age + 1,
                GanadoState.PlagaAttack when Style != 8 => age + 1,
                GanadoState.BombThrow => age + 0.5333333333333333,
                _ => age
            }, GanadoRules.Loops(state));
        }
        // A non-negative explicit frame overrides both timing paths, clamped into the clip's
        // range.
        if (explicitFrame >= 0) frame = Mathf.Clamp(explicitFrame, 0, clip.MaxFrame);
        // Resetting to rest first keeps bones the clip has no track for from holding values from
        // the previous sample.
        for (var i = 0; i < rest.Length; i++) { rig.Bones[i].localPosition = rest[i]; rig.Bones[i].localRotation = Quaternion.identity; rig.Bones[i].localScale = Vector3.one; }
        CurrentFrame = frame;
        Apply(clip, frame);
        ComposeNativeScale();
        if (RegeneratorReactionRules.Mirror(state, variant)) FlipRegenerator();
        // The odd-variant test binds to the whole state pattern, so each of these states mirrors
        // only for odd variants.
        if (state is GanadoState.Dodge or GanadoState.Guard or GanadoState.Threat or GanadoState.LadderFall or GanadoState.LadderLand or GanadoState.DeadLadderFall or GanadoState.GuardWalk && variant % 2 != 0) Mirror();
        // blend fills over one third of a second for saw states, one sixth for plaga and bomb
        // attacks and 0.15 s otherwise; a saw state 1/6 s in has blend 0.5.
        blend = Mathf.Min(1f, blend + Time.deltaTime / (state is GanadoState.SawStart or GanadoState.SawSwing or GanadoState.SawCritical ? 1 / 3f : state is GanadoState.PlagaAttack or GanadoState.PlagaThrow or GanadoState.PlagaPull or GanadoState.BombThrow ? 1 / 6f : 0.15f));
        var e = Mathf.SmoothStep(0, 1, blend);
        // Once blend reaches 1 the freshly sampled pose is left untouched.
        if (blend < 1) for (var i = 0; i < rest.Length; i++) { var b = rig.Bones[i]; b.localPosition = Vector3.Lerp(from[i], b.localPosition, e); b.localRotation = Quaternion.Slerp(rotations[i], b.localRotation, e); }
    }

    public void FactionAimPose(GanadoState state, double age, int variant)
    {
        if (!FactionCombatRules.Aim(state) && !FactionCombatRules.Fire(state)) return;
        // A pitch of 255 is neutral, and the offset from it both chooses the clip direction and
        // weights it.
        var pitch = FactionCombatRules.Pitch(variant) - 255; if (pitch == 0) return;
        // Picks a native clip number by state and the sign of pitch; it is formatted as three hex
        // digits, so 390 names the clip ending in _native_186.
        var native = state == GanadoState.FactionRocketAim || state == GanadoState.FactionRocketFire
            ? state == GanadoState.FactionRocketAim ? pitch < 0 ? 390 : 392 : pitch < 0 ? 391 : 393
            : state == GanadoState.FactionBowAim ? pitch < 0 ? 307 : 310 : pitch < 0 ? 308 : 311;
        var role = FactionCombatRules.Role(state, variant); var extreme = GanadoFactionRules.Prefix(FactionCombatRules.Faction(variant)) + "_native_" + native.ToString("x3");
        if (!MotionBank.Clips.ContainsKey(extreme)) return;
        // The normal pose is snapshotted before SampleRole overwrites the bones with the extreme
        // pose.
        for (var i = 0; i < rig.Bones.Length; i++) { factionPosition[i] = rig.Bones[i].localPosition; factionRotation[i] = rig.Bones[i].localRotation; }
        SampleRole(extreme, age, FactionCombatRules.Aim(state), MotionBank.Frame(role, age, FactionCombatRules.Aim(state)));
        // A pitch offset of -64 gives 0.25, a quarter of the way from the normal pose to the
        // extreme one.
        var amount = Math.Abs(pitch) / 256f;
        for (var i = 0; i < rig.Bones.Length; i++) { rig.Bones[i].localPosition = Vector3.Lerp(factionPosition[i], rig.Bones[i].localPosition, amount); rig.Bones[i].localRotation = Quaternion.Slerp(factionRotation[i], rig.Bones[i].localRotation, amount); }
        playing = role; CurrentFrame = MotionBank.Frame(role, age, FactionCombatRules.Aim(state));
    }

    readonly Vector3[] factionPosition;
    readonly Quaternion[] factionRotation;

    public void FlipRegenerator() => MirrorWithIndices(regeneratorMirrorIndices);

    /// <summary>
    /// With canine false the identity map reflects each bone in place without swapping sides.
    /// </summary>
    public void FlipColmillos(bool canine = true) => MirrorWithIndices(canine ? canineMirrorIndices : identityIndices);

    void Mirror() => MirrorWithIndices(mirrorIndices);

    void MirrorWithIndices(int[] indices)
    {
        // All poses are copied before any bone is written, because a bone's partner may already
        // have been overwritten.
        for (var i = 0; i < rig.Bones.Length; i++) { var b = rig.Bones[i]; mirrorPose[i] = (b.localPosition, b.localRotation, b.localScale); }
        for (var i = 0; i < rig.Ids.Length; i++)
        {
            var si = indices[i]; if (si < 0) continue;
            var (position, rotation, scale) = mirrorPose[si];
            // Reflects across the rig's YZ plane: x position flips and the quaternion's y and z
            // parts negate, while scale carries over unchanged.
            rig.Bones[i].localPosition = new Vector3(-position.x, position.y, position.z);
            rig.Bones[i].localRotation = new Quaternion(rotation.x, -rotation.y, -rotation.z, rotation.w);
            rig.Bones[i].localScale = scale;
        }
    }

    // Original role samples do not own actor position; root movement is separate.
    public void SampleRole(string role, double age, bool loop, float exactFrame = -1f)
    {
        // Unlike PlayRole, this applies no mirroring or blending and does not touch the phase or
        // the clock.
        var clip = MotionBank.Clips[role];
        for (var i = 0; i < rest.Length; i++) { rig.Bones[i].localPosition = rest[i]; rig.Bones[i].localRotation = Quaternion.identity; rig.Bones[i].localScale = Vector3.one; }
        playing = role;
        CurrentFrame = exactFrame >= 0 ? Mathf.Clamp(exactFrame, 0, clip.MaxFrame) : MotionBank.Frame(role, age, loop);
        // Attributes from PlagaRules decide whether SampleNative steps or interpolates between
        // frames.
        Apply(clip, CurrentFrame, PlagaRules.MotionAttributes(role));
        ComposeNativeScale();
    }

    // Samples one action at an explicit frame. The first sample of a new action
    // stores the pose it starts from; later samples blend from it over the
    // given duration.
    public void SampleAction(string role, double age, bool loop, double started, float seconds, float exactFrame = -1f, bool mirror = false)
    {
        // With nothing played yet, the first action snaps to its pose instead of blending from
        // rest.
        var actionStart = playing.Length == 0;
        // A different role or start time, or a PlayRole since the last action, starts a new action
        // and recaptures the blend source.
        if (!sampledAction || actionRole != role || actionStarted != started)
        {
            actionRole = role;
            actionStarted = started;
            actionBlend = !actionStart;
            for (var i = 0; i < from.Length; i++) { from[i] = rig.Bones[i].localPosition; rotations[i] = rig.Bones[i].localRotation; }
        }
        sampledAction = true;
        SampleRole(role, age, loop, exactFrame);
        if (mirror) FlipColmillos();
        // age is the elapsed time; at 0.25 s of a 0.5 s blend the clamped ratio 0.5 smooths to a
        // weight of 0.5.
        var weight = actionBlend ? Mathf.SmoothStep(0, 1, Mathf.Clamp01((float)age / Mathf.Max(0.001f, seconds))) : 1;
        if (weight < 1) for (var i = 0; i < from.Length; i++)
        {
            var bone = rig.Bones[i];
            bone.localPosition = Vector3.Lerp(from[i], bone.localPosition, weight);
            bone.localRotation = Quaternion.Slerp(rotations[i], bone.localRotation, weight);
        }
    }

    /// <summary>
    /// Bakes each native parent's transform into its child so bones that are flat in Unity behave
    /// hierarchically; this relies on a parent's index preceding its children's.
    /// </summary>
    void ComposeNativeScale()
    {
        if (!rig.NativeScaleCompensate) return;
        for (var i = 0; i < rig.Bones.Length; i++)
        {
            var parent = rig.NativeParents[i]; if (parent < 0) continue;
            var child = rig.Bones[i]; var owner = rig.Bones[parent];
            // The child offset is scaled by the parent's scale before rotation, so a parent scale
            // of 2 doubles its child's distance.
            child.localPosition = owner.localPosition + owner.localRotation * Vector3.Scale(owner.localScale, child.localPosition);
            child.localRotation = owner.localRotation * child.localRotation;
            child.localScale = Vector3.Scale(owner.localScale, child.localScale);
        }
        if (indoorIk) SolveIndoorIk();
    }

    /// <summary>
    /// Rotates, about the pivot, every bone whose native-parent chain reaches root, including root
    /// itself.
    /// </summary>
    void RotateNative(int root, Vector3 pivot, Quaternion turn)
    {
        for (var i = 0; i < rig.Bones.Length; i++)
        {
            var owner = i;
            while (owner >= 0 && owner != root) owner = rig.NativeParents[owner];
            if (owner < 0) continue;
            var child = rig.Bones[i];
            child.localPosition = pivot + turn * (child.localPosition - pivot);
            child.localRotation = turn * child.localRotation;
        }
    }

    void SolveIndoorIk()
    {
        if (appliedLayout is null) return;
        foreach (var t in appliedLayout.Chains)
        {
            // The chain must occupy three consecutive bone indices starting at its part.
            var p = Array.IndexOf(rig.Ids, t.Part); if (p < 0 || p + 2 >= rig.Bones.Length) continue;
            var m = p + 1; var l = p + 2; var root = rig.Bones[p]; var middle = rig.Bones[m]; var end = rig.Bones[l];
            if (!targets.TryGetValue(rig.Ids[l], out var position)) continue;
            // With bit 32 set and a native child after the end, the target is pulled back by that
            // child's rest offset, turned by the end's rotation.
            if ((t.Kind & 32) != 0 && l + 1 < rig.Bones.Length && rig.NativeParents[l + 1] == l)
            {
                // The target names the physical endpoint while the chain end
                // keeps its own orientation.
                var endRotation = targetRotations.TryGetValue(rig.Ids[l], out var q) ? q : end.localRotation;
                position -= endRotation * rig.NativeRest[l + 1];
            }
            // Bone lengths come from the construction-time bind pose, so the sampled pose cannot
            // stretch the limb.
            var upper = Vector3.Distance(bind[rig.Ids[p]], bind[rig.Ids[m]]); var lower = Vector3.Distance(bind[rig.Ids[m]], bind[rig.Ids[l]]);
            var ap = root.localPosition; var toTarget = position - ap;
            // Clamps the reach just inside the span the two lengths can cover, so the elbow offset
            // below never goes negative.
            var distance = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(upper - lower) + 0.000001f, upper + lower - 0.000001f);
            var forward = toTarget.normalized; if (forward.sqrMagnitude < 0.01f) continue;
            // Channel chooses a reference axis; crossing it with the limb's bind direction gives
            // the bend direction.
            var normal = Vector3.Cross(t.Channel switch { 0 => Vector3.up, 1 => Vector3.down, 2 => Vector3.right, 3 => Vector3.left, 4 => Vector3.back, _ => Vector3.forward }, bind[rig.Ids[l]] - bind[rig.Ids[p]]);
            var side = -normal.normalized; normal = Vector3.Cross(root.localRotation * side, forward); var along = normal.normalized;
            // When the bend direction is parallel to the reach, the current elbow offset from the
            // reach line is used instead.
            if (along.sqrMagnitude < 0.01f) { normal = Vector3.ProjectOnPlane(middle.localPosition - ap, forward); along = normal.normalized; }
            var elbowAlong = MotionRules.ElbowAlong(upper, lower, distance);
            // The elbow's distance from the reach line follows from the upper length by
            // Pythagoras.
            var offset = Mathf.Sqrt(Mathf.Max(0, upper * upper - elbowAlong * elbowAlong));
            var elbow = ap + forward * elbowAlong + along * offset; var goal = ap + forward * distance;
            // The upper bone turns first so the lower bone's rotation is computed from the elbow's
            // new position.
            RotateNative(p, ap, Quaternion.FromToRotation(middle.localPosition - ap, elbow - ap));
            RotateNative(m, middle.localPosition, Quaternion.FromToRotation(end.localPosition - middle.localPosition, goal - middle.localPosition));
            if (targetRotations.TryGetValue(rig.Ids[l], out var rotation)) RotateNative(l, end.localPosition, rotation * Quaternion.Inverse(end.localRotation));
        }
    }

    static Vector3 SampleNative(FcvClip.Track track, float frame, int attributes)
    {
        // Without attribute bit 0x4000 the curves are sampled continuously at the fractional
        // frame.
        if ((attributes & 0x4000) == 0) return Sample(track, frame);
        var previous = (float)Math.Floor(frame);
        // Otherwise values step at the whole frame, and only rotation or chain tracks interpolate
        // when bit 0x80 is set; frame 4.6 then blends frames 4 and 5 at 0.6.
        var value = Sample(track, previous); if ((attributes & 0x80) != 0 && ((track.Kind & 2) != 0 || (track.Kind & 0x30) != 0)) value = Vector3.Lerp(value, Sample(track, previous + 1), frame - previous); return value;
    }

    void Apply(FcvClip clip, float at, int attributes = 0)
    {
        // rawRotations is the same dictionary as targetRotations, so the end rotations stored
        // below reach SolveIndoorIk.
        targets.Clear(); var rawRotations = targetRotations; targetRotations.Clear();
        if (!layouts.TryGetValue(clip, out var layout))
        {
            var chains = clip.Tracks.Where(t => (t.Kind & 0x30) != 0 && t.Kind != 0x40 && t.Channel < 6).ToArray();
            layout = new Layout { Chains = chains, Ends = new HashSet<int>(chains.Select(t => t.Part == 7 ? 10 : t.Part == 13 ? 16 : t.Part == 18 ? 20 : t.Part == 22 ? 24 : -1)) };
            layouts[clip] = layout;
        }
        appliedLayout = layout;
        var chainEnds = layout.Chains; var ends = layout.Ends;
        foreach (var t in clip.Tracks)
        {
            // Kind 1, Kind 64 and channels 6 and up are skipped; the Kind 0x40 track is read
            // separately as root motion.
            if (t.Kind == 1 || t.Kind == 64 || t.Channel >= 6) continue;
            var bone = rig.Bone(t.Part); if (bone == null) continue;
            var value = SampleNative(t, at, attributes);
            if ((t.Kind & 2) != 0 || (t.Kind & 0x30) != 0)
            {
                var q = Rotation(value);
                // Chain-end rotations are held back so they can be applied after the limb is
                // solved.
                if (ends.Contains(t.Part)) rawRotations[t.Part] = q; else bone.localRotation = q;
            }
            else if ((t.Kind & 4) != 0)
            {
                // A chain end's position becomes an IK target instead of being written to the
                // bone.
                if (ends.Contains(t.Part)) targets[t.Part] = Position(value);
                else bone.localPosition = Position(value);
            }
            else if ((t.Kind & 8) != 0) bone.localScale = value;
        }
        // Indoor rigs leave solving to ComposeNativeScale, because their positions are only
        // meaningful after composition.
        if (indoorIk) return;
        // Chain ends collected above are solved as two-bone limbs toward their
        // sampled targets, then take their sampled rotation.
        foreach (var chain in chainEnds)
        {
            var elbowId = chain.Part == 7 ? 8 : chain.Part == 13 ? 14 : chain.Part == 18 ? 19 : chain.Part == 22 ? 23 : -1;
            // Parts 7, 13, 18 and 22 map to elbows 8, 14, 19, 23 and ends 10, 16, 20, 24; other
            // parts find no bones and are skipped.
            var wristId = chain.Part == 7 ? 10 : chain.Part == 13 ? 16 : chain.Part == 18 ? 20 : chain.Part == 22 ? 24 : -1;
            var root = rig.Bone(chain.Part); var elbow = rig.Bone(elbowId); var wrist = rig.Bone(wristId);
            if (root == null || elbow == null || wrist == null || !targets.TryGetValue(wristId, out var position)) continue;
            // Targets are in rig space, so they are moved to world space for SolveLimb.
            var target = rig.transform.TransformPoint(position);
            var normal = Vector3.Cross(chain.Channel switch { 0 => Vector3.up, 1 => Vector3.down, 2 => Vector3.right, 3 => Vector3.left, 4 => Vector3.back, _ => Vector3.forward }, bind[wristId] - bind[chain.Part]);
            var side = -normal.normalized;
            normal = Vector3.Cross(root.TransformDirection(side), target - root.position); var forward = normal.normalized;
            // Falls back to the elbow direction when the bend axis is degenerate.
            if (forward.sqrMagnitude < 0.01f) forward = elbow.position - root.position;
            Re4Rig.SolveLimb(root, elbow, wrist, target, root.position + forward);
            // The end rotation was sampled in rig space, so the rig's world rotation is applied on
            // top of it.
            if (rawRotations.TryGetValue(wristId, out var endRot)) wrist.rotation = rig.transform.rotation * endRot;
            var palm = rig.Bone(chain.Part == 7 ? 6 : chain.Part == 13 ? 12 : -1);
            // Bone 6 for part 7 and bone 12 for part 13 take half of the root's local rotation.
            if (palm != null) palm.localRotation = Quaternion.Slerp(Quaternion.identity, root.localRotation, 0.5f);
        }
    }
}
