// The start: a console program that does the loader's part (loads the plug-in as BepInEx would) and
// the game's part (a small landed moon, the network as host, the round's spawners and clock), then
// plays what a player gives on the command line and prints a summary.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using RE4Ganados;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Example;

public sealed class Options
{
    public float Seconds = 60, Time = .3f;
    public int Seed = 1234, Players = 1, Host, Client;
    public string Config = Path.Combine(Path.GetTempPath(), "re4ganados-example", "config"), Risk = "B";
    public Vector3 At = new(0, 0, -30);
    public readonly List<(float at, string keys)> Keys = new();
    public readonly List<(float at, string setting)> Sets = new();
    public readonly List<(float at, Vector2 move)> Moves = new();
    public readonly List<(float at, int force, string region)> Hits = new();
    public readonly List<float> Grenades = new();
    public readonly List<float> Bombs = new();
    public readonly List<(float at, string item)> Throws = new();
    public readonly List<string> With = new();

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static (float, string) At2(string s) { int i = s.LastIndexOf('@'); return (F(s[(i + 1)..]), s[..i]); }
    public static Options Parse(string[] args)
    {
        var o = new Options();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            string v = args[i + 1];
            switch (args[i])
            {
                case "--seconds": o.Seconds = F(v); break;
                case "--seed": o.Seed = int.Parse(v); break;
                case "--time": o.Time = F(v); break;
                case "--risk": o.Risk = v; break;
                case "--players": o.Players = int.Parse(v); break;
                case "--config": o.Config = v; break;
                case "--at": { var p = v.Split(',').Select(F).ToArray(); o.At = new Vector3(p[0], 0, p[1]); break; }
                case "--key": o.Keys.Add(At2(v)); break;
                case "--set": o.Sets.Add(At2(v)); break;
                case "--move": { var (t, m) = At2(v); var p = m.Split(',').Select(F).ToArray(); o.Moves.Add((t, new Vector2(p[0], p[1]))); break; }
                case "--hit": { var (t, f) = At2(v); var p = f.Split(':'); o.Hits.Add((t, int.Parse(p[0]), p.Length > 1 ? Known(p[1], "region", "head", "body", "legs") : null)); break; }
                case "--grenade": o.Grenades.Add(F(v)); break;
                case "--bomb": o.Bombs.Add(F(v)); break;
                case "--throw": { var (t, item) = At2(v); o.Throws.Add((t, Known(item, "item", "flash", "incendiary", "grenade"))); break; }
                case "--with": o.With.Add(v); break;
                case "--host": o.Host = int.Parse(v); break;
                case "--client": o.Client = int.Parse(v); break;
                default: throw new ArgumentException("unknown option " + args[i]);
            }
        }
        if (o.Throws.Count > 0 && !o.With.Contains("companion")) throw new ArgumentException("--throw needs --with companion");
        return o;
    }
    static string Known(string name, string what, params string[] known) => known.Contains(name) ? name : throw new ArgumentException($"unknown {what} {name}");
}

public sealed class World
{
    public readonly Options Options;
    public Plugin Plugin;
    public NetworkManager Network;
    public SelectableLevel Level;
    public PlayerControllerB Local;
    public readonly List<PlayerControllerB> Players = new();
    // The facility: players in it count as inside; its door, its ladder, and the local player's flashlight (on).
    public static readonly Bounds Inside = new(new Vector3(160, 2, 155), new Vector3(44, 6, 34));
    public DoorLock Door;
    public InteractTrigger Ladder;
    public FlashlightItem Flashlight;
    public float Elapsed;
    int hour = -1;
    readonly List<KeyControl> held = new();
    readonly System.Diagnostics.Stopwatch clock = new();

    public World(Options options) => Options = options;

    // The loader: a config folder, then the plug-in created on a GameObject with its DLL as its location.
    public void Load()
    {
        Directory.CreateDirectory(Options.Config);
        Paths.ConfigPath = Options.Config;
        // Asked-for plug-ins the plug-in soft-depends on load first, as BepInEx orders them.
        foreach (string name in Options.With)
            Chainloader.Load(name switch { "dawnlib" => typeof(Dawn.DawnLibPlugin), "companion" => typeof(RE4Company.CompanionPlugin), _ => throw new ArgumentException("unknown plug-in " + name) }, typeof(Engine).Assembly.Location);
        Plugin = Chainloader.Load<Plugin>(typeof(Plugin).Assembly.Location);
    }

