/*
 * Handles an enemy climbing ladders, its NavMeshAgent movement, and a separate heavy-health mode
 * that finds targets by sound. TryLadder runs at most once per half-second scan window, and only
 * while the target stands higher. It walks the enemy to a suitable ladder, then claims it in the
 * shared ladderOwners table and switches to the mount state. TickLadder then drives the transform
 * directly through mount, climb and top phases, or through a root-motion fall with landing damage.
 * Move wraps the agent with replan throttles, retry backoff and stall detection. The Garrador
 * methods set up that mode, turn footsteps and hits into heard noises, and apply weighted damage
 * and staggers.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using Object = UnityEngine.Object;

namespace RE4Ganados {
    public sealed partial class GanadoBrain {
        /// <summary>
        /// Returns true when it either started walking toward a ladder bottom or began mounting, so
        /// the caller knows movement was issued this tick.
        /// </summary>
        bool TryLadder(double now) {
            if (Enemy.TestPlaga != 0 || Target == null || now < ladderScanAt) return false;
            ladderScanAt = now + 0.5;
            // Drops claims whose ladder was destroyed or whose owner is gone or no longer on a
            // ladder. ToArray is needed because the dictionary cannot be changed while it is being
            // enumerated.
            foreach (var stale in ladderOwners.Keys.Where(k => k == null || ladderOwners[k].Enemy == null || !ladderOwners[k].OnLadder).ToArray()) ladderOwners.Remove(stale);
            float s = Plugin.Instance.ModelScale(Enemy.NetworkObjectId), unit = 0.001f * s;
            // unit is 0.001 * s, so this ratio is the height gap in thousandths of a model unit.
            // The check passes only when the target is at least s units above. For example, with s
            // = 1.5 the target must be 1.5 or more higher.
            if ((LastSeen.y - Enemy.transform.position.y) / unit < 1000f) return false;
            // When the navigation budget refuses the work, the scan time is reset to now, so the
            // next tick retries instead of waiting another half second.
            if (!PerformanceWork.Navigation()) { ladderScanAt = now; return false; }
            using var search = new PerformanceSample("ladder route search");

            // Candidates are tried nearest bottom first, and the first one that passes every check
            // is used.
            foreach (var t in LadderCache.All().Where(t => t != null && t.isLadder && t.interactable && t.bottomOfLadderPosition != null && t.topOfLadderPosition != null).OrderBy(t => (t.bottomOfLadderPosition.position - Enemy.transform.position).sqrMagnitude)) {
                // Skips a ladder that a player is using or that another brain has already claimed.
                if (t.usingLadder || ladderOwners.TryGetValue(t, out var owner) && owner != this) continue;
                var bottom = t.bottomOfLadderPosition.position;
                var top = t.topOfLadderPosition.position;
                var ship = StartOfRound.Instance.shipInnerRoomBounds;
                // Ladders with either end inside the ship room are ignored. The 0.2 lift keeps the
                // test point off the floor surface.
                if (ship != null && (ship.bounds.Contains(bottom + Vector3.up * 0.2f) || ship.bounds.Contains(top + Vector3.up * 0.2f))) continue;
                // The ladder must rise at least 0.5, and its top must be closer to the last seen
                // target position than its bottom.
                if (top.y - bottom.y < 0.5f || Vector3.Distance(top, LastSeen) >= Vector3.Distance(bottom, LastSeen)) continue;
                // Both ends must lie within 1.5 of the agent's navmesh, because the hits are later
                // used as the climb's top target and walk target.
                if (!NavMesh.SamplePosition(bottom, out var bottomHit, 1.5f, Enemy.agent.areaMask) || !NavMesh.SamplePosition(top, out var topHit, 1.5f, Enemy.agent.areaMask)) continue;
                var bottomDelta = bottom - Enemy.transform.position;
                float facing = Vector3.Dot(Enemy.transform.forward, bottomDelta.normalized);
                var side = t.transform.InverseTransformDirection(Enemy.transform.position - bottom);
                // The height gap, distance, facing and side offsets (measured in the ladder's
                // local frame) are all given to CanLadder in thousandths of a model unit, the same
                // scale as the height check above.
                if (!OriginalCombatRules.CanLadder((LastSeen.y - Enemy.transform.position.y) / unit, bottomDelta.magnitude / unit, facing, side.x / unit, -side.z / unit, true)) continue;
                // Requires a clear line at about chest height (0.7) from the enemy to the ladder
                // bottom.
                if (Physics.Linecast(Enemy.transform.position + Vector3.up * 0.7f, bottom + Vector3.up * 0.7f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
                // If the enemy is still more than 0.65 from the navmesh bottom point, it walks
                // there at speed 1.25 and returns. Mounting happens on a later scan, once it is
                // close enough.
                if (Vector3.Distance(Enemy.transform.position, bottomHit.position) > 0.65f) {
                    Set(GanadoState.Walk, now); Move(bottomHit.position, 1.25f, now); return true;
                }
                // The agent is disabled so TickLadder can set the transform directly. ready =
                // false makes Move refuse to run until the enemy is back on the navmesh.
                ladder = t; ladderOwners[t] = this; ladderBottom = bottomHit.position; ladderTop = topHit.position; Stop();
                Enemy.agent.enabled = false; ready = false; var axis = (t.ladderPlayerPositionNode != null ? t.ladderPlayerPositionNode.forward : t.transform.forward); axis.y = 0;
                if (axis.sqrMagnitude > 0.001f) Enemy.transform.rotation = Quaternion.LookRotation(axis);
                // Variant 2 marks a near-vertical ladder, where the climb direction's dot with up
                // exceeds 0.95; any steeper-angled ladder uses 0.
                Variant = Math.Abs(Vector3.Dot((top - bottom).normalized, Vector3.up)) > 0.95f ? 2 : 0;
                // ladderBottom is replaced by the enemy's actual start position, so the mount
                // phase lerps from where it really stands. Example: with climbHeight 4, mountRise
                // is min(0.25, 0.6) = 0.25 and topRise is min(0.5, 0.8) = 0.5. With climbHeight 1,
                // they are 0.15 and 0.2.
                climbStart = Enemy.transform.position; ladderBottom = climbStart; climbHeight = ladderTop.y - climbStart.y;
                mountRise = Mathf.Min(0.25f, climbHeight * 0.15f); topRise = Mathf.Min(0.5f, climbHeight * 0.2f);
                // Mount projection and middle climb share one rung axis.
                rungAxis = t.ladderHorizontalPosition != null ? t.ladderHorizontalPosition.position : bottom;
                // A horizontal anchor more than 2 away from the bottom is discarded in favour of
                // the bottom itself.
                if (Vector3.Distance(new Vector3(rungAxis.x, bottom.y, rungAxis.z), bottom) > 2f) rungAxis = bottom;
                rungAxis.y = ladderBottom.y;
                var ladderOrigin = rungAxis + Vector3.up * (1.2f * s);
                float ladderRadius = 0.32f * s;
                // Casts forward from 1.2·s high. If geometry lies within 0.32·s, the axis is
                // pulled back by the overlap. Example at s = 1: a hit at 0.12 moves it back 0.2.
                if (Physics.SphereCast(ladderOrigin, 0.08f, Enemy.transform.forward, out var ladderHit, ladderRadius, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    rungAxis -= Enemy.transform.forward * Mathf.Max(0f, ladderRadius - ladderHit.distance);
                PoseFrame = 0; Set(GanadoState.LadderMount, now); return true;
            }
            return false;
        }
        /// <summary>
        /// Vertical root displacement over the whole clip; the 0.001 factor converts the clip's
        /// thousandths into world units.
        /// </summary>
        static float RootRise(string role) {
            var track = MotionBank.Clips[role].Tracks.First(t => t.Kind == AnimKind.Root); return (track.Axes[1].At(MotionBank.Clips[role].MaxFrame) - track.Axes[1].At(0)) * 0.001f;
        }
        /// <summary>
        /// Same measure as RootRise, but only up to the clip frame reached at the given age.
        /// </summary>
        static float RootRiseAt(string role, double age) {
            var track = MotionBank.Clips[role].Tracks.First(t => t.Kind == AnimKind.Root); return (track.Axes[1].At(MotionBank.Frame(role, age, false)) - track.Axes[1].At(0)) * 0.001f;
        }
        void CancelLadder() {
            // Ownership is released only if this brain holds the claim. If the enemy is still on
            // the ladder, a fall starts from fallAge 0, and the pose override is cleared with -1.
            if (ladder != null && ladderOwners.TryGetValue(ladder, out var owner) && owner == this) ladderOwners.Remove(ladder); if (OnLadder) { falling = true; fallAge = 0; fallAt = Plugin.Now; } ladder = null; PoseFrame = -1; PoseRate = 0; }
        /// <summary>
        /// Returns true while ladder or fall logic owns the enemy's motion this tick, and false
        /// when normal behaviour should run.
        /// </summary>
        bool TickLadder(double now) {
            if (falling) {
                double t = Math.Max(0, now - fallAt); float s = Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
                var root = MotionBank.Clips["ladder_fall"].Tracks.First(x => x.Kind == AnimKind.Root);
                float oldFrame = MotionBank.Frame("ladder_fall", fallAge, false), newFrame = MotionBank.Frame("ladder_fall", t, false);
                // Moves by the clip's root-motion delta between the previous and current fall age,
                // so each tick applies only new motion. The x axis is mirrored and values are
                // scaled by 0.001·s.
                var rootStep = new Vector3(-(root.Axes[0].At(newFrame) - root.Axes[0].At(oldFrame)), root.Axes[1].At(newFrame) - root.Axes[1].At(oldFrame), root.Axes[2].At(newFrame) - root.Axes[2].At(oldFrame)) * 0.001f * s;
                // Odd variants mirror the sideways motion a second time.
                if (Variant % 2 != 0) rootStep.x = -rootStep.x;
                // After the clip ends, the body sinks a further 30·s per second past the end.
                // Max(fallAge, fallSpan) counts only time not yet applied. Example: span 1,
                // fallAge 1.2, t 1.25 gives 0.05·30 = 1.5·s down.
                double fallSpan = MotionBank.Duration("ladder_fall"); if (t > fallSpan) rootStep.y -= (float)(t - Math.Max(fallAge, fallSpan)) * 30f * s;
                var world = Enemy.transform.TransformDirection(rootStep); fallAge = t;
                var horizontal = new Vector3(world.x, 0, world.z);
                // Horizontal travel is clipped at walls, keeping a 0.02 gap.
                if (horizontal.sqrMagnitude > 0.000001f && Physics.SphereCast(Enemy.transform.position + Vector3.up * 0.4f, 0.2f, horizontal.normalized, out var wall, horizontal.magnitude, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) horizontal = horizontal.normalized * Mathf.Max(0, wall.distance - 0.02f);
                Enemy.transform.position += horizontal;
                float drop = Mathf.Max(0, -world.y);
                // The ground is looked for only while sequence event 4 is active or after the
                // clip; before that, the body moves freely.
                if (MotionBank.Sequences["ladder_fall"].Active(t, 4) || t >= fallSpan) {
                    // The downward cast covers this tick's drop plus a 0.35 margin, so fast
                    // descents still find the floor.
                    if (Physics.SphereCast(Enemy.transform.position + Vector3.up * 0.3f, 0.2f, Vector3.down, out var hit, drop + 0.35f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) {
                        Enemy.transform.position = hit.point; falling = false;
                        if (Enemy.isEnemyDead) Set(GanadoState.DeadBack, now);
                        // The agent comes back only if navmesh lies within 1.5 of the landing
                        // point; otherwise ready stays false.
                        if (NavMesh.SamplePosition(hit.point, out var onMesh, 1.5f, -1)) { Enemy.agent.enabled = true; Enemy.agent.Warp(onMesh.position); ready = true; }
                        if (!Enemy.isEnemyDead) {
                            double flatEnd = MotionBank.Sequences["ladder_fall"].FirstEvent(4);
                            // 50 damage per 1/30 s frame of falling past event 4, plus one.
                            // Example: 0.1 s past gives (3 + 1)·50 = 200. Landing before that
                            // event gives 0.
                            float realFallDamage = (float)Math.Max(0, Math.Floor((t - flatEnd) * 30) + 1) * 50;
                            hitPoints.Hit(OriginalWeaponDamage.ToHealth((int)realFallDamage, GameplayBridge.HealthMultiplier)); Enemy.enemyHP = Mathf.CeilToInt(hitPoints.Remaining);
                            if (HitPoints <= 0) { Set(GanadoState.DeadBlownBack, now); Plugin.Instance.OnDeath(this); Enemy.KillEnemyOnOwnerClient(false); }
                            else Set(GanadoState.LadderLand, now);
                        }
                    } else MoveVertically(world.y);
                } else MoveVertically(world.y);
                // A body that falls below -99·s is finished off with a large blast hit.
                if (Enemy.transform.position.y < -99f * s && !Enemy.isEnemyDead) Hit(10000, null, HitRegion.Body, false, false, ImpactKind.Blast, null, false, -1, -1f, null);
                void MoveVertically(float y) => Enemy.transform.position += Vector3.up * y;
                return true;
            }
            if (!OnLadder) return false;
            // Losing the ladder, being stunned or dying aborts the climb. Living enemies enter the
            // fall state.
            if (ladder == null || !ladder.gameObject.activeInHierarchy || Enemy.stunNormalizedTimer > 0 || Enemy.isEnemyDead) { CancelLadder(); if (!Enemy.isEnemyDead) Set(GanadoState.LadderFall, now); return true; }
            Stop(); double age = Math.Max(0, now - Started); float scale = Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
            string clip = GanadoRules.Clip(State, Variant); float length = MotionBank.Duration(clip);
            if (State == GanadoState.LadderClimb) {
                // rise advances 1.15 units per second, capped at ladderRemaining. The pose loops
                // the clip once per nominalRoot of rise. Example: nominalRoot 0.6 and rise 0.9
                // give 1.5 cycles, so the pose sits at half MaxFrame.
                float nominalRoot = Mathf.Max(0.3f, RootRise("ladder_player") * scale), rise = Mathf.Min(ladderRemaining, (float)age * 1.15f);
                PoseFrame = rise / nominalRoot * MotionBank.Clips[clip].MaxFrame % Math.Max(1, MotionBank.Clips[clip].MaxFrame); PoseRate = 1.15f / nominalRoot * MotionBank.Clips[clip].MaxFrame;
                float nativeRise = mountRise + rise;
                // Height is set absolutely from ladderBottom, while the horizontal position stays
                // pinned to the rung axis.
                Enemy.transform.position = new Vector3(rungAxis.x, ladderBottom.y + nativeRise, rungAxis.z);
                if (rise >= ladderRemaining) { climbStart = Enemy.transform.position; PoseFrame = 0; Set(GanadoState.LadderTop, now); }
            } else {
                // Mount and top phases run for exactly the clip length, and progress drives both
                // the pose and a position lerp.
                float progress = Mathf.Clamp01((float)(age / Math.Max(0.001, length)));
                PoseFrame = progress * MotionBank.Clips[clip].MaxFrame;
                PoseRate = MotionBank.Clips[clip].MaxFrame / Mathf.Max(0.001f, length);
                var mounted = rungAxis + Vector3.up * mountRise;
                // The top phase starts topRise below the top on the rung axis and ends at
                // ladderTop.
                var landInterior = new Vector3(rungAxis.x, ladderTop.y - topRise, rungAxis.z);
                Enemy.transform.position = State == GanadoState.LadderMount ? Vector3.Lerp(ladderBottom, mounted, progress) : Vector3.Lerp(landInterior, ladderTop, progress);
                if (age >= length) {
                    // Finishing the mount computes the climb span left. Example: 4 − 0.25 − 0.5 =
                    // 3.25, floored at 0.01. Finishing the top releases the ladder and warps the
                    // agent; a failed warp turns into a fall. NextAttack delays attacks by 0.5.
                    if (State == GanadoState.LadderMount) { climbStart = Enemy.transform.position; ladderRemaining = Mathf.Max(0.01f, climbHeight - mountRise - topRise); PoseFrame = 0; Set(GanadoState.LadderClimb, now); }
                    else { var exit = ladderTop; ladderOwners.Remove(ladder); ladder = null; PoseFrame = -1; PoseRate = 0; Enemy.transform.position = exit; Enemy.agent.enabled = true; if (!Enemy.agent.Warp(exit)) { falling = true; fallAt = now; fallAge = 0; Set(GanadoState.LadderFall, now); return true; } ready = Enemy.agent.isOnNavMesh; NextAttack = now + 0.5; Set(GanadoState.Walk, now); }
                }
            }
            // Dirty is set after every ladder tick that moved the enemy.
            Plugin.Instance.Dirty = true; return true;
        }
        /// <summary>
        /// Returns true only while the agent is actively moving along a route. Every refusal path
        /// stops the agent first.
        /// </summary>
        bool Move(Vector3 target, float speed, double now) {
            if (!ready) { navigationRoute = false; return false; }
            var agent = Enemy.agent; var offset = target - Enemy.transform.position; float targetVertical = Math.Abs(offset.y);
            offset.y = 0f;
            // Within 0.35 horizontally and under 0.75 vertically, the goal counts as reached, so
            // the enemy just turns toward it.
            if (offset.sqrMagnitude <= 0.35f * 0.35f && targetVertical < 0.75f) {
                Stop();
                Face(target, 210f);
                return false;
            }
            // A pending retry backoff is cancelled when the goal shifts more than 1 vertically or
            // more than 2 overall (squared 4).
            if (Math.Abs((target - navigationRetryGoal).y) > 1f || (target - navigationRetryGoal).sqrMagnitude > 4f) navigationRetryAt = 0;
            if (now < navigationRetryAt) { Stop(); return false; }
            // A vertical goal change drops the route entirely, while a horizontal shift of over 2
            // only forces an immediate replan.
            if (!navigationRoute || Math.Abs((target - navigationGoal).y) > 1f) { navigationRoute = false; routeAt = 0; }
            else if ((target - navigationGoal).sqrMagnitude > 4f) routeAt = 0;
            // Replans at most every 0.35 s, unless the agent lost its path.
            if (now >= routeAt || !agent.hasPath) {
                if (!PerformanceWork.Navigation()) {
                    // Without navigation budget, an existing route is kept, and the agent only
                    // stops if it has none.
                    if (!navigationRoute || !agent.hasPath) { Stop(); return false; }
                } else using (var pathfinding = new PerformanceSample("pathfinding")) {
                    routeAt = now + 0.35;
                    bool sampled = NavMesh.SamplePosition(target, out var destination, 0.75f, agent.areaMask);
                    // If the goal is not near the navmesh, it retries from the floor found up to 3
                    // below the goal.
                    if (!sampled && Physics.Raycast(target + Vector3.up * 0.1f, Vector3.down, out var floor, 3f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) sampled = NavMesh.SamplePosition(floor.point + Vector3.up * 0.05f, out destination, 0.75f, agent.areaMask);
                    bool calculated = sampled && agent.CalculatePath(destination.position, path) && path.status != NavMeshPathStatus.PathInvalid;
                    var points = calculated ? path.corners : Array.Empty<Vector3>();
                    // Failure backs off for 0.75 s for this goal.
                    if (!calculated || points.Length == 0) { navigationRoute = false; navigationRetryGoal = target; navigationRetryAt = now + 0.75; agent.ResetPath(); Stop(); return false; }
                    var terminal = points[points.Length - 1] - Enemy.transform.position; float precisionVertical = Math.Abs(terminal.y); terminal.y = 0;
                    // A path that ends within 0.2 of the enemy gains nothing, so it is treated as
                    // arrival with a 0.35 s backoff.
                    if (terminal.sqrMagnitude <= 0.20f * 0.20f && precisionVertical < 0.75f) { navigationRetryGoal = target; navigationRetryAt = now + 0.35; navigationRoute = false; agent.ResetPath(); Stop(); Face(target, 210f); return false; }
                    if (!agent.SetPath(path)) { navigationRoute = false; navigationRetryGoal = target; navigationRetryAt = now + 0.75; agent.ResetPath(); Stop(); return false; }
                    navigationGoal = target; navigationRoute = true;
                }
            }
            if (!navigationRoute || !agent.hasPath) { Stop(); return false; }
            // Stall check: less than 0.15 of movement in 1.25 s at speed over 0.2 drops the route
            // and retries after 0.1 s.
            if (navigationProgressAt < 0) { navigationProgressAt = now; navigationProgressPosition = Enemy.transform.position; }
            else if (Vector3.Distance(Enemy.transform.position, navigationProgressPosition) > 0.15f) { navigationProgressAt = now; navigationProgressPosition = Enemy.transform.position; }
            else if (now - navigationProgressAt >= 1.25 && speed > 0.2f) { navigationRoute = false; navigationRetryGoal = target; navigationRetryAt = now + 0.1; routeAt = 0; agent.ResetPath(); Stop(); return false; }
            agent.speed = speed; agent.isStopped = false;
            // Faces the agent's next steering corner rather than the final target.
            var heading = agent.steeringTarget - Enemy.transform.position; heading.y = 0;
            if (heading.sqrMagnitude > 0.01f) Face(Enemy.transform.position + heading, 210f);
            return true;
        }

        void InitializeGarrador() {
            State = GanadoState.GarradorIdle; garradorCombatAt = Plugin.Now;
            Variant = 0; garradorSteps = new Dictionary<PlayerControllerB, Vector3>();
            // The mode's health is 4000 native damage converted through the shared health
            // multiplier.
            hitPoints = new HealthPool(OriginalWeaponDamage.ToHealth(4000, GameplayBridge.HealthMultiplier));
            Enemy.enemyHP = Mathf.CeilToInt(hitPoints.Remaining);
        }
        public void HearGarrador(Vector3 point, float loudness, double now) {
            // Non-finite points are rejected before any distance or physics query.
            if (Enemy.isEnemyDead || !float.IsFinite(point.x) || !float.IsFinite(point.y) || !float.IsFinite(point.z)) return;
            var round = StartOfRound.Instance; if (round == null || round.inShipPhase || round.shipIsLeaving) return;
            var ship = round.shipInnerRoomBounds; if (ship != null && ship.bounds.Contains(point)) return;
            var origin = Enemy.transform.position;
            float distance = Vector3.Distance(origin, point), vertical = Mathf.Abs(point.y - origin.y);
            // Sounds are ignored beyond 22 away, beyond 2.7 vertically, or at zero loudness.
            if (loudness <= 0 || distance > 22f || vertical > 2.7f) return;
            bool clear = !Physics.Linecast(origin + Vector3.up, point + Vector3.up, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
            float value = GarradorRules.Audibility(loudness, distance, vertical, clear);
            // Within 0.65 s of the last heard sound, new sounds under 80% of its audibility are
            // ignored, so a louder noise can still override.
            if (value <= 0 || now - garradorHeardAt < 0.65 && value < garradorNoise * 0.8f) return;
            // A heard noise becomes the pursuit point and keeps the enemy alert for 5 s.
            garradorNoise = value; garradorHeardAt = now; LastSeen = point; garradorHasSound = true; garradorFoundUntil = now + 5;
        }
        void SampleGarradorSteps(StartOfRound round, double now) {
            if (now < garradorSampleAt) return;
            // interval is the real time since the previous sample, because that sample was taken
            // 0.16 before the stored due time.
            double interval = now - garradorSampleAt + 0.16; garradorSampleAt = now + 0.16;
            foreach (var player in CompanionTargets.Players(round)) {
                // Ineligible, driving or climbing players lose their stored position, so they
                // produce no jump when they return.
                if (player == null || !Eligible(player) || player.inVehicleAnimation || player.isClimbingLadder) { if (player != null) garradorSteps.Remove(player); continue; }
                Vector3 point = player.transform.position;
                // Only intervals between 0.1 and 0.45 s are used, so paused or bursty ticks do not
                // produce false speeds.
                if (garradorSteps.TryGetValue(player, out var previous) && interval >= 0.1 && interval <= 0.45) {
                    var delta = point - previous; float vertical = Mathf.Abs(delta.y); delta.y = 0;
                    // Steps must be under 0.45 vertical and under 5 horizontal (squared 25). Speed
                    // per second, crouching and sprinting set the loudness.
                    if (vertical < 0.45f && delta.sqrMagnitude < 25) { float loudness = GarradorRules.StepLoudness(delta.magnitude / (float)interval, player.isCrouching, player.isSprinting); if (loudness > 0) HearGarrador(point, loudness, now); }
                }
                garradorSteps[player] = point;
            }
        }
        void HitGarrador(float force, PlayerControllerB player, HitRegion region, ImpactKind kind, Vector3? source, Vector3? impactPoint, int nativeWeapon) {
            // Native weapon hits are rate-limited by a per-weapon wait; further hits during that
            // wait are dropped.
            if (nativeWeapon >= 0) { if (Plugin.Now < garradorDamageUntil) return; garradorDamageUntil = Plugin.Now + GarradorHitRules.DamageWait(nativeWeapon); }
            var from = source ?? (player != null ? player.transform.position : Enemy.transform.position);
            var local = Enemy.transform.InverseTransformPoint(from);
            // Counts as behind when the source is more than 0.35 back, with its depth exceeding
            // 0.55 times its side offset.
            bool behind = local.z < -0.35f && -local.z > Mathf.Abs(local.x) * 0.55f;
            int exactPart = Plugin.Instance.GarradorPart(Enemy.NetworkObjectId, impactPoint, region);
            bool headHit = exactPart == 37;
            // Other hits: blasts take full force, head hits double it, armored parts take 1/32,
            // and everything else takes 1/8.
            if (nativeWeapon < 0) force *= kind == ImpactKind.Blast ? 1f : headHit ? 2.0f : GarradorWeaponDamage.Armored(exactPart) ? 0.25f * 0.125f : 0.125f;
            if (Eligible(player)) LootOwner = player;
            if (hitPoints.Hit(force)) { Enemy.enemyHP = 0; Set(GanadoState.Dead, Plugin.Now); Stop(); Plugin.Instance.OnDeath(this); Enemy.KillEnemyOnOwnerClient(false); return; }
            Enemy.enemyHP = Mathf.CeilToInt(hitPoints.Remaining); Plugin.Instance.Dirty = true; HearGarrador(from, kind == ImpactKind.Blast ? 1f : 0.66f, Plugin.Now);
            if (GarradorHitRules.Flinch(nativeWeapon, exactPart, kind, UnityEngine.Random.Range(0, 4), UnityEngine.Random.Range(0, 4)) && State != GanadoState.GarradorStagger && State != GanadoState.GarradorFatal) {
                garradorFoundUntil = Plugin.Now + 15;
                // Only the low four bits of Variant are replaced, with 0 for head, 4 for behind
                // and 3 otherwise; higher bits are kept.
                Variant = Variant & ~15 | (headHit ? 0 : behind ? 4 : 3); Set(GanadoState.GarradorStagger, Plugin.Now); Stop();
            }
        }
    }
}
