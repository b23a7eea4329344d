/*
 * Covers indoor target finding, target-motion lead, grabs and holds, cover and guard reactions,
 * and Plaga transformation, hurt and death for one Ganado. SeekIndoor picks a target from sight or
 * footstep rules, or from a recent noise stored by HearIndoor that is also reachable on the
 * navmesh. TryCatch and BeginHold start a grab. TickNeckHang and TickOriginalActions then run the
 * hold, escape and reaction states each tick, and return true when they used that tick. State
 * changes go through Set, cooldowns through NextAttack, and health changes are copied into
 * Enemy.enemyHP by rounding the pool's remainder up.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using RE4Ganados;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
namespace RE4Ganados {
    public sealed partial class GanadoBrain {
        /// <summary>
        /// Keeps a noise only if the pool passes IndoorRules.Pool, the enemy is alive, loudness is
        /// above 0.3, and the ship is neither in its phase nor leaving. The point stays valid for
        /// half a second, and SeekIndoor reads it through indoorNoise and indoorNoiseUntil.
        /// </summary>
        public void HearIndoor(Vector3 point, float loudness, double now) {
            if (!IndoorRules.Pool(Enemy.Pool) || Enemy.isEnemyDead || loudness <= .3f ||
                StartOfRound.Instance.inShipPhase || StartOfRound.Instance.shipIsLeaving) return;
            float scale = IndoorRules.Scale(Enemy.Pool);
            // 625 is 25 squared, so noises 25 scaled units away or more are ignored. With scale 2
            // the limit is 2500 squared, which is 50 units.
            if ((point - Enemy.transform.position).sqrMagnitude >= 625 * scale * scale) return;
            indoorNoise = point;
            indoorNoiseUntil = now + .5;
        }
        /// <summary>
        /// Measures the walking distance to a player along a navmesh path. The path runs to a point
        /// sampled within 2 units of the player. It fails, leaving distance at infinity, when the
        /// brain is not ready, when PerformanceWork.Navigation returns false, when no sample is
        /// found, or when the path is incomplete.
        /// </summary>
        bool IndoorHearingRoute(PlayerControllerB player, out float distance) {
            distance = float.PositiveInfinity;
            if (!ready || !PerformanceWork.Navigation()) return false;
            if (!NavMesh.SamplePosition(player.transform.position, out NavMeshHit target, 2, Enemy.agent.areaMask) ||
                !Enemy.agent.CalculatePath(target.position, indoorHearingPath) ||
                indoorHearingPath.status != NavMeshPathStatus.PathComplete) return false;
            Vector3[] corners = indoorHearingPath.corners;
            // The sum starts at the enemy and adds each leg through the corners, then a last leg
            // to the sampled target. For example, legs of 3 and 4 units give a distance of 7.
            Vector3 previous = Enemy.transform.position;
            distance = 0;
            foreach (Vector3 corner in corners) {
                distance += Vector3.Distance(previous, corner);
                previous = corner;
            }
            distance += Vector3.Distance(previous, target.position);
            return true;
        }
        /// <summary>
        /// Runs at most once every 0.15 s. A target that is still eligible only refreshes LastSeen
        /// and seenAt. Otherwise every eligible player is scored, and the nearest one that passes
        /// perception wins.
        /// </summary>
        void SeekIndoor(double now) {
            if (now < indoorSeek) return;
            indoorSeek = now + .15;
            if (Eligible(Target)) { LastSeen = Target.transform.position; seenAt = now; return; }
            // Clears the footstep cache once it holds more entries than there are player scripts,
            // which keeps it bounded.
            if (indoorSteps.Count > StartOfRound.Instance.allPlayerScripts.Length) indoorSteps.Clear();
            PlayerControllerB best = null;
            float bestSquared = float.PositiveInfinity;
            float scale = IndoorRules.Scale(Enemy.Pool);
            foreach (PlayerControllerB player in CompanionTargets.Players(StartOfRound.Instance)) {
                if (!Eligible(player)) continue;
                bool stepping = IndoorFootsteps(player, now);
                Vector3 offset = player.transform.position - Enemy.transform.position;
                // Dividing by scale squared keeps the perception thresholds in unscaled units. For
                // example, an offset of 10 units at scale 2 gives 25.
                float squared = offset.sqrMagnitude / (scale * scale);
                // A player who is not closer than the current best is skipped before the costlier
                // view, clear and route checks run.
                if (squared >= bestSquared) continue;
                // Flattening y makes view a horizontal facing test: 1 means straight ahead and -1
                // means directly behind.
                Vector3 direction = offset; direction.y = 0;
                float view = Vector3.Dot(Enemy.transform.forward, direction.normalized);
                bool primary = IndoorPerceptionRules.Find(
                    IsArmor, squared, view, stepping, true);
                // A recent noise counts for players within 25 normalized units, the same radius
                // HearIndoor uses.
                bool noisy = now <= indoorNoiseUntil && squared < 625;
                // Reads as (neither primary nor noisy) or not Clear, so every candidate must also
                // pass Clear.
                if (!primary && !noisy || !Clear(player)) continue;
                if (!primary) {
                    // A candidate found only by hearing must also have a complete route.
                    // IndoorPerceptionRules.Hear then judges the noise's distance and the route
                    // length, both divided by scale.
                    if (!IndoorHearingRoute(player, out float distance) ||
                        !IndoorPerceptionRules.Hear(
                            (indoorNoise - Enemy.transform.position).sqrMagnitude / (scale * scale),
                            distance / scale, true)) continue;
                }
                best = player;
                bestSquared = squared;
            }
            if (best == null) return;
            // The winner becomes both Target and LootOwner before TrackArmorPlayer runs.
            Target = best;
            LootOwner = best;
            LastSeen = best.transform.position;
            seenAt = now;
            TrackArmorPlayer(now);
        }
        /// <summary>
        /// With no target this returns LastSeen. When Anatomy bit 512 is set there is no lead.
        /// Otherwise the target is led by armorVelocity over PredictionFrames at 30 frames a
        /// second, so 15 frames at velocity (2,0,0) aims 1 unit ahead.
        /// </summary>
        Vector3 RegPrediction => Target == null ? LastSeen :
            Target.transform.position + ((Anatomy & 512u) != 0 ?
            Vector3.zero : armorVelocity * (IndoorPerceptionRules.PredictionFrames(
                IndoorRules.LegsLost(Anatomy)) / 30f));
        /// <summary>
        /// RegLeap aims at the target's current position. Other states lead by LeadFrames for the
        /// state and age, unless Anatomy bit 512 is set.
        /// </summary>
        Vector3 RegAttackFacing(double age) {
            if (Target == null) return LastSeen;
            if (State == GanadoState.RegLeap) return Target.transform.position;
            float lead = RegeneratorAttackRules.LeadFrames(State, age);
            return Target.transform.position + ((Anatomy & 512u) != 0 ?
                Vector3.zero : armorVelocity * (lead / 30f));
        }
        /// <summary>
        /// Splits raw damage into requests of at most 80, with at most 8 passes, so 640 at most. It
        /// stops early when Plugin grants nothing or the neck health reaches zero. For example, raw
        /// 200 gives requests of 80, 80 and 40, and raw falls by the request, not by the amount
        /// granted.
        /// </summary>
        void ApplyNeckDamage(int raw, bool keep) {
            if (Target == null || neck is null) return;
            for (int pass = 0; raw > 0 && pass < 8; pass++) {
                int request = Math.Min(80, raw);
                int amount = Plugin.Instance.NeckDamage(this, Target, request, keep, neck.Health);
                neck.Lost(amount);
                raw -= request;
                if (amount <= 0 || neck.Health <= 0) break;
            }
        }
        /// <summary>
        /// Runs NeckEscape, NeckThrowOff and Hold. It returns false only for other states, so the
        /// caller goes on with its own handling.
        /// </summary>
        bool TickNeckHang(double now, double age) {
            if (State == GanadoState.NeckEscape) {
                Stop();
                ReactionTravel(age);
                // When grab_escape ends, an enemy whose escape damage left it at 0 HP or less dies
                // here; any other gets up.
                if (age >= MotionBank.Duration("grab_escape")) {
                    if (HitPoints <= 0) { Set(GanadoState.DeadFront, now); Plugin.Instance.OnDeath(this); Enemy.KillEnemyOnOwnerClient(); }
                    else Set(GanadoState.GetUpFront, now);
                }
                return true;
            }
            if (State == GanadoState.NeckThrowOff) {
                Stop();
                // The throw damage lands once per throw-off. The flag is cleared just before this
                // state is entered from Hold.
                if (!neckThrowHit && age >= NeckHangRules.ThrowDamageAt) {
                    neckThrowHit = true;
                    if (Target != null && Eligible(Target) && neck != null) {
                        neck.Observe(Target.health);
                        // 12 times health must exceed 50, so this holds for neck health 5 or more
                        // (4 gives 48, 5 gives 60). The result is passed as the keep flag.
                        bool majority = neck.Health * 12 > 50;
                        ApplyNeckDamage(neck.ThrowDamage(), majority);
                        if (neck.Health <= 0) Plugin.Instance.FatalHold(this, Target, CauseOfDeath.Strangulation);
                    }
                }
                previousAge = age;
                // The state lasts until the longer of the two clips ends, then sets a one-second
                // attack cooldown.
                if (age >= Math.Max(MotionBank.Duration("neck_throwoff"), MotionBank.Duration("player_escape"))) {
                    NextAttack = now + 1;
                    Set(Target != null ? GanadoState.Walk : GanadoState.Search, now);
                }
                return true;
            }
            if (State != GanadoState.Hold) return false;
            Stop();
            // The hold breaks if the target is gone or ineligible, farther than 2.5 units, or not
            // Clear. The neck tracker is then dropped and Recover starts with a 1.5 s cooldown.
            if (Target == null || !Eligible(Target) ||
                Vector3.Distance(Target.transform.position, Enemy.transform.position) > 2.5f || !Clear(Target)) { neck = null; NextAttack = now + 1.5; Set(GanadoState.Recover, now); return true; }
            // Builds the tracker if Hold was entered without one; BeginHold normally creates it.
            if (neck is null) neck = new NeckHangRules(Target.health, EnemySettings.Current.GrabDamage);
            neck.Observe(Target.health);
            int drain = neck.Drain(age);
            if (drain > 0) ApplyNeckDamage(drain, true);
            // Before the checkpoint the hold only drains health. Once the checkpoint is reached,
            // the escape is decided a single time, because both outcomes leave Hold.
            if (age < NeckHangRules.Checkpoint) return true;
            int presses = escapePresses * 4;
            // Counted presses are multiplied by 4 before the rules judge them. A successful escape
            // hurts the enemy by EnemyDamage with a random byte, converted through the health
            // multiplier. It also drops the weapon, sets a 3 s cooldown, enters NeckEscape and
            // flags the plugin dirty.
            if (neck.Escapes(presses)) {
                int enemyDamage = NeckHangRules.EnemyDamage(
                    presses, UnityEngine.Random.Range(0, 256));
                hitPoints.Hit(OriginalWeaponDamage.ToHealth(
                    enemyDamage, GameplayBridge.HealthMultiplier));
                Enemy.enemyHP = Mathf.CeilToInt(hitPoints.Remaining);
                NextAttack = now + 3;
                DropWeapon();
                Set(GanadoState.NeckEscape, now);
                Plugin.Instance.Dirty = true;
            } else {
                // When the escape fails with the neck at 1 or less, the hold is reported as fatal
                // before the throw-off starts.
                if (neck.Health <= 1) Plugin.Instance.FatalHold(this, Target, CauseOfDeath.Strangulation);
                neckThrowHit = false;
                Set(GanadoState.NeckThrowOff, now);
            }
            return true;
        }
        /// <summary>
        /// Companion targets use the Ashley catch instead. Distances and heights are divided by
        /// worldUnit, 0.001 of the model scale, so a 1-unit gap at scale 1 becomes 1000.
        /// </summary>
        bool TryCatch(double now, bool clear, float distance) {
            if (Target == null || Plugin.Instance.Grabbed(Target) || now < NextAttack) return false;
            if (CompanionTargets.Is(Target)) return TryAshleyCatch(now, clear, distance);
            // The dimensionless distance and height are independent of model scale.
            float worldUnit = .001f * Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
            Vector3 offset = Target.transform.position - Enemy.transform.position;
            float raised = offset.y / worldUnit;
            offset.y = 0;
            float enemyFacing = Vector3.Dot(Enemy.transform.forward, offset.normalized);
            float targetFacing = Vector3.Dot(Target.transform.forward, -offset.normalized);
            bool dynamite = Armed && Weapon == VillageWeapon.Dynamite;
            if (OriginalCombatRules.DashCatch(Armed, dynamite, distance / worldUnit, raised,
                enemyFacing, targetFacing, clear, false, now, dashCatchAt)) {
                // An allowed dash catch goes ahead on an even random byte, which is half the time.
                // Otherwise dashCatchAt moves 300 to 599 frames ahead, about 10 to 20 seconds.
                if (UnityEngine.Random.Range(0, 256) % 2 == 0) {
                    Stop();
                    Plugin.Instance.ReserveAttack(this, now);
                    Set(GanadoState.DashGrab, now);
                    return true;
                }
                dashCatchAt = now + UnityEngine.Random.Range(300, 600) / 30d;
            }
            // 0.70710677 is the cosine of 45 degrees. The enemy must face the target within 45
            // degrees, and the sprint flag is only passed when the target also faces the enemy
            // that closely.
            if (OriginalCombatRules.StandingCatch(Armed, dynamite, distance / worldUnit, raised,
                Target.isSprinting && targetFacing > .70710677f, clear)
                && enemyFacing > .70710677f) {
                Stop();
                Plugin.Instance.ReserveAttack(this, now);
                Set(GanadoState.Grab, now);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Resets the escape counters and sets the first damage half a second out.
        /// OriginalCombatRules.Rear then chooses between a rear hold and a front neck hang, given
        /// the facing dot, whether an ally is near, and whether a lit dynamite is held.
        /// </summary>
        void BeginHold(double now) {
            if (Target == null || Plugin.Instance.Grabbed(Target)) return;
            if (CompanionTargets.Is(Target)) { BeginAshleyCarry(now); return; }
            contact = true;
            damageAt = now + .5;
            escapePresses = 0;
            lastEscape = -100;
            bool rearArm = Armed && Weapon == VillageWeapon.Dynamite && WeaponLit;
            if (OriginalCombatRules.Rear(Vector3.Dot(Enemy.transform.forward, Target.transform.forward),
                Plugin.Instance.AllyNear(this, Target), rearArm)) {
                // A lit dynamite gives a bomb hold with a 4-second fuse. Either rear variant
                // releases the plugin's attack locks at once.
                Set(rearArm ? GanadoState.BombHold : GanadoState.RearHold, now);
                if (rearArm) FuseAt = now + 4;
                Plugin.Instance.ReleaseAttackLocks(this, now);
            } else {
                neck = new NeckHangRules(Target.health, EnemySettings.Current.GrabDamage);
                Set(GanadoState.Hold, now);
            }
        }

        /// <summary>
        /// Handles the hold, escape, ladder, dodge, hide, guard and threat states. GuardWalk breaks
        /// out to return false after its timeout check, so normal movement still runs for it.
        /// </summary>
        bool TickOriginalActions(double now, double age) {
            switch (State) {
                case GanadoState.RearHold:
                case GanadoState.BombHold:
                    Stop();
                    // Either rear hold returns to Walk if the target is gone, farther than 2.5
                    // units, or not Clear.
                    if (Target == null || Vector3.Distance(Target.transform.position,
                        Enemy.transform.position) > 2.5f || !Clear(Target)) {
                        Set(GanadoState.Walk, now); return true;
                    }
                    bool bomb = State == GanadoState.BombHold;
                    // Past the bomb limit the hold turns fatal: the bomb detonates and the enemy
                    // hits itself for 10000 blast damage.
                    if (bomb && age >= OriginalCombatRules.BombHoldLimit) {
                        Plugin.Instance.FatalHold(this, Target, CauseOfDeath.Blast);
                        DetonateBomb();
                        Hit(10000, null, RE4Ganados.HitRegion.Ground, false, false,
                            ImpactKind.Blast);
                        return true;
                    }
                    // Reads as (bomb and enough presses) or (not bomb and the hold limit reached).
                    // Pressed loose of a bomb hold, the enemy drops the weapon. A finished rear
                    // hold hurts it by either 10000 or 100 converted, and the rules choose using
                    // the presses and a coin flip.
                    if (bomb && OriginalCombatRules.RearEscape(escapePresses * 4) ||
                        !bomb && age >= OriginalCombatRules.RearHoldLimit) {
                        if (bomb) DropWeapon();
                        else {
                            float damage = OriginalCombatRules.RearCritical(
                                escapePresses * 4, UnityEngine.Random.Range(0, 256) % 2 != 0)
                                ? 10000 : OriginalWeaponDamage.ToHealth(
                                    100, GameplayBridge.HealthMultiplier);
                            hitPoints.Hit(damage);
                            Enemy.enemyHP = Mathf.CeilToInt(hitPoints.Remaining);
                        }
                        Set(GanadoState.RearEscape, now);
                    }
                    return true;
                case GanadoState.LadderLand:
                    Stop();
                    // A ladder landing waits for its clip plus a down wait that depends on the
                    // variant.
                    if (age >= MotionBank.Duration("ladder_land") +
                        DamageReactionRules.DownWait(Variant)) Set(GanadoState.GetUp, now);
                    return true;
                case GanadoState.RearEscape:
                    Stop(); ReactionTravel(age);
                    if (age >= MotionBank.Duration("rear_escape")) {
                        if (HitPoints <= 0) { Set(GanadoState.DeadFront, now); Plugin.Instance.OnDeath(this); Enemy.KillEnemyOnOwnerClient(); }
                        else Set(GanadoState.GetUpFront, now);
                    }
                    return true;
                case GanadoState.Dodge:
                    Stop();
                    // Moves by the clip's motion between previousAge, clamped to 0, and the
                    // current age. For odd variants the sideways part is mirrored, then the result
                    // is turned to world space and scaled by model scale.
                    System.Numerics.Vector3 step = MotionBank.ReactionStep("dodge", Math.Max(0, previousAge), age);
                    if (Variant % 2 != 0) step.X = -step.X;
                    if (ready) Enemy.agent.Move(Enemy.transform.TransformDirection(new Vector3(step.X, 0, step.Z)) *
                        Plugin.Instance.ModelScale(Enemy.NetworkObjectId));
                    // Leaving a dodge sets NextAttack to now, so an attack is allowed at once.
                    previousAge = age; if (age >= MotionBank.Duration("dodge")) { NextAttack = now; Set(GanadoState.Walk, now); }
                    return true;
                case GanadoState.HideSide:
                    Stop();
                    // Gives up the target after 10 s unseen. It walks out when closer than 4
                    // scaled units. After hideUntil it walks out once no longer aimed at, or
                    // dodges through a cover exit with a 4 s dodge cooldown.
                    if (now - seenAt > 10) { Target = null; Set(GanadoState.Search, now); return true; }
                    if (Target == null) {
                        Set(GanadoState.Search, now);
                        return true;
                    }
                    if (Vector3.Distance(Target.transform.position, Enemy.transform.position) <
                        4 * Plugin.Instance.ModelScale(Enemy.NetworkObjectId)) {
                        Set(GanadoState.Walk, now);
                        return true;
                    }
                    if (now >= hideUntil) {
                        if (!GameplayBridge.UnderAim(Target, Plugin.Instance.HeadPoint(Enemy.NetworkObjectId),
                            Plugin.Instance.ModelScale(Enemy.NetworkObjectId))) { Set(GanadoState.Walk, now); return true; }
                        if (CoverExit(out int hide)) { Variant = hide; dodgeReady = now + 4; Set(GanadoState.Dodge, now); }
                    }
                    return true;
                case GanadoState.Guard:
                    Stop();
                    string guard = GanadoRules.Clip(State, Variant);
                    if (age >= MotionBank.Duration(guard)) { Set(GanadoState.Walk, now); return true; }
                    // Head aim held for more than a third of a second, after the first half
                    // second, turns a guard into a threat. Any break resets the timer to -1.
                    if (age >= .5) {
                        if (Target != null &&
                            GameplayBridge.HeadAimed(Target, Plugin.Instance.HeadPoint(Enemy.NetworkObjectId),
                                Plugin.Instance.ModelScale(Enemy.NetworkObjectId))) {
                            if (headLockAt < 0) headLockAt = now;
                            if (now - headLockAt > 1d / 3) Set(GanadoState.Threat, now);
                        }
                        else headLockAt = -1;
                    }
                    return true;
                case GanadoState.GuardWalk:
                    if (Target == null || now >= guardWalkUntil) Set(Target != null ? GanadoState.Walk : GanadoState.Search, now);
                    break;
                case GanadoState.Threat:
                    Stop();
                    if (age >= MotionBank.Duration("threat")) Set(GanadoState.Walk, now);
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Tries a spot 2 scaled units to the enemy's left first (side 0), then to the right (side
        /// 1). The spot must be on the navmesh within 0.5 units and pass CoverStep, given its
        /// distance in thousandths of scale, the facing dot and an open sight line at 2 scaled
        /// units up. The walk to it at 0.5 height must also be unobstructed.
        /// </summary>
        bool CoverExit(out int side) {
            side = 0;
            if (Target == null) return false;
            float scale = Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
            for (int step = 0; step < 2; step++) {
                Vector3 candidate = Enemy.transform.right * (step == 0 ? -2 : 2) * scale;
                if (NavMesh.SamplePosition(Enemy.transform.position + candidate,
                    out NavMeshHit hit, .5f, Enemy.agent.areaMask)) {
                    Vector3 exposure = Target.transform.position - hit.position;
                    if (OriginalCombatRules.CoverStep(exposure.magnitude / (.001f * scale),
                        Vector3.Dot(Enemy.transform.forward, exposure.normalized),
                        !Physics.Linecast(hit.position + Vector3.up * 2 * scale,
                            Target.transform.position + Vector3.up * 2 * scale,
                            StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                            QueryTriggerInteraction.Ignore)) &&
                        !Physics.Linecast(Enemy.transform.position + Vector3.up * .5f,
                            hit.position + Vector3.up * .5f,
                            StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                            QueryTriggerInteraction.Ignore)) {
                        side = step;
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Tries, in order, a ladder, then a dodge, then the Walk head-guard reaction, then hiding.
        /// GuardWalk skips all but the ladder.
        /// </summary>
        bool TryOriginalDecision(double now, bool clear, float distance) {
            if (Target == null) return false;
            if (TryLadder(now)) return true;
            if (State == GanadoState.GuardWalk) return false;
            if (!GameplayBridge.UnderAim(Target, Plugin.Instance.HeadPoint(Enemy.NetworkObjectId),
                Plugin.Instance.ModelScale(Enemy.NetworkObjectId))) dodgeAimAt = -1;
            else if (dodgeAimAt < 0) dodgeAimAt = now;
            // A dodge needs a clear line, a distance above 3 scaled units, the dodge cooldown
            // passed, aim held for 0.4 s, and a cover exit.
            if (clear && distance > 3f * Plugin.Instance.ModelScale(Enemy.NetworkObjectId) &&
                now >= dodgeReady && dodgeAimAt >= 0 && now - dodgeAimAt >= .4 &&
                CoverExit(out int dodge)) {
                Variant = dodge; dodgeReady = now + 4; dodgeAimAt = -1; Stop(); Set(GanadoState.Dodge, now); return true;
            }
            if (State == GanadoState.Walk) {
                // A change in Started marks a fresh Walk. The head-guard roll is then repeated: a
                // coin flip, and only for the Ganado faction.
                if (walkInstance != Started) {
                    walkInstance = Started;
                    headGuardEnabled = Enemy.Faction == GanadoFaction.Ganado && UnityEngine.Random.Range(0, 256) % 2 != 0;
                    headAimSince = -1;
                }
                if (clear && headGuardEnabled && GameplayBridge.HeadAimed(Target,
                    Plugin.Instance.HeadPoint(Enemy.NetworkObjectId),
                    Plugin.Instance.ModelScale(Enemy.NetworkObjectId))) {
                    if (headAimSince < 0) headAimSince = now;
                    else if (now - headAimSince > 1d / 3) {
                        headAimSince = headLockAt = -1;
                        // 86 of the 256 byte values (multiples of 3) give a GuardWalk lasting 120
                        // to 239 frames, about 4 to 8 seconds. Otherwise a coin flip picks Threat
                        // or Guard.
                        if (UnityEngine.Random.Range(0, 256) % 3 == 0) {
                            Variant = UnityEngine.Random.Range(0, 256) % 2;
                            guardWalkUntil = now + (UnityEngine.Random.Range(0, 256) % 120 + 120) / 30d;
                            Set(GanadoState.GuardWalk, now);
                        } else {
                            Stop();
                            if (UnityEngine.Random.Range(0, 256) % 2 != 0) {
                                // Variant 0 when the enemy is on the target's right side, 1
                                // otherwise.
                                Variant = Vector3.Dot(Target.transform.right,
                                    Enemy.transform.position - Target.transform.position) > 0 ? 0 : 1;
                                Set(GanadoState.Threat, now);
                            } else {
                                Variant = UnityEngine.Random.Range(0, 256) % 2;
                                float scale = Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
                                // On another coin flip, an open line one scaled unit behind picks
                                // guard variant 2. Failing that, an open line ahead picks 3; if
                                // neither is open it keeps 0 or 1.
                                if (UnityEngine.Random.Range(0, 256) % 2 == 0) {
                                    Vector3 behindOrigin = Enemy.transform.position +
                                        Vector3.up * .25f * scale;
                                    if (!Physics.Linecast(behindOrigin,
                                        behindOrigin - Enemy.transform.forward * scale,
                                        StartOfRound.Instance
                                            .collidersAndRoomMaskAndDefault,
                                        QueryTriggerInteraction.Ignore)) Variant = 2;
                                    else if (!Physics.Linecast(behindOrigin,
                                        behindOrigin + Enemy.transform.forward * scale,
                                        StartOfRound.Instance
                                            .collidersAndRoomMaskAndDefault,
                                        QueryTriggerInteraction.Ignore)) Variant = 3;
                                }
                                Set(GanadoState.Guard, now);
                            }
                        }
                        return true;
                    }
                }
                else headAimSince = -1;
            }
            // Hiding needs a line that is not clear, the dodge cooldown passed, current aim and a
            // cover exit. The hide lasts at least 0.3 s before HideSide rechecks.
            if (!clear && now >= dodgeReady && GameplayBridge.UnderAim(Target,
                Plugin.Instance.HeadPoint(Enemy.NetworkObjectId),
                Plugin.Instance.ModelScale(Enemy.NetworkObjectId)) && CoverExit(out int hide)) {
                Variant = hide; hideUntil = now + .3; Set(GanadoState.HideSide, now); Stop(); return true;
            }
            return false;
        }
        public PlagaForm Plaga { get; private set; }
        public double PlagaAt { get; private set; }
        /// <summary>
        /// A random value from 0 to 255 for the rule tables.
        /// </summary>
        static byte Byte() => (byte)UnityEngine.Random.Range(0, 256);
        /// <summary>
        /// A forced test form skips the night, suppression, active-count and chance checks. Without
        /// one, it needs Sundown or later, no suppression and fewer than 2 active Plagas. Either
        /// way the enemy must not carry a chainsaw or dynamite, climb a ladder or be falling.
        /// </summary>
        bool TryTransform(PlayerControllerB player, bool suppressed) {
            PlagaForm forced = Enemy.TestPlaga;
            bool debug = forced is PlagaForm.Blade or PlagaForm.Biter or PlagaForm.Spider;
            bool night = TimeOfDay.Instance != null &&
                TimeOfDay.Instance.GetDayPhase(TimeOfDay.Instance.normalizedTimeOfDay) >=
                    DayMode.Sundown;
            int active = Plugin.Instance.ActivePlagas(this);
            if (Plaga == PlagaForm.None && Weapon is not (VillageWeapon.Chainsaw or
                VillageWeapon.Dynamite) && !OnLadder && !falling && (debug ||
                night && !suppressed && active < 2 && PlagaRules.Transform(
                    true, false, false, true, false, active, Byte()))) {
                CancelLadder();
                falling = false;
                DropWeapon();
                // TestPlaga is cleared so a forced form applies only once. Health triples, and
                // emergence ends BirthTicks frames from now at 30 frames a second.
                Plaga = debug ? forced : PlagaRules.Select(Byte());
                Enemy.TestPlaga = PlagaForm.None;
                PlagaAt = Plugin.Now + PlagaRules.BirthTicks(Byte()) / 30d;
                bladeRaised = false;
                parasitePosture = null;
                hitPoints = new HealthPool(Plugin.Instance.StartingHealth * 3);
                Enemy.enemyHP = Mathf.CeilToInt(hitPoints.Remaining);
                // Keeps the old target when the given player is not eligible.
                Target = Eligible(player) ? player : Target;
                NextAttack = PlagaAt + PlagaRules.AttackWait;
                poisonReady = Plugin.Now;
                Set(GanadoState.PlagaEmerge, Plugin.Now);
                Stop();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Spawns an already-emerged attached form. PlagaAt is set into the past by the clip
        /// length, so the emergence checks in HurtPlaga and Flash already count as over. Other
        /// forms throw.
        /// </summary>
        public void InitializeAttachedPlaga(PlagaForm form, double now) {
            if (form is not (PlagaForm.Blade or PlagaForm.Biter or PlagaForm.Spider))
                throw new ArgumentOutOfRangeException(nameof(form));
            Plaga = form;
            Armed = false;
            WeaponLost = true;
            bladeRaised = false;
            parasitePosture = null;
            string clip = form == PlagaForm.Spider ? "plaga_spider_appear" :
                form == PlagaForm.Biter ? "plaga_biter_2" : "plaga_blade_0";
            PlagaAt = now - MotionBank.Duration(clip);
            CoreAttackAt = -1;
            hitPoints = new HealthPool(Plugin.Instance.StartingHealth * 3);
            Enemy.enemyHP = Mathf.CeilToInt(hitPoints.Remaining);
            State = GanadoState.PlagaIdle;
            Started = now;
            NextAttack = now + PlagaRules.AttackWait;
            poisonReady = now;
        }
        /// <summary>
        /// A crawler keeps normal starting health and gets a small agent. It waits 30 to 59 frames,
        /// about 1 to 2 seconds, before acting.
        /// </summary>
        public void InitializeCrawler(double now) {
            Plaga = PlagaForm.Crawler;
            PlagaAt = born = now;
            Armed = false;
            WeaponLost = true;
            hitPoints = new HealthPool(Plugin.Instance.StartingHealth);
            Enemy.enemyHP = Mathf.CeilToInt(hitPoints.Remaining);
            Enemy.agent.height = .6f;
            Enemy.agent.radius = .25f;
            Enemy.agent.stoppingDistance = .05f;
            State = GanadoState.SpiderLand;
            Started = now;
            spiderWait = now + (Byte() % 30 + 30) / 30d;
        }
        void HurtPlaga(ImpactKind kind, double now) {
            // Hits during emergence are ignored, except on crawlers.
            if (now < PlagaAt && Plaga != PlagaForm.Crawler) return;
            GanadoState reaction;
            if (Plaga == PlagaForm.Crawler) {
                GanadoState pose = State;
                // A crawler already flinching, blown or getting up is passed as suppressed, and
                // EnemyHitRules.Crawler may return no reaction at all. Each reaction pushes the
                // crawler's next move at least 1 s out.
                bool suppressed = pose is GanadoState.SpiderFlinch or GanadoState.SpiderBlown or
                    GanadoState.SpiderGetUp;
                byte random = Byte(), variant = Byte();
                GanadoState? hit = EnemyHitRules.Crawler(suppressed, random, variant);
                if (hit is null) return;
                reaction = hit.Value;
                spiderWait = Math.Max(spiderWait, now + 1);
            } else {
                reaction = GanadoState.PlagaHurt;
                // An attached form hurts with a random variant and at least a one-second attack
                // delay.
                Variant = Byte() & 1;
                NextAttack = Math.Max(NextAttack, now + 1);
            }
            CoreAttackAt = -1;
            ResetAttachedPosture(now, bladeRaised);
            State = GanadoState.Idle;
            Set(reaction, now); Stop();
        }
        void DiePlaga(bool flash, double now, bool weaponHit = false) {
            // A spider killed other than by flash queues a crawler and becomes SpiderEmpty before
            // dying.
            if (Plaga == PlagaForm.Spider && !flash) { Plugin.Instance.QueueCrawler(this); Plaga = PlagaForm.SpiderEmpty; }
            CoreAttackAt = -1; PoisonActive = false; CancelLadder(); DropWeapon();
            // A crawler's death variant is 1 when hit by a weapon or flash, 0 otherwise.
            if (Plaga == PlagaForm.Crawler) Variant = weaponHit ? 1 : 0;
            Set(Plaga == PlagaForm.Crawler ? GanadoState.SpiderDie : GanadoState.PlagaDie, now);
            Stop(); Plugin.Instance.OnDeath(this); Enemy.KillEnemyOnOwnerClient();
            Plugin.Instance.Dirty = true;
        }
        public bool Flash(PlayerControllerB player) {
            // A flash kills any Plaga that has emerged, and a crawler at any time. It returns
            // false when there is no Plaga or it is still emerging.
            if (Plaga == PlagaForm.None || (Plaga != PlagaForm.Crawler && Plugin.Now < PlagaAt)) return false;
            if (player != null) LootOwner = player;
            hitPoints.Hit(float.MaxValue);
            Enemy.enemyHP = 0;
            DiePlaga(true, Plugin.Now, true);
            return true;
        }
    }
}