    // The game: ground, ship, AI nodes, players, the network as host, and the landing.
    public void Build()
    {
        NavMesh.AddGround(new Bounds(new Vector3(0, -.5f, 0), new Vector3(400, 1, 400)));
        var ground = new GameObject("Ground") { layer = 8 }.AddComponent<BoxCollider>();
        ground.center = new Vector3(0, -.5f, 0); ground.size = new Vector3(400, 1, 400);
        var game = new GameObject("Game");
        game.AddComponent<RoundManager>(); game.AddComponent<TimeOfDay>(); game.AddComponent<HUDManager>(); game.AddComponent<GameNetworkManager>();
        new GameObject("Ship").AddComponent<StartOfRound>();
        for (int i = 0; i < 12; i++) Node("OutsideAINode", Quaternion.Euler(0, i * 30, 0) * Vector3.forward * (40 + i % 3 * 20));
        for (int i = 0; i < 6; i++) Node("AINode", new Vector3(150 + i % 3 * 10, 0, 150 + i / 3 * 10));
        // The facility around the inside nodes: a wall across it with a door, and a 3 m ledge with a ladder up its west face.
        Solid("Wall", new Vector3(149.7f, 1.5f, 155), new Vector3(19.4f, 3, .2f)); Solid("Wall", new Vector3(170.3f, 1.5f, 155), new Vector3(19.4f, 3, .2f));
        Door = Solid("Door", new Vector3(160, 1.1f, 155), new Vector3(1.2f, 2.2f, .1f)).AddComponent<DoorLock>(); Door.gameObject.AddComponent<AnimatedObjectTrigger>();
        NavMesh.AddGround(new Bounds(new Vector3(175, 1.5f, 166), new Vector3(6, 3, 8))); Solid("Ledge", new Vector3(175, 1.5f, 166), new Vector3(6, 3, 8));
        Ladder = new GameObject("Ladder").AddComponent<InteractTrigger>(); Ladder.transform.SetPositionAndRotation(new Vector3(171.8f, 1.5f, 163), Quaternion.Euler(0, 90, 0));
        Ladder.isLadder = true; Ladder.bottomOfLadderPosition = Node("Ladder bottom", new Vector3(171.7f, 0, 163)); Ladder.topOfLadderPosition = Node("Ladder top", new Vector3(172.6f, 3, 163));
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        // As host or client of a host on 127.0.0.1 (port 0: in this process); a client waits up to 10 s for its host.
        Network.Port = Options.Host + Options.Client;
        for (int tries = 0; !(Options.Client > 0 ? Network.StartClient() : Network.StartHost()); tries++)
            if (tries < 100) System.Threading.Thread.Sleep(100); else throw new InvalidOperationException("no host on 127.0.0.1:" + Network.Port);
        // Across processes each peer has its own player; the others are slots that the game's player sync fills.
        for (int i = 0; i < (Network.Port > 0 ? Math.Max(2, Options.Players) : Options.Players); i++)
        {
            var body = new GameObject("Player " + i);
            body.AddComponent<NetworkObject>().OwnerClientId = (ulong)i;
            body.transform.position = Options.At + new Vector3((i - (int)Network.LocalClientId) * 2, 0, 0);
            // On the floor under that point (the ledge's top, say); inside when that is in the facility.
            if (Physics.Raycast(body.transform.position + Vector3.up * 10, Vector3.down, out var floor, 20, 1 << 8)) body.transform.position = floor.point;
            var player = body.AddComponent<PlayerControllerB>();
            player.isInsideFactory = Inside.Contains(body.transform.position);
            player.actualClientId = (ulong)i; player.isPlayerControlled = Network.Port == 0 || player.IsOwner;
            Players.Add(player);
        }
        Local = Players[(int)Network.LocalClientId];
        Flashlight = new GameObject("Flashlight").AddComponent<FlashlightItem>(); Flashlight.transform.SetParent(Local.gameplayCamera.transform, false);
        Flashlight.playerHeldBy = Local; Flashlight.isBeingUsed = true; Flashlight.flashlightBulb = Flashlight.gameObject.AddComponent<Light>(); Flashlight.flashlightBulb.type = LightType.Spot; Flashlight.flashlightBulb.range = 20; Flashlight.flashlightBulb.spotAngle = 50;
        StartOfRound.Instance.allPlayerScripts = Players.ToArray();
        GameNetworkManager.Instance.localPlayerController = Local;
        Level = ScriptableObject.CreateInstance<SelectableLevel>();
        Level.sceneName = "Example moon"; Level.riskLevel = Options.Risk; Level.maxOutsideEnemyPowerCount = 8; Level.maxEnemyPowerCount = 10;
        Level.OutsideEnemies.Add(new SpawnableEnemyWithRarity(Native("Forest giant", 3, true), 30));
        StartOfRound.Instance.Land(Level, Options.Seed);
        TimeOfDay.Instance.normalizedTimeOfDay = Options.Time;
    }

    static Transform Node(string tag, Vector3 at) { var node = new GameObject(tag) { tag = tag }.transform; node.position = at; return node; }

