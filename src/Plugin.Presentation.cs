/*
 * Drives the per-frame look of every enemy visual and of a local player held by an enemy, and
 * tears all of it down on shutdown. LateTick first pins the held local player through HoldPlayer,
 * then walks the shared visuals dictionary, reading each actor's values from its Brain when
 * present and otherwise from its replicated State. Keys of despawned actors are gathered in
 * removedVisuals and only purged after the loop. Further helpers test Regenerator swing hits
 * against a player capsule, stage flame breath, apply host-side burn damage over time and spawn
 * the game's own explosions.
 */
using BepInEx; using BepInEx.Configuration; using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using GameNetcodeStuff; using HarmonyLib; using UnityEngine; using Unity.Netcode;

namespace RE4Ganados;
public sealed partial class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Each frame, steers and faces the local player toward the grip point of whichever enemy holds
    /// them. The grip point starts 0.47018 model-scaled units in front of the holder, and the later
    /// state or pool checks overwrite it in order, so Regenerator and Colmillos offsets win over
    /// the earlier ones.
    /// </summary>
    void HoldPlayer() {
        var local = GameNetworkManager.Instance?.localPlayerController; if (local == null) return;
        // With no holder but a victim holder, the cursor tip is cleared and the victim view
        // replaces the grab handling for this frame.
        if (Holder(local.actualClientId) == null) { var victim = VictimHolder(local.actualClientId); if (victim != null) { if (local.cursorTip != null) local.cursorTip.text = ""; PresentVictim(local, victim); return; } }
        if (!Grabbed(local)) return;
        // Zeroing move input and sprint each frame keeps the player's own controls from fighting
        // the pull below.
        local.moveInputVector = UnityEngine.Vector2.zero; local.isSprinting = false; if (local.cursorTip != null) local.cursorTip.text = CanBreakFree(local.actualClientId) ? "[" + GameplayBridge.BreakFreeLabel + "] Break Free" : "";
        var holder = Holder(local.actualClientId); bool bombHeld = (holder.Brain?.State ?? holder.State.State) is GanadoState.RearHold or GanadoState.BombHold or GanadoState.RearEscape;
        var expected = holder.Enemy.transform.position + holder.Enemy.transform.forward * (0.47018f * ModelScale(holder.Enemy.NetworkObjectId));
        var holderState = holder.Brain?.State ?? holder.State.State;
        if (holderState is GanadoState.Hold or GanadoState.NeckThrowOff) { var offset = NeckHangRules.Offset(holderState, Math.Max(0, Now - (holder.Brain?.Started ?? holder.State.Started)), GameplayBridge.IsAda(local)); expected = holder.Enemy.transform.TransformPoint(new Vector3(offset.X, 0, offset.Z) * ModelScale(holder.Enemy.NetworkObjectId)); }
        if (ChainsawRules.Capture(holderState)) { var offset = ChainsawRules.CaptureOffset(holderState == GanadoState.SawFatal, GameplayBridge.IsAda(local)); expected = holder.Enemy.transform.position + holder.Enemy.transform.TransformDirection(new Vector3(offset.X, 0, offset.Z)) * ModelScale(holder.Enemy.NetworkObjectId); }
        if (holderState is GanadoState.GarradorFatal) { var grasp = GarradorRules.CaptureOffset; expected = holder.Enemy.transform.TransformPoint(new Vector3(grasp.X, 0, grasp.Z) * ModelScale(holder.Enemy.NetworkObjectId)); }
        // The bomb and rear-hold grips follow the holder's right-hand bone rather than its root,
        // so the player tracks the animated arm.
        if (bombHeld) { var rightHand = holder.Root.GetComponent<Re4Rig>()?.Bone(2); if (rightHand != null) expected = rightHand.TransformPoint(new Vector3(.17863f, 0f, .19003f)); }
        // Garrador and Regenerator captures face the player along the holder's backward axis;
        // other holds face the holder, and bomb holds copy its rotation. Skipped while escaping so
        // the escape motion keeps control of facing.
        if (!Escaping(local.actualClientId)) { var direction = holderState is GanadoState.GarradorFatal || holder.Enemy.Pool == GanadoPool.Regenerator ? -holder.Enemy.transform.forward : holder.Enemy.transform.position - local.transform.position; direction.y = 0; if (direction.sqrMagnitude > .001f) local.thisPlayerBody.rotation = bombHeld ? holder.Enemy.transform.rotation : Quaternion.LookRotation(direction); }
        if (holder.Enemy.Pool == GanadoPool.Regenerator) { var offset = RegeneratorCaptureRules.Offset(holderState, Math.Max(0, Now - (holder.Brain?.Started ?? holder.State.Started)), holder.Brain?.Variant ?? holder.State.Variant); expected = holder.Enemy.transform.TransformPoint(new Vector3(offset.X, 0, offset.Z) * IndoorRules.Scale(holder.Enemy.Pool)); }
        if (holder.Enemy.Pool == GanadoPool.Colmillos) expected = holder.Enemy.transform.TransformPoint(new Vector3(-.03586f, 0, .23552f) * ModelScale(holder.Enemy.NetworkObjectId));
        // Only horizontal error under Height is corrected, and never during SpiderHold or an
        // escape. Smoothed cases move 1-(1-rate)^(dt*30) of the gap: with rate .2 at dt 1/60 that
        // is about 10.6%, and 20% at dt 1/30. Other holds are capped at 5 units per second, about
        // .083 per frame at 60 fps.
        var delta = expected - local.transform.position; delta.y = 0; if ((holder.Brain?.State ?? holder.State.State) != GanadoState.SpiderHold && !Escaping(local.actualClientId) && local.thisController != null && local.thisController.enabled && delta.magnitude < Height) { var rate = holder.Enemy.Pool == GanadoPool.Regenerator ? RegeneratorCaptureRules.CorrectionRate(holderState) : .2f; local.thisController.Move(ChainsawRules.Capture(holderState) || holderState is GanadoState.GarradorFatal || holder.Enemy.Pool == GanadoPool.Regenerator ? delta * (1 - MathF.Pow(1 - rate, Time.deltaTime * 30)) : Vector3.ClampMagnitude(delta, Time.deltaTime * 5f)); }
        if (GameplayBridge.BreakFreePressed) EscapeInput(local);
    }
    /// <summary>
    /// Returns early while shutting down or when lateTicks.Enter refuses the current frame number.
    /// </summary>
    public void LateTick() {
        if (shuttingDown || !lateTicks.Enter(Time.frameCount)) return;
        using (var work = new PerformanceSample("enemy presentation")) {
        HoldPlayer();
        removedVisuals.Clear();
        // Each actor has its own try block, so an exception is reported through ActorError and the
        // other actors still present.
        foreach (var entry in visuals) try {
            var v = entry.Value;
            // Keys are queued rather than removed here, because removing from a dictionary during
            // foreach would throw.
            if (v.Enemy == null || !v.Enemy.IsSpawned) { DisposeVisual(v); removedVisuals.Add(entry.Key); continue; }
            using var actor = new PerformanceSample("actor presentation", v.Enemy, v.Brain?.State ?? v.State.State);
            // Hidden renderers are forced off and the visible set forced on again every frame.
            foreach (var renderer in v.Hidden) if (renderer != null) renderer.forceRenderingOff = true;
            foreach (var renderer in v.Renderers) renderer.forceRenderingOff = false;
            var state = v.Brain?.State ?? v.State.State;
            var started = v.Brain?.Started ?? v.State.Started;
            int variant = v.Brain?.Variant ?? v.State.Variant;
            v.Scan.Present(v.Brain?.Plaga ?? v.State.Plaga, GanadoRules.Dead(state));
            // Garrador visuals present through their own component and skip the shared humanoid
            // path below.
            if (v.Garrador != null) {
                v.Hitbox.SetActive(!GanadoRules.Dead(state));
                v.Garrador.Present(state, Math.Max(0, Now - started), started, variant);
                v.Hurtboxes.Update();
                continue;
            }
            bool ashleyCarry = AshleyCarryRules.State(state);
            // Scaling applies while in an Ashley-carry state, and the rest scale and offset are
            // written back once on the first frame after leaving it.
            if (ashleyCarry || v.AshleyScale) { v.Root.transform.localScale = ashleyCarry ? Vector3.one * CompanionTargets.CaptureScale : v.RestScale; v.Root.transform.localPosition = ashleyCarry ? Vector3.zero : v.RestOffset; }
            v.AshleyScale = ashleyCarry;
            v.Motion.Faction = v.Enemy.Faction;
            v.Motion.Shield = ((v.Brain?.Anatomy ?? v.State.Anatomy) & GanadoFactionRules.Shield) != 0;
            v.Motion.Weapon = v.Enemy.Loadout;
            // Biter plagas use style 8; other actors pick 0 to 4 from their key, so id 12 gives
            // style 2.
            v.Motion.Style = (v.Brain?.Plaga ?? v.State.Plaga) == PlagaForm.Biter ? 8 : (int)(entry.Key % 5);
            v.Motion.Armed = v.Brain?.Armed ?? v.State.Armed;
            var explosion = v.Brain?.ExplosionSerial ?? v.State.ExplosionSerial;
            // On clients a new explosion serial plays only if the fuse time is under 2 seconds
            // old, so a late-arriving serial does not spawn an outdated blast.
            if (explosion != v.SeenExplosion) { v.SeenExplosion = explosion; if (!IsHost && Now - v.State.FuseAt < 2) NativeExplosion(v.State.ExplosionPosition); }
            v.Hitbox.SetActive(!GanadoRules.Dead(state));
            float frame = v.Brain?.PoseFrame ?? v.State.PoseFrame;
            // Replicated poses are extrapolated by at most 0.2 s since the snapshot was sent:
            // frame 10 with 0.1 s elapsed at rate 30 becomes 13. Ladder climbing wraps by the clip
            // length, at least 1; every other clip stops at its last frame.
            if (v.Brain == null && frame >= 0 && !IndoorRules.Pool(v.Enemy.Pool)) { var clip = GanadoRules.Clip(state, variant); frame += (float)Math.Min(.2, Math.Max(0, Now - v.State.Sent)) * v.State.PoseRate; frame = state == GanadoState.LadderClimb ? frame % Math.Max(1, MotionBank.Clips[clip].MaxFrame) : Mathf.Min(frame, MotionBank.Clips[clip].MaxFrame); }
            if (v.Indoor != null) {
                // The target position comes from the brain's target or, without a brain, from the
                // player whose client id matches the replicated TargetClient.
                v.Indoor.Present(state, Math.Max(0, Now - started), variant, started, v.Brain?.Anatomy ?? v.State.Anatomy, v.Brain?.AnatomyAt ?? v.State.AnatomyAt, v.Brain?.PoseFrame ?? v.State.PoseFrame, v.Brain?.CoreState ?? v.State.CoreState, v.Brain?.CoreStarted ?? v.State.CoreStarted, v.Brain?.Target?.transform.position ?? StartOfRound.Instance?.allPlayerScripts.FirstOrDefault(p => p != null && p.actualClientId == v.State.TargetClient)?.transform.position);
                v.Scan.SetIronMaiden(v.Enemy.IronMaiden);
                if (v.Enemy.Pool == GanadoPool.Armadura) v.Hurtboxes.SetParasite(v.Indoor.ParasiteSkin);
                else v.Hurtboxes.SetHeadEnabled(((v.Brain?.Anatomy ?? v.State.Anatomy) & 512u) == 0);
                v.Hurtboxes.Update();
                continue;
            }
            if (v.Dog != null) { v.Dog.Present(state, Math.Max(0, Now - started), variant, started, v.Brain?.Armed ?? v.State.Armed, frame); v.Hurtboxes.Update(); continue; }
            // Crawler pools skip body animation, aim pose, ladder clearance and grounding, but
            // still get the plaga, fire and poison passes below.
            if (!SpawnRules.Crawler(v.Enemy.Pool)) { v.Motion.Play(state, Math.Max(0, Now - started), variant, started, frame); v.Motion.FactionAimPose(state, Math.Max(0, Now - started), variant); LadderPoseClearance.Apply(v.Rig, state); v.Ground.Apply(v.Enemy, state); }
            PresentPlaga(v, false);
            PresentCrawlerFire(v, state, Now - started, variant);
            PresentPoison(v);
            v.Hurtboxes.Update();
            v.Weapon?.Present(v.Brain?.Armed ?? v.State.Armed, v.Brain?.DropPosition ?? v.State.DropPosition, v.Brain?.InFlight ?? v.State.InFlight, v.Brain?.WeaponVelocity ?? v.State.WeaponVelocity, v.Brain?.Launched ?? v.State.Launched, v.Brain?.WeaponLost ?? v.State.WeaponLost, v.Brain?.WeaponYaw ?? v.State.WeaponYaw, Mathf.Clamp((float)(Now - (v.Brain?.WeaponAt ?? v.State.WeaponAt)), 0, .15f), v.Brain?.WeaponScale ?? v.State.WeaponScale, v.Brain?.WeaponLit ?? v.State.WeaponLit);
            // An armed actor on a ladder has its weapon hidden after Present has run.
            if (v.Weapon != null && state is GanadoState.LadderMount or GanadoState.LadderClimb or GanadoState.LadderTop && (v.Brain?.Armed ?? v.State.Armed)) v.Weapon.Root.SetActive(false);
            v.FactionGear?.Present(v.Brain?.Anatomy ?? v.State.Anatomy, (v.Brain?.Plaga ?? v.State.Plaga) != PlagaForm.None, GanadoRules.Dead(state), state);
            Assets.HandPose(v.Root, state, v.Brain?.Armed ?? v.State.Armed, v.Enemy.Loadout);
            v.Audio.Chainsaw(state, started, v.Motion, v.Brain?.WeaponLit ?? v.State.WeaponLit);
            if ((v.Brain?.Plaga ?? v.State.Plaga) == PlagaForm.None) v.Audio.Tick(state, started, variant, v.Motion);
            else v.Audio.Parasite(v.Brain?.Plaga ?? v.State.Plaga, (v.Brain?.CoreAttackAt ?? v.State.CoreAttackAt) >= 0 ? GanadoState.PlagaAttack : state, (v.Brain?.CoreAttackAt ?? v.State.CoreAttackAt) >= 0 ? (v.Brain?.CoreAttackAt ?? v.State.CoreAttackAt) : started, v.Brain?.PlagaAt ?? v.State.PlagaAt, variant, v.Motion, v.Brain?.CoreState ?? v.State.CoreState, v.Brain?.CoreStarted ?? v.State.CoreStarted);
            PresentBreath(v, state, Now - started);
        } catch (Exception error) { ActorError(entry.Key, true, error); }
        // Every per-actor table drops the removed ids so nothing keyed to a despawned actor
        // survives.
        foreach (var id in removedVisuals) {
            corpseLifetime.Remove(id);
            actorErrors.Remove((id, false)); actorErrors.Remove((id, true));
            visuals.Remove(id); marked.Remove(id); reliableState.Remove(id); pending.Remove(id);
        }
        }
    }
    /// <summary>
    /// Clears every runtime table, unregisters all named network message handlers and destroys each
    /// visual's GameObjects. The loot generator is reseeded with a fixed value, so its sequence
    /// restarts identically after every detach.
    /// </summary>
    void Detach() {
        EnemySettings.Clear(); GanadoThemes.Clear(); corpseLifetime.Clear(); actorErrors.Clear(); retiredEnemies.Clear(); ClearReplication(); ClearDynamite(); ClearFactionProjectiles(); nextDynamite = 0; removedVisuals.Clear(); investigations.Clear(); PerformanceWork.Reset();
        if (network != null && network.CustomMessagingManager != null) { network.CustomMessagingManager.UnregisterNamedMessageHandler(FactionProjectileChannel); network.CustomMessagingManager.UnregisterNamedMessageHandler(DynamiteChannel); network.CustomMessagingManager.UnregisterNamedMessageHandler(Hello); network.CustomMessagingManager.UnregisterNamedMessageHandler(Snapshot); network.CustomMessagingManager.UnregisterNamedMessageHandler(Batch); network.CustomMessagingManager.UnregisterNamedMessageHandler(Damage); network.CustomMessagingManager.UnregisterNamedMessageHandler(EscapeChannel); network.CustomMessagingManager.UnregisterNamedMessageHandler(BombHitChannel); network.CustomMessagingManager.UnregisterNamedMessageHandler(FatalChannel); }
        foreach (var v in visuals.Values) { v.Garrador?.Dispose(); v.Hurtboxes.Dispose(); if (v.Root != null) Destroy(v.Root); if (v.Hitbox != null) Destroy(v.Hitbox); if (v.Weapon?.Root != null) Destroy(v.Weapon.Root); if (v.Poison != null) Destroy(v.Poison); }
        visuals.Clear(); marked.Clear(); pending.Clear(); crawlers.Clear(); PlagaTestShortcut.Clear(); ChainsawTestShortcut.Clear(); ColmillosTestShortcut.Clear(); IndoorTestShortcut.Clear(); reportedSnapshot = false; initialized.Clear(); lastDamage.Clear(); lootLedger.Clear(); burns.Clear(); GanadoBrain.ClearLadders(); lootSelection.Reset(); lootRandom.Reset(3383); network = null; SpawnEcology.Clear(); helloAt = syncAt = 0;
    }
    /// <summary>
    /// Disabling only logs, leaving runtime callbacks registered.
    /// </summary>
    void OnDisable() { Log("Ganado bootstrap disabled; persistent runtime callbacks retained."); }
    /// <summary>
    /// Shutdown runs here only when the application is no longer playing.
    /// </summary>
    void OnDestroy() { Log("Ganado bootstrap destroyed; application playing=" + Application.isPlaying); if (!Application.isPlaying) Shutdown(); }
    /// <summary>
    /// The shuttingDown flag makes repeat calls do nothing, and it also stops LateTick. The finally
    /// block disposes the bridges and removes the Harmony patches even if Detach throws.
    /// </summary>
    void Shutdown() {
        if (shuttingDown) return;
        shuttingDown = true;
        Application.quitting -= Shutdown;
        try { Detach(); }
        finally { GameplayBridge.Dispose(); LoopBridge.Dispose(); harmony.UnpatchSelf(); }
    }
    /// <summary>
    /// Tests whether a Regenerator swing hit the player between the previous 1/30 s pose and the
    /// current one. The rig is resampled at both times, which leaves the Motion pose set to the
    /// current age. Four bones are used, from index 7 or, for mirrored variants, from 13. Returns
    /// false for an unhittable player, a missing visual or a missing bone.
    /// </summary>
    public bool RegeneratorSwingContact(GanadoBrain brain, PlayerControllerB player, double age) {
        static System.Numerics.Vector3 N(Vector3 v) => new(v.x, v.y, v.z);
        if (!CompanionTargets.Hittable(player) || player.thisController == null || !visuals.TryGetValue(brain.Enemy.NetworkObjectId, out var v)) return false;
        string role = IndoorRules.Role(brain.State, brain.Variant); bool afterMirror = RegeneratorReactionRules.Mirror(brain.State, brain.Variant); int first = afterMirror ? 13 : 7;
        Span<System.Numerics.Vector3> previous = stackalloc System.Numerics.Vector3[5]; Span<System.Numerics.Vector3> current = stackalloc System.Numerics.Vector3[5];
        v.Motion.SampleRole(role, Math.Max(0, age - 1/30d), false, -1f);
        if (afterMirror) v.Motion.FlipRegenerator();
        for (int i = 0; i < 4; i++) { var bone = v.Rig.Bone(first + i); if (bone == null) return false; previous[i] = N(brain.PreviousRegPoint(bone.position)); }
        // The fifth segment runs from the second bone's old point to a floor point below its new
        // one, so low sweeps near the ground also count.
        previous[4] = previous[1];
        v.Motion.SampleRole(role, age, false, -1f); if (afterMirror) v.Motion.FlipRegenerator();
        for (int i = 0; i < 4; i++) current[i] = N(v.Rig.Bone(first + i).position);
        var floorPoint = v.Rig.Bone(first + 1).position; floorPoint.y = brain.Enemy.transform.position.y + .5f * IndoorRules.Scale(brain.Enemy.Pool); current[4] = N(floorPoint);
        var controller = player.thisController; var scale = controller.transform.lossyScale;
        // The capsule radius uses the larger horizontal scale, and the rod is the half axis beyond
        // the end caps, never negative. A height of 2 with radius .5 at scale 1 gives a rod of .5.
        float radius = controller.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        Vector3 center = controller.transform.TransformPoint(controller.center);
        Vector3 rod = controller.transform.up * Mathf.Max(0, controller.height * Mathf.Abs(scale.y) * .5f - radius);
        return RegeneratorAttackRules.SwingContact(previous, current, N(center), N(rod), radius, IndoorRules.Scale(brain.Enemy.Pool));
    }
    /// <summary>
    /// The breath window opens at the first sequence event of type 2 and closes after the last
    /// frame whose flag bit 1 is set, at 30 frames per second. The flame object is created only
    /// when first needed and is toggled after that.
    /// </summary>
    void PresentBreath(Visual v, GanadoState state, double age) {
        var sequence = MotionBank.Sequences["torch_breath"]; int recovery = Array.FindLastIndex(sequence.Flags, f => (f & 1) != 0);
        bool blow = state == GanadoState.TorchBreath && age >= sequence.FirstEvent(2) && age < (recovery + 1) / 30d;
        if (v.Breath == null && !blow) return; if (v.Breath == null) v.Breath = VillageFlame.Breath(v.Root.transform); v.Breath.SetActive(blow); if (!blow) return;
        var head = v.Root.GetComponent<Re4Rig>()?.Bone(4); Vector3 forward = v.Enemy.transform.forward; v.Breath.transform.SetPositionAndRotation((head != null ? head.position : v.Enemy.transform.position + Vector3.up * 2) + forward * .12f, Quaternion.LookRotation(forward));
        // The range is 3.5 model-scaled units, shortened to the first wall or collider hit, and
        // the particle speed is set so particles cover it in 0.18 s: 3.5 gives about 19.4.
        float range = 3.5f * ModelScale(v.Enemy.NetworkObjectId); if (Physics.Raycast(v.Breath.transform.position, forward, out var hit, range, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) range = hit.distance;
        var system = v.Breath.GetComponent<ParticleSystem>(); var main = system.main; main.startSpeed = range / .18f;
    }
    /// <summary>
    /// Host only, and at most one burn per player; a true Contact check for that player and enemy
    /// skips it. Total damage is the clamped axe damage times 500/380 times faction power, so 38 at
    /// power 1 gives 50.
    /// </summary>
    public void Burn(GanadoBrain brain, PlayerControllerB player) {
        if (!IsHost || burns.Any(b => b.Player == player)) return; if (CompanionTargets.Contact(player, brain.Enemy, 0)) return;
        Rank10MeleeContact(brain, Now); burns.Add(new Burning { Source = brain, Player = player, Started = Now, Total = Mathf.RoundToInt(Mathf.Clamp(axeDamage.Value, 1, 80) * 500f/380f * GanadoFactionRules.Power(brain.Enemy.Faction, brain.Enemy.NetworkObjectId)) });
    }
    /// <summary>
    /// Iterates a copy so burns can be removed mid-loop. Ticks fall due at 30 per second up to 50,
    /// and a late call catches up by applying every missed tick. A burn ends after tick 50, on a
    /// missing or dead player, in the ship phase or while the ship is leaving.
    /// </summary>
    void TickBurns(double now) {
        foreach (var burning in burns.ToArray()) {
            if (burning.Player == null || burning.Player.isPlayerDead || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase || StartOfRound.Instance.shipIsLeaving) { burns.Remove(burning); continue; }
            int due = System.Math.Min(50, (int)((now - burning.Started) * 30));
            while (burning.Tick < due) { int damage = VillageRules.BurnDamage(burning.Tick, burning.Total); burning.Tick++; if (damage > 0) HurtAmount(burning.Source, burning.Player, damage, true); }
            if (burning.Tick >= 50) burns.Remove(burning);
        }
    }
    public void ReserveAttack(GanadoBrain source, double now) { }
    public void ReserveThrow(GanadoBrain source, double now) { }
    /// <summary>
    /// Every brain-driven actor within GroupRadius of the source, the source included, waits at
    /// least one more second to attack and reserves a throw three seconds out.
    /// </summary>
    public void Rank10MeleeContact(GanadoBrain source, double now) {
        foreach (var visual in visuals.Values) if (visual.Brain != null && Vector3.Distance(visual.Enemy.transform.position, source.Enemy.transform.position) < GanadoRules.GroupRadius) { visual.Brain.NextAttack = Math.Max(visual.Brain.NextAttack, now + 1); visual.Brain.ReserveThrow(now + 3); }
    }
    /// <summary>
    /// Only the host spawns dynamite explosions.
    /// </summary>
    public void DynamiteExplosion(GanadoBrain source, Vector3 point) {
        if (!IsHost) return;
        NativeExplosion(point);
    }
    /// <summary>
    /// Does nothing in the ship phase, while the ship is leaving or without a map props container.
    /// The landmine detonation clip is looked up once and cached, then played only when the
    /// explosion prefab has no play-on-awake audio source with a clip, so the sound is not doubled.
    /// </summary>
    static void NativeExplosion(Vector3 point) {
        if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase || StartOfRound.Instance.shipIsLeaving || RoundManager.Instance?.mapPropsContainer == null) return;
        Landmine.SpawnExplosion(point, true, 0, 6, 60, 0f, null, false);
        Instance.ChainDynamite(point);
        if (nativeDetonation == null) nativeDetonation = Resources.FindObjectsOfTypeAll<Landmine>().FirstOrDefault(m => m.mineDetonate != null)?.mineDetonate;
        if (nativeDetonation != null && StartOfRound.Instance?.explosionPrefab?.GetComponentsInChildren<AudioSource>(true).Any(a => a.clip != null && a.playOnAwake) != true) AudioSource.PlayClipAtPoint(nativeDetonation, point, Instance.AudioVolume);
    }
}
