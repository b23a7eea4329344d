// Stand-in for the companion plug-in (GUID re4company.overhaul): its combat director (shots, melee, kicks, native staggers, loot of its world) and the controller that sends a player's combat to it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace RE4Company
{
    [BepInPlugin("re4company.overhaul", "RE4 Company", "1.0.0")]
    public sealed class CompanionPlugin : BaseUnityPlugin
    {
        void Awake() { Session.Instance = new Session(); gameObject.AddComponent<Director>(); }
    }

    public sealed class LootDrop { public string Kind; public int Count; public Vector3 Position; }
    public sealed class CompanionWorld { public readonly List<LootDrop> Loot = new(); }

    // A shot (0), swing (1), thrown item (2) or kick (3) for the director to run; Armed carries the firing-time weapon, and with Loaded and Climbing the pose it sets.
    public struct Request { public byte Kind; public bool Armed, Climbing; public ulong Client; public Vector3 Origin, Direction, ImpactOrigin; public int Force, Item, Weapon, Loaded, PowerLevel; }

    // Runs combat on the host: a shot or swing finds its target, a game enemy takes scaled damage and staggers for a while, in which it can be kicked.
    // A client's requests come to it by a named message.
    public sealed class Director : MonoBehaviour
    {
        const string Channel = "RE4Company.Combat";
        static long shots;
        NetworkManager registered;
        public static Director Instance;
        public readonly CompanionWorld World = new();
        readonly Dictionary<EnemyAI, float> nativeStaggers = new();
        readonly Dictionary<PlayerControllerB, OriginalMotion> motions = new();
        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }
        void Update()
        {
            if (NetworkManager.Singleton is { } network && network != registered) (registered = network).CustomMessagingManager.RegisterNamedMessageHandler(Channel, (_, r) => { r.ReadValueSafe(out Request request); if (request.Kind < 2) Controller.Pose(request); Run(request); });
            var local = GameNetworkManager.Instance?.localPlayerController;
            if (local == null) return;
            AshleyCompanion.Follow(local);
            // While held, the kick key is the holder's to read: it breaks free when it may, and an escape takes no kick.
            ulong id = local.actualClientId;
            if (ModBindings.Pressed("Kick") && CombatImpact.CanBreakFree?.Invoke(id) != true && CombatImpact.Escaping?.Invoke(id) != true && CanKick(local))
            { var kick = new Request { Kind = 3, Client = id, Direction = local.gameplayCamera.transform.forward }; if (!Send(kick)) Run(kick); }
        }
        // A held player plays the clip its holder hands over, at the hold's age; the local player's camera takes the holder's view
        // (a point to look at, and the camera's place in the player's frame) and goes back to the eye when the hold ends.
        void LateUpdate()
        {
            foreach (var p in StartOfRound.Instance?.allPlayerScripts ?? Array.Empty<PlayerControllerB>())
                if (p != null && CombatImpact.CaptureClip?.Invoke(p.actualClientId) is { Length: > 0 } clip)
                    (motions.TryGetValue(p, out var m) ? m : motions[p] = new OriginalMotion(p.transform)).Scene(clip, CombatImpact.HoldAge?.Invoke(p.actualClientId) ?? 0);
            var local = GameNetworkManager.Instance?.localPlayerController;
            if (local == null) return;
            var eye = local.gameplayCamera.transform;
            if (CombatImpact.CaptureCamera?.Invoke(local.actualClientId) is { Length: 2 } view) { eye.position = local.transform.TransformPoint(view[1]); eye.rotation = Quaternion.LookRotation(view[0] - eye.position); viewed = true; }
            else if (viewed) { eye.localPosition = new Vector3(0, 1.6f, 0); eye.localRotation = Quaternion.identity; viewed = false; }
        }
        bool viewed;
        // A thrown item goes off at a point (1 hand grenade, 2 incendiary, 14 flash): each living enemy within 5 m is offered to the
        // consumable hook; what it does not take, the director handles: a flash stuns, the others hurt.
        public void Throw(ulong client, int id, Vector3 point)
        {
            if (Send(new Request { Kind = 2, Client = client, Item = id, Origin = point })) return;
            foreach (var enemy in FindObjectsOfType<EnemyAI>().Where(e => !e.isEnemyDead && Vector3.Distance(e.transform.position, point) < 5).ToArray())
                if (CombatImpact.Consumable?.Invoke(client, enemy, id, point) != true)
                    if (id == 14) enemy.SetEnemyStunned(true, 5, DamageScale.Player(client)); else DamageScale.Hit(client, enemy, id == 1 ? 40 : 8, enemy.transform.position - point);
        }
        // On a client the request goes to the host and counts as done; elsewhere false.
        public static bool Send(Request request)
        {
            var network = NetworkManager.Singleton;
            if (network == null || !network.IsListening || network.IsServer) return false;
            using var w = new FastBufferWriter(128, Allocator.Temp);
            w.WriteValueSafe(request); network.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, w);
            return true;
        }
        // Runs a request for its client, with its firing-time weapon as the current shot.
        public bool Run(Request r)
        {
            if (r.Kind == 2) { Throw(r.Client, r.Item, r.Origin); return true; }
            if (r.Kind != 0) return DamageScale.Player(r.Client) is PlayerControllerB player && Melee(r.Client, player, r.Direction, r.Kind == 3);
            WeaponShots.Current = r.Armed ? new WeaponShot { Weapon = r.Weapon, PowerLevel = r.PowerLevel, Id = ++shots, Origin = r.Origin, ImpactOrigin = r.ImpactOrigin } : null;
            try { return Shoot(r.Client, r.Origin, r.Direction, Controller.Range, r.Force, false); }
            finally { WeaponShots.Current = null; }
        }
        public void AddLoot(string kind, int count, Vector3 position) => World.Loot.Add(new LootDrop { Kind = kind, Count = count, Position = position });
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stagger(EnemyAI enemy) => nativeStaggers[enemy] = Time.time + 2f;
        // The first enemy or hittable along the ray takes the shot; a solid collider stops it. Raw shots land unscaled.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Shoot(ulong client, Vector3 origin, Vector3 direction, float range, int force, bool raw)
        {
            foreach (var hit in Physics.RaycastAll(origin, direction, range, -1, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                if (hit.collider.GetComponentInParent<PlayerControllerB>() != null) continue;
                if (hit.collider.GetComponentInParent<EnemyAI>() is EnemyAI enemy && !enemy.isEnemyDead)
                {
                    // The impact is offered to the impact hook first; what it takes is not hurt again here.
                    if (CombatImpact.Override?.Invoke(client, enemy, force, direction, hit.point, CombatImpact.Kind(client)) == true) return true;
                    if (raw) enemy.HitEnemyOnLocalClient(force, direction, DamageScale.Player(client), true, -1); else DamageScale.Hit(client, enemy, force, direction);
                    Stagger(enemy); return true;
                }
                if (hit.collider.GetComponent<IHittable>() is IHittable target) return target.Hit(force, direction, DamageScale.Player(client), true, -1);
                if (!hit.collider.isTrigger) return false;
            }
            return false;
        }
        // A knife swing (or a kick of a staggered enemy) hits the nearest living enemy within reach.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Melee(ulong client, PlayerControllerB player, Vector3 direction, bool kick)
        {
            var enemy = Physics.SphereCastAll(Controller.CombatOrigin(player), .5f, direction, 2f, -1, QueryTriggerInteraction.Collide).OrderBy(h => h.distance)
                .Select(h => h.collider.GetComponentInParent<EnemyAI>()).FirstOrDefault(e => e != null && !e.isEnemyDead);
            if (enemy == null || kick && !CanKick(player)) return false;
            DamageScale.Hit(client, enemy, kick ? 2 : Mathf.Max(1, Mathf.RoundToInt(EnemySupport.KnifeDamageScale(client))), direction);
            if (kick) nativeStaggers.Remove(enemy); else Stagger(enemy);
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanKick(PlayerControllerB player) => nativeStaggers.Any(w => w.Key != null && !w.Key.isEnemyDead && w.Value > Time.time && Vector3.Distance(w.Key.transform.position, player.transform.position) < 2.5f);
    }

    public static class Controller
    {
        public const float Range = 100;
        public static Vector3 CombatOrigin(PlayerControllerB player) => player.gameplayCamera.transform.position;
        // A player's fire or swing along the aim, sent to the director (the host's, from a client): a shot heads for where the camera's ray meets the world,
        // carrying the firing-time weapon.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SendCombat(PlayerControllerB player, Vector3 aim, int force, bool melee)
        {
            ulong client = player.actualClientId; var gun = Session.Instance.For(client); Vector3 from = CombatOrigin(player);
            var request = new Request { Kind = 1, Client = client, Origin = from, Direction = aim.normalized, Armed = gun.Weapon >= 0, Weapon = gun.Weapon, Loaded = gun.Loaded, Climbing = player.isClimbingLadder };
            if (!melee)
            {
                Vector3 target = Physics.Raycast(from, aim, out RaycastHit hit, Range, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) ? hit.point : from + aim.normalized * Range;
                request = request with { Kind = 0, Direction = (target - from).normalized, Force = force, PowerLevel = gun.PowerLevel, ImpactOrigin = target };
            }
            Pose(request);
            return Director.Send(request) || Director.Instance.Run(request);
        }
        // The pose a shot or swing sets for its player in this process's session (the host's too, for a client's).
        public static void Pose(Request r)
        {
            var pose = Session.Instance.For(r.Client).Pose;
            pose.Aiming = r.Kind == 0; pose.Armed = r.Armed; pose.Weapon = r.Weapon; pose.Loaded = r.Loaded; pose.Direction = r.Direction; pose.Climbing = r.Climbing;
            if (r.Kind == 1) pose.ActingUntil = Time.time + .5f;
        }
    }

    public static class DamageScale
    {
        public static int GunMultiplier = 2, DamageDivisor = 4;
        public static PlayerControllerB Player(ulong client) => StartOfRound.Instance?.allPlayerScripts.FirstOrDefault(p => p != null && p.actualClientId == client);
        // A player's damage to a game enemy, scaled to the game's units.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Hit(ulong client, EnemyAI enemy, int damage, Vector3 direction) => enemy.HitEnemyOnLocalClient(Math.Max(1, damage * GunMultiplier / DamageDivisor), direction, Player(client), true, -1);
    }

    // Hooks another plug-in fills in: impacts, thrown items, the held player's camera and clip, and the hold's state.
    public static class CombatImpact
    {
        public static Func<ulong, EnemyAI, int, Vector3, bool> Consumable;
        public static Func<ulong, EnemyAI, int, Vector3, Vector3, string, bool> Override;
        public static Func<ulong, EnemyAI, object, Vector3, Vector3, string, bool> WeaponOverride;
        public static Func<ulong, Vector3[]> CaptureCamera;
        public static Func<ulong, string> CaptureClip;
        public static Func<ulong, float> HoldAge;
        public static Func<ulong, bool> CanBreakFree, Escaping;
        public static string Kind(ulong client) => Session.Instance.For(client).Kind;
    }

    public sealed class WeaponShot { public int Weapon, PowerLevel, ReferenceWeapon = -1; public float ReferenceDamageScale = 1; public long Id; public Vector3 Origin, ImpactOrigin; }
    public static class WeaponShots { public static WeaponShot Current { get; internal set; } }
}
