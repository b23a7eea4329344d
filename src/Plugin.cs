/*
 * Handles the enemies' per-actor error logging, armor and grab contacts, the pose of a grabbed
 * player and saw catches. It also limits how many enemies chase companions, darkens burning
 * crawlers, and runs a host-driven dynamite projectile system. For dynamite, the host owns the
 * flights in dynamiteFlights, steps them each tick and mirrors each flight as a DynamitePacket in
 * dynamiteStates. The host sends those packets on DynamiteChannel, where the first byte selects
 * the meaning: 0 is a state batch, 1 a detonation, 2 a clear, and 3 a hit request from a client.
 * Clients only keep packets, drawing them in PresentDynamite by extrapolating positions. Detonated
 * ids stay in dynamiteFinished for ten seconds, so late packets cannot bring a bomb back.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace RE4Ganados;

[BepInPlugin("re4ganados.encounters", "RE4 Enemies", "2.28.2")]
[BepInDependency("re4company.overhaul", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.SoftDependency)]
public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Facing worked out once per grab, keyed by localVictimAt and localVictimSource, so the player
    /// is not turned again each frame as the enemy moves.
    /// </summary>
    Quaternion localVictimFacing;
    const string DynamiteChannel = "RE4Enemies.dynamite.v42";
    /// <summary>
    /// Pre-incremented, so the first id is 1; ClearDynamite does not reset it, so ids keep rising
    /// across clears.
    /// </summary>
    ulong nextDynamite;
    /// <summary>
    /// Time of the next full state broadcast; ClearDynamite sets it to 0, so the next host tick
    /// syncs at once.
    /// </summary>
    double dynamiteSyncAt;
    const string FactionProjectileChannel = "RE4Enemies.faction-projectile.v1";
    ulong nextFactionProjectile;
    double indoorLightsAt;
    const string Batch = "RE4Enemies.batch.v44";
    const int BatchSize = 4;
    static Material poisonMaterial;
    const string Hello = "RE4Enemies.hello.v44";
    const string Snapshot = "RE4Enemies.state.v44";
    const string Damage = "RE4Enemies.damage.v44";
    const string EscapeChannel = "RE4Enemies.escape.v44";
    const string BombHitChannel = "RE4Enemies.bomb-hit.v44";
    const string FatalChannel = "RE4Enemies.fatal.v44";

    ConfigEntry<int> ganadoSet;
    ConfigEntry<int> facilityGanadoWeight;
    ConfigEntry<bool> encountersEnabled;
    ConfigEntry<bool> mobsEnabled;
    ConfigEntry<bool> scaleDifficulty;
    ConfigEntry<int> ironMaidenPercent;
    ConfigEntry<int> regeneratorWeight;
    ConfigEntry<int> regeneratorMax;
    ConfigEntry<int> armaduraWeight;
    ConfigEntry<int> armaduraMax;
    ConfigEntry<int> garradorWeight;
    ConfigEntry<int> colmillosWeight;
    ConfigEntry<int> colmillosMax;
    ConfigEntry<int> dayAverage;
    ConfigEntry<int> nightAverage;
    ConfigEntry<int> mobPercent;
    ConfigEntry<int> indoorSpiderWeight;
    ConfigEntry<int> salvadorWeight;
    ConfigEntry<int> bellaWeight;

    ConfigEntry<int> health;
    ConfigEntry<int> grabDamage;
    ConfigEntry<int> axeDamage;
    public const float Height = 2.5f;
    ConfigEntry<float> audioVolume;
    NetworkManager network;
    bool shuttingDown;
    bool firstTick;
    float helloAt;
    float syncAt;
    /// <summary>
    /// Pre-incremented for each Damage message sent, so every message carries a new serial.
    /// </summary>
    uint damageSerial;
    ConfigEntry<bool> lootDrops;
    bool reportedSnapshot;
    public bool Dirty;
    static AudioClip nativeDetonation;

    /// <summary>
    /// Logs at most one warning per (enemy id, presentation-or-AI) pair every ten seconds: a
    /// failure at Now=100 is logged, and later failures of the same pair before 110 are silent.
    /// </summary>
    void ActorError(ulong id, bool presentation, Exception error)
    {
        var key = (id, presentation);
        if (actorErrors.TryGetValue(key, out double until) && Now < until) return;
        actorErrors[key] = Now + 10.0;
        Warn($"Ganado {id} {(presentation ? "presentation" : "AI")} failed; other enemies continue. {error}");
    }

    /// <summary>
    /// Samples the motion one 1/30 s frame back to record the weapon origin, then samples the
    /// current age, so Contact can compare the old and new weapon positions. Core contacts skip the
    /// earlier sample and pass a null origin. The current-age sample must run last so the pose
    /// stays current.
    /// </summary>
    public bool ArmorContact(GanadoBrain brain, GameNetcodeStuff.PlayerControllerB player, bool core, int coreState, double coreAge)
    {
        if (!CompanionTargets.Hittable(player)) return false;
        if (!visuals.TryGetValue(brain.Enemy.NetworkObjectId, out var visual) || visual.Indoor == null) return false;
        double age = Math.Max(0.0, Now - brain.Started);
        Vector3? origin = null;
        if (!core)
        {
            visual.Motion.SampleRole(IndoorRules.Role(brain.State, brain.Variant), Math.Max(0.0, age - 1.0 / 30.0), false, -1f);
            origin = visual.Indoor.WeaponOrigin;
        }
        visual.Motion.SampleRole(IndoorRules.Role(brain.State, brain.Variant), age, IndoorRules.Loop(brain.State), -1f);
        return visual.Indoor.Contact(player, core, coreState, coreAge, origin);
    }

    /// <summary>
    /// Finds the enemy visual that is holding the given client in a grab reaction. Returns null
    /// while the ship is in orbit or leaving, or when that client's player is not controlled, is
    /// dead or is inside ShipSanctuary.
    /// </summary>
    Visual VictimHolder(ulong client)
    {
        var round = StartOfRound.Instance;
        if (round == null || round.inShipPhase || round.shipIsLeaving || !round.allPlayerScripts.Any(p =>
            p != null && p.actualClientId == client && p.isPlayerControlled && !p.isPlayerDead && !ShipSanctuary.Contains(p)))
            return null;
        return visuals.Values.FirstOrDefault(v =>
        {
            if (v.Enemy == null || v.Enemy.isEnemyDead) return false;
            // Only victim pools or enemies with a non-default Faction can hold a player.
            if (!IndoorRules.VictimPool(v.Enemy.Pool) && v.Enemy.Faction == default) return false;
            // Without a brain, a client trusts only state received within the last second, so a
            // stale hold cannot lock the player.
            if (!(IsHost || Now - v.State.Sent < 1.0)) return false;
            bool holds = v.Brain != null
                ? v.Brain.Victim != null && v.Brain.Victim.actualClientId == client
                : v.State.VictimActive && v.State.VictimClient == client;
            if (!holds) return false;
            double at = v.Brain?.VictimAt ?? v.State.VictimAt;
            // The hold counts only from VictimAt until the duration of the role's reaction motion
            // has passed.
            return Now >= at &&
                Now - at < MotionBank.Duration(FactionVictimRules.Role(v.Enemy.Pool, v.Enemy.Faction, v.Enemy.Loadout));
        });
    }

    /// <summary>
    /// Freezes the grabbed player's input and facing, then moves the controller along the reaction
    /// motion. The step is mirrored when the grab is mirrored and scaled by the enemy's model
    /// scale.
    /// </summary>
    void PresentVictim(GameNetcodeStuff.PlayerControllerB player, Visual v)
    {
        player.moveInputVector = Vector2.zero;
        player.isSprinting = false;
        if (player.thisController == null || !player.thisController.enabled) return;
        double at = v.Brain?.VictimAt ?? v.State.VictimAt;
        double age = Math.Max(0.0, Now - at);
        bool mirror = v.Brain?.VictimMirror ?? v.State.VictimMirror;
        ulong source = v.Enemy.NetworkObjectId;
        // A new VictimAt or another enemy means a new grab, so the facing is worked out again.
        if (localVictimAt != at || localVictimSource != source)
        {
            localVictimAt = at;
            localVictimSource = source;
            Vector3 toward = v.Enemy.transform.position - player.transform.position;
            toward.y = 0f;
            if (mirror) toward = -toward;
            // If the two are nearly on top of each other (under about 3 cm apart), the current
            // body rotation is kept, avoiding a LookRotation of a zero vector.
            localVictimFacing = toward.sqrMagnitude > 0.001f ? Quaternion.LookRotation(toward) : player.thisPlayerBody.rotation;
        }
        player.thisPlayerBody.rotation = localVictimFacing;
        // Taking the step from age minus deltaTime to age gives this frame's displacement; the
        // clamp at 0 keeps the first frame from reaching before the start of the motion.
        var step = MotionBank.ReactionStep(FactionVictimRules.Role(v.Enemy.Pool, v.Enemy.Faction, v.Enemy.Loadout),
            Math.Max(0.0, age - Time.deltaTime), age);
        if (mirror) step.X = -step.X;
        player.thisController.Move(player.thisPlayerBody.TransformDirection(new Vector3(step.X, 0f, step.Z)) * ModelScale(source));
    }

    /// <summary>
    /// Host only. A companion is set to 1 health directly, and a host-owned player is handled
    /// locally. Any other player gets a Damage message with the layout enemy id (ulong), serial
    /// (uint), amount -1 (int) and saw flag true (bool), 17 bytes in all.
    /// </summary>
    public void SawCatch(GanadoBrain brain, GameNetcodeStuff.PlayerControllerB player)
    {
        if (!IsHost) return;
        if (CompanionTargets.Is(player))
        {
            CompanionTargets.Damage(player, Math.Max(0, player.health - 1));
            return;
        }
        if (player.IsOwner)
        {
            SawCatchLocal(player);
            return;
        }
        using var writer = new FastBufferWriter(32, Allocator.Temp);
        ulong enemy = brain.Enemy.NetworkObjectId;
        writer.WriteValueSafe(enemy);
        uint serial = ++damageSerial;
        writer.WriteValueSafe(serial);
        int amount = -1;
        writer.WriteValueSafe(amount);
        bool saw = true;
        writer.WriteValueSafe(saw);
        network.CustomMessagingManager.SendNamedMessage(Damage, player.actualClientId, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Leaves the player alive at 1 health: at 100 health it deals 99 damage and then sets health
    /// to 1; at 1 or less it only sets health to 1.
    /// </summary>
    static void SawCatchLocal(GameNetcodeStuff.PlayerControllerB player)
    {
        if (player.isPlayerDead) return;
        if (player.health > 1)
            player.DamagePlayer(player.health - 1, true, true, CauseOfDeath.Mauling, 0, false, Vector3.zero);
        player.health = 1;
    }

    /// <summary>
    /// Holds back the other living brains within GroupRadius of the capturing enemy: their next
    /// attack waits at least one second and a throw is reserved until four seconds ahead. Math.Max
    /// keeps any later delay already set.
    /// </summary>
    public void ReserveSawCapture(GanadoBrain source, double now)
    {
        foreach (var visual in visuals.Values)
        {
            if (visual.Brain != null && visual.Brain != source && !visual.Enemy.isEnemyDead &&
                Vector3.Distance(visual.Enemy.transform.position, source.Enemy.transform.position) < GanadoRules.GroupRadius)
            {
                visual.Brain.NextAttack = Math.Max(visual.Brain.NextAttack, now + 1.0);
                visual.Brain.ReserveThrow(now + 4.0);
            }
        }
    }

    /// <summary>
    /// Only Day, Night and Mob enemies are limited, and a caller already chasing a companion may go
    /// on. Otherwise the caller is refused once two other limited enemies are chasing companions,
    /// so at most two of them chase companions at once.
    /// </summary>
    public bool CanChaseCompanion(GanadoBrain caller)
    {
        var pool = caller.Enemy.Pool;
        if (pool != GanadoPool.Day && pool != GanadoPool.Night && pool != GanadoPool.Mob) return true;
        if (caller.Target != null && CompanionTargets.Is(caller.Target)) return true;
        int chasers = 0;
        foreach (var visual in visuals.Values)
        {
            var brain = visual.Brain;
            if (brain == null || brain == caller || visual.Enemy == null || visual.Enemy.isEnemyDead || brain.Target == null) continue;
            pool = brain.Enemy.Pool;
            if ((pool == GanadoPool.Day || pool == GanadoPool.Night || pool == GanadoPool.Mob) &&
                CompanionTargets.Is(brain.Target) && ++chasers >= 2)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Only the host applies fire; on a client, or with no brain, it returns false.
    /// </summary>
    public bool CrawlerFire(GanadoEnemy enemy, GameNetcodeStuff.PlayerControllerB player, Vector3 point) =>
        IsHost && visuals.TryGetValue(enemy.NetworkObjectId, out var visual) && (visual.Brain?.BurnCrawler(player, point) ?? false);

    /// <summary>
    /// Only crawler plagas change shade. During SpiderBurn with an odd variant, they darken by
    /// 32/255 per 1/30 s frame, down to a floor of 31/255. Dead crawlers keep their last shade, and
    /// all other states reset it to 1.
    /// </summary>
    void PresentCrawlerFire(Visual v, GanadoState state, double age, int variant)
    {
        if ((v.Brain?.Plaga ?? v.State.Plaga) != PlagaForm.Crawler) return;
        // Worked example: at age 0.1 s, (int)(3.0) * 32 = 96, giving a shade of 1 - 96/255 =
        // 159/255.
        float shade = state == GanadoState.SpiderBurn && (variant & 1) != 0
            ? Math.Max(31f / 255f, 1f - (int)(Math.Max(0.0, age) * 30.0) * 32 / 255f)
            : GanadoRules.Dead(state) ? v.FireShade : 1f;
        // Skips the renderer work when the shade has not changed; skins and the property block are
        // cached on first use.
        if (Math.Abs(shade - v.FireShade) < 0.0001f) return;
        v.FireShade = shade;
        v.FireSkins ??= v.Root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        v.FireBlock ??= new MaterialPropertyBlock();
        foreach (var skin in v.FireSkins)
        {
            if (skin == null) continue;
            skin.GetPropertyBlock(v.FireBlock);
            // Sets both colour property names, so either shader convention is tinted.
            foreach (string key in new[] { "_BaseColor", "_Color" })
                if (skin.sharedMaterial != null && skin.sharedMaterial.HasProperty(key))
                    v.FireBlock.SetColor(key, new Color(shade, shade, shade, 1f));
            skin.SetPropertyBlock(v.FireBlock);
        }
    }

    /// <summary>
    /// Host only, with at most 128 live flights. The new packet is sent on its own at once, so
    /// clients see the throw without waiting for the 0.1 s sync.
    /// </summary>
    public bool LaunchDynamite(ulong owner, Vector3 position, Vector3 velocity, float scale, double now, int fuse)
    {
        if (!IsHost || dynamiteFlights.Count >= 128) return false;
        var id = ++nextDynamite;
        var flight = new DynamiteFlight(id, owner, new(position.x, position.y, position.z),
            new(velocity.x, velocity.y, velocity.z), scale, now, fuse);
        dynamiteFlights.Add(id, flight);
        dynamiteStates[id] = DynamitePacket.From(flight);
        SendDynamite(only: dynamiteStates[id]);
        return true;
    }

    /// <summary>
    /// Handed to flight.Step as its collision test; sphere-casts along this step's movement and
    /// returns null for a zero-length step or no hit.
    /// </summary>
    DynamiteCollision? BombCollision(System.Numerics.Vector3 p, System.Numerics.Vector3 step, float radius)
    {
        var from = new UnityEngine.Vector3(p.X, p.Y, p.Z);
        var move = new UnityEngine.Vector3(step.X, step.Y, step.Z);
        float distance = move.magnitude;
        if (distance <= 0f || !Physics.SphereCast(from, radius, move / distance, out var hit,
            distance, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return null;
        return new(new(hit.point.x, hit.point.y, hit.point.z), new(hit.normal.x, hit.normal.y, hit.normal.z));
    }

    /// <summary>
    /// Outside a round, all dynamite is dropped, and the host tells clients to clear with kind 2.
    /// During a round the host steps each unfinished flight and broadcasts every 0.1 s. Clients
    /// expire packets two seconds past their fuse.
    /// </summary>
    void TickDynamite()
    {
        var round = StartOfRound.Instance;
        if (round == null || round.inShipPhase || round.shipIsLeaving)
        {
            if (dynamiteStates.Count > 0) { ClearDynamite(); if (IsHost) SendBombMessage(2, null); }
            return;
        }
        if (IsHost)
        {
            // Iterates over a copy because DetonateDynamite removes entries from the dictionary.
            foreach (var flight in dynamiteFlights.Values.ToArray())
            {
                if (flight.Done) continue;
                if (flight.Step(Now, BombCollision)) DetonateDynamite(flight.Id);
                else dynamiteStates[flight.Id] = DynamitePacket.From(flight);
            }
            if (Now >= dynamiteSyncAt)
            {
                dynamiteSyncAt = Now + 0.1;
                SendDynamite();
            }
        }
        else foreach (var packet in dynamiteStates.Values.ToArray()) if (Now > packet.Fuse + 2.0) ForgetDynamite(packet.Id);
        foreach (ulong id in dynamiteFinished.Where(p => Now - p.Value > 10.0).Select(p => p.Key).ToArray())
            dynamiteFinished.Remove(id);
        PresentDynamite();
    }

    public bool DetonateDynamite(ulong id)
    {
        // Goes on only on the host for a known flight whose Finish() returns true.
        if (!IsHost || !dynamiteFlights.TryGetValue(id, out var flight) || !flight.Finish()) return false;
        var final = DynamitePacket.From(flight);
        // The final packet is stamped with Now so clients can tell how late it arrived.
        final.At = Now;
        ForgetDynamite(id);
        dynamiteFinished[id] = Now;
        SendBombMessage(1, final);
        NativeExplosion(final.Position);
        return true;
    }

    /// <summary>
    /// Sets off every bomb within 6 m (36 is 6 squared) of the point that has a clear line to it;
    /// it iterates over a copy since each detonation removes an entry.
    /// </summary>
    void ChainDynamite(Vector3 point)
    {
        var round = StartOfRound.Instance;
        if (!IsHost || round == null) return;
        foreach (var packet in dynamiteStates.Values.ToArray())
            if ((packet.Position - point).sqrMagnitude < 36f &&
                !Physics.Linecast(point, packet.Position, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                DetonateDynamite(packet.Id);
    }

    void ForgetDynamite(ulong id)
    {
        dynamiteFlights.Remove(id);
        dynamiteStates.Remove(id);
        RemoveDynamiteVisual(id);
    }

    void ClearDynamite()
    {
        foreach (ulong id in dynamiteStates.Keys.ToArray()) RemoveDynamiteVisual(id);
        dynamiteFlights.Clear();
        dynamiteStates.Clear();
        dynamiteFinished.Clear();
        dynamiteSyncAt = 0.0;
    }

    /// <summary>
    /// Writes the kind byte and an optional packet. It sends to every connected client except the
    /// host, or only to target when one is given.
    /// </summary>
    void SendBombMessage(byte kind, DynamitePacket? packet, ulong? target = null)
    {
        if (network == null || !IsHost) return;
        var writer = new FastBufferWriter(1 + (packet == null ? 0 : DynamitePacket.Bytes), Allocator.Temp);
        try
        {
            writer.WriteValueSafe(kind);
            packet?.Write(ref writer);
            foreach (ulong id in network.ConnectedClientsIds)
                if (id != network.LocalClientId && (target == null || id == target.Value))
                    network.CustomMessagingManager.SendNamedMessage(DynamiteChannel, id, writer, NetworkDelivery.ReliableSequenced);
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// Sends all states, or only the one given, in chunks of at most MaxBatch. Each message is laid
    /// out as kind 0, a ushort count, then the packets. An empty state map sends nothing.
    /// </summary>
    void SendDynamite(ulong? target = null, DynamitePacket? only = null)
    {
        if (network == null || !IsHost) return;
        var packets = only == null ? dynamiteStates.Values.ToArray() : new[] { only.Value };
        for (int offset = 0; offset < packets.Length; offset += DynamitePacket.MaxBatch)
        {
            int count = Math.Min(DynamitePacket.MaxBatch, packets.Length - offset);
            var writer = new FastBufferWriter(3 + count * DynamitePacket.Bytes, Allocator.Temp);
            try
            {
                byte kind = 0;
                writer.WriteValueSafe(kind);
                ushort n = (ushort)count;
                writer.WriteValueSafe(n);
                for (int i = 0; i < count; i++)
                {
                    var packet = packets[offset + i];
                    packet.Write(ref writer);
                }
                foreach (ulong id in network.ConnectedClientsIds)
                    if (id != network.LocalClientId && (target == null || id == target.Value))
                        network.CustomMessagingManager.SendNamedMessage(DynamiteChannel, id, writer, NetworkDelivery.ReliableSequenced);
            }
            finally
            {
                writer.Dispose();
            }
        }
    }

    /// <summary>
    /// The host accepts only exact 9-byte kind-3 hit requests; clients accept only messages from
    /// the server. Every branch checks the exact remaining length before reading, so malformed
    /// messages are dropped whole.
    /// </summary>
    void OnDynamite(ulong sender, FastBufferReader reader)
    {
        if (IsHost)
        {
            if (reader.Length - reader.Position != 1 + 8) return;
            reader.ReadValueSafe(out byte hostKind);
            if (hostKind != 3) return;
            reader.ReadValueSafe(out ulong id);
            ValidateDynamiteHit(sender, id);
            return;
        }
        if (sender != NetworkManager.ServerClientId || reader.Length - reader.Position < 1) return;
        reader.ReadValueSafe(out byte kind);
        if (kind == 2)
        {
            // A clear is honoured only with no payload after the kind byte.
            if (reader.Length - reader.Position == 0) ClearDynamite();
            return;
        }
        if (kind == 1)
        {
            if (reader.Length - reader.Position != DynamitePacket.Bytes) return;
            var final = DynamitePacket.Read(ref reader);
            if (!final.Valid || dynamiteFinished.ContainsKey(final.Id)) return;
            ForgetDynamite(final.Id);
            dynamiteFinished[final.Id] = Now;
            // Bombs that detonated more than two seconds ago are removed without playing an
            // explosion.
            if (Now - final.At < 2.0) NativeExplosion(final.Position);
            return;
        }
        if (kind != 0 || reader.Length - reader.Position < 2) return;
        reader.ReadValueSafe(out ushort count);
        if (count < 1 || count > DynamitePacket.MaxBatch || reader.Length - reader.Position != count * DynamitePacket.Bytes) return;
        var packets = new DynamitePacket[count];
        for (int i = 0; i < count; i++)
        {
            packets[i] = DynamitePacket.Read(ref reader);
            // One invalid packet rejects the whole batch.
            if (!packets[i].Valid) return;
        }
        foreach (var packet in packets)
        {
            if (dynamiteFinished.ContainsKey(packet.Id) || Now > packet.Fuse + 2.0) continue;
            // New ids are refused at 128 tracked bombs, but known ids still update.
            if (dynamiteStates.Count >= 128 && !dynamiteStates.ContainsKey(packet.Id)) continue;
            // A packet only replaces one with an equal or older At, so reordered data cannot
            // rewind a bomb.
            if (!dynamiteStates.TryGetValue(packet.Id, out var current) || packet.At >= current.At) dynamiteStates[packet.Id] = packet;
        }
    }

    /// <summary>
    /// On a client, true means only that a hit request was sent; the host decides in
    /// ValidateDynamiteHit.
    /// </summary>
    public bool RequestDynamiteHit(ulong id)
    {
        if (network == null || !dynamiteStates.ContainsKey(id)) return false;
        if (IsHost) return DetonateDynamite(id);
        using var writer = new FastBufferWriter(9, Allocator.Temp);
        byte kind = 3;
        writer.WriteValueSafe(kind);
        writer.WriteValueSafe(id);
        network.CustomMessagingManager.SendNamedMessage(DynamiteChannel, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        return true;
    }

    /// <summary>
    /// The sender's player must be controlled, alive and outside ShipSanctuary. It must also be
    /// within 4 m of the bomb (16 is 4 squared), with a clear line from one metre above its feet.
    /// </summary>
    void ValidateDynamiteHit(ulong client, ulong id)
    {
        if (!dynamiteStates.TryGetValue(id, out var packet)) return;
        var round = StartOfRound.Instance;
        if (round == null) return;
        var player = round.allPlayerScripts.FirstOrDefault(v =>
            v != null && v.isPlayerControlled && !v.isPlayerDead && v.actualClientId == client);
        if (player == null || ShipSanctuary.Contains(player) ||
            (player.transform.position - packet.Position).sqrMagnitude > 16f ||
            Physics.Linecast(player.transform.position + Vector3.up, packet.Position,
                round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return;
        DetonateDynamite(id);
    }

    /// <summary>
    /// Builds each bomb's model when it is first seen, with a trigger hitbox around the mesh
    /// centre, a DynamiteProjectileHit holding the id and a flame. Bombs still flying are
    /// extrapolated from their last packet, at most 0.1 s ahead to match the sync interval.
    /// </summary>
    void PresentDynamite()
    {
        foreach (var packet in dynamiteStates.Values)
        {
            if (!dynamiteVisuals.TryGetValue(packet.Id, out var visual))
            {
                var root = Assets.Model("ganado_dynamite");
                root.name = "Original RE4 thrown dynamite";
                root.transform.localScale = Vector3.one * packet.Scale;
                Vector3 center = root.GetComponent<SkinnedMeshRenderer>().sharedMesh.bounds.center;
                var hitbox = root.AddComponent<BoxCollider>();
                hitbox.isTrigger = true;
                hitbox.center = center;
                hitbox.size = new(0.4f, 0.8f, 0.4f);
                root.AddComponent<DynamiteProjectileHit>().Id = packet.Id;
                var flame = VillageFlame.Create(root.transform, false);
                visual = new BombVisual { Root = root, Center = center,
                    FlameMaterial = flame.GetComponent<ParticleSystemRenderer>().sharedMaterial };
                dynamiteVisuals[packet.Id] = visual;
            }
            Vector3 position = packet.Position;
            if (!packet.Resting)
            {
                var predicted = OriginalAxe.Predict(new(position.x, position.y, position.z),
                    new(packet.Velocity.x, packet.Velocity.y, packet.Velocity.z), packet.Scale,
                    Math.Max(0.0, Math.Min(0.1, Now - packet.At)));
                position = new(predicted.X, predicted.Y, predicted.Z);
            }
            if (!packet.Resting)
            {
                var q = OriginalAxe.Rotation(new(packet.Velocity.x, packet.Velocity.y, packet.Velocity.z), Now - packet.Launched);
                visual.Root.transform.rotation = new(q.X, q.Y, q.Z, q.W);
            }
            // Subtracts the mesh centre in world space, with rotation and scale applied, so the
            // centre of the model's bounds lands on the simulated point.
            visual.Root.transform.position = position - visual.Root.transform.TransformVector(visual.Center);
        }
    }

    /// <summary>
    /// Destroys the flame's material together with the root object and drops the entry.
    /// </summary>
    void RemoveDynamiteVisual(ulong id)
    {
        if (!dynamiteVisuals.TryGetValue(id, out var visual)) return;
        dynamiteVisuals.Remove(id);
        if (visual.FlameMaterial != null) UnityEngine.Object.Destroy(visual.FlameMaterial);
        if (visual.Root != null) UnityEngine.Object.Destroy(visual.Root);
    }

    /// <summary>
    /// Records the id as retired and removes it from the marked, pending and reliableState
    /// bookkeeping.
    /// </summary>
    internal void EnemyDespawned(ulong id)
    {
        retiredEnemies.Add(id);
        marked.Remove(id);
        pending.Remove(id);
        reliableState.Remove(id);
    }

    /// <summary>
    /// Disposes the Garrador part and the hurtboxes, then destroys each Unity object the visual
    /// holds that is not null.
    /// </summary>
    void DisposeVisual(Visual visual)
    {
        visual.Garrador?.Dispose();
        visual.Hurtboxes.Dispose();
        if (visual.Root != null) UnityEngine.Object.Destroy(visual.Root);
        if (visual.Hitbox != null) UnityEngine.Object.Destroy(visual.Hitbox);
        if (visual.Weapon?.Root != null) UnityEngine.Object.Destroy(visual.Weapon.Root);
        if (visual.Poison != null) UnityEngine.Object.Destroy(visual.Poison);
    }
}
