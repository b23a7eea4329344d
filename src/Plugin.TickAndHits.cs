/*
 * Runs the per-frame enemy runtime and routes gameplay events into the host-side enemy logic. Each
 * tick attaches to the live Netcode session when it changes, builds a Visual (model, hurtboxes,
 * presentation, initial state) for each marked spawned object, then either steps host brains and
 * replicates, or eases client copies toward the received state. The other methods are entry points
 * for hits, kicks, noise, weapon contact, bomb detonation and death loot, found through the shared
 * visuals dictionary keyed by network object id. Most act only on the host; RequestWeaponHit sends
 * a client request that OnBombHit checks on the host before detonating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace RE4Ganados
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        public void Tick()
        {
            // Nothing runs while shuttingDown is set, or when ticks.Enter refuses the current
            // Time.frameCount.
            if (shuttingDown || !ticks.Enter(Time.frameCount)) return;
            using (new PerformanceSample("enemy update"))
            {
                // firstTick is never reset here, so this message is logged once per plugin
                // lifetime.
                if (!firstTick) { firstTick = true; Log("Ganado runtime update observed; encounter scheduler is running."); }

                NetworkManager current = NetworkManager.Singleton;
                // A manager that exists but is not listening counts as no session, so a stopped
                // session goes through the same detach path as a missing one.
                if (current == null || !current.IsListening) current = null;
                // Handlers are registered only when the session object changes, not every frame,
                // after Detach has released the previous session.
                if (current != network)
                {
                    Detach();
                    network = current;
                    if (network != null)
                    {
                        EnemySettings.Register(network);
                        network.CustomMessagingManager.RegisterNamedMessageHandler(FactionProjectileChannel, OnFactionProjectile);
                        network.CustomMessagingManager.RegisterNamedMessageHandler(DynamiteChannel, OnDynamite);
                        network.CustomMessagingManager.RegisterNamedMessageHandler(Hello, OnHello);
                        network.CustomMessagingManager.RegisterNamedMessageHandler(Snapshot, OnState);
                        network.CustomMessagingManager.RegisterNamedMessageHandler(Batch, OnBatch);
                        network.CustomMessagingManager.RegisterNamedMessageHandler(Damage, OnDamage);
                        network.CustomMessagingManager.RegisterNamedMessageHandler(EscapeChannel, OnEscape);
                        network.CustomMessagingManager.RegisterNamedMessageHandler(BombHitChannel, OnBombHit);
                        network.CustomMessagingManager.RegisterNamedMessageHandler(FatalChannel, OnFatal);
                        Log(network.IsHost ? "Ganado host network attached." : "Ganado client network attached.");
                        // Objects spawned before this session was attached never passed through a
                        // later spawn path, so they are registered here in one sweep.
                        foreach (NetworkObject obj in network.SpawnManager.SpawnedObjects.Values)
                        {
                            GanadoEnemy enemy = obj.GetComponent<GanadoEnemy>();
                            if (enemy != null) Register(enemy);
                        }
                    }
                }
                if (network == null) return;

                EnemySettings.Tick();
                GanadoPrefab.Register(network);

                // A client resends Hello every 5 seconds until it has reported a snapshot and the
                // settings are synchronized; the host never sends it.
                if (!network.IsHost && !(reportedSnapshot && EnemySettings.Synchronized) && Time.time > helloAt)
                {
                    helloAt = Time.time + 5f;
                    using FastBufferWriter writer = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
                    int protocol = 44;
                    writer.WriteValueSafe(protocol);
                    network.CustomMessagingManager.SendNamedMessage(Hello, NetworkManager.ServerClientId, writer);
                }

                StartOfRound round = StartOfRound.Instance;
                RoundManager rounds = RoundManager.Instance;
                // Without a round or round manager, no model is built and no brain runs this
                // frame, though the session stays attached.
                if (round == null || rounds == null) return;

                IndoorTestShortcut.Input();PlagaTestShortcut.Input();ChainsawTestShortcut.Input();ColmillosTestShortcut.Input();
                if (network.IsHost) SpawnEcology.Tick(rounds, round);

                // The set is copied first because the loop body can remove ids from marked while
                // iterating.
                foreach (ulong id in marked.ToArray())
                {
                    // Ids are skipped when they already have a visual, are not spawned yet, or
                    // failed earlier and their (id, false) retry time is still in the future.
                    if (visuals.ContainsKey(id)) continue;
                    if (!network.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject obj) ||
                        (actorErrors.TryGetValue((id, false), out double retryAt) && Now < retryAt)) continue;
                    GameObject rendered = null;
                    GanadoHurtboxes hurtboxes = null;
                    try
                    {
                        GanadoEnemy native = obj.GetComponent<GanadoEnemy>();
                        if (native == null) continue;
                        // On the host, an enemy whose loadout is still unassigned after Register
                        // is removed from SpawnedEnemies and marked and then despawned, so it
                        // never gets a visual.
                        if (IsHost && !native.LoadoutAssigned)
                        {
                            Register(native);
                            if (!native.LoadoutAssigned)
                            {
                                rounds.SpawnedEnemies.Remove(native);
                                marked.Remove(id);
                                obj.Despawn();
                                continue;
                            }
                        }
                        // A client cannot build a visual until the host's StatePacket for this id
                        // is in pending; until then the id waits in marked for a later frame.
                        if (!IsHost)
                        {
                            if (!pending.TryGetValue(id, out StatePacket packet)) continue;
                            native.Pool = packet.Pool; native.enemyType = GanadoPrefab.TypeFor(packet.Pool);
                            native.Loadout = packet.Loadout; native.Faction = packet.Faction;
                            native.IronMaiden = IronMaidenRules.Is(packet.Anatomy); native.LoadoutAssigned = true;
                        }
                        InitializeCarrier(native);
                        // The renderers are collected before the new model is parented below, so
                        // this array holds only the enemy's own renderers.
                        Renderer[] hidden = native.GetComponentsInChildren<Renderer>(true);
                        // Garrador enemies go through RegisterGarrador and skip the rest of this
                        // setup.
                        if (native.Pool == GanadoPool.Garrador) { RegisterGarrador(id, native, hidden); continue; }
                        // Model choice is tried in order: indoor pools, then Colmillos, then
                        // crawler pools, otherwise a Ganado built at Height with an appearance
                        // from ChainsawRules for the Ganados faction or GanadoFactionRules for any
                        // other faction.
                        GameObject model = IndoorRules.Pool(native.Pool) ? IndoorPresentation.Character(native.Pool, id, native.IronMaiden) :
                            native.Pool == GanadoPool.Colmillos ? Assets.Model("colmillos") : SpawnRules.Crawler(native.Pool) ? Assets.Model("plaga_spider") :
                            Assets.Ganado(Height, native.Faction == GanadoFaction.Ganados ? ChainsawRules.Appearance(native.Pool, id) : GanadoFactionRules.Appearance(native.Faction, id));
                        // Only the three non-Ganado model kinds get this uniform scale and
                        // half-turn of yaw.
                        if (IndoorRules.Pool(native.Pool) || native.Pool == GanadoPool.Colmillos || SpawnRules.Crawler(native.Pool))
                        {
                            model.transform.localScale = Vector3.one * 1.3586956f;
                            model.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                        }
                        // With worldPositionStays false, the scale and rotation just set stay as
                        // local values under the enemy.
                        model.transform.SetParent(native.transform, false);
                        // The model and hurtboxes are kept in locals so the catch block can
                        // destroy them if any later step throws.
                        rendered = model;
                        GanadoHurtboxes barrier = new GanadoHurtboxes(native, model.GetComponent<Re4Rig>(),
                            SpawnRules.Crawler(native.Pool), native.Pool == GanadoPool.Colmillos, IndoorRules.Pool(native.Pool));
                        hurtboxes = barrier;
                        // RestScale and RestOffset are captured after the scale step, so they
                        // include it.
                        Visual visual = new Visual { Enemy = native, Root = model, RestScale = model.transform.localScale,
                            RestOffset = model.transform.localPosition, Rig = model.GetComponent<Re4Rig>(), Motion = new OriginalMotion(model.GetComponent<Re4Rig>()),
                            Hurtboxes = barrier, Hitbox = barrier.Root, Hidden = hidden };
                        if (native.Faction != GanadoFaction.Ganados) visual.FactionGear = new FactionEquipment(native, model);
                        if (native.Loadout != VillageWeapon.None) visual.Weapon = new GanadoWeapon(model.GetComponent<Re4Rig>(), native.Loadout);
                        visual.Renderers = model.GetComponentsInChildren<Renderer>(true);
                        // Only Ganado models get ground alignment; indoor, Colmillos and crawler
                        // models get null.
                        visual.Ground = IndoorRules.Pool(native.Pool) || native.Pool == GanadoPool.Colmillos || SpawnRules.Crawler(native.Pool) ? null : new GanadoGrounding(model.GetComponent<Re4Rig>());
                        // Each visual gets exactly one presentation: Indoor, Dog, or Audio for
                        // every remaining Ganado.
                        if (IndoorRules.Pool(native.Pool)) visual.Indoor = new IndoorPresentation(native.Pool, model, visual.Motion, id);
                        else if (native.Pool == GanadoPool.Colmillos) visual.Dog = new ColmillosPresentation(model, visual.Motion, id);
                        else visual.Audio = new GanadoAudio(model, native.Faction == GanadoFaction.Ganados ? ChainsawRules.Appearance(native.Pool, id) : GanadoFactionRules.Appearance(native.Faction, id), id);
                        // The enemy's renderer arrays are replaced with the new model's renderers.
                        native.skinnedMeshRenderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                        native.meshRenderers = model.GetComponentsInChildren<MeshRenderer>(true);
                        visual.Scan = new EnemyScan(native);
                        // The starting state depends on the pool: Regenerator starts in RegIdle,
                        // Armadura in ArmorIdle, Colmillos in DogIdle, all others in Idle;
                        // PoseFrame starts at -1.
                        visual.State = new StatePacket { State = native.Pool == GanadoPool.Regenerator ? GanadoState.RegIdle :
                            native.Pool == GanadoPool.Armadura ? GanadoState.ArmorIdle :
                            native.Pool == GanadoPool.Colmillos ? GanadoState.DogIdle : GanadoState.Idle, Pool = native.Pool,
                            Loadout = native.Loadout, Faction = native.Faction, PoseFrame = -1, WeaponScale = model.transform.localScale.y, Health = native.enemyHP,
                            Id = id, Position = native.transform.position, Started = Now, Armed = native.Loadout != VillageWeapon.None };
                        // Only the host gets a brain; a client instead replaces the default state
                        // with the pending packet and snaps the transform to it, so smoothing
                        // starts from the host's pose.
                        if (network.IsHost) visual.Brain = new GanadoBrain(native);
                        else if (pending.TryGetValue(id, out StatePacket packed))
                        {
                            visual.State = packed;
                            visual.SeenExplosion = packed.ExplosionSerial;
                            native.transform.position = packed.Position;
                            native.transform.rotation = Quaternion.Euler(0f, packed.Yaw, 0f);
                        }
                        // Dirty marks that the visual set changed, once the entry is stored and
                        // its pending packet is dropped.
                        visuals[id] = visual;
                        pending.Remove(id);
                        Dirty = true;
                        Log($"Ganado {id} initialized as outside enemy with original motions.");
                    }
                    catch (Exception error)
                    {
                        // On failure, partial objects are destroyed and the id stays in marked
                        // unless it was removed before the throw, so it can be retried later.
                        if (hurtboxes != null) { hurtboxes.Dispose(); UnityEngine.Object.Destroy(hurtboxes.Root); }
                        if (rendered != null) UnityEngine.Object.Destroy(rendered);
                        ActorError(id, false, error);
                    }
                }

                // Each brain runs in its own try block, so one failing enemy is logged through
                // ActorError without stopping the rest.
                if (network.IsHost)
                {
                    Investigations();
                    TickBurns(Now);
                    foreach (var kv in visuals)
                    {
                        Visual visual = kv.Value;
                        if (visual.Enemy == null) continue;
                        try
                        {
                            using (new PerformanceSample("host brain", visual.Enemy, visual.Brain?.State ?? visual.State.State))
                            {
                                // The weapon is stepped before the brain's main Tick in the same
                                // frame.
                                visual.Brain?.TickWeapon(Now);
                                visual.Brain?.Tick(Now);
                                if (visual.Brain != null)
                                    CompanionTargets.Observe(visual.Brain, Holding(visual.Brain.State, Now - visual.Brain.Started));
                            }
                        }
                        catch (Exception error) { ActorError(kv.Key, false, error); }
                    }
                    CleanupCorpses();
                    SpawnCrawlers();
                    Replicate();
                }
                else foreach (Visual visual in visuals.Values)
                {
                    if (visual.Enemy == null) continue;
                    // The blend is exponential, so it holds across frame rates: at dt 1/60,
                    // exp(-0.233) is 0.792, giving blend 0.208, and two frames at 1/120 also leave
                    // 0.792 of the gap.
                    float blend = 1f - Mathf.Exp(-Time.deltaTime * 14f);
                    visual.Enemy.transform.position = Vector3.Lerp(visual.Enemy.transform.position, visual.State.Position, blend);
                    visual.Enemy.transform.rotation = Quaternion.Slerp(visual.Enemy.transform.rotation, Quaternion.Euler(0f, visual.State.Yaw, 0f), blend);
                    visual.Enemy.Pool = visual.State.Pool;
                    // Pool, type, HP and death flag are copied straight from the replicated state
                    // each frame.
                    visual.Enemy.enemyType = GanadoPrefab.TypeFor(visual.State.Pool); visual.Enemy.enemyHP = visual.State.Health; visual.Enemy.isEnemyDead = GanadoRules.Dead(visual.State.State);
                }
                // Dynamite and faction projectiles are stepped on host and clients alike.
                TickDynamite();
                TickFactionProjectiles();
            }
        }
        /// <summary>
        /// The region comes from hit height relative to the feet as a fraction of Height; with a
        /// Height of 1.8 and a hit 0.9 above the feet, 0.5 is passed.
        /// </summary>
        public HitRegion Region(GanadoEnemy enemy, Vector3 point) => GanadoRules.Region((point.y - enemy.transform.position.y) / Height);

        /// <summary>
        /// Acts only on the host for an enemy with a brain, and logs HP before and after the hit.
        /// </summary>
        public void PrecisionHit(GanadoEnemy enemy, float force, PlayerControllerB player, HitRegion region,
            bool ankle = false, ImpactKind kind = ImpactKind.Bullet, Vector3? source = null, bool suppressPlaga = false,
            int nativeWeapon = -1, float weaponDistance = -1f, Vector3? impactPoint = null)
        {
            if (IsHost && visuals.TryGetValue(enemy.NetworkObjectId, out Visual visual) && visual.Brain != null)
            {
                float before = visual.Brain.HitPoints;
                visual.Brain.Hit(force, player, region, false, ankle, kind, source, suppressPlaga, nativeWeapon, weaponDistance, impactPoint);
                Log("Ganado " + enemy.NetworkObjectId + ": " + region + " hit " + force + ", HP " + before + " -> " + visual.Brain.HitPoints + ", " + visual.Brain.State);
            }
        }

        /// <summary>
        /// Only living Ganado and crawler pools without a Plaga form can be opened; the brain is
        /// read on the host, the replicated state on clients.
        /// </summary>
        private bool Opening(Visual v, PlayerControllerB player = null)
        {
            if (v.Enemy == null || v.Enemy.Pool == GanadoPool.Garrador || IndoorRules.Pool(v.Enemy.Pool) || v.Enemy.Pool == GanadoPool.Colmillos || v.Enemy.isEnemyDead ||
                (v.Brain?.Plaga ?? v.State.Plaga) != PlagaForm.None) return false;
            GanadoState state = v.Brain?.State ?? v.State.State;
            double elapsed = Now - (v.Brain?.Started ?? v.State.Started);
            int variant = v.Brain?.Variant ?? v.State.Variant;
            // On a ladder window, the player must be within 1.2 of the ladder exit and within 1.2
            // vertically of a point 1.5 above the enemy; with the enemy at y 10 and the player at
            // 12, the gap is 0.5, which passes.
            if (player != null && MotionBank.LadderVulnerable(state, elapsed, variant))
            {
                Vector3 exit = v.Brain?.LadderExit ?? v.State.TargetPoint;
                if (Vector3.Distance(player.transform.position, exit) < 1.2f &&
                    Mathf.Abs(player.transform.position.y - (v.Enemy.transform.position.y + 1.5f)) < 1.2f) return true;
            }
            // Outside the ladder case, the kick window depends only on state, elapsed time and
            // variant.
            return MotionBank.Kickable(state, elapsed, variant);
        }

        /// <summary>
        /// Any open enemy within Height of the player, with no wall between points 1 unit above
        /// each, allows a kick.
        /// </summary>
        public bool CanKick(PlayerControllerB player) => visuals.Values.Any(v => Opening(v, player) &&
            Vector3.Distance(v.Enemy.transform.position, player.transform.position) < Height &&
            !Physics.Linecast(player.transform.position + Vector3.up, v.Enemy.transform.position + Vector3.up,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore));

        /// <summary>
        /// Kick adds a facing test (positive dot product) and a line check from origin, then takes
        /// the nearest candidate by squared distance.
        /// </summary>
        public bool Kick(PlayerControllerB player, Vector3 origin, Vector3 direction)
        {
            Visual target = visuals.Values.Where(v => Opening(v, player))
                .Where(v => Vector3.Distance(v.Enemy.transform.position, player.transform.position) < Height &&
                    Vector3.Dot(direction, (v.Enemy.transform.position + Vector3.up - origin).normalized) > 0f &&
                    !Physics.Linecast(origin, v.Enemy.transform.position + Vector3.up,
                        StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                .OrderBy(v => (v.Enemy.transform.position - player.transform.position).sqrMagnitude).FirstOrDefault();
            // Client visuals have no brain, so on a client this always returns false.
            if (target?.Brain == null) return false;
            target.Brain.Hit(3f, player, HitRegion.Body, true);
            GameplayBridge.ConsumeWindow(target.Enemy);
            return true;
        }

        /// <summary>
        /// Requires a hittable player within 5 units with a clear line and an armed visual.
        /// </summary>
        public bool AxeContact(GanadoBrain brain, PlayerControllerB player)
        {
            if (!CompanionTargets.Hittable(player) ||
                !visuals.TryGetValue(brain.Enemy.NetworkObjectId, out Visual visual) || visual.Weapon == null ||
                Vector3.Distance(brain.Enemy.transform.position, player.transform.position) > 5f ||
                Physics.Linecast(brain.Enemy.transform.position + Vector3.up, player.transform.position + Vector3.up,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return false;
            // The motion is posed to the brain's current state and time so the weapon sits where
            // the host animation places it.
            visual.Motion.Faction = brain.Enemy.Faction;
            visual.Motion.Shield = (brain.Anatomy & GanadoFactionRules.Shield) != 0u;
            visual.Motion.Weapon = brain.Weapon;
            visual.Motion.Armed = brain.Armed;
            // Style takes the id modulo 5, so ids 12 and 17 both get style 2.
            visual.Motion.Style = (int)(brain.Enemy.NetworkObjectId % 5);
            // Elapsed time is clamped at zero in case Started is ahead of Now.
            visual.Motion.Play(brain.State, Math.Max(0.0, Now - brain.Started), brain.Variant, brain.Started);
            // SyncTransforms makes physics see the freshly posed bones before the contact test.
            Physics.SyncTransforms();
            return visual.Weapon.Contact(player);
        }
        public Vector3 AxeRelease(GanadoBrain brain)
        {
            if (visuals.TryGetValue(brain.Enemy.NetworkObjectId, out Visual visual) && visual.Weapon != null)
            {
                // The motion is posed at the first event of the axe_throw sequence, or 0.5333
                // earlier for a bomb throw, so ReleasePoint reflects that moment.
                if (brain.State == GanadoState.AxeThrow || brain.State == GanadoState.BombThrow)
                    visual.Motion.Play(brain.State, MotionBank.Sequences["axe_throw"].FirstEvent(1) -
                        (brain.State == GanadoState.BombThrow ? 0.5333333333333333 : 0), brain.Variant, brain.Started);
                return visual.Weapon.ReleasePoint;
            }
            // With no visual or weapon, the fallback is 1.6 above the enemy's origin.
            return brain.Enemy.transform.position + Vector3.up * 1.6f;
        }

        public void OnDeath(GanadoBrain brain)
        {
            // The corpse is timed before any loot checks, so it is marked even when loot is
            // disabled.
            if (IsHost && GanadoCorpseLifetime.Applies(brain.Enemy.Pool))
                corpseLifetime.Mark(brain.Enemy.NetworkObjectId, Now);
            // TryClaim runs before the Loot setting is checked, so the claim is attempted even
            // when loot is off.
            if (!IsHost || !lootLedger.TryClaim(brain.Enemy.NetworkObjectId) || !EnemySettings.Current.Loot) return;
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.inShipPhase || round.shipIsLeaving) return;
            // The loot owner is the brain's LootOwner, or else the nearest living,
            // player-controlled player.
            PlayerControllerB owner = brain.LootOwner ?? round.allPlayerScripts.Where(p =>
                p != null && p.isPlayerControlled && !p.isPlayerDead)
                .OrderBy(p => (p.transform.position - brain.Enemy.transform.position).sqrMagnitude)
                .FirstOrDefault();
            if (owner == null || !GameplayBridge.LootInventory(owner, out LootInventory inventory)) return;

            // A drop is logged only when a selection exists and DropLoot reports success.
            LootSelection selected = lootSelection.Select(inventory, lootRandom.Next);
            if (selected.Exists &&
                GameplayBridge.DropLoot(selected.Kind, selected.Count, brain.Enemy.transform.position))
                Log("Ganado " + brain.Enemy.NetworkObjectId + " reward: " + selected.Kind +
                    " x" + selected.Count);
        }
        public Vector3 HeadPoint(ulong id)
        {
            // Unknown ids return Vector3.zero; a missing rig or bone falls back to 2.2 above the
            // enemy.
            if (!visuals.TryGetValue(id, out Visual visual)) return Vector3.zero;
            return visual.Root.GetComponent<Re4Rig>()?.Bone(visual.Enemy.Pool == GanadoPool.Colmillos ? 6 : 4)?.position ?? visual.Enemy.transform.position + Vector3.up * 2.2f;
        }
        public float ModelScale(ulong id)
        {
            // Unknown ids return 1; carry states use CaptureScale instead of the model's y scale.
            if (!visuals.TryGetValue(id, out Visual visual)) return 1f;
            return AshleyCarryRules.State(visual.Brain?.State ?? visual.State.State) ?
                CompanionTargets.CaptureScale : visual.Root.transform.localScale.y;
        }
        public bool RequestWeaponHit(GanadoEnemy enemy)
        {
            if (enemy == null || network == null) return false;
            // On the host the detonation is attempted directly; a client sends the id only when
            // the replicated weapon is lit, and true then means sent, not detonated.
            if (IsHost) return ShootWeapon(enemy);
            if (!visuals.TryGetValue(enemy.NetworkObjectId, out Visual visual) || !visual.State.WeaponLit) return false;
            using FastBufferWriter writer = new FastBufferWriter(8, Unity.Collections.Allocator.Temp);
            ulong id = enemy.NetworkObjectId;
            writer.WriteValueSafe(id);
            network.CustomMessagingManager.SendNamedMessage(BombHitChannel, NetworkManager.ServerClientId, writer);
            return true;
        }
        private void OnBombHit(ulong sender, FastBufferReader reader)
        {
            // Any payload other than exactly 8 remaining bytes is dropped.
            if (!IsHost || reader.Length - reader.Position != 8) return;
            reader.ReadValueSafe(out ulong id);
            StartOfRound round = StartOfRound.Instance;
            // The sender must map to a living, player-controlled player, who must be within 4
            // units of the fuse with no wall between.
            PlayerControllerB player = round == null ? null : round.allPlayerScripts.FirstOrDefault(p =>
                p != null && p.isPlayerControlled && !p.isPlayerDead && p.actualClientId == sender);
            if (player == null || !visuals.TryGetValue(id, out Visual visual) || visual.Weapon == null) return;
            Vector3 fuse = visual.Weapon.ReleasePoint;
            if (Vector3.Distance(player.transform.position, fuse) > 4f ||
                Physics.Linecast(player.transform.position + Vector3.up, fuse,
                    round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return;
            // ShootWeapon checks again that the weapon is lit dynamite before detonating.
            ShootWeapon(visual.Enemy);
        }
        public bool ShootWeapon(GanadoEnemy enemy)
        {
            // Detonates only lit dynamite held by a host-side brain.
            if (IsHost && visuals.TryGetValue(enemy.NetworkObjectId, out Visual visual) &&
                visual.Brain is GanadoBrain brain && brain.Weapon == VillageWeapon.Dynamite && brain.WeaponLit)
            {
                brain.DetonateBomb();
                return true;
            }
            return false;
        }
        public void DogKnifeGuard(GanadoEnemy enemy)
        {
            if (IsHost && visuals.TryGetValue(enemy.NetworkObjectId, out Visual visual)) visual.Brain?.KnifeColmillosGuard();
        }
        public void Hit(GanadoEnemy enemy, int force, PlayerControllerB player)
        {
            if (network != null && network.IsHost && visuals.TryGetValue(enemy.NetworkObjectId, out Visual visual))
                visual.Brain?.Hit(force, player);
        }
        public void Noise(GanadoEnemy enemy, Vector3 point, float loudness)
        {
            if (!IsHost || !visuals.TryGetValue(enemy.NetworkObjectId, out Visual visual) || visual.Brain == null) return;
            // Garrador and indoor pools get every noise, with no loudness or range filter.
            if (enemy.Pool == GanadoPool.Garrador) { visual.Brain.HearGarrador(point, loudness, Now); return; }
            if (IndoorRules.Pool(enemy.Pool)) { visual.Brain.HearIndoor(point, loudness, Now); return; }
            // Other pools ignore noise at or below 0.3 loudness and at or beyond their hearing
            // radius, which is fixed for Colmillos and GanadoRules.Hearing otherwise.
            if (loudness <= 0.3f) return;
            float radius = enemy.Pool == GanadoPool.Colmillos ? 33.967392f : GanadoRules.Hearing;
            if (Vector3.Distance(enemy.transform.position, point) >= radius) return;
            if (enemy.Pool == GanadoPool.Colmillos) { visual.Brain.NoiseColmillos(point, Now); return; }
            visual.Brain.Alert(point, Now);
        }
        /// <summary>
        /// Counts other living brains that target the same player and are attacking, leaving out
        /// standoff states.
        /// </summary>
        public int OthersAttacking(GanadoBrain brain, PlayerControllerB target) => visuals.Values.Count(v =>
            v.Brain != null && v.Brain != brain && !v.Enemy.isEnemyDead && v.Brain.Target == target &&
            GanadoRules.Attacking(v.Brain.State) && !Standoff(v.Brain.State));

        /// <summary>
        /// States that hold, dodge, guard, threaten or use a ladder do not count toward
        /// OthersAttacking.
        /// </summary>
        private static bool Standoff(GanadoState state)
        {
            switch (state)
            {
                case GanadoState.RearHold:
                case GanadoState.BombHold:
                case GanadoState.Dodge:
                case GanadoState.Guard:
                case GanadoState.Threat:
                case GanadoState.LadderMount:
                case GanadoState.LadderClimb:
                case GanadoState.LadderTop:
                case GanadoState.LadderFall:
                case GanadoState.LadderLand:
                    return true;
                default:
                    return false;
            }
        }

        public void QueueInvestigation(GanadoBrain brain, Vector3 point)
        {
            // One point is kept per brain, so a later call replaces an earlier one.
            if (brain.CanInvestigate) investigations[brain] = point;
        }
        public void AlertOthers(GanadoBrain caller, Vector3 point)
        {
            // Only brains on the same side of isOutside as the caller are queued; the caller
            // itself is skipped.
            foreach (Visual other in visuals.Values)
                if (other.Brain != null && other.Brain != caller && other.Enemy.isOutside == caller.Enemy.isOutside)
                    QueueInvestigation(other.Brain, point);
        }
    }
}
