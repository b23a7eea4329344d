// Stand-in for the companion plug-in (GUID re4company.overhaul): players' loadouts, poses, characters, bindings and motions, its support calls for other plug-ins, and the companion NPC.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace RE4Company
{
    public sealed class Loadout
    {
        public bool TacticalVest, Thermal; public int Weapon = -1, PowerLevel, Loaded = 10; public float Knife = 1; public string Kind = "bullet";
        public PlayableCharacter Character = PlayableCharacter.Leon;
        public readonly int[] Counts = new int[256], Ammo = new int[256];
        public readonly ActorPose Pose = new();
    }

    public sealed class Session
    {
        public static Session Instance;
        public readonly Dictionary<ulong, Loadout> Players = new();
        public Loadout For(ulong client) => Players.TryGetValue(client, out var l) ? l : Players[client] = new Loadout();
    }

    public sealed class ActorPose
    {
        public bool Aiming, Armed, Climbing; public int Loaded, Weapon = -1; public Vector3 Direction; public float ActingUntil;
        public bool Acting => Time.time < ActingUntil;
    }
    public static class Presentation { public static ActorPose Get(ulong client) => Session.Instance.For(client).Pose; }

    public sealed class PlayableCharacter
    {
        public static readonly PlayableCharacter Leon = new("leon"), Ada = new("ada");
        public readonly string Key;
        public PlayableCharacter(string key) => Key = key;
    }
    public static class PlayableCharacters { public static PlayableCharacter For(PlayerControllerB player) => Session.Instance.For(player.actualClientId).Character; }
    public static class LeonSuit { public static bool IsLeon(PlayerControllerB player) => PlayableCharacters.For(player) == PlayableCharacter.Leon; }
    public static class ArmorRules { public static int Damage(int amount, bool vest) => vest ? amount / 2 : amount; }

    public static class ModBindings
    {
        public static readonly Dictionary<string, (KeyControl key, string label)> Keys = new() { ["Kick"] = (Keyboard.current.qKey, "Q") };
        public static bool Pressed(string action) => Keys.TryGetValue(action, out var b) && b.key.wasPressedThisFrame;
        public static string Label(string action) => Keys.TryGetValue(action, out var b) ? b.label : null;
    }

    public static class EnemySupport
    {
        public static float KnifeDamageScale(ulong client) => Session.Instance.For(client).Knife;
        // The client's item counts (256) then ammo (256).
        public static int[] Inventory(ulong client) { var l = Session.Instance.For(client); return l.Counts.Concat(l.Ammo).ToArray(); }
        public static bool ThermalView(ulong client) => Session.Instance.For(client).Thermal;
        public static Light[] RealFlashlightBeams() => Object.FindObjectsOfType<FlashlightItem>().Where(f => f.isBeingUsed && f.flashlightBulb != null && f.flashlightBulb.enabled).Select(f => f.flashlightBulb).ToArray();
        // Eight floats a beam: position, forward, range, cosine of half the spot angle.
        public static float[] RealFlashlightRays() => RealFlashlightBeams().SelectMany(l => new[] { l.transform.position.x, l.transform.position.y, l.transform.position.z,
            l.transform.forward.x, l.transform.forward.y, l.transform.forward.z, l.range, Mathf.Cos(l.spotAngle * .5f * Mathf.Deg2Rad) }).ToArray();
    }

    public sealed class FcvClip { public readonly byte[] Data; public FcvClip(byte[] data) => Data = data; }
    public sealed class MotionRig { public Transform[] Bones; public int[] Ids; }
    // A player's motion: plays a named clip of the shared table on the player's rig.
    public sealed class OriginalMotion
    {
        static readonly Dictionary<string, FcvClip> clips = new();
        readonly MotionRig rig;
        public FcvClip Clip; public float At;
        public OriginalMotion(Transform root)
        {
            var ids = Enumerable.Range(0, 28).ToArray();
            rig = new MotionRig { Ids = ids, Bones = ids.Select(i => { var bone = new GameObject("bone " + i).transform; bone.SetParent(root, false); return bone; }).ToArray() };
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Scene(string name, float time) { if (!clips.TryGetValue(name, out var clip)) return false; Clip = clip; At = time; return true; }
    }

    // The companion NPC: a player body kept out of the game's player list (inactive), which follows its leader and which enemies may hurt, hold and carry.
    public static class AshleyCompanion
    {
        static PlayerControllerB npc, leader; static EnemyAI holder; static Vector3 held;
        public static int Voice = -1;
        internal static void Follow(PlayerControllerB lead)
        {
            leader = lead;
            if (npc != null) npc.isInsideFactory = lead.isInsideFactory;
            if (npc == null && StartOfRound.Instance is { shipHasLanded: true })
            {
                var body = new GameObject("Companion"); body.transform.position = lead.transform.position + lead.transform.right * 1.5f;
                npc = body.AddComponent<PlayerControllerB>(); npc.actualClientId = 999; body.SetActive(false);
            }
            else if (npc != null && holder == null && !npc.isPlayerDead && Vector3.Distance(npc.transform.position, lead.transform.position) > 3)
                npc.transform.position += (lead.transform.position - npc.transform.position).normalized * 4.5f * Time.deltaTime;
        }
        public static PlayerControllerB EnemyTarget() => npc;
        public static bool IsTarget(PlayerControllerB player) => player != null && player == npc;
        public static bool EnemyDamage(PlayerControllerB player, int amount)
        {
            if (!IsTarget(player) || npc.isPlayerDead) return false;
            npc.health -= amount; if (npc.health <= 0) EnemyFatal(player); return true;
        }
        public static bool EnemyFatal(PlayerControllerB player) { if (!IsTarget(player)) return false; npc.health = 0; npc.isPlayerDead = true; holder = null; return true; }
        public static bool EnemyHittable() => holder == null;
        public static bool EnemyCatchable() => npc != null && !npc.isPlayerDead && holder == null;
        public static bool EnemyContact(EnemyAI enemy, int kind) => kind > 0 ? EnemyFatal(npc) : EnemyDamage(npc, 20);
        public static bool EnemyReaction(EnemyAI enemy, int amount) => EnemyDamage(npc, amount);
        public static bool EnemySourceReaction(EnemyAI enemy, int amount) => EnemyReaction(enemy, amount);
        // Held by an enemy, the NPC keeps the place relative to it where the hold began.
        public static bool EnemyPose(EnemyAI enemy, int stage, double started, Vector3 adjustment, float yaw)
        {
            if (npc == null || npc.isPlayerDead) return false;
            if (holder != enemy) { holder = enemy; held = enemy.transform.InverseTransformPoint(npc.transform.position); }
            npc.transform.position = enemy.transform.TransformPoint(held); return true;
        }
        public static float EnemyCaptureScale() => npc != null ? npc.transform.localScale.y : 1;
        public static Vector3 EnemyLeader() => leader != null ? leader.transform.position : Vector3.zero;
        public static void EnemyVoice(EnemyAI enemy, int cue) => Voice = cue;
        public static void EnemyRestraint(EnemyAI enemy, bool on) { if (on && holder != enemy) EnemyPose(enemy, 0, 0, Vector3.zero, 0); else if (!on && holder == enemy) holder = null; }
        public static bool IsRestrained() => holder != null;
        public static bool CanTarget(EnemyAI enemy) => npc != null && !npc.isPlayerDead;
    }
}
