/*
 * Runs the per-tick behaviour of a dog-type enemy as a state machine, along with the burn reaction
 * of the crawler form and a few faction helpers. Each TickColmillos call first refreshes shared
 * bookkeeping: agent readiness, stun decay and how the target's health has changed. It then lets
 * TickDogLink take over while an off-mesh-link jump is running, and otherwise handles exactly one
 * State branch before returning. Most timing compares the `now` seconds value against stamps such
 * as Started, dogTick, dogDecision and NextAttack, or against MotionBank clip durations, often
 * counted in 1/30 s frames. Plugin.Instance.Dirty is raised whenever pose, arming or victim data
 * changes.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace RE4Ganados;

public sealed partial class GanadoBrain
{
    private void TickColmillos(double now)
    {
        var start = StartOfRound.Instance;
        // Without a round or an agent nothing runs at all, and that includes the stun countdown
        // below.
        if (start == null || Enemy.agent == null) return;
        // Recomputed every tick; later branches only move the agent through the navmesh while this
        // is true.
        ready = Enemy.agent.enabled && Enemy.agent.isOnNavMesh;
        // The stun timer runs down by frame time but stops at -1, and every check below treats a
        // value of 0 or less as not stunned.
        Enemy.stunNormalizedTimer = Mathf.Max(-1f, Enemy.stunNormalizedTimer - Time.deltaTime);
        // On a target change the health baseline is reset, so switching from a 100-health player
        // to a 40-health one is not read as damage.
        if (Target != dogObserved)
        {
            dogObserved = Target;
            dogObservedHealth = Target?.health ?? 0;
            dogPlayerHurtUntil = 0;
        }
        if (Target != null)
        {
            // A drop in health since the last tick marks the player as recently hurt for one
            // second; the flinch branch then prefers RunAbout over Run.
            if (Target.health < dogObservedHealth) dogPlayerHurtUntil = now + 1;
            dogObservedHealth = Target.health;
        }
        // While a jump across a link is running or has just begun, it consumes the whole tick.
        if (TickDogLink(now)) return;
        if (start.inShipPhase || start.shipIsLeaving)
        {
            Target = null;
            Stop();
            // Resetting dogTick keeps the chase frame counter from banking the time spent idle.
            dogTick = now;
            return;
        }
        // Seconds spent in the current state, never negative.
        var age = Math.Max(0, now - Started);
        var role = ColmillosRules.Role(State, Variant);
        if (Enemy.isEnemyDead)
        {
            Stop();
            // DogDead is entered only once, but the clip's travel keeps being applied on every
            // tick.
            if (State != GanadoState.DogDead) DogSet(GanadoState.DogDead, now);
            DogTravel(age);
            return;
        }
        if (State == GanadoState.DogDodge)
        {
            Stop();
            dogTick = now;
            // Each tick pushes invincibility two frames ahead, so the dodge stays protected until
            // shortly after it ends.
            dogInvincible = Math.Max(dogInvincible, now + 2 / 30.0);
            // The root-motion delta between the previous and current age is mirrored on X for odd
            // Variants, turned into world space and scaled before the agent moves.
            var offset = MotionBank.ReactionStep(role, previousAge, age);
            if (Variant % 2 != 0) offset.X = -offset.X;
            if (ready) Enemy.agent.Move(Enemy.transform.TransformDirection(new Vector3(offset.X, 0, offset.Z)) * ColmillosRules.Scale);
            previousAge = age;
            if (age >= MotionBank.Duration(role))
            {
                // When the dodge ends the dog goes idle if its target is gone; otherwise DogCharge
                // picks Run or RunAbout, and the next decision waits one second.
                if (Target == null || !Eligible(Target))
                {
                    Target = null;
                    DogSet(GanadoState.DogIdle, now);
                    return;
                }
                DogSet(DogCharge(now) ? GanadoState.DogRun : GanadoState.DogRunAbout, now);
                dogDecision = now + 1;
            }
            return;
        }
        // Off the navmesh and not capturing: every 2 s it looks for the nearest navmesh point
        // within 2 units and warps back onto it.
        if (!ready && !GanadoRules.Capturing(State))
        {
            if (now >= routeAt)
            {
                routeAt = now + 2;
                if (NavMesh.SamplePosition(Enemy.transform.position, out var sample, 2, NavMesh.AllAreas))
                {
                    Enemy.agent.enabled = true;
                    Enemy.agent.Warp(sample.position);
                }
            }
            dogTick = now;
            return;
        }
        // An ineligible target ends the pursuit, unless a fatal hold has already been committed
        // (dogFatal), which is left to finish.
        if (Target != null && !Eligible(Target) &&
            (State != GanadoState.DogFatal || !dogFatal))
        {
            Target = null;
            seenAt = -100;
            dogFatal = false;
            DogSet(GanadoState.DogIdle, now);
            dogTick = now;
            return;
        }
        // Grab states keep the dog still; losing the target at any point drops it back to idle.
        if (State is GanadoState.DogCatch or GanadoState.DogHold or GanadoState.DogRelease or GanadoState.DogLashHold or GanadoState.DogFatal)
        {
            Stop();
            dogTick = now;
            if (Target == null)
            {
                dogFatal = false;
                DogSet(GanadoState.DogIdle, now);
                return;
            }
            if (State == GanadoState.DogCatch && age >= MotionBank.Duration(role))
            {
                // When the catch clip finishes it becomes a hold, with the mash count and the bite
                // clock reset.
                escapePresses = 0;
                dogDamageTick = now;
                dogDamageFraction = 0;
                DogSet(GanadoState.DogHold, now);
                return;
            }
            if (State is GanadoState.DogHold or GanadoState.DogLashHold)
            {
                // The bite window is capped at 1.5 s for a lash hold, or the clip length
                // otherwise, so no bites accrue after it closes.
                var endAge = Math.Min(now, Started + (State == GanadoState.DogLashHold ? 1.5 : MotionBank.Duration(role)));
                // Bites are whole 30 Hz frames since dogDamageTick, at most 6 per tick; the 1e-7
                // guards against float round-down. For example, 0.1 s elapsed gives 3 bites,
                // advances the clock by 0.1 s and deals 3 × NativeHoldDamage.
                var bites = Math.Min(6, Math.Max(0, (int)Math.Floor((endAge - dogDamageTick) * 30 + 1e-7)));
                if (bites > 0)
                {
                    dogDamageTick += bites / 30.0;
                    DogHurtPlayer(ColmillosRules.NativeHoldDamage * bites);
                }
                if (State == GanadoState.DogLashHold) Face(Target.transform.position, 168.75f);
                // A lash hold ends on the player-lash clip length, after which the dog circles
                // with a one-second attack cooldown.
                if (age >= (State == GanadoState.DogLashHold ? MotionBank.Duration("colmillos_player_lash") : MotionBank.Duration(role)))
                {
                    if (State == GanadoState.DogLashHold)
                    {
                        NextAttack = now + 1;
                        DogSet(GanadoState.DogRunAbout, now);
                        dogDecision = now + 1;
                        return;
                    }
                    // An ordinary hold that ends with fewer escape presses than MashRequired adds
                    // a penalty hit.
                    if (State == GanadoState.DogHold && escapePresses < ColmillosRules.MashRequired) DogHurtPlayer(ColmillosRules.FailedMashDamage);
                    // A player at 1 health or less, or already dead, turns the hold into a fatal
                    // one and reports a mauling through FatalHold.
                    if (Target.health <= 1 || Target.isPlayerDead)
                    {
                        dogFatal = true;
                        DogSet(GanadoState.DogFatal, now);
                        Plugin.Instance.FatalHold(this, Target, CauseOfDeath.Mauling);
                    }
                    else if (State == GanadoState.DogHold) DogSet(GanadoState.DogRelease, now);
                    else { NextAttack = now + 1; DogSet(GanadoState.DogThreat, now); dogDecision = now + 1; }
                }
            }
            else if (State == GanadoState.DogRelease && age >= Math.Max(MotionBank.Duration(role), MotionBank.Duration("colmillos_player_release")))
                { NextAttack = now + 1; DogRunAway(now); }
            else if (State == GanadoState.DogFatal && age >= MotionBank.Duration(role))
            {
                Target = null;
                dogFatal = false;
                DogSet(GanadoState.DogIdle, now);
            }
            return;
        }
        // Reaction states apply the clip's travel in place of pathing.
        if (State is GanadoState.DogFlinch or GanadoState.DogBlown or GanadoState.DogGetUp)
        {
            dogTick = now;
            Stop();
            DogTravel(age);
            // When a flinch age first crosses frame 8 there is a one-in-four chance to dodge;
            // previousDogReaction makes sure this crossing is tested only once.
            if (State == GanadoState.DogFlinch && age >= 8 / 30.0 && previousDogReaction < 8 / 30.0 && UnityEngine.Random.Range(0, 4) == 0 && DogDodge(now))
            {
                previousDogReaction = age;
                return;
            }
            previousDogReaction = age;
            // A reaction is left only once its clip has ended and both stun counters have cleared.
            if (age >= MotionBank.Duration(role) && Enemy.stunNormalizedTimer <= 0 && Enemy.stunnedIndefinitely <= 0)
            {
                if (State == GanadoState.DogBlown)
                {
                    DogSet(GanadoState.DogGetUp, now);
                    return;
                }
                // A flinching dog that is being aimed at tries to dodge first.
                if (State == GanadoState.DogFlinch && Target != null &&
                    GameplayBridge.ColmillosAimed(Target, Enemy) && DogDodge(now)) return;
                if (State == GanadoState.DogFlinch)
                {
                    // Random.Range(0, 256) is 0–255, so the low bit splits evenly between fleeing
                    // and re-engaging.
                    if ((UnityEngine.Random.Range(0, 256) & 1) != 0) DogRunAway(now);
                    else DogSet(now < dogPlayerHurtUntil ? GanadoState.DogRunAbout : GanadoState.DogRun, now);
                    dogDecision = now + 1;
                }
                else DogRunAway(now);
            }
            return;
        }
        // A stun that arrives in any other state forces a flinch.
        if (Enemy.stunNormalizedTimer > 0 || Enemy.stunnedIndefinitely > 0)
        {
            DogSet(GanadoState.DogFlinch, now);
            return;
        }
        if (State == GanadoState.DogGrow)
        {
            dogTick = now;
            Stop();
            var sequence = MotionBank.Sequences[role];
            // Arming fires when sequence flag 1 is active now or was crossed since the last tick,
            // so a skipped frame cannot miss it.
            if (!Armed && (sequence.Active(age, 1) || sequence.Crossed(previousAge, age, 1)))
            {
                Armed = true;
                Plugin.Instance.Dirty = true;
            }
            previousAge = age;
            if (age >= MotionBank.Duration(role))
            {
                DogSet(GanadoState.DogThreat, now);
                dogDecision = now + 1;
            }
            return;
        }
        if (State == GanadoState.DogTurn)
        {
            Stop();
            // It turns in place toward the last sighting, then goes back to circling.
            Face(LastSeen, 168.75f);
            if (age >= MotionBank.Duration(role))
            {
                DogSet(GanadoState.DogRunAbout, now);
                dogDecision = now + 1;
            }
            return;
        }
        if (State is GanadoState.DogPounce or GanadoState.DogLash or GanadoState.DogJump)
        {
            Stop();
            var sequence = MotionBank.Sequences[role];
            var previous = previousAge;
            // The dog tracks the target only during the first 15 frames of a lash or the first 10
            // of a pounce or jump, so the attack commits after that.
            if (Target != null && age < (State == GanadoState.DogLash ? 15 : 10) / 30.0)
                Face(Target.transform.position, State == GanadoState.DogLash ? 337.5f : 84.375f);
            DogTravel(age);
            // A lash arms on sequence flag 128.
            if (State == GanadoState.DogLash && (sequence.Active(age, 128) ||
                sequence.Crossed(previous, age, 128)))
            {
                Armed = true;
                Plugin.Instance.Dirty = true;
            }
            // `contact` limits the hit to once; flag 1 opens the contact window, whose reach is 4
            // for a lash and 1.2 otherwise.
            if (!contact && (sequence.Active(age, 1) || sequence.Crossed(previous, age, 1)))
            {
                if (DogContact(1f, State == GanadoState.DogLash ? 4f : 1.2f))
                {
                    contact = true;
                    escapePresses = 0;
                    lastEscape = -100;
                    dogDamageTick = now;
                    dogDamageFraction = 0;
                    DogSet(State == GanadoState.DogLash ? GanadoState.DogLashHold : GanadoState.DogCatch, now);
                    return;
                }
            }
            // An attack clip that ends without a hit makes the dog run off.
            if (age >= MotionBank.Duration(role)) DogRunAway(now);
            return;
        }
        if (now >= thinkAt)
        {
            // The search repeats every 0.15 s. It picks the nearest eligible, clearly visible
            // player within about 34 units who is within 4 units, in front of the dog (dot > 0) or
            // sprinting.
            thinkAt = now + 0.15;
            var best = CompanionTargets.Players(start).Where(Eligible)
                .Where(p => Vector3.Distance(p.transform.position, Enemy.transform.position) < 33.967392f && Clear(p) &&
                    (Vector3.Distance(p.transform.position, Enemy.transform.position) < 4f ||
                     Vector3.Dot(Enemy.transform.forward, (p.transform.position - Enemy.transform.position).normalized) > 0 || p.isSprinting))
                .OrderBy(p => (p.transform.position - Enemy.transform.position).sqrMagnitude).FirstOrDefault();
            if (best != null)
            {
                var acquired = Target == null;
                Target = best;
                LootOwner = best;
                LastSeen = best.transform.position;
                seenAt = now;
                if (acquired)
                {
                    DogSet(GanadoState.DogRunAbout, now);
                    // A newly acquired target starts circling for 3–5 clip lengths, since int
                    // Random.Range excludes 6.
                    dogDecision = now + UnityEngine.Random.Range(3, 6) * MotionBank.Duration(ColmillosRules.Role(State, Variant));
                }
            }
        }
        // Whole 30 Hz frames since dogTick, capped at 6. dogTick moves only by whole frames, so
        // 0.05 s gives 1 frame and carries about 0.0167 s forward.
        var frames = Math.Min(6, Math.Max(0, (int)Math.Floor((now - dogTick) * 30)));
        if (frames > 0) dogTick += frames / 30.0;
        // With no sighting for 10 s the dog gives up and goes idle.
        if (Target == null || now - seenAt > 10)
        {
            Target = null;
            dogTick = now;
            DogSet(GanadoState.DogIdle, now);
            Stop();
            return;
        }
        // While unarmed in a chase state, dogGrowth counts down by frames; reaching zero starts
        // the grow clip.
        if (!Armed && State is GanadoState.DogRunAbout or GanadoState.DogRun or GanadoState.DogThreat or GanadoState.DogEscape)
        {
            dogGrowth -= frames;
            if (dogGrowth <= 0)
            {
                DogSet(GanadoState.DogGrow, now);
                return;
            }
        }
        var distance = Vector3.Distance(Enemy.transform.position, LastSeen);
        const float mapScale = ColmillosRules.Scale;
        // Visible means a clear line now and a sighting within the last half second.
        var visible = Clear(Target) && now - seenAt < 0.5;
        var direction = LastSeen - Enemy.transform.position;
        direction.y = 0;
        var alignment = Vector3.Dot(Enemy.transform.forward, direction.normalized);
        // A last sighting more than 120° off the facing (dot < -0.5) triggers a turn: Variant 3
        // when it lies to the left, 1 when to the right.
        if (State is GanadoState.DogRunAbout or GanadoState.DogRun or GanadoState.DogThreat &&
            alignment < -0.5f)
        {
            Variant = Vector3.Dot(Enemy.transform.right, direction) < 0 ? 3 : 1;
            DogSet(GanadoState.DogTurn, now);
            return;
        }
        if (State == GanadoState.DogEscape)
        {
            // Escape heads for dogGoal until the decision time, then returns to circling.
            if (now >= dogDecision) { DogSet(GanadoState.DogRunAbout, now); dogDecision = now + 1; return; }
            Move(dogGoal, DogSpeed(role), now);
        }
        else if (State == GanadoState.DogThreat)
        {
            Stop();
            Face(LastSeen, 337.5f);
            var aimed = GameplayBridge.ColmillosAimed(Target, Enemy);
            // dogLock decides from the aim state whether a dodge should be tried.
            if (dogLock.Tick(now, aimed) && DogDodge(now)) return;
            // A lash needs the target visible, within 4 scaled units and within 30° of the facing
            // (cos 30° ≈ 0.866), with the cooldown passed.
            if (visible && distance < 4f * mapScale &&
                Vector3.Dot(Enemy.transform.forward, (LastSeen - Enemy.transform.position).normalized) > 0.8660254f &&
                now >= NextAttack)
            {
                DogSet(GanadoState.DogLash, now);
            }
            else if (now >= dogDecision) DogSet(GanadoState.DogRun, now);
        }
        else if (State == GanadoState.DogRunAbout)
        {
            // Inside 2.5 scaled units the dog backs off; it starts threatening when its decision
            // is due, or when the target is visible, within 7 units and within 30° ahead.
            if (distance < 2.5f * mapScale) DogRunAway(now);
            else if (now >= dogDecision || (visible && distance < 7f * mapScale && alignment > 0.8660254f))
            {
                DogSet(GanadoState.DogThreat, now);
                // Random.Range(30, 45) gives 30–44 frames, so the threat lasts roughly 1.0–1.47 s.
                dogDecision = now + UnityEngine.Random.Range(30, 45) / 30.0;
            }
            else
            {
                // The parity of NetworkObjectId fixes each dog's circling side. The goal lies 4
                // scaled units out from the sighting, on the dog's side, shifted 3 units sideways.
                var side = (Enemy.NetworkObjectId & 1UL) == 0 ? 1 : -1;
                dogGoal = LastSeen + (Enemy.transform.position - LastSeen).normalized * 4f * mapScale + Enemy.transform.right * side * 3f * mapScale;
                Move(dogGoal, DogSpeed(role), now);
            }
        }
        else
        {
            DogSet(GanadoState.DogRun, now);
            Face(LastSeen, 210f);
            // A pounce needs the target visible, between 1.2 and 4.5 scaled units, within 30°
            // ahead and off cooldown.
            if (visible && distance < 4.5f * mapScale && distance > 1.2f * mapScale && now >= NextAttack &&
                Vector3.Dot(Enemy.transform.forward, (LastSeen - Enemy.transform.position).normalized) > 0.8660254f)
            {
                Stop();
                var toAggressor = (Enemy.transform.position - Target.transform.position).normalized;
                var faces = Vector3.Dot(Target.transform.forward, toAggressor) > 0;
                var evades = Target.isSprinting && Vector3.Dot(Target.transform.forward, toAggressor) < -0.5f;
                // Random.Range(0, 10) > 4 holds for 5–9, a 50% chance once the player faces the
                // dog.
                if (faces && (!evades || distance < 2f * mapScale) && UnityEngine.Random.Range(0, 10) > 4)
                    DogSet(GanadoState.DogPounce, now);
                else { DogSet(GanadoState.DogRunAbout, now); dogDecision = now + 1; }
            }
            else if (distance < 2f * mapScale) { DogSet(GanadoState.DogThreat, now); dogDecision = now + 1; }
            else if (!Move(LastSeen, DogSpeed(ColmillosRules.Role(State, Variant)), now))
                { DogSet(GanadoState.DogThreat, now); dogDecision = now + 1; }
        }
    }

    /// <summary>
    /// Returns true when it has used the tick. During a jump the dog is abandoned on death, a state
    /// change, a stun, the end of the round or an ineligible target; that returns false so the
    /// normal tick runs on.
    /// </summary>
    private bool TickDogLink(double now)
    {
        var agent = Enemy.agent;
        if (dogLink)
        {
            if (Enemy.isEnemyDead || State != GanadoState.DogJump || Enemy.stunNormalizedTimer > 0 ||
                Enemy.stunnedIndefinitely > 0 ||
                StartOfRound.Instance.inShipPhase || StartOfRound.Instance.shipIsLeaving || (Target != null && !Eligible(Target)))
            {
                EndDogLink(false, now);
                return false;
            }
            // Progress runs from 0 to 1 over dogLinkDuration. The position is a straight lerp plus
            // the height from Lift, and the jump clip is scrubbed to match.
            var progress = Mathf.Clamp01((float)(Math.Max(0, now - dogLinkAt) / dogLinkDuration));
            Enemy.transform.position = Vector3.Lerp(dogLinkStart, dogLinkEnd, progress) +
                Vector3.up * ColmillosLinkRules.Lift(progress);
            PoseFrame = MotionBank.Frame("colmillos_jump", progress * MotionBank.Duration("colmillos_jump"), false);
            if (progress >= 1) EndDogLink(true, now);
            Plugin.Instance.Dirty = true;
            return true;
        }
        // A jump starts only on an active off-mesh link, and never while attacking, dodging,
        // growing or reacting.
        if (!agent.enabled || !agent.isOnNavMesh || !agent.isOnOffMeshLink || Enemy.isEnemyDead || ColmillosRules.Attacking(State) ||
            State is GanadoState.DogDodge or GanadoState.DogGrow or GanadoState.DogFlinch or GanadoState.DogBlown or GanadoState.DogGetUp) return false;
        var data = agent.currentOffMeshLinkData;
        if (!data.valid) return false;
        dogLinkStart = Enemy.transform.position;
        // The landing point is whichever link end lies farther from the dog, so a link works in
        // both directions.
        var end = Vector3.Distance(dogLinkStart, data.startPos) < Vector3.Distance(dogLinkStart, data.endPos) ? data.endPos : data.startPos;
        // With no navmesh within 0.75 units of the landing point, the dog stops, tries again after
        // 1 s and still claims the tick.
        if (!NavMesh.SamplePosition(end, out var sample, 0.75f, agent.areaMask))
        {
            Stop();
            routeAt = now + 1;
            return true;
        }
        dogLinkEnd = sample.position;
        // The jump lasts at least the clip length, and otherwise moves at 2 units/s, so a 10-unit
        // link takes 5 s unless the clip is longer.
        dogLinkDuration = Math.Max(MotionBank.Duration("colmillos_jump"), Vector3.Distance(dogLinkStart, dogLinkEnd) / 2f);
        dogLinkAt = now;
        DogSet(GanadoState.DogJump, now);
        dogLink = true;
        Stop();
        // The agent stops writing its position, leaving the lerp above in control.
        agent.updatePosition = false;
        Face(dogLinkEnd, 36000f);
        PoseFrame = 0;
        // PoseRate spreads the clip's frames across the stretched duration.
        PoseRate = MotionBank.Clips["colmillos_jump"].MaxFrame / (float)dogLinkDuration;
        Plugin.Instance.Dirty = true;
        return true;
    }

    /// <summary>
    /// A completed jump lands at the link's end, an aborted one goes back to where it began; only a
    /// completed jump finishes the off-mesh link.
    /// </summary>
    private void EndDogLink(bool completed, double now)
    {
        var agent = Enemy.agent;
        var position = completed ? dogLinkEnd : dogLinkStart;
        if (agent.enabled && agent.isOnNavMesh)
        {
            if (completed && agent.isOnOffMeshLink) agent.CompleteOffMeshLink();
            // Warping keeps the agent's internal position in step with the transform set next.
            agent.Warp(position);
        }
        Enemy.transform.position = position;
        agent.updatePosition = true;
        dogLink = false;
        PoseFrame = -1;
        PoseRate = 0;
        ready = agent.enabled && agent.isOnNavMesh;
        if (State == GanadoState.DogJump) DogSet(GanadoState.DogRun, now);
        // routeAt 0 allows an immediate re-route, and resetting dogTick keeps the jump time out of
        // the frame count.
        routeAt = 0;
        dogTick = now;
        Plugin.Instance.Dirty = true;
    }

    /// <summary>
    /// Returns false for any form other than the crawler so the caller can handle it another way,
    /// and true whenever the hit is consumed, even if ignored.
    /// </summary>
    public bool BurnCrawler(PlayerControllerB? player, Vector3 point)
    {
        if (Plaga != PlagaForm.Crawler) return false;
        // Dead crawlers and crawlers inside the 4 s burn cooldown swallow the hit without effect.
        if (Enemy.isEnemyDead || HitPoints <= 0 || Plugin.Now < crawlerBurnAt) return true;
        crawlerBurnAt = Plugin.Now + 4;
        if (player != null) LootOwner = player;
        // A fixed 1000 damage is converted using the health multiplier; enemyHP rounds up, so any
        // remaining fraction still counts as 1.
        hitPoints.Hit(OriginalWeaponDamage.ToHealth(1000, GameplayBridge.HealthMultiplier));
        Enemy.enemyHP = Mathf.CeilToInt(HitPoints);
        // Variant 1 marks a lethal burn and 0 a survivable one.
        Variant = HitPoints <= 0 ? 1 : 0;
        CoreAttackAt = -1;
        // State is cleared to Idle first, so the burn is entered from Idle even when it is already
        // burning.
        State = GanadoState.Idle;
        Set(GanadoState.SpiderBurn, Plugin.Now);
        Stop();
        Plugin.Instance.Dirty = true;
        return true;
    }

    /// <summary>
    /// Holds the crawler in place while SpiderBurn runs, then either kills it or lets it get up
    /// depending on the remaining hit points.
    /// </summary>
    private bool TickCrawlerFire(double now, double age)
    {
        if (State != GanadoState.SpiderBurn) return false;
        Stop();
        ReactionTravel(age);
        if (age >= MotionBank.Duration("plaga_spider_burn"))
        {
            if (HitPoints <= 0) DiePlaga(true, now, false);
            else Set(GanadoState.SpiderGetUp, now);
        }
        return true;
    }

    /// <summary>
    /// Shielded only when the anatomy has the Shield bit and no plaga form is present.
    /// </summary>
    private bool FactionShielded => (Anatomy & GanadoFactionRules.Shield) != 0 && Plaga == PlagaForm.None;

    private void BeginVictim(double now, PlayerControllerB player, bool mirror)
    {
        // Only an eligible living player can be recorded as the victim.
        if (!Eligible(player) || player.health <= 0) return;
        Victim = player;
        VictimAt = now;
        VictimMirror = mirror;
        Plugin.Instance.Dirty = true;
    }

    private void CheckVictim(double now)
    {
        var start = StartOfRound.Instance;
        if (Victim == null) return;
        // The victim is cleared at round end, on ineligibility or death of either side, or once
        // the victim clip duration has passed.
        if (start == null || start.inShipPhase || start.shipIsLeaving ||
            !Eligible(Victim) || Victim.health <= 0 || Enemy.isEnemyDead ||
            now - VictimAt >= MotionBank.Duration(FactionVictimRules.Role(Enemy.Pool, Enemy.Faction, Weapon)))
        {
            Victim = null;
            VictimAt = -1;
            Plugin.Instance.Dirty = true;
        }
    }

    private void FactionSet(GanadoState state, double now, int low = 0)
    {
        Stop();
        // Clearing State first lets the same state be set again.
        if (State == state) State = GanadoState.Idle;
        Set(state, now);
        // Packs the faction, weapon, low value and pitch into Variant; pitch is shifted by 255
        // into the range 0–510.
        Variant = FactionCombatRules.Pack(Enemy.Faction, Weapon, low,
            Math.Clamp((int)MathF.Round(factionPitch) + 255, 0, 510));
        Plugin.Instance.Dirty = true;
    }

    /// <summary>Eases the upper-body pitch toward the target's chest height.</summary>
    private void FactionPitch(double age)
    {
        if (Target == null) return;
        var shoulder = Plugin.Instance.FactionShoulder(Enemy);
        // The aim point is 1.3 model-scaled units above the target's feet, measured from the
        // shoulder.
        var delta = Target.transform.position + Vector3.up * 1.3f *
                    Plugin.Instance.ModelScale(Enemy.NetworkObjectId) - shoulder;
        var flat = MathF.Sqrt(delta.x * delta.x + delta.z * delta.z);
        // Above the shoulder gives a negative value; the result is clamped to ±255.
        var desired = Math.Clamp(-MathF.Atan2(delta.y, flat) * 325.9493f,
            -255f, 255f);
        // Frame-rate independent smoothing: the gap shrinks by 10% per 1/30 s, which is about 5%
        // per frame at 60 fps.
        factionPitch = desired + (factionPitch - desired) * MathF.Pow(0.9f, Time.deltaTime * 30f);
        // Rewrites only bits 16–24 of Variant (the 511 mask); a pitch of -20 is stored as 235.
        Variant = (Variant & ~(511 << 16)) |
            ((Math.Clamp((int)MathF.Round(factionPitch) + 255, 0, 510) &
              511) << 16);
    }
}
