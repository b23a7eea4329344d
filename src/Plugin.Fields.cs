/*
 * Holds the shared state of the plugin class: a static instance and asset path, tables keyed by
 * ulong ids for enemies, dynamite, faction projectiles, damage and loot, and the nested records
 * those tables hold. Visual gathers every presentation, combat and state piece kept for one enemy.
 * BombVisual keeps the look of one bomb, and Burning tracks one player's ongoing burn. Nothing
 * here runs beyond field initializers and two small helpers.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Unity.Netcode;
using Object = UnityEngine.Object;

namespace RE4Ganados;

public sealed partial class Plugin : BaseUnityPlugin
{
    public static Plugin Instance;
    public static string AssetPath = "";
    /// <summary>
    /// Keyed by a pair of an id and a flag, so one id can hold two separate entries, one for each
    /// flag value.
    /// </summary>
    private readonly Dictionary<(ulong, bool), double> actorErrors = new();
    private double localVictimAt = -1;
    private ulong localVictimSource = ulong.MaxValue;
    private readonly Dictionary<ulong, DynamiteFlight> dynamiteFlights = new();
    private readonly Dictionary<ulong, DynamitePacket> dynamiteStates = new();
    private readonly Dictionary<ulong, double> dynamiteFinished = new();
    private readonly Dictionary<ulong, BombVisual> dynamiteVisuals = new();
    private readonly HashSet<ulong> retiredEnemies = new();
    private readonly Dictionary<ulong, FactionProjectile> factionProjectiles = new();
    private readonly HashSet<ulong> factionProjectileDamage = new();
    /// <summary>
    /// A Queue keeps insertion order, which the HashSet above cannot, so the two together can tell
    /// which ids were added first.
    /// </summary>
    private readonly Queue<ulong> factionDamageOrder = new();
    private readonly GanadoCorpseLifetime corpseLifetime = new();
    private readonly Dictionary<ulong, double> indoorDoorAt = new();
    /// <summary>
    /// Starts as an empty array, so reads before it is filled see zero elements instead of null.
    /// </summary>
    private float[] indoorRays = Array.Empty<float>();
    private readonly List<StatePacket> snapshots = new();
    private readonly Dictionary<ulong, StatePacket> reliableState = new();
    private readonly List<(Vector3 point, float yaw, PlayerControllerB target, PlayerControllerB owner)> crawlers = new();
    private readonly Dictionary<ulong, uint> lastDamage = new();
    private readonly FrameGate ticks = new();
    private readonly FrameGate lateTicks = new();
    private readonly HashSet<ulong> marked = new();
    private readonly DeathLootLedger lootLedger = new();
    private readonly HashSet<int> initialized = new();
    private readonly Dictionary<ulong, StatePacket> pending = new();
    private readonly Dictionary<ulong, Visual> visuals = new();
    /// <summary>
    /// The Harmony id groups every patch made through this instance, so UnpatchSelf removes only
    /// those patches and leaves other mods' patches alone.
    /// </summary>
    private readonly Harmony harmony = new("re4ganados.encounters");
    private readonly OriginalLootRules lootSelection = new();
    private readonly OriginalRandom lootRandom = new(3383);
    private readonly Dictionary<GanadoBrain, Vector3> investigations = new();
    private readonly List<ulong> removedVisuals = new();
    private readonly List<Burning> burns = new();
    /// <summary>
    /// FieldRefAccess builds a typed by-ref accessor once for DoorLock's non-public field
    /// isDoorOpened, so later code can read or write it on any DoorLock without reflection on each
    /// call.
    /// </summary>
    private static readonly AccessTools.FieldRef<DoorLock, bool> doorOpened = AccessTools.FieldRefAccess<DoorLock, bool>("isDoorOpened");
    /// <summary>
    /// Same kind of accessor, for DoorLock's float field enemyDoorMeter.
    /// </summary>
    private static readonly AccessTools.FieldRef<DoorLock, float> doorMeter = AccessTools.FieldRefAccess<DoorLock, float>("enemyDoorMeter");

    /// <summary>
    /// Copies the three components into a System.Numerics.Vector3, which is a separate type from
    /// Unity's Vector3.
    /// </summary>
    internal static System.Numerics.Vector3 ToNumeric(Vector3 v) => new(v.x, v.y, v.z);

    /// <summary>
    /// Rotates and scales a local point, then offsets it by the player's position; for example, an
    /// identity rotation, scale 2, point (0,1,0) and a player at (5,0,0) give (5,2,0).
    /// </summary>
    static Vector3 Point(Vector3 point, ref Morph morph, ref Pose pose) => morph.p.transform.position + pose.rotation * point * pose.scale;

    private struct Morph
    {
        public PlayerControllerB p;
    }

    private struct Pose
    {
        public Quaternion rotation;
        public float scale;
    }

    private sealed class BombVisual
    {
        public GameObject Root;
        public Vector3 Center;
        public Material FlameMaterial;
    }

    private sealed class Visual
    {
        public Vector3 RestScale, RestOffset;
        public bool AshleyScale;
        public GanadoEnemy Enemy;
        public GameObject Root, Hitbox;
        public OriginalMotion Motion;
        public Re4Rig Rig;
        /// <summary>
        /// Hidden and Renderers start as empty arrays, so loops over them need no null check, while
        /// FireSkins and FireBlock start as null.
        /// </summary>
        public Renderer[] Hidden = Array.Empty<Renderer>();
        public SkinnedMeshRenderer[] FireSkins;
        public MaterialPropertyBlock FireBlock;
        public Renderer[] Renderers = Array.Empty<Renderer>();
        public FactionEquipment FactionGear;
        public IndoorPresentation Indoor;
        public GarradorPresentation Garrador;
        public ColmillosPresentation Dog;
        public EnemyScan Scan;
        public PlagaPresentation Parasite;
        public GameObject Poison, Breath;
        public uint SeenExplosion;
        public GanadoHurtboxes Hurtboxes;
        public GanadoWeapon Weapon;
        public GanadoBrain Brain;
        public StatePacket State;
        public GanadoGrounding Ground;
        public GanadoAudio Audio;
        /// <summary>
        /// FireShade starts at 1, while every other number field in this class starts at 0.
        /// </summary>
        public float FireShade = 1;
    }

    private sealed class Burning
    {
        public GanadoBrain Source;
        public PlayerControllerB Player;
        public double Started;
        public int Tick;
        public int Total;
    }
}
