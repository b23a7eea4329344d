// Stand-in for Unity Netcode's transport: host and clients in separate processes, joined by a TCP socket on 127.0.0.1.
// Frames are a 4-byte length, a kind byte and a payload. Port 0 keeps the network inside this process.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Unity.Netcode;

public partial class NetworkManager
{
    public int Port;
    enum Kind : byte { Welcome, Message, Spawn, Despawn, Time, Connect, Disconnect }
    TcpListener listener;
    long lastClient;
    readonly ConcurrentDictionary<ulong, Stream> links = new();

    static byte[] Frame(Kind kind, Action<BinaryWriter> body)
    {
        var stream = new MemoryStream(); var w = new BinaryWriter(stream);
        w.Write(0); w.Write((byte)kind); body(w); w.Flush();
        byte[] frame = stream.ToArray(); BitConverter.TryWriteBytes(frame, frame.Length - 4);
        return frame;
    }
    static void Background(ThreadStart run) => new Thread(run) { IsBackground = true }.Start();

    void Listen()
    {
        if (Port == 0) return;
        listener = new TcpListener(IPAddress.Loopback, Port); listener.Start();
        var server = listener;
        Background(() =>
        {
            try
            {
                while (true)
                {
                    var client = server.AcceptTcpClient(); client.NoDelay = true;
                    ulong id = (ulong)Interlocked.Increment(ref lastClient); var stream = client.GetStream();
                    stream.Write(Frame(Kind.Welcome, w => w.Write(id)));
                    links[id] = stream; incoming.Enqueue((id, [(byte)Kind.Connect])); Read(id, stream);
                }
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or IOException) {}
        });
    }
    bool Connect()
    {
        if (Port == 0) return false;
        var client = new TcpClient { NoDelay = true };
        try { client.Connect(IPAddress.Loopback, Port); } catch (SocketException) { client.Dispose(); return false; }
        var stream = client.GetStream(); var r = new BinaryReader(stream);
        byte[] welcome = r.ReadBytes(r.ReadInt32());
        LocalClientId = BitConverter.ToUInt64(welcome, 1);
        links[ServerClientId] = stream; Read(ServerClientId, stream);
        return true;
    }
    void Read(ulong id, Stream stream) => Background(() =>
    {
        var r = new BinaryReader(stream);
        try { while (true) { int n = r.ReadInt32(); byte[] frame = r.ReadBytes(n); if (frame.Length < n) break; incoming.Enqueue((id, frame)); } }
        catch (Exception e) when (e is IOException or ObjectDisposedException) {}
        incoming.Enqueue((id, [(byte)Kind.Disconnect]));
    });
    void Transmit(ulong target, byte[] frame)
    {
        if (links.TryGetValue(target, out var stream)) try { stream.Write(frame); } catch (Exception e) when (e is IOException or ObjectDisposedException) {}
    }
    void Close()
    {
        listener?.Stop(); listener = null; lastClient = 0;
        foreach (var link in links.Values) link.Dispose();
        links.Clear();
    }

    byte[] SpawnFrame(NetworkObject obj)
    {
        Vector3 p = obj.transform.position; Quaternion q = obj.transform.rotation;
        return Frame(Kind.Spawn, w => { w.Write(obj.GlobalObjectIdHash); w.Write(obj.NetworkObjectId); w.Write(obj.OwnerClientId);
            w.Write(p.x); w.Write(p.y); w.Write(p.z); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); });
    }
    bool Receive(ulong from, byte[] frame)
    {
        var r = new BinaryReader(new MemoryStream(frame, 1, frame.Length - 1));
        switch ((Kind)frame[0])
        {
            case Kind.Message: string name = r.ReadString(); CustomMessagingManager.Deliver(from, name, r.ReadBytes(r.ReadInt32())); break;
            case Kind.Time: hostTime = r.ReadDouble(); hostTimeAt = Time.timeAsDouble; break;
            case Kind.Despawn: if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out var gone)) gone.Unspawn(true); break;
            // A connecting client is sent one spawn frame for each spawned object and nothing else
            // of the host's state. With scene management on, Netcode also synchronizes the loaded
            // scenes.
            case Kind.Connect: clients.Add(from); foreach (var obj in SpawnManager.SpawnedObjects.Values) Transmit(from, SpawnFrame(obj)); break;
            case Kind.Disconnect: clients.Remove(from); if (links.TryRemove(from, out var link)) link.Dispose(); if (!IsServer) Shutdown(); break;
            case Kind.Spawn:
                uint hash = r.ReadUInt32(); ulong id = r.ReadUInt64(), owner = r.ReadUInt64();
                GameObject prefab = prefabs.Find(p => p.GetComponent<NetworkObject>().GlobalObjectIdHash == hash);
                if (prefab == null) return false;
                if (SpawnManager.SpawnedObjects.ContainsKey(id)) break;
                GameObject copy = Object.Instantiate(prefab);
                copy.transform.SetPositionAndRotation(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                var spawned = copy.GetComponent<NetworkObject>(); spawned.OwnerClientId = owner; spawned.Register(id);
                break;
        }
        return true;
    }
}
