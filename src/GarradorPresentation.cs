/*
 * Builds and drives the Garrador's visible body: the scaled model, the weak-point core attached to
 * a bone, a 3D audio source, and a throttled baked mesh used to map hit points to body parts.
 * Present is meant to be called each frame with the server state, its age and start time and the
 * variant bits; it compares them with the values kept from the last call to fire one-shot cues,
 * align the core's hurt clip and ease the claw blades. ClawContact and ClawWall resample a clip at
 * a given age before reading bones, and the next Present call samples the displayed pose again.
 */
namespace RE4Ganados;

using System;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Numerics = System.Numerics;

/// <summary>Garrador model, animation, sounds, hit parts and claw contacts.</summary>
internal sealed class GarradorPresentation : IDisposable
{
    private readonly OriginalMotion motion;
    private readonly GarradorClaws claws = new();
    private readonly OriginalMotion coreMotion;
    private readonly GameObject core;
    private readonly AudioSource audio;
    private readonly Re4Rig rig;
    private readonly SkinnedMeshRenderer skin;
    private readonly Mesh hitMesh = new();
    private readonly List<Vector3> hitVertices = [];
    private readonly BoneWeight[] weights;
    /// <summary>
    /// Time of the last bake; starting at -1 makes the first Part call bake.
    /// </summary>
    private float bakedAt = -1;
    private GanadoState previous;
    private double start = -1;
    /// <summary>
    /// Age seen on the last Present call; it bounds the backward scan for walk-attack sound flags.
    /// </summary>
    private double previousAge;
    private string previousRole = "";
    /// <summary>
    /// Claw bits from the last call; -1 means none seen yet, so the first call never plays a claw
    /// cue.
    /// </summary>
    private int previousClaws = -1;
    private bool coreWasHurt;
    private double coreIdleAt = Plugin.Now;
    /// <summary>
    /// Far in the past so the core does not start in its hurt clip.
    /// </summary>
    private double coreHurtAt = -1000;

    public GameObject Root { get; }
    /// <summary>The weak point's transform.</summary>
    public Transform Vent { get; }

    private void Sound(int cue)
    {
        // The cue is written as two lowercase hex digits, so 0x55 becomes "garrador_voice_55"; a
        // cue with no matching wav file stays silent.
        string name = "garrador_voice_" + cue.ToString("x2");
        if (File.Exists(Path.Combine(Plugin.AssetPath, "audio", name + ".wav")))
        {
            audio.PlayOneShot(GanadoAudio.Clip(name), Plugin.Instance.AudioVolume);
        }
    }

    public GarradorPresentation()
    {
        // Scale the body to 2.55 units tall, turn it around and stand it on its lowest point.
        Root = Assets.Model("garrador");
        skin = Root.GetComponent<SkinnedMeshRenderer>();
        weights = skin.sharedMesh.boneWeights;
        float height = skin.sharedMesh.bounds.size.y;
        // Example: a mesh 1.7 units tall gives scale 1.5; the .01 floor avoids dividing by a zero
        // height.
        float scale = 2.55f / Mathf.Max(.01f, height);
        Root.transform.localScale = Vector3.one * scale;
        Root.transform.localRotation = Quaternion.Euler(0, 180, 0);
        // With that scale and a bounds minimum of -0.1, the model is raised 0.15 so its lowest
        // vertex sits at the root's origin.
        Root.transform.localPosition = Vector3.up * -skin.sharedMesh.bounds.min.y * scale;
        rig = Root.GetComponent<Re4Rig>();
        motion = new(rig);
        core = Assets.Model("garrador_core");
        // Attach the weak point to bone 36, falling back to bone 2 or the root.
        core.transform.SetParent(rig.Bone(36) ?? rig.Bone(2) ?? Root.transform, false);
        coreMotion = new(core.GetComponent<Re4Rig>());
        Vent = core.transform;
        audio = Root.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1;
        audio.minDistance = 2;
        audio.maxDistance = 24;
    }

    /// <summary>
    /// Maps a state and the action code in the low four bits of the variant to a clip name; any
    /// state not listed falls back to the idle clip.
    /// </summary>
    public static string Role(GanadoState state, int variant = 0)
    {
        return state switch
        {
            GanadoState.GarradorInvestigate => "garrador_walk",
            GanadoState.GarradorWindup => GarradorRules.Action(variant) switch
            {
                0 => "garrador_swipe",
                2 => "garrador_overhead",
                3 => "garrador_walk_attack",
                4 => "garrador_recover",
                5 => "garrador_pull_turn",
                _ => "garrador_ready",
            },
            GanadoState.GarradorCharge => "garrador_charge",
            GanadoState.GarradorRecover => "garrador_stuck",
            GanadoState.GarradorFatal => "garrador_fatal",
            GanadoState.GarradorStagger => GarradorRules.Action(variant) switch
            {
                0 => "garrador_weak",
                3 => "garrador_hurt_front",
                _ => "garrador_hurt",
            },
            GanadoState.Dead => "garrador_death",
            _ => "garrador_idle",
        };
    }

