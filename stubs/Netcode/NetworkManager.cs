// Stand-in for Unity Netcode's NetworkManager and its parts: roles, client ids, server time, spawned objects and named messages.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public enum NetworkDelivery { UnreliableSequenced, ReliableSequenced }
public struct NetworkTime { public double Time; }
public class NetworkSpawnManager { public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new(); }

public class CustomMessagingManager
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
    readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
    readonly NetworkManager manager;
    internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;
    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
    public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
    /// <summary>
    /// The delivery argument is ignored here and every message takes the same path, whereas Netcode
    /// sends by the delivery it is given.
    /// </summary>
    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        => manager.Send(clientId, messageName, messageStream.ToArray());
    internal void Deliver(ulong sender, string name, byte[] data) { if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(data, Allocator.Temp)); }
}

// Every delivery, local or remote, goes through `incoming` as (sender, frame) and is handled in Update in arrival order;
// frames for other peers go out through Transmit (Loopback.cs).
public partial class NetworkManager : MonoBehaviour
{
    public const ulong ServerClientId = 0;
    public static NetworkManager Singleton { get; private set; }
    public bool IsServer { get; private set; }
    public bool IsHost { get; private set; }
    public bool IsClient { get; private set; }
    public bool IsListening { get; private set; }
    public ulong LocalClientId { get; private set; }
    readonly List<ulong> clients = new();
    public IReadOnlyList<ulong> ConnectedClientsIds => clients;
    public NetworkSpawnManager SpawnManager { get; } = new();
    public CustomMessagingManager CustomMessagingManager { get; private set; }
    double hostTime, hostTimeAt;
    /// <summary>
    /// On clients this is the host's time plus the local time elapsed since hostTimeAt, with no
    /// latency estimate and no ticks, unlike Netcode's NetworkTime, which its time system derives
    /// from ticks and round-trip time.
    /// </summary>
    public NetworkTime ServerTime => new() { Time = IsServer ? Time.timeAsDouble : hostTime + Time.timeAsDouble - hostTimeAt };
    readonly List<GameObject> prefabs = new();
    readonly ConcurrentQueue<(ulong from, byte[] frame)> incoming = new();
    (ulong from, byte[] frame) held;
    ulong lastId;

    void Awake() { Singleton = this; CustomMessagingManager = new(this); }
    void OnDestroy() { Shutdown(); if (Singleton == this) Singleton = null; }

    public bool StartHost()
    {
        if (IsListening) return false;
        Listen();
        IsServer = IsHost = IsClient = IsListening = true; LocalClientId = ServerClientId; lastId = 0;
        clients.Clear(); clients.Add(ServerClientId);
        return true;
    }
    public bool StartClient()
    {
        if (IsListening || !Connect()) return false;
        IsClient = IsListening = true;
        clients.Clear(); clients.Add(ServerClientId); clients.Add(LocalClientId);
        return true;
    }
    public void Shutdown()
    {
        if (!IsListening) return;
        foreach (var spawned in SpawnManager.SpawnedObjects.Values.ToArray()) spawned.Unspawn(true);
        Close();
        IsServer = IsHost = IsClient = IsListening = false; LocalClientId = 0; hostTime = hostTimeAt = 0;
        clients.Clear(); incoming.Clear(); held = default;
    }
    public void AddNetworkPrefab(GameObject prefab)
    {
        if (prefabs.Contains(prefab)) return;
        var obj = prefab.GetComponent<NetworkObject>();
        // A prefab with no hash gets one from its name here, whereas Netcode takes the hash set in
        // the editor from the prefab asset.
        if (obj.GlobalObjectIdHash == 0) obj.GlobalObjectIdHash = Hash(prefab.name);
        prefabs.Add(prefab);
    }
    static uint Hash(string text) { uint h = 2166136261; foreach (char c in text) h = (h ^ c) * 16777619; return h == 0 ? 1 : h; }

    internal void Send(ulong target, string name, byte[] data)
    {
        byte[] frame = Frame(Kind.Message, w => { w.Write(name); w.Write(data.Length); w.Write(data); });
        if (target == LocalClientId) incoming.Enqueue((target, frame[4..])); else Transmit(target, frame);
    }
    internal ulong NextId() => ++lastId;
    internal void Spawned(NetworkObject obj) { foreach (var id in clients) if (id != LocalClientId) Transmit(id, SpawnFrame(obj)); }
    internal void Despawned(NetworkObject obj) { foreach (var id in clients) if (id != LocalClientId) Transmit(id, Frame(Kind.Despawn, w => w.Write(obj.NetworkObjectId))); }

    // Frames queued before this frame are handled; a spawn whose prefab is not registered yet holds the queue until it is.
    void Update()
    {
        if (!IsListening) return;
        if (IsServer) foreach (var id in clients) if (id != LocalClientId) Transmit(id, Frame(Kind.Time, w => w.Write(Time.timeAsDouble)));
        for (int n = incoming.Count + (held.frame != null ? 1 : 0); n > 0 && IsListening; n--)
        {
            if (held.frame == null && !incoming.TryDequeue(out held)) break;
            if (!Receive(held.from, held.frame)) break;
            held = default;
        }
    }
}
