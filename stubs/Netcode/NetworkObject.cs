// Stand-in for Unity Netcode's NetworkObject and NetworkBehaviour: ids, ownership, spawn and despawn with their callbacks.
using System.Linq;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkObject : MonoBehaviour
{
    public uint GlobalObjectIdHash;
    [field: System.NonSerialized] public ulong NetworkObjectId { get; private set; }
    /// <summary>
    /// Ownership can be set directly here, whereas Netcode's setter is internal and ownership
    /// changes go through ChangeOwnership on the server.
    /// </summary>
    [field: System.NonSerialized] public ulong OwnerClientId { get; set; }
    [field: System.NonSerialized] public bool IsSpawned { get; private set; }
    public NetworkManager NetworkManager => NetworkManager.Singleton;
    public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
    NetworkBehaviour[] Behaviours => GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this).ToArray();

    public void Spawn(bool destroyWithScene = false)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsServer) throw new System.InvalidOperationException("Only a listening server can spawn network objects");
        if (IsSpawned) throw new System.InvalidOperationException($"{name} is already spawned");
        Register(manager.NextId());
        manager.Spawned(this);
    }
    public void Despawn(bool destroy = true)
    {
        if (!IsSpawned) throw new System.InvalidOperationException($"{name} is not spawned");
        // A non-server despawns only locally here, whereas Netcode throws when anything but the
        // server despawns.
        if (NetworkManager != null && NetworkManager.IsServer) NetworkManager.Despawned(this);
        Unspawn(destroy);
    }
    internal void Register(ulong id)
    {
        NetworkObjectId = id; IsSpawned = true;
        NetworkManager.SpawnManager.SpawnedObjects[id] = this;
        foreach (var behaviour in Behaviours) behaviour.OnNetworkSpawn();
    }
    internal void Unspawn(bool destroy)
    {
        IsSpawned = false;
        foreach (var behaviour in Behaviours) behaviour.OnNetworkDespawn();
        if (NetworkManager != null && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var known) && known == this)
            NetworkManager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        if (destroy) Destroy(gameObject);
    }
    void OnDestroy() { if (IsSpawned) Despawn(false); }
}

public abstract class NetworkBehaviour : MonoBehaviour
{
    public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
    public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
    public NetworkManager NetworkManager => NetworkManager.Singleton;
    public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
    public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
    public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
    public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
    public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
    public virtual void OnNetworkSpawn() {}
    public virtual void OnNetworkDespawn() {}
}