    public int Part(Vector3 world)
    {
        // Pick the body part from the dominant bone of the nearest baked vertex.
        if (skin == null || Root == null)
        {
            return 1;
        }
        // Baking at most every 0.1 seconds keeps repeated hits in one frame from rebaking the
        // skinned mesh.
        if (Time.time > bakedAt + .1f)
        {
            skin.BakeMesh(hitMesh);
            hitMesh.GetVertices(hitVertices);
            bakedAt = Time.time;
        }
        // Vertices are baked in the renderer's local space, so the hit point is moved into that
        // space before comparing squared distances.
        Vector3 local = skin.transform.InverseTransformPoint(world);
        int vertex = -1;
        float best = float.MaxValue;
        for (int i = 0; i < hitVertices.Count; i++)
        {
            float distance = (hitVertices[i] - local).sqrMagnitude;
            if (distance < best)
            {
                best = distance;
                vertex = i;
            }
        }
        if (vertex < 0)
        {
            return 1;
        }
        // The weights array comes from the shared mesh, so it is indexed by the same vertex number
        // as the baked vertex list.
        BoneWeight weight = weights[vertex];
        int bone = weight.boneIndex0;
        float value = weight.weight0;
        // The strongest of the first three influences wins; with weights .5, .3 and .2 the first
        // bone is kept.
        if (weight.weight1 > value)
        {
            value = weight.weight1;
            bone = weight.boneIndex1;
        }
        if (weight.weight2 > value)
        {
            bone = weight.boneIndex2;
        }
        // Rig ids are offset by one, and any part of 37 or more is reported as part 1.
        int part = rig.Ids[bone] + 1;
        return part >= 37 ? 1 : part;
    }

    public bool ClawContact(PlayerControllerB player, string role, double age, bool left)
    {
        static Numerics.Vector3 N(Vector3 v) => new(v.x, v.y, v.z);

        // Sweep segments from the inner wrist point across the claw against the player's capsule.
        if (player.thisController == null)
        {
            return false;
        }
        // Samples the clip at the given age before reading the wrist, so the test uses that
        // moment's pose; only the walk attack loops.
        motion.SampleRole(role, age, role == "garrador_walk_attack");
        Transform wrist = rig.Bone(left ? 16 : 10);
        if (wrist == null)
        {
            return false;
        }
        CharacterController capsule = player.thisController;
        Vector3 center = capsule.transform.TransformPoint(capsule.center);
        Vector3 scale = capsule.transform.lossyScale;
        // The radius uses the larger horizontal scale so a non-uniform capsule is never
        // undersized.
        float radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        // Half the height minus the radius gives the core segment; with height 2 and radius .5 the
        // segment runs .5 above and below the centre.
        Vector3 axis = capsule.transform.up * Mathf.Max(0, capsule.height
            * Mathf.Abs(scale.y) * .5f - radius);
        Vector3 inner = wrist.TransformPoint(new(left ? -.5f : .5f, 0, 0));
        // Overhead sweeps go from offset 0 to -0.6 in three passes; side swipes use four offsets
        // in 0.3 steps mirrored by hand, such as -0.3 to 0.6 for the left claw.
        int passes = role == "garrador_overhead" ? 3 : 4;
        for (int i = 0; i < passes; i++)
        {
            float offset = role == "garrador_overhead" ? -.3f * i : left ? -.3f + .3f * i : .3f - .3f * i;
            Vector3 outer = wrist.TransformPoint(new(offset, 0, 0));
            if (ProjectileRules.CapsuleContact(N(inner), N(outer), N(center - axis), N(center + axis),
                radius + .4f * Root.transform.lossyScale.y, out _))
            {
                return true;
            }
        }
        return false;
    }

