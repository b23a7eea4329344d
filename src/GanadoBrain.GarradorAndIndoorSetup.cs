/*
 * Drives one Garrador-type enemy each tick and sets up the indoor enemy pools and their damage
 * entry points. TickGarrador runs a state machine of idle, investigate, windup, charge, stagger,
 * recover and fatal states. The low four bits of Variant hold the chosen action that
 * GarradorRules.Action reads back, and higher bits carry extra flags. Started and previousAge time
 * the current clip, so hit windows are checked over the span between two ticks. The indoor half
 * seeds Anatomy, health and timers in InitializeIndoor, and the public Burn/Flash/Sever/Weak
 * methods then mutate that state and route damage through HitIndoor.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace RE4Ganados;

public sealed partial class GanadoBrain
{
    /// <summary>
    /// Runs once per tick with the current time. The order of the early exits matters: death beats
    /// ship phase, ship phase beats everything, and the fatal capture runs before the navmesh check
    /// so a grab in progress finishes even off-mesh.
    /// </summary>
    private void TickGarrador(double now)
    {
        StartOfRound round = StartOfRound.Instance;
        NavMeshAgent agent = Enemy.agent;
        if (round == null || agent == null) return;
        CheckVictim(now);
        // Cached for the whole tick; the branches below check it before calling agent.Move.
        ready = agent.enabled && agent.isOnNavMesh;
        if (Enemy.isEnemyDead || State == GanadoState.Dead)
        {
            Target = null;
            Set(GanadoState.Dead, now);
            Stop();
            return;
        }
        // While the ship is landed or leaving, all hunting memory is dropped so the enemy starts
        // fresh next round.
        if (round.inShipPhase || round.shipIsLeaving)
        {
            Stop();
            Target = null;
            garradorHasSound = false;
            garradorSteps.Clear();
            Set(GanadoState.GarradorIdle, now);
            return;
        }
        // The elapsed time is floored at zero so a clock step backwards never advances combat
        // timers negatively.
        garradorCombat.Advance(Math.Max(0, now - garradorCombatAt), now <= garradorFoundUntil);
        garradorCombatAt = now;
        double age = now - Started;
        int flags = Variant;
        bool charging = State == GanadoState.GarradorCharge;
        if (State == GanadoState.GarradorWindup)
        {
            int windup = GarradorRules.Action(Variant);
            // Actions 4 and 5 count as charging after a third of a second. Action 1 counts only
            // once the ready clip reaches frame 15. All other actions count at once.
            charging = windup is 4 or 5 ? age >= 1 / 3.0
                : windup != 1 || MotionBank.Frame("garrador_ready", age, false) >= 15f;
        }
        // Bits 16 and 32 of Variant are raised together while charging; stagger clears both, and
        // the fatal state toggles bit 32 around FatalAt.
        if (charging) flags |= 48;
        if (State == GanadoState.GarradorStagger) flags &= ~48;
        if (State == GanadoState.GarradorFatal) flags = age < GarradorRules.FatalAt ? flags & ~32 : flags | 32;
        // Plugin.Instance.Dirty is raised only when the flags actually changed, not on every tick.
        if (flags != Variant)
        {
            Variant = flags;
            Plugin.Instance.Dirty = true;
        }
        if (State == GanadoState.GarradorFatal)
        {
            Stop();
            // Before the kill lands, losing eligibility cancels the capture; after garradorKilled
            // is set, the hold plays out regardless of the target's state.
            if (Target == null || !garradorKilled && !Eligible(Target))
            {
                Target = null;
                Set(GanadoState.GarradorIdle, now);
                return;
            }
            Plugin.Instance.ReserveSawCapture(this, now);
            // Frame-rate independent easing toward the hold point: at 30 fps the factor is 1 - 0.8
            // = 0.2, so a fifth of the remaining offset is applied per frame. Each move is capped
            // at 0.3 units. The offset is reduced even when the agent cannot move.
            Vector3 pull = garradorAdjustment * (1f - MathF.Pow(0.8f, Time.deltaTime * 30f));
            if (ready) Enemy.agent.Move(Vector3.ClampMagnitude(pull, 0.3f));
            garradorAdjustment -= pull;
            // garradorKilled makes FatalHold fire exactly once per capture.
            if (!garradorKilled && age >= GarradorRules.FatalAt)
            {
                garradorKilled = true;
                Plugin.Instance.FatalHold(this, Target, CauseOfDeath.Mauling);
            }
            // Ends after the longer of 130 frames at 30 fps (about 4.33 s) and the fatal clip's
            // length.
            if (age >= Math.Max(130 / 30.0, MotionBank.Duration("garrador_fatal")))
            {
                Target = null;
                Set(GanadoState.GarradorIdle, now);
            }
            return;
        }
        if (!ready)
        {
            // Off-mesh recovery is retried at most every 2 seconds: snap to a navmesh point within
            // 1.25 units, and if Warp fails disable the agent again so the next tick stays on the
            // fallback path.
            if (now >= routeAt)
            {
                routeAt = now + 2;
                if (NavMesh.SamplePosition(Enemy.transform.position, out NavMeshHit hit, 1.25f, NavMesh.AllAreas))
                {
                    agent.enabled = true;
                    if (!agent.Warp(hit.position)) agent.enabled = false;
                }
            }
            GarradorWithoutNavigation(now, age);
            return;
        }
        // The stun timer counts down here and is floored at -1 rather than running unbounded
        // negative.
        Enemy.stunNormalizedTimer = Mathf.Max(-1f, Enemy.stunNormalizedTimer - Time.deltaTime);
        SampleGarradorSteps(round, now);
        // Recomputed after SampleGarradorSteps so the branches below use a value taken after that
        // call.
        age = now - Started;
        if (Enemy.stunNormalizedTimer > 0f || Enemy.stunnedIndefinitely > 0)
        {
            Set(GanadoState.GarradorStagger, now);
            Stop();
            return;
        }
        if (State == GanadoState.GarradorStagger)
        {
            Stop();
            int hurt = GarradorRules.Action(Variant);
            // Action 0 plays the weak reaction, action 3 the front-facing one, and any other
            // action the generic hurt clip.
            string clip = hurt == 0 ? "garrador_weak" : hurt == 3 ? "garrador_hurt_front" : "garrador_hurt";
            if (age >= MotionBank.Duration(clip)) Set(GanadoState.GarradorIdle, now);
            return;
        }
        if (State == GanadoState.GarradorRecover)
        {
            Stop();
            if (age >= MotionBank.Duration("garrador_stuck"))
            {
                // After freeing itself, a still-fresh sound sends the enemy into a pull-only
                // pullout instead of idle.
                if (garradorHasSound && now - garradorHeardAt <= GarradorRules.Memory)
                {
                    BeginGarradorPullout(now);
                    return;
                }
                Set(GanadoState.GarradorIdle, now);
            }
            return;
        }
        if (State == GanadoState.GarradorWindup)
        {
            int action = GarradorRules.Action(Variant);
            if (action is 4 or 5)
            {
                Stop();
                GarradorPullout(now, age);
                return;
            }
            if (action == 3)
            {
                GarradorWalkAttack(round, now, age);
                return;
            }
            Stop();
            // Only the ready action keeps turning toward LastSeen during the windup.
            if (action == 1) Face(LastSeen, 675f);
            if (action is 0 or 2)
            {
                bool overhead = action == 2;
                string clip = overhead ? "garrador_overhead" : "garrador_swipe";
                // The hit window is tested over the span from previousAge to age, so a contact
                // frame skipped by a long tick is still caught; garradorHit limits each swing to
                // one hit.
                if (!garradorHit && MotionBank.Sequences.TryGetValue(clip, out MotionSequence sequence) &&
                    GarradorCombat.Window(sequence, previousAge, age, overhead ? (byte)1 : (byte)3, false, out double hitAge))
                {
                    foreach (PlayerControllerB player in CompanionTargets.Players(round))
                    {
                        if (!Eligible(player) || !Clear(player) || Plugin.Instance.Grabbed(player)) continue;
                        Vector3 toPlayer = player.transform.position - Enemy.transform.position;
                        bool leftHand = action == 0 && GarradorCombat.LeftHand(sequence, hitAge, false);
                        if (!Plugin.Instance.GarradorClawContact(this, player, clip, hitAge, leftHand)) continue;
                        // An overhead claw that would bring the player to zero or below (after
                        // IncomingDamage adjusts the base 36) becomes a capture instead of
                        // ordinary damage.
                        if (overhead && player.health <= GameplayBridge.IncomingDamage(player, 36) &&
                            !Plugin.Instance.Grabbed(player))
                        {
                            Target = LootOwner = player;
                            garradorKilled = false;
                            Vector3 flat = toPlayer;
                            flat.y = 0f;
                            // Turns flat toward the victim first, because TransformPoint below
                            // uses the new rotation to place the hold point.
                            if (flat.sqrMagnitude > 0.001f) Enemy.transform.rotation = UnityEngine.Quaternion.LookRotation(flat);
                            System.Numerics.Vector3 offset = GarradorRules.CaptureOffset;
                            Vector3 hold = Enemy.transform.TransformPoint(new Vector3(offset.X, 0f, offset.Z) *
                                Plugin.Instance.ModelScale(Enemy.NetworkObjectId));
                            // Only half the horizontal gap is stored; the fatal branch eases it in
                            // over later ticks.
                            garradorAdjustment = (player.transform.position - hold) * 0.5f;
                            garradorAdjustment.y = 0f;
                            Set(GanadoState.GarradorFatal, now);
                            Plugin.Instance.SawCatch(this, player);
                            return;
                        }
                        // Ordinary hit path: fixed damage, a victim reaction only for the swipe
                        // (action 0), a 30-tick combat wait, and the break stops the swing at the
                        // first player struck.
                        Plugin.Instance.DogDamage(this, player, 36);
                        if (action == 0) GarradorVictim(now, player);
                        garradorCombat.Wait(30);
                        garradorHit = true;
                        break;
                    }
                }
                // The overhead also checks a wall window; once the claw sticks, reaching window 4
                // switches to action 1 and the recover state.
                if (overhead && MotionBank.Sequences.TryGetValue(clip, out MotionSequence wallSequence))
                {
                    if (!garradorWall && GarradorCombat.Window(wallSequence, previousAge, age, 2, false, out double wallAge))
                        garradorWall = Plugin.Instance.GarradorClawWall(this, wallAge);
                    if (garradorWall && (wallSequence.Active(age, 4) || wallSequence.Crossed(previousAge, age, 4)))
                    {
                        Variant = Variant & ~15 | 1;
                        Set(GanadoState.GarradorRecover, now);
                        return;
                    }
                }
                // Stored only after every window test above so the next tick resumes from this
                // age.
                previousAge = age;
                if (age >= MotionBank.Duration(clip))
                {
                    // At clip end, a landed hit adds a further 15-tick wait; a stuck overhead goes
                    // to recover with action 1, otherwise the action resets to 0 and the enemy
                    // idles.
                    if (garradorHit) garradorCombat.Wait(15);
                    bool stuck = overhead && garradorWall;
                    Variant = Variant & ~15 | (stuck ? 1 : 0);
                    Set(stuck ? GanadoState.GarradorRecover : GanadoState.GarradorIdle, now);
                }
                return;
            }
            // Reached by the ready action. After 8/3 s (80 frames at 30 fps) a player already in
            // front cuts the run-up short and goes straight to the overhead.
            if (age >= 8 / 3.0 && GarradorPlayerAhead(round, Plugin.Instance.ModelScale(Enemy.NetworkObjectId)))
            {
                FinishGarradorCharge(now);
                return;
            }
            // When the ready clip ends without a player ahead, the charge starts from a cleared
            // path with steering enabled and the blocked counter reset.
            if (age >= MotionBank.Duration("garrador_ready"))
            {
                agent.ResetPath();
                agent.isStopped = false;
                garradorChargeBlockedTicks = 0;
                garradorChargeSteer = true;
                Set(GanadoState.GarradorCharge, now);
            }
            return;
        }
        if (State == GanadoState.GarradorCharge)
        {
            GarradorCharge(round, now);
            return;
        }
        // Sound memory drives everything below: distances and height are divided by model scale so
        // selection rules work in unscaled units.
        if (garradorHasSound && now - garradorHeardAt <= GarradorRules.Memory)
        {
            Vector3 toSound = LastSeen - Enemy.transform.position;
            float rise = Mathf.Abs(toSound.y);
            toSound.y = 0f;
            float flatDistance = toSound.magnitude;
            float scale = Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
            // Line of sight is tested one unit above both points against level colliders only.
            bool open = !Physics.Linecast(Enemy.transform.position + Vector3.up, LastSeen + Vector3.up,
                round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
            int attack = garradorCombat.Select(Vector3.Distance(LastSeen, Enemy.transform.position) / scale,
                flatDistance / scale, rise / scale, Vector3.Dot(Enemy.transform.forward, toSound.normalized), open,
                now <= garradorFoundUntil, () => UnityEngine.Random.Range(0, 256), false);
            if (attack != 0)
            {
                Stop();
                garradorChargeAxis = flatDistance > 0.01f ? toSound / flatDistance : Enemy.transform.forward;
                Enemy.transform.rotation = UnityEngine.Quaternion.LookRotation(garradorChargeAxis);
                garradorHit = false;
                // Selection result 3 maps to the walking attack, 2 to the swipe (action 0) and 1
                // to the ready/charge action.
                Variant = Variant & ~15 | (attack == 3 ? 3 : attack == 2 ? 0 : 1);
                if (attack == 1) garradorCombat.BeginCritical();
                if (attack == 3)
                {
                    // Random.Range(0, 256) % 5 + 10 gives 10 to 14 control ticks for the walking
                    // attack.
                    garradorWalkTicks = UnityEngine.Random.Range(0, 256) % 5 + 10;
                    // Unless both charge bits (48) are already raised, the walking attack is
                    // preceded by a pullout (action 4), which later chains into action 3.
                    if ((Variant & 48) != 48) Variant = Variant & ~15 | 4;
                }
                Set(GanadoState.GarradorWindup, now);
                return;
            }
            Set(GanadoState.GarradorInvestigate, now);
            // No attack chosen: walk toward the sound at patrol speed, and let the plugin handle
            // doors when Move reports true.
            if (Move(LastSeen, GarradorRules.PatrolSpeed, now)) Plugin.Instance.IndoorDoor(Enemy);
            return;
        }
        // Memory expired or no sound heard: forget it and idle in place.
        garradorHasSound = false;
        Stop();
        Set(GanadoState.GarradorIdle, now);
    }

    /// <summary>
    /// True if any eligible, unobstructed player falls inside the charge's forward test, evaluated
    /// in the enemy's local space divided by model scale.
    /// </summary>
    private bool GarradorPlayerAhead(StartOfRound round, float scale)
    {
        foreach (PlayerControllerB player in CompanionTargets.Players(round))
        {
            if (!Eligible(player) || !Clear(player)) continue;
            Vector3 local = Enemy.transform.InverseTransformPoint(player.transform.position) / scale;
            if (GarradorChargeRules.Ahead(local.x, local.y, local.z)) return true;
        }
        return false;
    }

    /// <summary>
    /// Ends a charge or run-up by switching to the overhead action (2) with fresh hit and wall
    /// flags. If already in windup, timing is restarted directly rather than calling Set for the
    /// same state; previousAge is set just below zero so the first tick's window span includes time
    /// zero.
    /// </summary>
    private void FinishGarradorCharge(double now)
    {
        Stop();
        garradorWall = false;
        garradorHit = false;
        Variant = Variant & ~15 | 2;
        if (State == GanadoState.GarradorWindup)
        {
            Started = now;
            previousAge = -0.001;
            Plugin.Instance.Dirty = true;
            return;
        }
        Set(GanadoState.GarradorWindup, now);
    }

    /// <summary>
    /// Moves the enemy along the charge clip's root travel while clipping that move against
    /// geometry, the navmesh edge and player capsules, and ends the charge when blocked, facing a
    /// wall, facing a player or after 15 s.
    /// </summary>
    private void GarradorCharge(StartOfRound round, double now)
    {
        static System.Numerics.Vector3 ToNumerics(Vector3 value) => new(value.x, value.y, value.z);

        float scale = Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
        double age = Math.Max(0, now - Started);
        if (GarradorPlayerAhead(round, scale) || age > 15)
        {
            FinishGarradorCharge(now);
            return;
        }
        Vector3 toTarget = LastSeen - Enemy.transform.position;
        Vector3 flat = toTarget;
        flat.y = 0f;
        float facing = Vector3.Dot(Enemy.transform.forward, flat.normalized);
        // Steer receives squared distance in unscaled units plus facing, and the previous steer
        // flag so the decision can hold across ticks.
        garradorChargeSteer = GarradorChargeRules.Steer(toTarget.sqrMagnitude / (scale * scale), facing, garradorChargeSteer);
        if (garradorChargeSteer) Face(LastSeen, 84.375f);
        // Counts 30 Hz frame boundaries crossed since the last tick, clamped to 0..8. Example:
        // previousAge 0.10 (frame 3) to age 0.17 (frame 5) gives 2.
        int ticks = Math.Min(8, Math.Max(0,
            (int)Math.Floor(age * 30) - (int)Math.Floor(Math.Max(0, previousAge) * 30)));
        // Clip travel is sampled 0.1 s ahead of the charge age, and only its horizontal part is
        // used below.
        System.Numerics.Vector3 travel = GarradorCombat.Travel("garrador_charge", Math.Max(0, previousAge) + 0.1, age + 0.1);
        previousAge = age;
        Vector3 step = Enemy.transform.TransformDirection(new Vector3(travel.X, 0f, travel.Z)) * scale;
        float length = step.magnitude;
        if (length > 1e-6f)
        {
            Vector3 position = Enemy.transform.position;
            Vector3 origin = position + Vector3.up * (0.5f * scale);
            Vector3 direction = step / length;
            float reach = length;
            bool blocked = false;
            // A 0.33-radius sphere from half body height probes slightly past the step; a hit
            // trims the step to stop 0.1 short of the surface.
            if (Physics.SphereCast(origin, 0.33f, direction, out RaycastHit hit, length + 0.1f,
                    round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                reach = Mathf.Clamp(hit.distance - 0.1f, 0f, length);
                blocked = true;
            }
            // The step is further trimmed to stay 0.03 inside any navmesh edge crossed.
            if (NavMesh.Raycast(position, position + direction * reach, out NavMeshHit edge, Enemy.agent.areaMask))
            {
                reach = Mathf.Clamp(edge.distance - 0.03f, 0f, reach);
                blocked = true;
            }
            foreach (PlayerControllerB player in CompanionTargets.Players(round))
            {
                if (!Eligible(player) || !Clear(player) || player.thisController == null) continue;
                CharacterController body = player.thisController;
                Vector3 center = body.transform.TransformPoint(body.center);
                Vector3 size = body.transform.lossyScale;
                // Player capsule radius uses the larger horizontal scale; the segment half-length
                // subtracts the radius so the caps match the controller's height.
                float radius = body.radius * Mathf.Max(Mathf.Abs(size.x), Mathf.Abs(size.z));
                Vector3 half = body.transform.up * Mathf.Max(0f, body.height * Mathf.Abs(size.y) * 0.5f - radius);
                // The player radius is padded by 0.34 for the contact test, and the returned
                // fraction shortens the step to the point of contact.
                if (ProjectileRules.CapsuleContact(ToNumerics(origin), ToNumerics(origin + direction * reach),
                        ToNumerics(center - half), ToNumerics(center + half), radius + 0.34f, out float fraction))
                {
                    reach *= fraction;
                    blocked = true;
                }
            }
            if (reach > 0f) Enemy.agent.Move(direction * reach);
            // Blocked frames accumulate up to 6 and reset on any clear move; more than 5 ends the
            // charge below. A step too small to move leaves the counter unchanged.
            garradorChargeBlockedTicks = blocked ? Math.Min(6, garradorChargeBlockedTicks + ticks) : 0;
        }
        // Final wall probe at a scaled height and look-ahead distance along the current facing.
        Vector3 eye = Enemy.transform.position + Vector3.up * (GarradorChargeRules.ProbeHeight * scale);
        Vector3 ahead = eye + Enemy.transform.forward * (GarradorChargeRules.LookAhead * scale);
        if (Physics.Linecast(eye, ahead, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) ||
            GarradorPlayerAhead(round, scale) || garradorChargeBlockedTicks > 5)
            FinishGarradorCharge(now);
    }

    /// <summary>
    /// Starts a pullout marked PullOnly, choosing the turning variant (5) or straight variant (4)
    /// from how the enemy faces the sound.
    /// </summary>
    private void BeginGarradorPullout(double now)
    {
        Vector3 toSound = LastSeen - Enemy.transform.position;
        toSound.y = 0f;
        bool turn = GarradorChargeRules.TurnPullout(Vector3.Dot(Enemy.transform.forward, toSound.normalized));
        Variant = Variant & ~15 | GarradorChargeRules.PullOnly | (turn ? 5 : 4);
        Set(GanadoState.GarradorWindup, now);
    }

    /// <summary>
    /// Plays the pullout. Only the turning clip applies root motion and yaw, with yaw converted
    /// from radians to degrees and applied around world up.
    /// </summary>
    private void GarradorPullout(double now, double age)
    {
        bool turn = GarradorRules.Action(Variant) == 5;
        string clip = turn ? "garrador_pull_turn" : "garrador_recover";
        if (turn)
        {
            (System.Numerics.Vector3 motion, float yaw) = OriginalRootMotion.Step(clip, previousAge, age, false);
            if (ready)
                Enemy.agent.Move(Enemy.transform.TransformDirection(new Vector3(motion.X, 0f, motion.Z)) *
                    Plugin.Instance.ModelScale(Enemy.NetworkObjectId));
            Enemy.transform.rotation = UnityEngine.Quaternion.AngleAxis(yaw * Mathf.Rad2Deg, Vector3.up) *
                Enemy.transform.rotation;
        }
        // The turning clip may release early at window 1 instead of waiting for its full duration.
        bool released = turn && MotionBank.Sequences.TryGetValue(clip, out MotionSequence sequence) &&
            (sequence.Active(age, 1) || sequence.Crossed(previousAge, age, 1));
        previousAge = age;
        if (age < MotionBank.Duration(clip) && !released) return;
        // A pull-only pullout returns to idle. Otherwise it chains into the walking attack (action
        // 3), restarting clip timing in place within the windup state.
        if ((Variant & GarradorChargeRules.PullOnly) != 0)
        {
            Variant &= ~GarradorChargeRules.PullOnly;
            Set(GanadoState.GarradorIdle, now);
            return;
        }
        Variant = Variant & ~15 | 3;
        Started = now;
        previousAge = -0.001;
        Plugin.Instance.Dirty = true;
    }

    /// <summary>
    /// Off-mesh fallback: no movement, just timeouts so states do not stall. Charge ends after 15
    /// s, recover after the stuck clip, and windups after their clip. Action 3 maps to an empty
    /// clip name and is not ended here.
    /// </summary>
    private void GarradorWithoutNavigation(double now, double age)
    {
        if (State == GanadoState.GarradorCharge)
        {
            if (age >= 15) FinishGarradorCharge(now);
            return;
        }
        if (State == GanadoState.GarradorRecover)
        {
            if (age >= MotionBank.Duration("garrador_stuck")) Set(GanadoState.GarradorIdle, now);
            return;
        }
        if (State != GanadoState.GarradorWindup) return;
        string clip = GarradorRules.Action(Variant) switch
        {
            0 => "garrador_swipe",
            1 => "garrador_ready",
            2 => "garrador_overhead",
            4 => "garrador_recover",
            5 => "garrador_pull_turn",
            _ => ""
        };
        if (clip.Length > 0 && age >= MotionBank.Duration(clip))
        {
            Variant &= ~GarradorChargeRules.PullOnly;
            Set(GanadoState.GarradorIdle, now);
        }
    }

    /// <summary>
    /// Companion targets never get a victim reaction. The flag passed is true when the enemy lies
    /// behind the player's facing.
    /// </summary>
    private void GarradorVictim(double now, PlayerControllerB player)
    {
        if (CompanionTargets.Is(player)) return;
        BeginVictim(now, player,
            Vector3.Dot(player.transform.forward, Enemy.transform.position - player.transform.position) < 0f);
    }

    /// <summary>
    /// Steps the walking attack clip toward LastSeen, landing at most one claw hit and ending on
    /// the clip's control ticks.
    /// </summary>
    private void GarradorWalkAttack(StartOfRound round, double now, double age)
    {
        Stop();
        float scale = Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
        // Within one scaled unit the turn stops and the remaining walk ticks are zeroed, so the
        // attack ends on the next control tick.
        if (Vector3.Distance(LastSeen, Enemy.transform.position) / scale < 1f)
        {
            garradorWalkTicks = 0;
        }
        else
        {
            Vector3 toTarget = LastSeen - Enemy.transform.position;
            toTarget.y = 0f;
            Vector3 forward = Enemy.transform.forward;
            float angle = Mathf.Atan2(Vector3.Cross(forward, toTarget).y, Vector3.Dot(forward, toTarget)) * Mathf.Rad2Deg;
            // At 30 fps the blend is 0.3, so the turn rate covers 30% of the remaining angle per
            // frame, capped at 337.5.
            float blend = 1f - MathF.Pow(0.7f, Time.deltaTime * 30f);
            Face(LastSeen, Math.Min(337.5f, Math.Abs(angle) * blend / Math.Max(0.0001f, Time.deltaTime)));
        }
        System.Numerics.Vector3 travel = GarradorCombat.Travel("garrador_walk_attack", Math.Max(0, previousAge), age);
        Vector3 step = Enemy.transform.TransformDirection(new Vector3(travel.X, 0f, travel.Z)) * scale;
        if (step.sqrMagnitude > 0f)
        {
            Vector3 position = Enemy.transform.position;
            // The root-motion step is shortened to stay 0.03 inside any navmesh edge it would
            // cross.
            if (NavMesh.Raycast(position, position + step, out NavMeshHit edge, Enemy.agent.areaMask))
                step = Vector3.ClampMagnitude(step, Math.Max(0f, edge.distance - 0.03f));
            Enemy.agent.Move(step);
        }
        MotionSequence sequence = MotionBank.Sequences["garrador_walk_attack"];
        if (!garradorHit && GarradorCombat.Window(sequence, previousAge, age, 3, true, out double hitAge))
        {
            foreach (PlayerControllerB player in CompanionTargets.Players(round))
            {
                if (!Eligible(player) || !Clear(player) || Plugin.Instance.Grabbed(player)) continue;
                if (!Plugin.Instance.GarradorClawContact(this, player, "garrador_walk_attack", hitAge,
                        GarradorCombat.LeftHand(sequence, hitAge, true))) continue;
                Plugin.Instance.DogDamage(this, player, GarradorCombat.WalkingDamage);
                GarradorVictim(now, player);
                garradorHit = true;
                garradorCombat.Wait(30);
                break;
            }
        }
        // Controls reports how many control ticks the clip passed; a landed hit ends on the first
        // one, otherwise the attack ends once ticks exceed the remaining budget. Example: a budget
        // of 12 with one tick per frame ends on the thirteenth.
        int ticks = GarradorCombat.Controls(sequence, previousAge, age);
        previousAge = age;
        if (ticks > 0 && (garradorHit || ticks > garradorWalkTicks))
        {
            garradorCombat.Wait(15);
            Set(GanadoState.GarradorIdle, now);
            return;
        }
        garradorWalkTicks = Math.Max(0, garradorWalkTicks - ticks);
    }

    private bool IsMaiden =>
        Enemy.IronMaiden;

    private bool IsArmor =>
        Enemy.Pool == GanadoPool.Armadura;

    /// <summary>
    /// Variant bit 4 is set by IndoorSet on entering any floor state and nothing here clears it, so
    /// losing legs or once falling keeps the enemy on the floor.
    /// </summary>
    private bool OnFloor =>
        (Variant & 4) != 0 || IndoorRules.LegsLost(Anatomy);

    private GanadoState IndoorIdle =>
        IsArmor ? GanadoState.ArmorIdle
            : OnFloor ? GanadoState.RegDownIdle : GanadoState.RegIdle;

    /// <summary>
    /// Sets the starting state for indoor pools. Armor picks Variant from the parity of its network
    /// id and is armed only when that parity is odd. Maidens start with all five weak bits plus
    /// their flag, and other pools get a random weak mask. Health is starting health times 5 for
    /// maidens and 4 otherwise, and armor keeps its own head health.
    /// </summary>
    private void InitializeIndoor()
    {
        State = IsArmor ? GanadoState.ArmorIdle : GanadoState.RegIdle;
        Armed = false;
        Variant = IsArmor ? (int)(Enemy.NetworkObjectId & 1UL) : 0;
        Anatomy = IsArmor ? (Variant == 1 ? IndoorRules.Weapon : 0u) :
            IsMaiden ? IronMaidenRules.Flag | 31u : (uint)IndoorRules.WeakMask(UnityEngine.Random.Range(0, 4));
        indoorTick = Plugin.Now;
        if (!IsArmor)
        {
            hitPoints = new HealthPool(Plugin.Instance.StartingHealth * (IsMaiden ? 5 : 4));
            Enemy.enemyHP = Mathf.CeilToInt(HitPoints);
        }
        if (!IsArmor) regFindTicks = IndoorPerceptionRules.FindWait(UnityEngine.Random.Range(0, 150), true);
        // Staggers first seeks by up to 10 × 0.013 = 0.13 s by network id so enemies spawned
        // together do not search on the same tick.
        indoorSeek = Plugin.Now + Enemy.NetworkObjectId % 11UL * 0.013;
        armorHeadHealth = Plugin.Instance.StartingHealth / 14f +
            OriginalWeaponDamage.ToHealth(UnityEngine.Random.Range(1, 26), GameplayBridge.HealthMultiplier);
        // Integer Random.Range excludes the upper bound, giving 1 to 3 heads.
        armorHeadCount = UnityEngine.Random.Range(1, 4);
    }

    /// <summary>
    /// Fire damage applies only to regenerators that are alive, at most once every 4 seconds, and
    /// clears the guard before a fixed blast hit on the body.
    /// </summary>
    public void BurnIndoor(PlayerControllerB player, Vector3 point)
    {
        if (Enemy.Pool != GanadoPool.Regenerator || Enemy.isEnemyDead || Plugin.Now < indoorBurnAt) return;
        indoorBurnAt = Plugin.Now + 4;
        indoorGuard = 0;
        HitIndoor(OriginalWeaponDamage.ToHealth(1000, GameplayBridge.HealthMultiplier), player,
            HitRegion.Body, ImpactKind.Blast, point, 19);
    }

    /// <summary>
    /// Changing to the same state is a no-op, so stride timers and pose are not reset by repeated
    /// requests.
    /// </summary>
    private void IndoorSet(GanadoState state, double now)
    {
        if (State == state) return;
        if (!IsArmor) BeginRegAttack(state);
        if (state is GanadoState.RegFall or GanadoState.RegCrawl or GanadoState.RegCrawlHold or
            GanadoState.RegCrawlRelease or GanadoState.RegDownIdle or GanadoState.RegGetUp or
            GanadoState.RegCrawlFatal or GanadoState.RegDownSpine)
            Variant |= 4;
        // Stride length is a random number of loops of the role's clip: runs 4 to 6, walks 6 to
        // 11.
        if (state is GanadoState.RegWalk or GanadoState.RegRun)
            indoorStrideUntil = now + UnityEngine.Random.Range(state == GanadoState.RegRun ? 4 : 6,
                state == GanadoState.RegRun ? 7 : 12) *
                MotionBank.Duration(IndoorRules.Role(state, Variant, IsMaiden));
        Set(state, now);
        PoseFrame = -1;
        PoseRate = 0;
        // Non-locomotion states halt the agent immediately.
        if (!IndoorRules.Locomotion(state)) Stop();
    }

    /// <summary>
    /// Returns false for non-indoor pools or dead enemies. Armor with its exposed bit set takes a
    /// lethal head hit; everything else takes the player as target, flinches and is stunned for 3.
    /// </summary>
    public bool FlashIndoor(PlayerControllerB player)
    {
        if (!IndoorRules.Pool(Enemy.Pool) || Enemy.isEnemyDead) return false;
        if (IsArmor && (Anatomy & IndoorRules.Exposed) != 0)
        {
            indoorGuard = 0;
            HitIndoor(float.MaxValue, player, HitRegion.Head, ImpactKind.Heavy, player?.transform.position);
        }
        else
        {
            if (Eligible(player)) Target = LootOwner = player;
            if (!IsArmor) Variant =
                RegeneratorReactionRules.WithClip(Variant, 0, false);
            IndoorSet(IsArmor ? GanadoState.ArmorFlinch : GanadoState.RegFlinch, Plugin.Now);
            Enemy.stunNormalizedTimer = 3;
        }
        return true;
    }

    /// <summary>
    /// Limbs 0..6 map to Anatomy bits 8..14. A limb already severed is ignored, otherwise it is
    /// scheduled to regrow 15 s later.
    /// </summary>
    public void SeverIndoor(int limb, double now)
    {
        if (IsArmor || limb < 0 || limb > 6) return;
        uint bit = 1u << (8 + limb);
        if ((Anatomy & bit) != 0) return;
        Anatomy |= bit;
        AnatomyAt = now;
        regrow[limb] = now + 15;
        Plugin.Instance.Dirty = true;
    }

    /// <summary>
    /// Removes one of weak points 0..4 if still present. Removing the last one deals all remaining
    /// HitPoints; otherwise a fixed converted amount is dealt as a heavy head hit.
    /// </summary>
    public bool WeakIndoor(int weak, PlayerControllerB player, double now)
    {
        if (IsArmor || weak < 0 || weak > 4 || ((int)Anatomy & (1 << weak)) == 0 || Enemy.isEnemyDead) return false;
        Anatomy &= ~(1u << weak);
        AnatomyAt = now;
        Plugin.Instance.Dirty = true;
        indoorGuard = 0;
        float damage = (Anatomy & 31) == 0 ? HitPoints :
            OriginalWeaponDamage.ToHealth(1000, GameplayBridge.HealthMultiplier);
        HitIndoor(damage, player, HitRegion.Head, ImpactKind.Heavy, player?.transform.position);
        return true;
    }

    /// <summary>
    /// Entry for weapon hits: ignores non-indoor pools and any force that is non-finite, zero or
    /// negative before forwarding everything to HitIndoor.
    /// </summary>
    internal void IndoorWeaponHit(float force, PlayerControllerB player, HitRegion region, ImpactKind kind,
        Vector3 source, int nativeWeapon, float weaponDistance, Vector3 impactPoint, float reactionDamage)
    {
        if (!IndoorRules.Pool(Enemy.Pool) || !float.IsFinite(force) || force <= 0) return;
        HitIndoor(force, player, region, kind, source, nativeWeapon, weaponDistance, impactPoint, reactionDamage);
    }
}