    // A solid box on the room layer, which blocks sight, hits, players and (while enabled) walking agents.
    static GameObject Solid(string name, Vector3 at, Vector3 size) { var box = new GameObject(name) { layer = 8 }.AddComponent<BoxCollider>(); box.transform.position = at; box.size = size; NavMesh.AddObstacle(box); return box.gameObject; }

    // A game enemy of its own, so the moon's outdoor list has a major threat beside the plug-in's entries.
    static EnemyType Native(string name, float power, bool outside)
    {
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = name; type.PowerLevel = power; type.isOutsideEnemy = outside; type.MaxCount = 1;
        var prefab = new GameObject(name); prefab.AddComponent<NetworkObject>(); prefab.AddComponent<ForestGiantAI>(); prefab.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(prefab);
        type.enemyPrefab = prefab; NetworkManager.Singleton.AddNetworkPrefab(prefab);
        return type;
    }

    public static World Start(Options options) { var world = new World(options); world.Load(); world.Build(); return world; }

    // One frame: the player's input due now, the engine's frame, then the game's hourly spawners.
    public void Frame()
    {
        // Across processes, frames keep to the wall clock so that the peers' times agree.
        if (Network.Port > 0) { clock.Start(); System.Threading.Thread.Sleep(Math.Max(0, (int)(Elapsed * 1000 - clock.ElapsedMilliseconds))); }
        foreach (var key in held) key.Release();
        held.Clear();
        foreach (var (at, keys) in Options.Keys.Where(k => Due(k.at)))
            foreach (string name in keys.Split('+')) { var key = Key(name); key.Press(); held.Add(key); }
        foreach (var (at, setting) in Options.Sets.Where(s => Due(s.at))) Set(setting);
        foreach (var (at, move) in Options.Moves.Where(m => Due(m.at))) Local.moveInputVector = move;
        foreach (var (at, force, region) in Options.Hits.Where(h => Due(h.at))) Hit(force, region: region);
        foreach (float at in Options.Grenades.Where(Due)) Grenade();
        foreach (float at in Options.Bombs.Where(Due)) Bomb();
        foreach (var (at, item) in Options.Throws.Where(t => Due(t.at))) Throw(item);
        Engine.Frame();
        Elapsed += Engine.Step;
        int now = (int)(TimeOfDay.Instance.normalizedTimeOfDay * 18);
        if (now != hour && Network.IsServer && StartOfRound.Instance.shipHasLanded && !StartOfRound.Instance.shipIsLeaving)
        {
            hour = now;
            RoundManager.Instance.SpawnRandomOutsideEnemy(RoundManager.Instance.outsideAINodes, TimeOfDay.Instance.normalizedTimeOfDay);
            RoundManager.Instance.SpawnInsideEnemy();
        }
    }

    // A setting changed in play, as a config manager does: the plug-in's entry "Section.Key=value".
    void Set(string setting)
    {
        int i = setting.IndexOf('=');
        typeof(Plugin).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Select(f => f.GetValue(Plugin)).OfType<BepInEx.Configuration.ConfigEntryBase>()
            .Single(e => e.Definition.ToString() == setting[..i]).SetSerializedValue(setting[(i + 1)..]);
    }

    bool Due(float at) => at >= Elapsed && at < Elapsed + Engine.Step;

    static KeyControl Key(string name) => name.ToUpperInvariant() switch
    {
        "F9" => Keyboard.current.f9Key, "F10" => Keyboard.current.f10Key, "F11" => Keyboard.current.f11Key,
        "F12" => Keyboard.current.f12Key, "Q" => Keyboard.current.qKey, _ => throw new ArgumentException("unknown key " + name)
    };

    public void Run(float seconds) { for (float end = Elapsed + seconds; Elapsed < end;) Frame(); }

    public IEnumerable<GanadoEnemy> Enemies => Network.SpawnManager.SpawnedObjects.Values.Select(o => o.GetComponent<GanadoEnemy>()).Where(e => e != null);

    public GanadoEnemy Nearest => Enemies.Where(e => !e.isEnemyDead).OrderBy(e => Vector3.Distance(e.transform.position, Local.transform.position)).FirstOrDefault();

    // A shot through the game's hit path: the hittable on the nearest enemy's collider; with the companion, a shot or swing at it sent to its director.
    // A named region (head, body or legs) aims it at that hurtbox.
    public bool Hit(int force, bool melee = false, string region = null)
    {
        var enemy = Nearest;
        var aim = region == null ? null : enemy?.GetComponentsInChildren<GanadoHurtRegion>().First(r => r.Region == region switch { "head" => HitRegion.Head, "legs" => HitRegion.Leg, _ => HitRegion.Body }).GetComponent<Collider>();
        if (enemy != null && Options.With.Contains("companion"))
            return RE4Company.Controller.SendCombat(Local, (aim?.bounds.center ?? enemy.transform.position + Vector3.up) - RE4Company.Controller.CombatOrigin(Local), force, melee);
        var target = (aim != null ? new[] { aim } : enemy?.GetComponentsInChildren<Collider>(true))?.Select(c => c.GetComponent<IHittable>()).FirstOrDefault(h => h != null);
        return target != null && target.Hit(force, (enemy.transform.position - Local.transform.position).normalized, Local, true, -1);
    }