    public bool ClawWall(double age)
    {
        // Linecast along the right claw in its overhead pose.
        motion.SampleRole("garrador_overhead", age, false);
        Transform wrist = rig.Bone(10);
        if (wrist == null)
        {
            return false;
        }
        // Trigger colliders are ignored, so only solid room and default geometry count as a wall.
        return Physics.Linecast(wrist.TransformPoint(new(0, 0, .1f)), wrist.TransformPoint(new(-1.8f, 0, .1f)),
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    /// <summary>Apply a claw blade's eased position and scale.</summary>
    private void Blade(int bone, Numerics.Vector3 position, Numerics.Vector3 scale)
    {
        Transform blade = rig.Bone(bone);
        if (blade != null)
        {
            blade.localPosition = new(position.X, position.Y, position.Z);
            blade.localScale = new(scale.X, scale.Y, scale.Z);
        }
    }

    public void Present(GanadoState state, double age, double started, int variant)
    {
        // A new start time with the same state still counts as fresh, so a repeated action replays
        // its cues.
        bool fresh = state != previous || start != started;
        // Cues fire only within the first 0.3 seconds, so a state already well under way does not
        // sound again.
        if (fresh && age < .3)
        {
            if (state == GanadoState.Dead)
            {
                Sound(30);
            }
            else if (state == GanadoState.GarradorStagger)
            {
                Sound(31);
            }
            else if (state == GanadoState.GarradorWindup
                && GarradorRules.Action(variant) is not 4 and not 5)
            {
                Sound(0x55);
            }
        }
        string role = Role(state, variant);
        double clipAge = age;
        // Claw changes and the start of a recovery play a control cue.
        int control = -1;
        // On a fresh state under half a second old, -0.001 makes the scan below begin at tick 0;
        // an older state starts from the current age so no backlog of flags plays.
        if (fresh) previousAge = age < .5 ? -.001 : age;
        // 48 is the sum of the left (16) and right (32) claw bits.
        int claws = variant & 48;
        if (previousClaws >= 0 && claws != previousClaws)
        {
            // Any newly set claw bit plays 0x6C; a change that only clears bits plays 0x6D.
            control = (claws & ~previousClaws) != 0 ? 0x6C : 0x6D;
        }
        previousClaws = claws;
        if ((role == "garrador_recover" || role == "garrador_pull_turn") && previousRole != role
            && clipAge < .3)
        {
            // A recovery or pull-turn start overrides a claw cue in the same call.
            control = 0x71;
        }
        if (control >= 0)
        {
            string name = "garrador_" + control.ToString("x2");
            if (File.Exists(Path.Combine(Plugin.AssetPath, "audio", name + ".wav")))
            {
                audio.PlayOneShot(GanadoAudio.Clip(name), Plugin.Instance.AudioVolume);
            }
        }
        if (role == "garrador_walk_attack" && MotionBank.Sequences.TryGetValue(role, out MotionSequence attack))
        {
            // Looks back at most eight ticks before the current one, and wraps by the clip length
            // so the looping clip keeps finding flags.
            int oldest = Math.Max(0, Math.Max((int)Math.Floor(previousAge * 30) + 1,
                (int)Math.Floor(age * 30) - 8));
            for (int tick = (int)Math.Floor(age * 30); tick >= oldest; tick--)
            {
                if ((attack.Flags[tick % attack.Count] & 32) != 0)
                {
                    // Each flagged tick in the window plays the cue, so two flagged ticks in one
                    // gap play it twice.
                    Sound(0x3D);
                }
            }
        }
        // These are updated only after the fresh, claw and role checks above have read the old
        // values.
        previous = state;
        start = started;
        previousAge = age;
        previousRole = role;
        // The weak point's hurt clip starts when the stagger began.
        if (fresh && state == GanadoState.GarradorStagger && GarradorRules.Action(variant) == 0)
        {
            // Subtracting the age dates the hurt clip from the stagger's start, not from when this
            // client first saw it.
            coreHurtAt = Plugin.Now - age;
        }
        double hurtElapsed = Plugin.Now - coreHurtAt;
        double hurtDuration = MotionBank.Duration("garrador_core_hurt");
        bool hurt = hurtElapsed < hurtDuration;
        if (coreWasHurt && !hurt)
        {
            // Resume the idle from the end of the hurt clip.
            coreIdleAt = coreHurtAt + hurtDuration;
        }
        coreWasHurt = hurt;
        // After death the core stays visible for 1/.3, about 3.33 seconds.
        core.SetActive(state != GanadoState.Dead || age < 1 / .3);
        if (core.activeInHierarchy)
        {
            coreMotion.SampleRole(hurt ? "garrador_core_hurt" : "garrador_core_idle",
                hurt ? hurtElapsed : Plugin.Now - coreIdleAt, !hurt);
        }
        if (state == GanadoState.GarradorWindup && GarradorRules.Action(variant) == 3)
        {
            motion.SampleRole(role, age, true);
        }
        else if (state == GanadoState.GarradorInvestigate || state == GanadoState.GarradorCharge)
        {
            motion.PlayRole(state, age, variant, started, -1, role);
        }
        else
        {
            // Fatal and close strikes blend over a third of a second, everything else over a tenth.
            motion.SampleAction(role, clipAge, state == GanadoState.GarradorIdle, started,
                state == GanadoState.GarradorFatal ? 1f / 3
                    : state == GanadoState.GarradorWindup && GarradorRules.Action(variant) is 0 or 1 ? 1f / 3 : .1f);
        }
        // Uses the frame's delta time; GarradorClaws caps each step at a quarter second and snaps
        // on its first call.
        this.claws.Step((variant & GarradorRules.LeftClaw) != 0, (variant & GarradorRules.RightClaw) != 0, Time.deltaTime);
        // Bones 34 and 35 carry the left and right blades.
        Blade(34, this.claws.Left, this.claws.LeftScale);
        Blade(35, this.claws.Right, this.claws.RightScale);
    }

    public void Dispose()
    {
        // Only the baked hit mesh is created here, so it is the one object this releases.
        UnityEngine.Object.Destroy(hitMesh);
    }
}
