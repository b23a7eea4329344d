/*
 * Runs the per-frame behaviour of one enemy, chosen by its pool, its faction and a state machine
 * held in State. Tick checks in a fixed order: special pools, round phase, ship sanctuary,
 * falling, death, carrying, ladders, navmesh recovery, plaga, neck hang, reactions and stun. Only
 * after those does it pick a target and run the handler for the current state, ending in chase,
 * attack, idle or search. Fields such as Target, LastSeen, seenAt, previousAge and contact persist
 * between calls. Any step that returns ends the frame, so an earlier check overrides every later
 * one.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;

namespace RE4Ganados
{
    public sealed partial class GanadoBrain
    {
        /// <summary>
        /// Called once per update with the current time in seconds. Animation frames are compared
        /// as n / 30.0, so one frame is 1/30 s. Age is measured from Started, which Set resets
        /// whenever the state changes.
        /// </summary>
        public void Tick(double now)
        {
            // The victim check runs before the pool dispatch, so every non-Ganado faction gets it,
            // including garradors, indoor pools and colmillos.
            if (Enemy.Faction != GanadoFaction.Ganado) CheckVictim(now);
            // Special pools own their whole update and return at once, so none of the shared logic
            // below runs for them.
            if (Enemy.Pool == GanadoPool.Garrador)
            {
                TickGarrador(now);
                return;
            }
            if (IndoorRules.Pool(Enemy.Pool))
            {
                TickIndoor(now);
                return;
            }
            if (Enemy.Pool == GanadoPool.Colmillos)
            {
                TickColmillos(now);
                return;
            }
            var start = StartOfRound.Instance;
            var agent = Enemy.agent;
            // With no round object or no nav agent, the frame does nothing at all, not even stun
            // decay.
            if (start == null || agent == null) return;
            // Cached readiness; later in this method, a false value sends the enemy into navmesh
            // recovery instead of normal behaviour.
            ready = agent.enabled && agent.isOnNavMesh;
            // The stun timer is decayed here, by deltaTime divided by the type's multiplier
            // (floored at 0.1), and the timer is floored at -1. Example: multiplier 2 and
            // deltaTime 0.02 gives a drop of 0.01 per frame, so a timer of 1 lasts 2 s.
            Enemy.stunNormalizedTimer = Mathf.Max(-1f, Enemy.stunNormalizedTimer -
                Time.deltaTime / Mathf.Max(0.1f, Enemy.enemyType.stunTimeMultiplier));
            // While the ship is in orbit or leaving, a carried companion is released and poison,
            // ladder and fall state are cleared before halting.
            if (start.inShipPhase || start.shipIsLeaving)
            {
                ReleaseAshley();
                PoisonActive = false;
                CancelLadder();
                falling = false;
                Stop();
                return;
            }
            // A target inside the ship sanctuary is dropped. seenAt becomes -100 so the 10 s chase
            // and 16 s search windows count as long expired, and LastSeen is set to the enemy's
            // own position so search has nowhere to walk.
            if (Target != null && ShipSanctuary.Contains(Target) && !Enemy.isEnemyDead)
            {
                Target = null;
                CoreAttackAt = -1;
                PoisonActive = false;
                seenAt = -100;
                LastSeen = Enemy.transform.position;
                // Ladder and falling states are left alone so that their own logic can finish.
                if (!OnLadder && !falling)
                {
                    Set(Plaga == PlagaForm.Crawler ? GanadoState.SpiderIdle : Plaga == PlagaForm.None
                        ? GanadoState.Idle : GanadoState.PlagaIdle, now);
                    Stop();
                }
            }
            // A falling enemy is driven only by the ladder tick until it lands.
            if (falling)
            {
                TickLadder(now);
                return;
            }
            // Death is handled every frame while dead. Set(Dead) runs only on the first such
            // frame, but OnDeath and Stop run on each one. The elapsed time passed to
            // ReactionTravel is clamped at zero.
            if (Enemy.isEnemyDead || GanadoRules.Dead(State))
            {
                ReleaseAshley();
                DropWeapon();
                if (!GanadoRules.Dead(State)) Set(GanadoState.Dead, now);
                ReactionTravel(Math.Max(0, now - Started));
                Plugin.Instance.OnDeath(this);
                Stop();
                return;
            }
            // Carrying a companion and climbing ladders take over the frame whenever their ticks
            // report they handled it.
            if (TickAshleyCarry(now)) return;
            if (TickLadder(now)) return;
            // Off the navmesh, outside capture and burn states, the enemy tries to re-place itself
            // every 2 s by sampling the navmesh within 2 units. After a successful warp the route
            // bookkeeping is reset, and the frame returns either way.
            if (!ready && !GanadoRules.Capturing(State) && State != GanadoState.SpiderBurn)
            {
                if (now >= routeAt)
                {
                    routeAt = now + 2;
                    if (NavMesh.SamplePosition(Enemy.transform.position, out var hit, 2, NavMesh.AllAreas))
                    {
                        agent.enabled = true;
                        if (agent.Warp(hit.position))
                        {
                            navigationRoute = false;
                            navigationRetryAt = 0;
                            navigationProgressAt = -1;
                            agent.ResetPath();
                        }
                    }
                }
                return;
            }
            if (TickPlaga(now)) return;
            double age = now - Started;
            // Only these two neck states are handled this early; the other neck-hang states are
            // checked later, after the attack handlers.
            switch (State)
            {
                case GanadoState.NeckThrowOff:
                case GanadoState.NeckEscape:
                    TickNeckHang(now, age);
                    return;
            }
            if (TickReaction(now)) return;
            // Any remaining stun, timed or indefinite, forces a flash stagger each frame. A
            // reaction guard window is set from that state's rule.
            if (Enemy.stunNormalizedTimer > 0 || Enemy.stunnedIndefinitely > 0)
            {
                reactionGuard = now + DamageReactionRules.Guard(GanadoState.FlashStagger);
                Set(GanadoState.FlashStagger, now);
                Stop();
                return;
            }
            // A target that is no longer eligible is dropped, except while a saw fatal kill is in
            // progress.
            if (!Eligible(Target)) { if (State != GanadoState.SawFatal || !sawKill) Target = null; }
            // The scan runs at most every 0.1 s and never during attack states. It picks the
            // nearest player by squared distance that is eligible, selectable and visible. When
            // nothing is seen, the current Target is kept.
            if (now >= thinkAt && !GanadoRules.Attacking(State))
            {
                thinkAt = now + 0.1;
                var seen = CompanionTargets.Players(start)
                    .Where(Eligible)
                    .Where(p => CompanionTargets.Selectable(this, p))
                    .Where(Visible)
                    .OrderBy(p => (p.transform.position - Enemy.transform.position).sqrMagnitude)
                    .FirstOrDefault();
                if (seen != null)
                {
                    // This is a first discovery only when there was no target and the enemy was
                    // idle, turning, searching or investigating. Only then can it enter Alert, and
                    // only if the faction rule for its weapon and shield says it points on
                    // discovery.
                    bool initial = Target == null && (State == GanadoState.Idle || State == GanadoState.IdleTurn
                        || State == GanadoState.Search || State == GanadoState.Investigate);
                    Target = seen;
                    LastSeen = seen.transform.position;
                    seenAt = now;
                    if (initial && GanadoFactionRules.PointOnDiscovery(Weapon, (Anatomy & GanadoFactionRules.Shield) != 0))
                        Set(GanadoState.Alert, now);
                }
            }
            // Age is recomputed because Set above may have reset Started.
            age = now - Started;
            // Against a companion target the escape route is refreshed each frame outside carry
            // states; its result is not used here.
            if (Target != null && CompanionTargets.Is(Target) && !AshleyCarryRules.State(State))
                FindAshleyExit(out _);
            if (Weapon == VillageWeapon.Chainsaw && TickChainsaw(now)) return;
            // Alert: the enemy stands and faces the last known position. It notifies others once
            // when the alert clip crosses marker 32, then moves to Walk if it has a target or to
            // Search otherwise.
            if (State == GanadoState.Alert)
            {
                Stop();
                if (Target != null) LastSeen = Target.transform.position;
                Face(LastSeen, 337.5f);
                if (!pointNotified && MotionBank.Sequences["alert"].Crossed(previousAge, age, 32))
                {
                    pointNotified = true;
                    Plugin.Instance.AlertOthers(this, LastSeen);
                }
                previousAge = age;
                if (age >= MotionBank.Duration("alert")) Set(Target != null ? GanadoState.Walk : GanadoState.Search, now);
                return;
            }
            // Investigating without a target: after investigateUntil it searches. Within 0.7 units
            // of the point it stops and looks sideways; otherwise it walks there.
            if (State == GanadoState.Investigate && Target == null)
            {
                if (now >= investigateUntil)
                {
                    Set(GanadoState.Search, now);
                    return;
                }
                if (Vector3.Distance(Enemy.transform.position, investigation) < 0.7f)
                {
                    Stop();
                    Face(investigation + Enemy.transform.right, 90);
                    return;
                }
                string clip = FactionMotion.Role(Enemy.Faction, State, Variant, Weapon,
                    (int)(Enemy.NetworkObjectId % 5), Armed, (Anatomy & GanadoFactionRules.Shield) != 0 && Plaga == PlagaForm.None);
                // Speed is the clip's root distance divided by its duration, scaled by model size
                // and floored at 1.25. Example: 2 units over 1 s at scale 1 gives 2; 0.8 units
                // over 1 s is raised to 1.25.
                Move(investigation, Mathf.Max(1.25f, MotionBank.Clips[clip].RootDistance / MotionBank.Duration(clip) *
                    Plugin.Instance.ModelScale(Enemy.NetworkObjectId)), now);
                return;
            }
            if (TickFactionCombat(now, age)) return;
            if (TickOriginalActions(now, age)) return;
            if (TickVillageAttack(now, age)) return;
            // Axe throw: the root track's change between the previous and the current frame
            // becomes the movement. X is negated, height is ignored and the value is scaled by
            // 0.001 times model scale. It is clamped so the enemy never closes within 0.75 units
            // of the target. Example: root Z going from 100 to 400 moves 0.3 units forward at
            // scale 1; with the target 0.9 units away this is clamped to 0.15.
            if (State == GanadoState.AxeThrow)
            {
                Stop();
                var sequence = MotionBank.Sequences["axe_throw"];
                var root = MotionBank.Clips["axe_throw"].Tracks.FirstOrDefault(t => t.Kind == AnimKind.Root);
                if (root != null)
                {
                    float old = MotionBank.Frame("axe_throw", Math.Max(0, previousAge), false);
                    float frame = MotionBank.Frame("axe_throw", age, false);
                    var move = Enemy.transform.TransformDirection(new Vector3(
                        -(root.Axes[0].At(frame) - root.Axes[0].At(old)), 0,
                        root.Axes[2].At(frame) - root.Axes[2].At(old)) * 0.001f * Plugin.Instance.ModelScale(Enemy.NetworkObjectId));
                    agent.Move(Vector3.ClampMagnitude(move,
                        Target != null ? Mathf.Max(0, Vector3.Distance(Target.transform.position, Enemy.transform.position) - 0.75f)
                            : move.magnitude));
                }
                // The enemy turns toward the target only during the first 10 frames of the throw.
                if (age < 10 / 30.0 && Target != null) Face(Target.transform.position, 168.75f);
                // The contact flag makes the release happen once, when marker 1 is crossed.
                // Without a weapon the throw animation still plays but nothing is launched.
                if (!contact && sequence.Crossed(previousAge, age, 1))
                {
                    contact = true;
                    if (Armed)
                    {
                        DropPosition = Plugin.Instance.AxeRelease(this);
                        WeaponScale = Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
                        Vector3 heading = (Target != null ? Target.transform.position : LastSeen) - Enemy.transform.position;
                        float unit = 0.001f * WeaponScale;
                        // The heading is converted into source units by dividing by 0.001 times
                        // the weapon scale. It goes in with three random offsets in [-1, 1) and a
                        // byte source of 0 to 255, and comes back in world space, using the
                        // enemy's yaw in radians.
                        System.Numerics.Vector3 local = OriginalAxe.ToWorld(OriginalAxe.SourceVelocity(
                            new Vector2(heading.x, heading.z).magnitude / unit, heading.y / unit,
                            UnityEngine.Random.Range(-1, 1f), UnityEngine.Random.Range(-1, 1f),
                            UnityEngine.Random.Range(-1, 1f), 10, () => UnityEngine.Random.Range(0, 256)),
                            WeaponScale, Enemy.transform.eulerAngles.y * Mathf.Deg2Rad);
                        WeaponVelocity = new Vector3(local.X, local.Y, local.Z);
                        Armed = false;
                        InFlight = true;
                        WeaponLost = false;
                        Launched = flightAt = now;
                        // Dirty flags the change in weapon state for the plugin to pick up.
                        Plugin.Instance.Dirty = true;
                    }
                }
                previousAge = age;
                if (age >= MotionBank.Duration("axe_throw"))
                {
                    // NextAttack is set to now, so the enemy may attack again as soon as it is
                    // walking.
                    NextAttack = now;
                    Set(GanadoState.Walk, now);
                }
                return;
            }
            if (State == GanadoState.PickupWeapon)
            {
                Stop();
                var sequence = MotionBank.Sequences["weapon_pickup"];
                if (!contact && sequence.Crossed(previousAge, age, 4))
                {
                    contact = true;
                    // The weapon is re-armed at marker 4 only if it is not in flight, not lost,
                    // and lies within 1.2 units of the enemy; otherwise the pickup animation plays
                    // out empty-handed.
                    if (!InFlight && !WeaponLost && Vector3.Distance(DropPosition, Enemy.transform.position) < 1.2f)
                    {
                        Armed = true;
                        Plugin.Instance.Dirty = true;
                    }
                }
                previousAge = age;
                if (age >= MotionBank.Duration("weapon_pickup"))
                {
                    // After a pickup, melee waits 0.6 s and throwing waits at least 3 s.
                    NextAttack = now + 0.6;
                    throwAt = Math.Max(throwAt, now + 3);
                    Set(GanadoState.Recover, now);
                }
                return;
            }
            // Axe swing: root motion and facing apply only while a target exists. Facing is slower
            // while marker 8 is active and fast during the first 20 frames.
            if (State == GanadoState.AxeSwing)
            {
                Stop();
                var sequence = MotionBank.Sequences["axe_swing"];
                if (Target != null)
                {
                    var root = MotionBank.Clips["axe_swing"].Tracks.FirstOrDefault(t => t.Kind == AnimKind.Root);
                    if (root != null)
                    {
                        float old = MotionBank.Frame("axe_swing", Math.Max(0, previousAge), false);
                        float frame = MotionBank.Frame("axe_swing", age, false);
                        var move = Enemy.transform.TransformDirection(new Vector3(
                            -(root.Axes[0].At(frame) - root.Axes[0].At(old)), 0,
                            root.Axes[2].At(frame) - root.Axes[2].At(old)) * 0.001f *
                            Plugin.Instance.ModelScale(Enemy.NetworkObjectId));
                        agent.Move(Vector3.ClampMagnitude(move, Mathf.Max(0,
                            Vector3.Distance(Target.transform.position, Enemy.transform.position) - 0.75f)));
                    }
                    if (age < 20 / 30.0 || sequence.Active(age, 8))
                        Face(Target.transform.position, sequence.Active(age, 8) ? 84.375f : 337.5f);
                    // Damage is dealt once per swing, when marker 1 is active or was just crossed
                    // and the plugin confirms the axe touches the target.
                    if (!contact && (sequence.Active(age, 1) || sequence.Crossed(previousAge, age, 1)) &&
                        Plugin.Instance.AxeContact(this, Target))
                    {
                        contact = true;
                        Plugin.Instance.Hurt(this, Target, true);
                    }
                }
                previousAge = age;
                if (age >= MotionBank.Duration("axe_swing"))
                {
                    // NextAttack only moves forward, so a cooldown set elsewhere is kept.
                    NextAttack = Math.Max(NextAttack, now);
                    Set(GanadoState.Walk, now);
                }
                return;
            }
            // Grab and dash grab: losing the target drops straight to Recover. Root motion uses
            // the same clamped extraction as the throw, and it is skipped if the clip frame went
            // backwards.
            if (State == GanadoState.Grab || State == GanadoState.DashGrab)
            {
                Stop();
                if (Target == null)
                {
                    Set(GanadoState.Recover, now);
                    return;
                }
                string id = State == GanadoState.DashGrab ? "dash_grab" : "grab";
                var sequence = MotionBank.Sequences[id];
                if ((State == GanadoState.DashGrab && age < 0.5) || sequence.Active(age, 8))
                    Face(Target.transform.position, 337.5f);
                float begin = MotionBank.Frame(id, Math.Max(0, previousAge), false);
                float endFrame = MotionBank.Frame(id, age, false);
                var rootTrack = MotionBank.Clips[id].Tracks.FirstOrDefault(t => t.Kind == AnimKind.Root);
                if (rootTrack != null && endFrame >= begin)
                {
                    Vector3 local = new Vector3(
                        -(rootTrack.Axes[0].At(endFrame) - rootTrack.Axes[0].At(begin)), 0,
                        rootTrack.Axes[2].At(endFrame) - rootTrack.Axes[2].At(begin)) * 0.001f *
                        Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
                    Vector3 world = Enemy.transform.TransformDirection(local);
                    float maximum = Mathf.Max(0, Vector3.Distance(Target.transform.position, Enemy.transform.position) - 0.75f);
                    agent.Move(Vector3.ClampMagnitude(world, maximum));
                }
                // At marker 2 a companion target starts a carry. A player is caught only if the
                // catch rule accepts the distance, the facing dot, the height difference and a
                // clear line. If neither happens, the animation finishes and the enemy walks on.
                if (!contact && sequence.Crossed(previousAge, age, 2))
                {
                    var toTarget = Target.transform.position - Enemy.transform.position;
                    if (CompanionTargets.Is(Target))
                    {
                        if (BeginAshleyCarry(now)) return;
                    }
                    else if (GanadoRules.CanCatch(toTarget.magnitude,
                        Vector3.Dot(Enemy.transform.forward, toTarget.normalized), toTarget.y, Clear(Target)))
                    {
                        BeginHold(now);
                        return;
                    }
                }
                previousAge = age;
                if (age >= MotionBank.Duration(id))
                {
                    // After a dash grab the next dash catch is 300 to 599 frames away, about 10 to
                    // 20 s.
                    if (State == GanadoState.DashGrab) dashCatchAt = now + UnityEngine.Random.Range(300, 600) / 30.0;
                    NextAttack = now + 0.5;
                    Set(GanadoState.Walk, now);
                }
                return;
            }
            if (TickNeckHang(now, age)) return;
            // Recover pauses 0.6 s facing the last known position, then walks or searches.
            if (State == GanadoState.Recover)
            {
                Stop();
                Face(LastSeen, 50);
                if (age > 0.6) Set(Target != null ? GanadoState.Walk : GanadoState.Search, now);
                return;
            }
            if (Retrieve(now)) return;
            // A leftover RetrieveWeapon state, once Retrieve no longer handles it, falls back to
            // walk or search.
            if (State == GanadoState.RetrieveWeapon) Set(Target != null ? GanadoState.Walk : GanadoState.Search, now);
            // The chase branch needs a target seen within the last 10 s. freshContact needs the
            // target seen within 0.5 s and a clear line to it.
            if (Target != null && now - seenAt <= 10)
            {
                float targetDistance = Vector3.Distance(LastSeen, Enemy.transform.position);
                bool freshContact = now - seenAt < 0.5 && Clear(Target);
                // Dynamite: an armed, unlit stick is lit on fresh contact. With nothing in hand or
                // in flight, a new one is reloaded if supply allows and retrieveAt has passed.
                if (Weapon == VillageWeapon.Dynamite && Armed && !WeaponLit && freshContact)
                {
                    Stop();
                    Set(GanadoState.Ignite, now);
                    return;
                }
                if (Weapon == VillageWeapon.Dynamite && !Armed && !InFlight && !WeaponLit && bombSupply.Available && now >= retrieveAt)
                {
                    Stop();
                    Set(GanadoState.BombReload, now);
                    return;
                }
                if (TryFactionCombat(now, freshContact, targetDistance)) return;
                // Reach is 2.0 for the hoe, 2.5 for the torch and 1.7 for other weapons, times
                // model scale. Example: a hoe at scale 1.2 reaches 2.4 units.
                float selectedReach = Armed && Weapon == VillageWeapon.Hoe ? 2.0f * Plugin.Instance.ModelScale(Enemy.NetworkObjectId)
                    : Armed && Weapon == VillageWeapon.Torch ? 2.5f * Plugin.Instance.ModelScale(Enemy.NetworkObjectId)
                    : Armed ? 1.7f * Plugin.Instance.ModelScale(Enemy.NetworkObjectId) : GanadoRules.AttackRange;
                if (TryCatch(now, freshContact, targetDistance)) return;
                // Dynamite, ranged weapons, scythe and flail are left out here
                // because other branches handle them.
                bool meleeReach = targetDistance <= selectedReach && freshContact && Armed &&
                    Weapon != VillageWeapon.Dynamite && !FactionCombatRules.Ranged(Weapon) &&
                    Weapon != VillageWeapon.Scythe && Weapon != VillageWeapon.Flail;
                if (meleeReach)
                {
                    Stop();
                    Face(Target.transform.position, 150);
                    Vector3 heading = Enemy.transform.forward,
                        toTarget = Target.transform.position - Enemy.transform.position;
                    // A melee attack starts only if the target lies within a 45° cone ahead (dot
                    // above about 0.707) and NextAttack has passed. The hoe picks its swing
                    // variant from the height difference divided by model scale.
                    if (Vector3.Dot(heading, toTarget.normalized) > Mathf.Cos(45 * Mathf.Deg2Rad) && now >= NextAttack)
                    {
                        Plugin.Instance.ReserveAttack(this, now);
                        if (Armed && Weapon == VillageWeapon.Hoe)
                            Variant = VillageRules.HoeHeight((Target.transform.position.y - Enemy.transform.position.y) /
                                Plugin.Instance.ModelScale(Enemy.NetworkObjectId));
                        Set(VillageRules.Melee(Weapon, Armed), now);
                    }
                    else
                    {
                        // Otherwise the enemy holds in Wait. The 35-frame timer (about 1.17 s) is
                        // restarted on entry and again whenever it lapses; the branch returns in
                        // every case.
                        if (State != GanadoState.Wait)
                        {
                            Set(GanadoState.Wait, now);
                            waitUntil = now + 35 / 30.0;
                        }
                        if (now < waitUntil) return;
                        waitUntil = now + 35 / 30.0;
                    }
                    return;
                }
                // advance measures how directly the enemy faces the last known position. facing is
                // positive when the target looks toward the enemy. Both feed the throw and run
                // rules, with distance given in source units.
                Vector3 directionToTarget = (LastSeen - Enemy.transform.position).normalized;
                float advance = Vector3.Dot(Enemy.transform.forward, directionToTarget);
                Vector3 away = Enemy.transform.position - Target.transform.position; away.y = 0;
                float facing = Vector3.Dot(Target.transform.forward, away.normalized);
                if (VillageRules.CanThrow(Weapon, Armed, WeaponLit, freshContact, targetDistance /
                    (0.001f * Plugin.Instance.ModelScale(Enemy.NetworkObjectId)), advance, facing, now, Math.Max(throwAt, NextAttack),
                    Plugin.Instance.OthersAttacking(this, Target)))
                {
                    Stop();
                    // Throws get a 4 s cooldown; the earliest allowed throw was the later of
                    // throwAt and NextAttack.
                    throwAt = now + 4;
                    Plugin.Instance.ReserveThrow(this, now);
                    Set(Weapon == VillageWeapon.Dynamite ? GanadoState.BombThrow: GanadoState.AxeThrow, now);
                    return;
                }
                if (TryOriginalDecision(now, freshContact, targetDistance)) return;
                // GuardWalk keeps its own state and never switches to running.
                bool backWalk = State == GanadoState.GuardWalk;
                bool sprint = State == GanadoState.Run;
                float unit = 0.001f * Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
                bool run = false;
                if (!backWalk)
                {
                    run = sprint || OriginalCombatRules.CanRun(targetDistance / unit, facing,
                        Plugin.Instance.NearbyToPlayer(this, Target, 3500f * unit),
                        Armed && Weapon == VillageWeapon.Dynamite && WeaponLit, now, runAgain);
                    // A new run lasts 5 plus Byte() mod 3 clip cycles. The next run is blocked for
                    // (Byte() mod 150 plus 150) / 90 s.
                    if (!sprint && run)
                    {
                        runSteps = (Byte() % 3) + 5;
                        runDistance = 0;
                        runAgain = now + ((Byte() % 150) + 150) / 90.0;
                    }
                    // A run already in progress stops once the target is closer than 2000 source
                    // units.
                    if (sprint && targetDistance < 2000f * unit) run = false;
                }
                var action = backWalk ? State : run ? GanadoState.Run : GanadoState.Walk;
                var before = Enemy.transform.position;
                string clip = FactionMotion.Role(Enemy.Faction, action, Variant, Weapon,
                    (int)(Enemy.NetworkObjectId % 5), Armed, (Anatomy & GanadoFactionRules.Shield) != 0 && Plaga == PlagaForm.None);
                // Move speed is 1.15 times the clip's root speed, scaled by model size and floored
                // at 0.1. If Move fails the enemy waits and the run is cancelled.
                float speed = 1.15f * MotionBank.Clips[clip].RootDistance / Mathf.Max(0.01f, MotionBank.Duration(clip)) *
                    Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
                if (!Move(LastSeen, Mathf.Max(0.1f, speed), now)) { Set(GanadoState.Wait, now); run = false; }
                else if (!backWalk) Set(action, now);
                // Distance travelled is added up each frame. Each full clip cycle uses up one run
                // step, and when no steps remain the enemy walks.
                if (run)
                {
                    runDistance += Vector3.Distance(Enemy.transform.position, before) +
                        Enemy.agent.velocity.magnitude * Time.deltaTime;
                    float cycle = MotionBank.Clips[clip].RootDistance *
                        Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
                    if (cycle > 0.01f && runDistance >= cycle)
                    {
                        runDistance -= cycle;
                        if (--runSteps <= 0) Set(GanadoState.Walk, now);
                    }
                }
                return;
            }
            // From here on no target is recent enough, so it is cleared.
            if (Target != null) Target = null;
            if (State == GanadoState.IdleTurn)
            {
                Stop();
                // The idle turn rotates 180° over the turn clip's duration. The next idle lasts 5
                // to 9 whole seconds.
                Enemy.transform.rotation = Quaternion.RotateTowards(Enemy.transform.rotation, idleHeading,
                    180 / Mathf.Max(0.1f, MotionBank.Duration("turn")) * Time.deltaTime);
                if (age >= MotionBank.Duration("turn"))
                {
                    idleUntil = now + UnityEngine.Random.Range(5, 10);
                    Set(GanadoState.Idle, now);
                }
                return;
            }
            // When an idle expires, the enemy faces the opposite way by turning 180° around its
            // current rotation.
            if (State == GanadoState.Idle && now >= idleUntil)
            {
                idleHeading = Enemy.transform.rotation * Quaternion.Euler(0, 180, 0);
                Set(GanadoState.IdleTurn, now);
                Stop();
                return;
            }
            // Any other non-idle state left over becomes Search.
            if (State != GanadoState.Idle && State != GanadoState.Search) Set(GanadoState.Search, now);
            if (State == GanadoState.Search)
            {
                // Search gives up 16 s after the last sighting and goes idle. On reaching within
                // 1.2 units of the last known position it looks around; otherwise it walks there
                // at 1.25.
                if (now - seenAt > 16 || Vector3.Distance(LastSeen, Enemy.transform.position) < 1.2f)
                {
                    Stop();
                    if (now - seenAt > 16) Set(GanadoState.Idle, now);
                    else Face(LastSeen + Vector3.right, 30);
                }
                else Move(LastSeen, 1.25f, now);
            }
            else Stop();
        }

        /// <summary>
        /// True only for the three ladder climbing states.
        /// </summary>
        public bool OnLadder { get {
            switch (State)
            {
                case GanadoState.LadderMount:
                case GanadoState.LadderClimb:
                case GanadoState.LadderTop:
                    return true;
                default:
                    return false;
            }
        } }

        /// <summary>
        /// The top point of the current ladder climb.
        /// </summary>
        public Vector3 LadderExit => ladderTop;

        /// <summary>
        /// A player can kick the enemy off only while the ladder animation is vulnerable at its
        /// current age and variant, the player is within 1.2 units of the ladder top, and the
        /// player's height is within 1.2 of a point 1.5 above the enemy. Example: enemy at y 10 and
        /// player at y 12 gives a difference of 0.5, which passes.
        /// </summary>
        public bool LadderKick(Vector3 player)
        {
            return MotionBank.LadderVulnerable(State, Plugin.Now - Started, Variant) &&
                Vector3.Distance(player, ladderTop) < 1.2f &&
                Math.Abs(player.y - (Enemy.transform.position.y + 1.5f)) < 1.2f;
        }

        /// <summary>
        /// Ladder ownership is static and shared by all brains, so this clears claims for every
        /// enemy at once.
        /// </summary>
        public static void ClearLadders() => ladderOwners.Clear();
    }
}
