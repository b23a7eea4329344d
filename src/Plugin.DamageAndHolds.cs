/*
 * Handles damage, fatal kills and player holds for the Ganado enemies, and the named network
 * messages that carry them between host and clients. The host decides every hit and kill. If the
 * victim is the host's own player the effect is applied directly; otherwise a fixed-size message
 * goes to that client, which checks the sender, the payload length and that the enemy id is in
 * marked before touching its local player. Every hold query goes through Holder: the host reads
 * each live Brain, while clients read the last StatePacket snapshot and ignore any older than one
 * second. Escape input flows the other way, from client to host.
 */
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;
using Object = UnityEngine.Object;

namespace RE4Ganados
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Works through pending group investigations until the navigation budget runs out,
        /// dropping entries whose brain can no longer investigate.
        /// </summary>
        void Investigations()
        {
            // Iterates a copied array because entries are removed from the dictionary inside the
            // loop, which would break a live enumeration.
            foreach (KeyValuePair<GanadoBrain, Vector3> pending in investigations.ToArray())
            {
                if (!pending.Key.CanInvestigate) { investigations.Remove(pending.Key); continue; }
                // Uses break rather than continue, so an entry is removed only once budget is
                // granted and the rest stay queued for a later pass.
                if (!PerformanceWork.Navigation()) break;
                investigations.Remove(pending.Key);
                using (PerformanceSample sample = new PerformanceSample("group investigation")) pending.Key.Investigate(pending.Value, Now);
            }
        }
        /// <summary>
        /// Counts other Ganados within radius of the player that are alive and have a Brain, always
        /// excluding the caller.
        /// </summary>
        public int NearbyToPlayer(GanadoBrain caller, PlayerControllerB player, float radius) => visuals.Values.Count(v => v.Brain != null && v.Brain != caller && !v.Enemy.isEnemyDead && Vector3.Distance(v.Enemy.transform.position, player.transform.position) < radius);
        /// <summary>
        /// Distance is measured from the caller, not from the player, with a radius of 3 times the
        /// caller's model scale (scale 1.2 gives 3.6 units); allies must also have hit points left.
        /// </summary>
        public bool AllyNear(GanadoBrain caller, PlayerControllerB player) => visuals.Values.Any(v => v.Brain != null && v.Brain != caller && !v.Enemy.isEnemyDead && v.Brain.HitPoints > 0 && Vector3.Distance(v.Enemy.transform.position, caller.Enemy.transform.position) < 3f * ModelScale(caller.Enemy.NetworkObjectId));
        /// <summary>
        /// Clears attack timing and locks for every brain within GroupRadius of the caller, the
        /// caller itself included since its distance is zero; dead enemies are not filtered out.
        /// </summary>
        public void ReleaseAttackLocks(GanadoBrain caller, double now)
        {
            foreach (Visual visual in visuals.Values)
                if (visual.Brain != null && Vector3.Distance(visual.Enemy.transform.position, caller.Enemy.transform.position) < GanadoRules.GroupRadius)
                {
                    visual.Brain.NextAttack = now;
                    visual.Brain.ReleaseLocks(now);
                }
        }
        /// <summary>
        /// Host-only kill; when CompanionTargets.Fatal handles the player nothing else happens.
        /// </summary>
        public void FatalHold(GanadoBrain brain, PlayerControllerB player, CauseOfDeath cause = CauseOfDeath.Blast)
        {
            if (!IsHost) return;
            if (CompanionTargets.Fatal(player)) return;
            if (player.IsOwner) { player.KillPlayer(Vector3.zero, true, cause); return; }
            // The payload is an 8-byte enemy id followed by a 4-byte cause, which is exactly the
            // 12 bytes OnFatal requires.
            using (FastBufferWriter writer = new FastBufferWriter(12, Unity.Collections.Allocator.Temp))
            {
                ulong id = brain.Enemy.NetworkObjectId;
                writer.WriteValueSafe(in id);
                int value = (int)cause;
                writer.WriteValueSafe(in value);
                network.CustomMessagingManager.SendNamedMessage(FatalChannel, player.actualClientId, writer);
            }
        }
        void OnFatal(ulong sender, FastBufferReader r)
        {
            // Accepts only server messages whose remaining payload is exactly 12 bytes.
            if (sender != NetworkManager.ServerClientId || r.Length - r.Position != 12) return;
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out int cause);
            // The enemy must be in marked, and Enum.IsDefined rejects integers that are not
            // CauseOfDeath members, so the cast below only sees defined causes.
            if (!marked.Contains(id) || !Enum.IsDefined(typeof(CauseOfDeath), cause)) return;
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player && !player.isPlayerDead) player.KillPlayer(Vector3.zero, true, (CauseOfDeath)cause);
        }
        /// <summary>
        /// An axe hit landed during AxeSwing or HoeThrust also records melee contact before the
        /// damage itself, which comes from the current EnemySettings.
        /// </summary>
        public void Hurt(GanadoBrain brain, PlayerControllerB player, bool axe = false)
        {
            if (axe && brain.State is GanadoState.AxeSwing or GanadoState.HoeThrust) Rank10MeleeContact(brain, Now);
            HurtAmount(brain, player, axe ? EnemySettings.Current.AxeDamage : EnemySettings.Current.GrabDamage, axe);
        }
        /// <summary>
        /// Dog damage goes through the axe path, so a lethal hit is reported as Bludgeoning.
        /// </summary>
        public void DogDamage(GanadoBrain brain, PlayerControllerB player, int amount) => HurtAmount(brain, player, amount, true);
        /// <summary>
        /// Host-side damage gate; the steps below either apply the damage directly or send it to
        /// the victim's client.
        /// </summary>
        void HurtAmount(GanadoBrain brain, PlayerControllerB player, int amount, bool axe)
        {
            if (IsHost && CompanionTargets.Contact(player, brain.Enemy, 0)) return;
            // Clients, non-positive amounts and players already caught by a VictimHolder all exit
            // here.
            if (!network || !network.IsHost || amount <= 0 || VictimHolder(player.actualClientId) != null) return;
            Visual holder = Holder(player.actualClientId);
            // While a different enemy holds this player in a chainsaw capture or a Garrador fatal,
            // damage from this brain is dropped; the Brain state is used when present, otherwise
            // the snapshot state.
            if (holder != null && holder.Brain != brain && (ChainsawRules.Capture(holder.Brain?.State ?? holder.State.State) || (holder.Brain?.State ?? holder.State.State) == GanadoState.GarradorFatal)) return;
            // The serial advances even when the damage is applied locally, so every message a
            // client receives carries an increasing per-host number.
            uint serial = ++damageSerial;
            if (player.IsOwner) { player.DamagePlayer(amount, true, true, axe ? CauseOfDeath.Bludgeoning : CauseOfDeath.Strangulation); return; }
            // The written fields take 8 + 4 + 4 + 1 = 17 bytes, the size OnDamage checks; 32 is
            // only the buffer capacity.
            using (FastBufferWriter writer = new FastBufferWriter(32, Unity.Collections.Allocator.Temp))
            {
                ulong id = brain.Enemy.NetworkObjectId;
                writer.WriteValueSafe(in id);
                writer.WriteValueSafe(in serial);
                writer.WriteValueSafe(in amount);
                writer.WriteValueSafe(in axe);
                network.CustomMessagingManager.SendNamedMessage(Damage, player.actualClientId, writer);
            }
        }
        void OnDamage(ulong sender, FastBufferReader reader)
        {
            if (sender != NetworkManager.ServerClientId || reader.Length - reader.Position != 17) return;
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out uint serial);
            reader.ReadValueSafe(out int amount);
            reader.ReadValueSafe(out bool axe);
            // Keeps the highest serial seen per enemy id and drops repeated or out-of-order
            // messages with an equal or lower serial.
            if (!marked.Contains(id) || lastDamage.TryGetValue(id, out uint last) && serial <= last) return;
            lastDamage[id] = serial;
            PlayerControllerB localPlayer = GameNetworkManager.Instance.localPlayerController;
            // A Regenerator hold cannot kill: damage is capped at health − 1, so 30 against 20
            // health becomes 19, and at 1 health it becomes 0 and is dropped below.
            if (amount > 0 && localPlayer && visuals.TryGetValue(id, out Visual victim) && victim.Enemy.Pool == GanadoPool.Regenerator)
            {
                GanadoState victimState = victim.State.State;
                if (victimState is GanadoState.RegHold or GanadoState.RegCrawlHold) amount = Math.Min(amount, Math.Max(0, localPlayer.health - 1));
            }
            // Amounts accepted by NeckHangRules.Nonlethal are decoded as −amount − 2 (−7 gives 5)
            // and passed with the current health to SafeRaw. Any other negative value except −1 is
            // discarded.
            if (NeckHangRules.Nonlethal(amount) && localPlayer) amount = NeckHangRules.SafeRaw(-amount - 2, localPlayer.health, n => GameplayBridge.IncomingDamage(localPlayer, n));
            else if (amount < 0 && amount != -1) return;
            if (amount == 0) return;
            // −1 is not damage; it triggers the local saw catch.
            if (amount == -1) { if (localPlayer) SawCatchLocal(localPlayer); return; }
            // Real damage is clamped to the 1–80 range.
            if (localPlayer && !localPlayer.isPlayerDead)
                localPlayer.DamagePlayer(Mathf.Clamp(amount, 1, 80), true, true, axe ? CauseOfDeath.Bludgeoning : CauseOfDeath.Strangulation);
        }
        /// <summary>
        /// Builds a full snapshot of a Brain-backed visual, so v.Brain must be non-null. A missing
        /// victim or target is sent as ulong.MaxValue. The 1.5-unit lift applies only to the
        /// target-or-last-seen branch, not to LadderExit, because the conditional operator binds
        /// loosest. Sent lets clients age out stale snapshots in Holder.
        /// </summary>
        StatePacket Capture(Visual v) => new StatePacket
        {
            Faction = v.Enemy.Faction,
            CoreState = v.Brain.CoreState, CoreStarted = v.Brain.CoreStarted, VictimAt = v.Brain.VictimAt,
            VictimClient = v.Brain.Victim?.actualClientId ?? ulong.MaxValue,
            VictimActive = v.Brain.Victim != null,
            VictimMirror = v.Brain.VictimMirror,
            Anatomy = v.Brain.Anatomy,
            AnatomyAt = v.Brain.AnatomyAt,
            CoreAttackAt = v.Brain.CoreAttackAt,
            Plaga = v.Brain.Plaga, PlagaAt = v.Brain.PlagaAt,
            PoisonActive = v.Brain.PoisonActive,
            PoisonPosition = v.Brain.PoisonPosition,
            PoisonVelocity = v.Brain.PoisonVelocity,
            PoisonAt = v.Brain.PoisonAt,
            Id = v.Enemy.NetworkObjectId, Pool = v.Enemy.Pool, Loadout = v.Enemy.Loadout,
            PoseFrame = v.Brain.PoseFrame, PoseRate = v.Brain.PoseRate,
            State = v.Brain.State, Variant = v.Brain.Variant, Started = v.Brain.Started,
            Position = v.Enemy.transform.position,
            Yaw = v.Enemy.transform.eulerAngles.y,
            Health = v.Enemy.enemyHP,
            RemainingHealth = v.Brain.HitPoints,
            TargetClient = v.Brain.Target?.actualClientId ?? ulong.MaxValue,
            Armed = v.Brain.Armed,
            DropPosition = v.Brain.DropPosition,
            InFlight = v.Brain.InFlight,
            WeaponLost = v.Brain.WeaponLost,
            WeaponVelocity = v.Brain.WeaponVelocity,
            Launched = v.Brain.Launched,
            WeaponYaw = v.Brain.WeaponYaw,
            WeaponAt = v.Brain.WeaponAt,
            WeaponScale = v.Brain.WeaponScale,
            WeaponLit = v.Brain.WeaponLit,
            FuseAt = v.Brain.FuseAt,
            ExplosionSerial = v.Brain.ExplosionSerial,
            ExplosionPosition = v.Brain.ExplosionPosition,
            TargetPoint = v.Brain.OnLadder ? v.Brain.LadderExit : (v.Brain.Target ? v.Brain.Target.transform.position : v.Brain.LastSeen) + Vector3.up * 1.5f,
            Sent = Now
        };
        /// <summary>
        /// The writer is disposed in finally, so its Temp allocation is released even when Write or
        /// the send throws.
        /// </summary>
        void Send(ulong client, StatePacket packet)
        {
            FastBufferWriter writer = new FastBufferWriter(StatePacket.Bytes, Unity.Collections.Allocator.Temp);
            try
            {
                packet.Write(ref writer);
                network.CustomMessagingManager.SendNamedMessage(Snapshot, client, writer);
            }
            finally
            {
                writer.Dispose();
            }
        }
        /// <summary>
        /// Host-only join handshake: the payload must be exactly a 4-byte protocol number, and a
        /// mismatch is ignored without a reply.
        /// </summary>
        void OnHello(ulong sender, FastBufferReader reader)
        {
            if (!network || !network.IsHost || reader.Length - reader.Position != 4) return;
            reader.ReadValueSafe(out int protocol);
            if (protocol != 44) return;
            // Only the newcomer receives the settings, a snapshot of each spawned enemy, and the
            // dynamite and projectile state.
            EnemySettings.Send(sender);
            foreach (Visual visual in visuals.Values)
                if (visual.Enemy && visual.Enemy.IsSpawned) Send(sender, Capture(visual));
            SendDynamite(sender);
            SendFactionProjectiles(sender);
        }
        void OnState(ulong sender, FastBufferReader reader)
        {
            // A snapshot must be exactly StatePacket.Bytes (252), the size Send writes.
            if (sender != NetworkManager.ServerClientId || reader.Length - reader.Position != StatePacket.Bytes) return;
            AcceptState(StatePacket.Read(ref reader));
        }
        /// <summary>
        /// Escape states count as holding only briefly: GrabEscape and NeckEscape for 0.85 s, and
        /// RearEscape until its clip ends at 30 frames per second, so MaxFrame 59 gives (59 + 1) /
        /// 30 = 2 s.
        /// </summary>
        static bool Holding(GanadoState state, double age) => AshleyCarryRules.State(state) || IndoorRules.Captured(state) || ColmillosRules.Captured(state, age) || state is GanadoState.Hold or GanadoState.RearHold or GanadoState.BombHold or GanadoState.SpiderHold or GanadoState.SawHold or GanadoState.SawFatal or GanadoState.SawEscape or GanadoState.GarradorFatal or GanadoState.NeckThrowOff || (state is GanadoState.GrabEscape or GanadoState.NeckEscape && age < .85f) || state == GanadoState.RearEscape && age < (MotionBank.Clips["player_rear_escape"].MaxFrame + 1) / 30.0;
        /// <summary>
        /// Returns null unless the client is a living, controlled player.
        /// </summary>
        Visual Holder(ulong client)
        {
            if (StartOfRound.Instance?.allPlayerScripts?.Any(p => p && p.isPlayerControlled && !p.isPlayerDead && p.actualClientId == client) != true) return null;
            // Picks the first live enemy whose holding state targets this client, outside ship
            // phase and departure. If several match, dictionary order decides.
            return visuals.Values.FirstOrDefault(v => v.Enemy && !v.Enemy.isEnemyDead &&
                Holding(v.Brain?.State ?? v.State.State, Now - (v.Brain?.Started ?? v.State.Started)) &&
                (v.Brain?.Target?.actualClientId ?? v.State.TargetClient) == client &&
                (IsHost || Now - v.State.Sent < 1) &&
                StartOfRound.Instance && !StartOfRound.Instance.inShipPhase && !StartOfRound.Instance.shipIsLeaving);
        }
        /// <summary>
        /// Returns a camera focus point and offset for a held player, or an empty array when no
        /// enemy holds them.
        /// </summary>
        public Vector3[] CaptureView(ulong client)
        {
            Visual holder = Holder(client);
            if (holder == null) return Array.Empty<Vector3>();
            if ((holder.Brain?.State ?? holder.State.State) == GanadoState.SpiderHold)
            {
                PlayerControllerB held = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p && p.actualClientId == client);
                // For a spider hold, focuses 1.5 units above the held player.
                if (held) return new[] { held.transform.position + Vector3.up * 1.5f, new Vector3(1.1f, 1.5f, -1.8f) };
            }
            if (holder.Enemy.Pool == GanadoPool.Colmillos)
            {
                PlayerControllerB p = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p && p.actualClientId == client);
                if (p)
                {
                    // Colmillos framing is built in the player's body frame: x and z are scaled by
                    // the model scale, and every point is raised 0.37.
                    float scale = ModelScale(holder.Enemy.NetworkObjectId); Quaternion r = p.thisPlayerBody.rotation;
                    Vector3 P(Vector3 v) => p.transform.position + r * (new Vector3(v.x * scale, v.y, v.z * scale) + Vector3.up * .37f);
                    // If level geometry blocks the line between the two probe points, the
                    // alternate focus and offset are used.
                    bool blocked = Physics.Linecast(P(new Vector3(-.115f, .349f, .136f)), P(new Vector3(.015f, .225f, -1.604f)), StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
                    Vector3 focus = blocked ? new Vector3(.137f, .211f, -.208f) : new Vector3(-.196f, .358f, -.045f);
                    Vector3 offset = blocked ? new Vector3(-1.221f, 1.748f, 1.085f) : new Vector3(.373f, .101f, -1.26f);
                    return new[] { P(focus), offset * scale };
                }
            }
            // Fallback framing, also reached when the held player is not found. The low bit of
            // Variant picks the side: even gives offset (0.5, 1.6, −2), odd gives (1.5, 1.6, 0.5).
            // This offset is not scaled.
            int mirror = (holder.Brain?.Variant ?? holder.State.Variant) & 1;
            return new[] { HeadPoint(holder.Enemy.NetworkObjectId), new Vector3(mirror == 0 ? .5f : 1.5f, 1.6f, mirror == 0 ? -2f : .5f) };
        }
        public string CapturedClip(ulong client)
        {
            Visual v = Holder(client);
            // A player who is not held may still be a faction victim, whose clip comes from
            // FactionVictimRules; an empty string means no clip.
            if (v == null)
            {
                Visual caught = VictimHolder(client);
                if (caught != null) return FactionVictimRules.Clip(caught.Enemy.Pool, caught.Enemy.Faction, caught.Enemy.Loadout, caught.Brain?.VictimMirror ?? caught.State.VictimMirror);
                return "";
            }
            switch (v.Brain?.State ?? v.State.State)
            {
                case GanadoState.NeckThrowOff: return "village_player_throwoff";
                case GanadoState.RegImpale: return "regenerator_09f";
                case GanadoState.RegImpaleFatal: return "regenerator_0a0";
                case GanadoState.RegPull: return "regenerator_07e";
                case GanadoState.RegCrawlFatal: return "regenerator_07d";
                case GanadoState.GarradorFatal: return "garrador_player_fatal";
                case GanadoState.RegHold: return "regenerator_078";
                case GanadoState.RegCrawlHold: return "regenerator_07b";
                case GanadoState.RegRelease: return "regenerator_079";
                case GanadoState.RegCrawlRelease: return "regenerator_07c";
                case GanadoState.RegFatal: return "regenerator_07a";
                case GanadoState.DogCatch: return "colmillos_player_catch";
                case GanadoState.DogHold: return "colmillos_player_hold";
                case GanadoState.DogRelease: return "colmillos_player_release";
                case GanadoState.DogFatal: return "colmillos_player_fatal";
                case GanadoState.DogLashHold: return "colmillos_player_lash";
                case GanadoState.SawHold: return "saw_player_hold";
                case GanadoState.SawEscape: return "saw_player_escape";
                case GanadoState.SawFatal: return "saw_player_fatal";
                // The spider clip is offered only when GameplayBridge reports it available.
                case GanadoState.SpiderHold: return GameplayBridge.PlagaClipAvailable ? "plaga_spider_player_hold" : "";
                case GanadoState.RearHold: case GanadoState.BombHold: return "player_rear_hold";
                case GanadoState.RearEscape: return "player_rear_escape";
                default: return "";
            }
        }
        /// <summary>
        /// Returns −1 when the player is neither held nor a victim. Otherwise it returns seconds
        /// since the hold state, or VictimAt, began, clamped to zero or more.
        /// </summary>
        public float HoldAge(ulong client)
        {
            Visual v = Holder(client);
            if (v == null)
            {
                Visual caught = VictimHolder(client);
                return caught == null ? -1f : (float)Math.Max(0, Now - (caught.Brain?.VictimAt ?? caught.State.VictimAt));
            }
            return (float)Math.Max(0, Now - (v.Brain?.Started ?? v.State.Started));
        }
        public bool CanBreakFree(ulong client)
        {
            Visual v = Holder(client);
            return v != null && BreakFreeRules.Allowed(v.Brain?.State ?? v.State.State);
        }
        /// <summary>
        /// Tests the same escape states against the live Brain on the host, or against the snapshot
        /// state when Brain is null.
        /// </summary>
        public bool Escaping(ulong client) { Visual v = Holder(client); return v is { Brain: { State: GanadoState.GrabEscape or GanadoState.RearEscape or GanadoState.SawEscape or GanadoState.DogRelease or GanadoState.RegRelease or GanadoState.RegCrawlRelease or GanadoState.NeckEscape } } || v is { Brain: null, State: { State: GanadoState.GrabEscape or GanadoState.RearEscape or GanadoState.SawEscape or GanadoState.DogRelease or GanadoState.RegRelease or GanadoState.RegCrawlRelease or GanadoState.NeckEscape } }; }
        /// <summary>
        /// Companions defer to CompanionTargets. Real players count as grabbed when alive,
        /// controlled and HoldAge is zero or more, which includes faction victims. A null player
        /// gives false.
        /// </summary>
        public bool Grabbed(PlayerControllerB player) => player ? CompanionTargets.Is(player) ? CompanionTargets.Held(player) : player.isPlayerControlled && !player.isPlayerDead && HoldAge(player.actualClientId) >= 0 : false;
        public void EscapeInput(PlayerControllerB player)
        {
            if (!CanBreakFree(player.actualClientId) || !network) return;
            // The host applies the escape directly; a client sends its own 8-byte client id to the
            // server.
            if (IsHost) { Holder(player.actualClientId)?.Brain?.Escape(player.actualClientId, Now); return; }
            using FastBufferWriter writer = new FastBufferWriter(8, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe(player.actualClientId);
            network.CustomMessagingManager.SendNamedMessage(EscapeChannel, NetworkManager.ServerClientId, writer);
        }
        void OnEscape(ulong sender, FastBufferReader reader)
        {
            // Host-only, and the payload must be exactly 8 bytes.
            if (!IsHost || reader.Length - reader.Position != 8) return;
            reader.ReadValueSafe(out ulong identity);
            // The id must equal the sender, so a client can only trigger escape for its own
            // player.
            if (identity == sender) Holder(identity)?.Brain?.Escape(identity, Now);
        }
    }
}