    // A shot at the nearest lit bomb, in a hand or thrown: the hittable on its enabled hitbox.
    public bool Bomb() => UnityEngine.Object.FindObjectsOfType<Collider>().Where(c => c.enabled).OrderBy(c => Vector3.Distance(c.transform.position, Local.transform.position))
        .Select(c => c.GetComponent<IHittable>()).FirstOrDefault(h => h is GanadoWeaponHit or DynamiteProjectileHit)?.Hit(1, Vector3.forward, Local, true, -1) ?? false;

    // The companion's thrown item (flash, incendiary or grenade) at the nearest enemy's feet.
    public void Throw(string item) { var enemy = Nearest; if (enemy != null) RE4Company.Director.Instance.Throw(Local.actualClientId, item switch { "flash" => 14, "incendiary" => 2, _ => 1 }, enemy.transform.position); }

    public void Grenade() { var enemy = Nearest; if (enemy != null) StunGrenadeItem.StunExplosion(enemy.transform.position, true, 1, 5, 1, false, null, Local); }

    // What the host's brain or the replicated state says of an enemy: (state, health).
    public (string state, float health) Inspect(GanadoEnemy enemy)
    {
        var visuals = (System.Collections.IDictionary)typeof(Plugin).GetField("visuals", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plugin);
        object visual = visuals.Contains(enemy.NetworkObjectId) ? visuals[enemy.NetworkObjectId] : null;
        object brain = visual?.GetType().GetField("Brain").GetValue(visual);
        var packet = visual == null ? default : (StatePacket)visual.GetType().GetField("State").GetValue(visual);
        if (brain == null) return (visual == null ? "unbuilt" : packet.State.ToString(), visual == null ? enemy.enemyHP : packet.RemainingHealth);
        var pool = (HealthPool)brain.GetType().GetField("hitPoints", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(brain);
        return (((GanadoBrain)brain).State.ToString(), pool?.Remaining ?? enemy.enemyHP);
    }

    public string Summary()
    {
        var lines = new List<string> { "== Summary ==" };
        foreach (var e in Enemies.OrderBy(e => e.NetworkObjectId))
        {
            var (state, health) = Inspect(e);
            var p = e.transform.position;
            lines.Add(FormattableString.Invariant($"enemy {e.NetworkObjectId}: pool {e.Pool}, faction {e.Faction}, weapon {e.Loadout}, state {state}, health {health:0.##}{(e.isEnemyDead ? " (dead)" : "")}, at ({p.x:0.0}, {p.y:0.0}, {p.z:0.0})"));
        }
        foreach (var p in Players)
            lines.Add($"player {p.actualClientId}: health {p.health}, {(p.isPlayerDead ? $"dead ({p.causeOfDeath})" : "alive")}{(Plugin.Grabbed(p) ? ", held" : "")}");
        if (RE4Company.AshleyCompanion.EnemyTarget() is { } npc)
            lines.Add(FormattableString.Invariant($"companion NPC: health {npc.health}, at ({npc.transform.position.x:0.0}, {npc.transform.position.y:0.0}, {npc.transform.position.z:0.0}){(npc.isPlayerDead ? ", dead" : "")}{(RE4Company.AshleyCompanion.IsRestrained() ? ", held" : "")}"));
        lines.Add("facility door: " + (Door.GetComponent<AnimatedObjectTrigger>().boolValue ? "open" : "closed"));
        foreach (string file in Directory.GetFiles(Options.Config, "*.cfg")) lines.Add("config written: " + file);
        // The settings in force: on a client, the host's once they have arrived.
        var sync = typeof(Plugin).Assembly.GetType("RE4Ganados.EnemySettings"); object settings = sync.GetProperty("Current").GetValue(null);
        lines.Add($"settings{(Network.IsServer ? "" : (bool)sync.GetProperty("Synchronized").GetValue(null) ? " from host" : " (not synced)")}: " + string.Join(", ", settings.GetType().GetFields().Select(f => $"{f.Name} {f.GetValue(settings)}")));
        return string.Join(Environment.NewLine, lines);
    }

    public static int Main(string[] args)
    {
        var world = Start(Options.Parse(args));
        world.Run(world.Options.Seconds);
        Console.WriteLine(world.Summary());
        return 0;
    }
}
