/*
 * Runs the per-tick behaviour of a Ganado's parasite (Plaga) forms and of several attack states,
 * as one part of GanadoBrain. TickPlaga does nothing and returns false when there is no Plaga
 * form, and hands the Crawler form to TickCrawler. Otherwise it picks a target, advances the spit
 * projectile and then runs a timed attack whose events fire when the clip time crosses marked
 * frames. The Reg* methods handle heading and root motion for the regenerator's attacks.
 * TickVillageAttack plays the ignite, reload, bomb-throw, torch-breath and hoe-thrust clips, and
 * TickBomb runs the fuse. These share Target, Variant, previousAge and the contact flags, and they
 * raise Plugin.Instance.Dirty after changes to what is shown.
 */
using System;
using System.Linq;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

namespace RE4Ganados
{
    public sealed partial class GanadoBrain
    {
        /// <summary>
        /// Chooses Target from eligible players, at most once every 0.1 s of game time. The
        /// eligibility check runs first on every tick, so an invalid target is dropped even while
        /// throttled or holding. If no visible hittable candidate is found, the old Target,
        /// LastSeen and seenAt stay as they are. seenAt then ages, and TickPlaga goes idle after 10
        /// s.
        /// </summary>
        void FindPlagaTarget(double now)
        {
            if (!Eligible(Target))
                Target = null;
            if (State == GanadoState.SpiderHold)
                return;
            if (now < thinkAt)
                return;
            thinkAt = now + 0.1;
            // The list is built once and reused by the three nearest-first queries below.
            var all = CompanionTargets.Players(StartOfRound.Instance).Where(Eligible).ToArray();
            // This is the nearest non-companion player, visible or not. It is used only to decide
            // whether a nearer companion may be preferred.
            var player = (from p in all where !CompanionTargets.Is(p) orderby (p.transform.position - Enemy.transform.position).sqrMagnitude select p).FirstOrDefault();
            var hittable = (from p in all where CompanionTargets.Selectable(this, p) && Visible(p) orderby (p.transform.position - Enemy.transform.position).sqrMagnitude select p).FirstOrDefault();
            // A companion is kept only when PreferNpc accepts the two distances against a
            // threshold of 3 × model scale (3 at scale 1). Otherwise the choice falls back to the
            // nearest visible non-companion, which may be null.
            if (hittable != null && CompanionTargets.Is(hittable) && player != null && !CompanionTargetRules.PreferNpc(Vector3.Distance(player.transform.position, Enemy.transform.position), Vector3.Distance(hittable.transform.position, Enemy.transform.position), 3f * Plugin.Instance.ModelScale(Enemy.NetworkObjectId)))
                hittable = (from p in all where !CompanionTargets.Is(p) && Visible(p) orderby (p.transform.position - Enemy.transform.position).sqrMagnitude select p).FirstOrDefault();
            if (hittable != null)
            {
                Target = hittable;
                LastSeen = hittable.transform.position;
                seenAt = now;
            }
        }
        /// <summary>
        /// Returns true whenever a Plaga form exists, meaning this tick was handled here. The
        /// target, poison and posture updates run before the stun check, so a spit already in
        /// flight keeps moving while the parasite is stunned.
        /// </summary>
        bool TickPlaga(double now)
        {
            if (Plaga == PlagaForm.None)
                return false;
            if (Plaga == PlagaForm.Crawler)
            {
                TickCrawler(now);
                return true;
            }
            FindPlagaTarget(now);
            TickPoison(now);
            TickAttachedPosture(now);
            if (Enemy.stunNormalizedTimer > 0f || Enemy.stunnedIndefinitely > 0)
            {
                Stop();
                return true;
            }
            // age is time since Started. The hurt state waits for its own clip, whose length
            // depends on form, Variant and whether the blade is raised.
            var age = now - Started;
            if (State == GanadoState.PlagaHurt)
            {
                Stop();
                if (age >= MotionBank.Duration(PlagaRules.HurtRole(Plaga, Variant, bladeRaised)))
                {
                    Set(GanadoState.PlagaWalk, now);
                    ResetAttachedPosture(now, bladeRaised);
                }
                return true;
            }
            // Before PlagaAt the parasite stands still. After that, an Emerge state turns into
            // walking on the next pass.
            if (now < PlagaAt)
            {
                Stop();
                return true;
            }
            if (State == GanadoState.PlagaEmerge)
                Set(GanadoState.PlagaWalk, now);
            // CoreAttackAt holds the start time of the running attack, or -1 when there is none.
            // local is the clip time that every event check below reads.
            if (CoreAttackAt >= 0)
            {
                if (Target == null || !Eligible(Target))
                {
                    CoreAttackAt = -1;
                    Set(GanadoState.PlagaIdle, now);
                    return true;
                }
                if (Plaga == PlagaForm.Biter)
                    Face(Target.transform.position, 30 * 1200f);
                var local = now - CoreAttackAt;
                double finish;
                // The parasite stays stopped until hold. For non-biter forms, hold is one second
                // shorter than the body-attack clip.
                double hold = MotionBank.Duration("plaga_body_attack") - (Plaga != PlagaForm.Biter ? 1 : 0);
                if (Plaga == PlagaForm.Spider)
                {
                    // Variant bit 8 is set when the attack starts at 1600 units or more. It
                    // selects the poison spit over the bite.
                    var poison = (Variant & 8) != 0;
                    var role = poison ? "plaga_spider_poison" : "plaga_spider_bite";
                    finish = MotionBank.Duration(role);
                    // The spit fires once, 0.6 s into the attack. coreContact stops it from firing
                    // again.
                    if (poison && !coreContact && local >= .6d)
                    {
                        coreContact = true;
                        Spit(now);
                    }
                    // The bite lands when marked event 1 is crossed between the last tick's time
                    // and this one, the target is clear and PlagaContact succeeds. It deals 800
                    // once.
                    if (!poison && !coreContact && MotionBank.Sequences[role].Crossed(corePrevious, local, 1))
                        if (Clear(Target) && Plugin.Instance.PlagaContact(this, Target, 500, false))
                        {
                            coreContact = true;
                            Plugin.Instance.ParasiteDamage(this, Target, 800);
                        }
                }
                else
                {
                    var role = Plaga == PlagaForm.Blade ? "plaga_blade_" : "plaga_biter_";
                    // A raised blade (Variant bit 16) starts at 0. Every other case first plays
                    // the role's "9" clip, and event times are measured from its end.
                    double start = Plaga == PlagaForm.Blade && (Variant & 16) != 0 ? 0 : MotionBank.Duration(role + 9);
                    var relative = local - start;
                    var lastRelative = corePrevious - start;
                    // The biter fixes its bite clip once, as the lead-in ends. It uses the
                    // target's horizontal distance and height from the mouth in model units (0.001
                    // × scale metres). Variant stores the slot minus 3.
                    if (Plaga == PlagaForm.Biter && !biteSelected && local >= start)
                    {
                        var unit = 0.001f * Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
                        var mouthPoint = Target.transform.position - Plugin.Instance.PlagaMouth(this);
                        Variant = PlagaRules.BiterSlot(new Vector2(mouthPoint.x, mouthPoint.z).magnitude / unit, (mouthPoint.y + 1.5f) / unit) - 3;
                        biteSelected = true;
                        Plugin.Instance.Dirty = true;
                    }
                    // Non-blade forms use slot 3 + Variant % 4. For example, Variant 1 gives slot
                    // 4 and the clip "plaga_biter_4".
                    var slot = Plaga == PlagaForm.Blade ? PlagaRules.BladeSlot(Variant) : Plaga == PlagaForm.Biter ? 3 + Variant % 4 : 3 + Variant % 4;
                    finish = start + MotionBank.Duration(role + slot);
                    var delay = Plaga == PlagaForm.Blade ? PlagaRules.BladeDelay(Variant) : 0;
                    var window = Plaga == PlagaForm.Blade ? PlagaRules.BladeWindow(Variant) : 14;
                    // The blade's hit window depends on its variant. The biter's window starts at
                    // 0 and is 14 wide. Either form can connect only once per attack.
                    if (!coreContact && PlagaRules.Window(lastRelative, relative, delay, window))
                        if (Clear(Target) && Plugin.Instance.PlagaContact(this, Target, Plaga == PlagaForm.Blade ? 500 : 800, Plaga == PlagaForm.Blade))
                        {
                            coreContact = true;
                            if (Plaga == PlagaForm.Biter)
                            {
                                // A biter hit is a fatal hold unless CompanionTargets.Contact
                                // accepts the target. Blade hits deal 800 parasite damage instead.
                                if (!CompanionTargets.Contact(Target, Enemy, 2))
                                    Plugin.Instance.FatalHold(this, Target, CauseOfDeath.Mauling);
                            }
                            else
                                Plugin.Instance.ParasiteDamage(this, Target, 800);
                        }
                    // Once the lead-in has passed, the blade counts as raised. This sets bit 16 on
                    // the next attack and changes the hurt clip.
                    if (Plaga == PlagaForm.Blade && local >= start)
                        bladeRaised = true;
                }
                // corePrevious starts at -0.001, so an event at time 0 is still crossed on the
                // first tick.
                corePrevious = local;
                if (local < hold)
                {
                    Stop();
                    return true;
                }
                // After hold the parasite goes back to walking, waiting HitWait if it connected
                // and not at all if it missed. CoreAttackAt stays set until finish, so the attack
                // timeline keeps running while it walks. A new attack is blocked because CanAttack
                // needs CoreAttackAt < 0.
                if (State == GanadoState.PlagaAttack)
                {
                    NextAttack = now + (coreContact ? PlagaRules.HitWait : 0);
                    Set(GanadoState.PlagaWalk, now);
                }
                if (local >= finish)
                {
                    CoreAttackAt = -1;
                    ResetAttachedPosture(now, Plaga == PlagaForm.Blade);
                    Plugin.Instance.Dirty = true;
                }
            }
            // With no target, or with the target unseen for more than 10 s, the parasite stops and
            // idles.
            if (Target == null || now - seenAt > 10)
            {
                Stop();
                Set(GanadoState.PlagaIdle, now);
                return true;
            }
            // PlagaRules works in model units. At scale 1, a target 1.6 m away horizontally gives
            // a distance of 1600.
            var unitScale = 0.001f * Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
            var delta = Target.transform.position - Enemy.transform.position;
            var distance = new Vector2(delta.x, delta.z).magnitude / unitScale;
            Face(LastSeen, 168.75f);
            // CanAttack takes the form, horizontal distance, height difference, how far the target
            // lies along the facing direction, line of sight, whether the cooldown is over with no
            // attack running, and whether poison is ready.
            if (PlagaRules.CanAttack(Plaga, distance, delta.y / unitScale, Vector3.Dot(Enemy.transform.forward, new Vector3(delta.x, 0, delta.z).normalized), Clear(Target), CoreAttackAt < 0 && now >= NextAttack, now >= poisonReady))
            {
                // Blade: bit 0 is 1 only when the random byte is even and the previous swing used
                // 0, so two 1-swings never happen in a row. Bit 16 is added when the blade is
                // raised. Biter: the slot comes from distance and target height. Spider: 0 below
                // 1600 units, else 8 for poison.
                Variant = Plaga == PlagaForm.Blade ? (Byte() % 2 != 0 || previousBlade != 0 ? 0 : 1) | (bladeRaised ? 16 : 0) : Plaga == PlagaForm.Biter ? PlagaRules.BiterSlot(distance, (Target.transform.position.y + 1.5f - Plugin.Instance.PlagaMouth(this).y) / unitScale) - 3 : distance < 1600 ? 0 : 8;
                if (Plaga == PlagaForm.Blade)
                    previousBlade = (byte)(Variant & 1);
                // Poison cooldown is (300..599)/30, which is 10 s to about 19.97 s.
                if (Plaga == PlagaForm.Spider && (Variant & 8) != 0)
                    poisonReady = now + ((Byte() % 300) + 300) / 30d;
                CoreAttackAt = now;
                corePrevious = -0.001;
                coreContact = biteSelected = false;
                Stop();
                Set(GanadoState.PlagaAttack, now);
                return true;
            }
            Set(GanadoState.PlagaWalk, now);
            var walkClip = Plaga == PlagaForm.Biter ? "plaga_biter_walk" : "walk";
            // Walk speed is the clip's root travel divided by its length, times model scale, and
            // never below 0.1.
            Move(LastSeen, Mathf.Max(.1f, MotionBank.Clips[walkClip].RootDistance / MotionBank.Duration(walkClip) * Plugin.Instance.ModelScale(Enemy.NetworkObjectId)), now);
            return true;
        }
        /// <summary>
        /// Runs the crawler's state machine in priority order: lifetime, fire, stun, reaction
        /// clips, hold, leap, turn and then chase. Each branch that owns the tick returns, so later
        /// branches run only from idle, walk or run.
        /// </summary>
        void TickCrawler(double now)
        {
            FindPlagaTarget(now);
            var age = now - Started;
            var unit = 0.001f * Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
            if (now - born >= PlagaRules.CrawlerLifetime)
            {
                // Hit points and enemyHP are both emptied before DiePlaga, so the lifetime death
                // looks like a kill.
                hitPoints.Hit(float.MaxValue);
                Enemy.enemyHP = 0;
                DiePlaga(true, now, false);
                return;
            }
            if (TickCrawlerFire(now, age))
                return;
            if (Enemy.stunNormalizedTimer > 0f || Enemy.stunnedIndefinitely > 0)
            {
                Stop();
                return;
            }
            // Reaction clips play out with their root travel. Blown is followed by get-up, and the
            // others go to idle with a wait of (30..59)/30 s, about 1–2 s.
            if (State == GanadoState.SpiderLand || State == GanadoState.SpiderBlown || State == GanadoState.SpiderGetUp || State == GanadoState.SpiderFriendly)
            {
                Stop();
                var clip = GanadoRules.Clip(State, Variant);
                ReactionTravel(age);
                if (age >= MotionBank.Duration(clip))
                {
                    if (State == GanadoState.SpiderBlown)
                        Set(GanadoState.SpiderGetUp, now);
                    else
                    {
                        spiderWait = now + ((Byte() % 30) + 30) / 30d;
                        Set(GanadoState.SpiderIdle, now);
                    }
                }
                return;
            }
            if (State == GanadoState.SpiderHold)
            {
                Stop();
                // The hold breaks if the target becomes ineligible, is blocked, or is more than 3
                // m away.
                if (Target == null || !Eligible(Target) || !Clear(Target) || Vector3.Distance(Target.transform.position, Enemy.transform.position) > 3)
                {
                    Set(GanadoState.SpiderIdle, now);
                    return;
                }
                // BiteTicks counts the damage ticks between last tick's age and this one, and each
                // tick deals 5.
                var ticks = PlagaRules.BiteTicks(previousAge, age);
                if (ticks > 0)
                    Plugin.Instance.ParasiteDamage(this, Target, ticks * 5);
                // One 500 hit lands at 50/30 s (about 1.67 s) unless escapePresses × 4 reaches 15.
                // Three presses give 12, which still hits; four give 16, which avoids it.
                if (!parasiteHit && age >= 50 / 30d)
                {
                    parasiteHit = true;
                    if (escapePresses * 4 < 15)
                        Plugin.Instance.ParasiteDamage(this, Target, 500);
                }
                previousAge = age;
                if (age >= MotionBank.Duration("plaga_spider_hold"))
                {
                    spiderWait = now + 2;
                    Set(GanadoState.SpiderIdle, now);
                }
                return;
            }
            if (State == GanadoState.SpiderLeap)
            {
                // The last tick's age is copied so the leap's catch event is tested over the right
                // interval.
                var previous = previousAge;
                Stop();
                ReactionTravel(age);
                // The crawler tracks the target only during the first 10 frames (1/3 s) of the
                // leap.
                if (Target != null && age < 10 / 30d)
                    Face(Target.transform.position, 168.75f);
                if (Target != null && MotionBank.Sequences["plaga_spider_leap"].Crossed(previous, age, 1))
                {
                    // The target's position is taken in the crawler's local frame in model units,
                    // which CrawlerCatch checks against its catch box.
                    var local = Enemy.transform.InverseTransformPoint(Target.transform.position) / unit;
                    if (PlagaRules.CrawlerCatch(local.x, local.y, local.z, Clear(Target), Plugin.Instance.Grabbed(Target)))
                    {
                        // The escape counters are reset, so each hold starts with no presses and
                        // its 500 hit still pending.
                        escapePresses = 0;
                        lastEscape = -100;
                        parasiteHit = false;
                        Set(GanadoState.SpiderHold, now);
                        return;
                    }
                }
                previousAge = age;
                if (age >= MotionBank.Duration("plaga_spider_leap"))
                {
                    spiderWait = now + 2;
                    Set(GanadoState.SpiderIdle, now);
                }
                return;
            }
            if (State == GanadoState.SpiderTurn)
            {
                Stop();
                Face(LastSeen, 90 / Mathf.Max(.1f, MotionBank.Duration("plaga_spider_turn")));
                if (age >= MotionBank.Duration("plaga_spider_turn"))
                    Set(GanadoState.SpiderIdle, now);
                return;
            }
            if (Target == null || now - seenAt > 10)
            {
                Stop();
                Set(GanadoState.SpiderIdle, now);
                return;
            }
            var delta = LastSeen - Enemy.transform.position;
            var distance = new Vector2(delta.x, delta.z).magnitude / unit;
            var toward = Vector3.Dot(Enemy.transform.forward, new Vector3(delta.x, 0, delta.z).normalized);
            // cos 70° is about 0.342. A target more than 70° off the forward direction triggers a
            // turn clip before any leap or walk.
            if (toward < Mathf.Cos(70 * Mathf.Deg2Rad))
            {
                Stop();
                Set(GanadoState.SpiderTurn, now);
                return;
            }
            // The leap is decided before the idle wait, and it gets the wait status as its own
            // condition.
            if (PlagaRules.CrawlerLeap(distance, toward, Clear(Target), Plugin.Instance.Grabbed(Target), now >= spiderWait))
            {
                Stop();
                Set(GanadoState.SpiderLeap, now);
                return;
            }
            if (State == GanadoState.SpiderIdle && now < spiderWait)
            {
                Stop();
                return;
            }
            // The crawler runs beyond 5000 units and walks otherwise.
            var next = distance > 5000 ? GanadoState.SpiderRun : GanadoState.SpiderWalk;
            if (State != next)
            {
                // Loop counts are chosen only when the gait changes: 2–4 for running, 5–9 for
                // walking.
                spiderLoops = Byte() % (next == GanadoState.SpiderRun ? 3 : 5) + (next == GanadoState.SpiderRun ? 2 : 5);
                Set(next, now);
            }
            var name = GanadoRules.Clip(State, Variant);
            var speed = MotionBank.Clips[name].RootDistance / MotionBank.Duration(name) * Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
            Move(LastSeen, Mathf.Max(.1f, speed), now);
            // The crawler pauses for about 1–2 s after its loops are used up or once it is within
            // 2000 units.
            if (age >= MotionBank.Duration(name) * spiderLoops || distance < 2000)
            {
                spiderWait = now + ((Byte() % 30) + 30) / 30d;
                Set(GanadoState.SpiderIdle, now);
            }
        }
        /// <summary>
        /// Launches the spit from the mouth toward the target's horizontal direction, or straight
        /// ahead when there is no target. The speed is 3900 units horizontally plus 1200 upward; at
        /// scale 1 that is 3.9 and 1.2 m/s. poisonTick is reset so stepping starts from now.
        /// </summary>
        void Spit(double now)
        {
            PoisonPosition = Plugin.Instance.PlagaMouth(this);
            var scale = 0.001f * Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
            var toward = Target != null ? Target.transform.position - PoisonPosition : Enemy.transform.forward;
            toward.y = 0;
            PoisonVelocity = toward.normalized * (1300 * 3 * scale) + Vector3.up * (400 * 3 * scale);
            PoisonActive = true;
            PoisonAt = poisonTick = now;
            Plugin.Instance.Dirty = true;
        }
        /// <summary>
        /// Advances the spit in fixed 1/30 s steps. It runs at most 15 steps per call, and any
        /// backlog carries over because poisonTick only advances per step taken. For example, 0.1 s
        /// elapsed gives 3 steps. N converts vectors for ProjectileRules.
        /// </summary>
        void TickPoison(double now)
        {
            static System.Numerics.Vector3 N(Vector3 v) => new(v.x, v.y, v.z);
            if (!PoisonActive)
                return;
            var unit = 0.001f * Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
            var radius = 100f * unit;
            var steps = Math.Min(15, Math.Max(0, (int)((now - poisonTick) * 30d)));
            while (steps-- > 0 && PoisonActive)
            {
                poisonTick += 1 / 30d;
                var move = PoisonVelocity / 30f;
                var distance = move.magnitude;
                // A sphere of radius 100 units is cast along this step's motion against level
                // colliders. A hit shortens the segment that players are tested against.
                var hit = Physics.SphereCast(PoisonPosition, radius, move.normalized, out var ground, distance, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
                var limit = hit ? ground.distance : distance;
                PlayerControllerB target = null;
                var best = 1f;
                // Each eligible, hittable player's controller capsule is tested, and the smallest
                // contact fraction along the segment wins.
                foreach (var player in CompanionTargets.Players(StartOfRound.Instance).Where(Eligible).Where(CompanionTargets.Hittable))
                {
                    var controller = player.thisController;
                    if (controller == null)
                        continue;
                    var center = controller.transform.TransformPoint(controller.center);
                    var up = controller.transform.up * Mathf.Max(0, controller.height / 2 - controller.radius);
                    if (ProjectileRules.CapsuleContact(N(PoisonPosition), N(PoisonPosition + move.normalized * limit), N(center - up), N(center + up), controller.radius + radius, out var fraction) && fraction < best)
                    {
                        target = player;
                        best = fraction;
                    }
                }
                // A player hit takes precedence over the ground, because the segment already ends
                // at the ground. Either one ends the spit.
                if (target != null)
                {
                    PoisonPosition += move.normalized * limit * best;
                    PoisonActive = false;
                    Plugin.Instance.ParasiteDamage(this, target, 800);
                }
                else if (hit)
                {
                    PoisonPosition = ground.point;
                    PoisonActive = false;
                }
                else
                    PoisonPosition += move;
                // Gravity removes 300 units of velocity per step, 9000 units/s², which is 9 m/s²
                // at scale 1. The spit also expires 5 s after launch.
                PoisonVelocity += Vector3.down * (300 * unit);
                if (now - PoisonAt > 5)
                    PoisonActive = false;
            }
        }
        /// <summary>
        /// Maps a world point through the current local frame into the pose saved by the last
        /// RegAttackTravel, which gives where that point sat one step earlier.
        /// </summary>
        internal Vector3 PreviousRegPoint(Vector3 world) => regPreviousPosition + regPreviousRotation * Enemy.transform.InverseTransformPoint(world);
        void RegSwingVictim(double now, PlayerControllerB player)
        {
            BeginVictim(now, player, false);
        }
        /// <summary>
        /// For swing and catch, Variant is recomputed from the predicted point's forward offset and
        /// Anatomy bit 1024. The listed states store a start heading, turned 180° for a backward
        /// catch.
        /// </summary>
        void BeginRegAttack(GanadoState state)
        {
            if (state == GanadoState.RegSwing || state == GanadoState.RegCatch)
            {
                var local = Enemy.transform.InverseTransformPoint(RegPrediction);
                Variant = RegeneratorAttackRules.Variant(Variant, (Anatomy & 1024) != 0, local.z);
            }
            if (state == GanadoState.RegSwing || state == GanadoState.RegLeap || state == GanadoState.RegCatch || state == GanadoState.RegLongCatch || state == GanadoState.RegLostCatch)
                regTurnHeading = Mathf.Atan2(Enemy.transform.forward.x, Enemy.transform.forward.z) * Mathf.Rad2Deg + (state == GanadoState.RegCatch && RegeneratorAttackRules.Back(Variant) ? 180 : 0);
        }
        /// <summary>
        /// Catch states turn by at most 216° per second, tracked in regTurnHeading and applied as a
        /// rotation delta. Other states use Face at a state-specific rate.
        /// </summary>
        void RegAttackHome(double age, bool seq8)
        {
            if (Target == null || !RegeneratorAttackRules.Home(State, Variant, age, seq8))
                return;
            var point = RegAttackFacing(age);
            if (State == GanadoState.RegCatch || State == GanadoState.RegLongCatch || State == GanadoState.RegLostCatch)
            {
                var delta = point - Enemy.transform.position;
                delta.y = 0;
                // The turn is skipped when the facing point is within 1 cm horizontally, because
                // the angle would be undefined.
                if (delta.sqrMagnitude < .0001f)
                    return;
                var target = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
                var step = Mathf.Clamp(Mathf.DeltaAngle(regTurnHeading, target), -216 * Time.deltaTime, 216 * Time.deltaTime);
                regTurnHeading += step;
                Enemy.transform.rotation = Quaternion.AngleAxis(step, Vector3.up) * Enemy.transform.rotation;
                return;
            }
            Face(point, State == GanadoState.RegLeap ? 337.5f : 234.8f);
        }
        /// <summary>
        /// Saves the pose first for PreviousRegPoint, then applies root motion between the last and
        /// the current age. Movement runs only when ready and is clamped to 0.6 per call, but the
        /// rotation is always applied.
        /// </summary>
        void RegAttackTravel(string role, double age)
        {
            regPreviousPosition = Enemy.transform.position;
            regPreviousRotation = Enemy.transform.rotation;
            var step = RegeneratorAttackRules.Root(role, previousAge, age, RegeneratorReactionRules.Mirror(State, Variant));
            if (ready)
            {
                var travel = Enemy.transform.TransformDirection(new Vector3(step.Item1.X, 0, step.Item1.Z)) * IndoorRules.Scale(Enemy.Pool);
                Enemy.agent.Move(Vector3.ClampMagnitude(travel, 0.6f));
            }
            Enemy.transform.rotation = Quaternion.AngleAxis(step.Item2 * Mathf.Rad2Deg, Vector3.up) * Enemy.transform.rotation;
        }
        /// <summary>
        /// Picks the state to return to after the attack. A leap or down-spine sets one second of
        /// recovery, and only a leap delays NextAttack.
        /// </summary>
        void FinishRegAttack(double now)
        {
            if (State == GanadoState.RegLongCatch)
                regFindTicks = IndoorPerceptionRules.FindWait(UnityEngine.Random.Range(0, 150), false);
            var home = State == GanadoState.RegDownSpine ? GanadoState.RegDownIdle : State == GanadoState.RegSpine ? contact ? GanadoState.RegThreat : GanadoState.RegWalk : RegeneratorAttackRules.Recovery(State, contact);
            regRecoveryUntil = State switch
            {
                GanadoState.RegLeap or GanadoState.RegDownSpine => now + 1,
                _ => 0,
            };
            NextAttack = State == GanadoState.RegLeap ? now + 1 : now;
            IndoorSet(home, now);
        }
        /// <summary>
        /// Moves the enemy by the clip's root travel since the last tick. The bomb throw is read 16
        /// frames ahead to match its event timing. The step is clamped so the enemy does not pass
        /// within 0.75 m of the target.
        /// </summary>
        void AttackTravel(double age)
        {
            var local = State == GanadoState.BombThrow ? 16 / 30d : 0;
            var step = MotionBank.ReactionStep(GanadoRules.Clip(State, Variant), Math.Max(0, previousAge) + local, age + local);
            var travelWorld = Enemy.transform.TransformDirection(new Vector3(step.X, step.Y, step.Z)) * Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
            if (ready && travelWorld.sqrMagnitude > 0)
                Enemy.agent.Move(Vector3.ClampMagnitude(travelWorld, Target != null ? Mathf.Max(0, Vector3.Distance(Target.transform.position, Enemy.transform.position) - 0.75f) : travelWorld.magnitude));
        }
        /// <summary>
        /// Returns true only for the five attack states it plays. Each of them stops path movement
        /// and drives the enemy by the clip's root motion instead.
        /// </summary>
        bool TickVillageAttack(double now, double age)
        {
            switch (State)
            {
                case GanadoState.Ignite:
                case GanadoState.BombReload:
                case GanadoState.BombThrow:
                case GanadoState.TorchBreath:
                case GanadoState.HoeThrust:
                {
                    Stop();
                    var clip = GanadoRules.Clip(State, Variant);
                    var sequence = MotionBank.Sequences[clip];
                    AttackTravel(age);
                    var current = State == GanadoState.BombThrow ? age + 16 / 30d : age;
                    var previous = State == GanadoState.BombThrow ? previousAge + 16 / 30d : previousAge;
                    if (State == GanadoState.Ignite)
                    {
                        if (sequence.Crossed(previousAge, age, 1))
                        {
                            WeaponLit = true;
                            FuseAt = 0;
                            Plugin.Instance.Dirty = true;
                        }
                    }
                    else if (State == GanadoState.BombReload)
                    {
                        // Reload event 4 takes one bomb from the supply if one is available, arms
                        // the enemy and clears the lost and lit flags.
                        if (!contact && bombSupply.Available && sequence.Crossed(previousAge, age, 4))
                        {
                            contact = true;
                            bombSupply.Take();
                            Armed = true;
                            WeaponLost = WeaponLit = false;
                            Plugin.Instance.Dirty = true;
                        }
                    }
                    else if (State == GanadoState.BombThrow)
                    {
                        if (age < 10 / 30d && Target != null)
                            Face(Target.transform.position, 168.75f);
                        // The throw happens once, on event 1, measured with the 16-frame offset.
                        if (!contact && Armed && sequence.Crossed(previous, current, 1))
                        {
                            contact = true;
                            WeaponScale = Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
                            DropPosition = Plugin.Instance.AxeRelease(this);
                            var goal = (Target != null ? Target.transform.position : LastSeen) - Enemy.transform.position;
                            var unit = WeaponScale * 0.001f;
                            var launch = VillageRules.BombVelocity(goal.magnitude / unit, goal.y / unit, UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), () => UnityEngine.Random.Range(0, 256), out int seed, 10);
                            var world = OriginalAxe.ToWorld(launch, WeaponScale, Enemy.transform.eulerAngles.y * Mathf.Deg2Rad);
                            WeaponVelocity = new Vector3(world.X, world.Y, world.Z);
                            // If the launch fails, contact is cleared and the method returns
                            // before previousAge is saved. The next tick then crosses event 1
                            // again and retries.
                            if (!Plugin.Instance.LaunchDynamite(Enemy.NetworkObjectId, DropPosition, WeaponVelocity, WeaponScale, now, seed))
                            {
                                contact = false;
                                return true;
                            }
                            Armed = false;
                            InFlight = false;
                            WeaponLost = true;
                            WeaponLit = false;
                            FuseAt = 0;
                            WeaponVelocity = Vector3.zero;
                            Launched = flightAt = now;
                            // The bomb can be retrieved 10 frames after the throw.
                            retrieveAt = now + 10 / 30d;
                            Plugin.Instance.Dirty = true;
                        }
                    }
                    else if (Target != null && Armed)
                    {
                        var breath = State == GanadoState.TorchBreath;
                        // The breath tracks the target for 10 frames. The thrust tracks it for 20
                        // frames and again while event 8 is active, at a slower rate.
                        if (age < (breath ? 10 : 20) / 30d || (!breath && sequence.Active(age, 8)))
                            Face(Target.transform.position, breath ? 168.75f : sequence.Active(age, 8) ? 84.375f : 337.5f);
                        if (!contact && (sequence.Active(age, 1) || sequence.Crossed(previousAge, age, 1)))
                            if (breath)
                            {
                                var local = Enemy.transform.InverseTransformPoint(Target.transform.position) / Mathf.Max(.01f, Plugin.Instance.ModelScale(Enemy.NetworkObjectId));
                                // The flame reaches targets within ±0.5 sideways, 0–3.5 ahead and
                                // −0.5 to 1.5 in height, in scale-divided units, with a clear
                                // line.
                                if (local.x >= -.5f && local.x <= .5f && local.z >= 0 && local.z <= 3.5f && local.y >= -.5f && local.y <= 1.5f && Clear(Target))
                                {
                                    contact = true;
                                    Plugin.Instance.Burn(this, Target);
                                }
                            }
                            else if (Plugin.Instance.AxeContact(this, Target))
                            {
                                contact = true;
                                Plugin.Instance.Hurt(this, Target, true);
                            }
                    }
                    previousAge = age;
                    if (current >= MotionBank.Duration(clip))
                    {
                        // Ignite is followed by Run, Reload by Ignite, and every other state by
                        // Walk. An attack cooldown set earlier is kept, never shortened.
                        NextAttack = Math.Max(NextAttack, now);
                        Set(State == GanadoState.Ignite ? GanadoState.Run : State == GanadoState.BombReload ? GanadoState.Ignite : GanadoState.Walk, now);
                    }
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Does nothing unless the weapon is lit. The flame goes out when there is no round or the
        /// ship is in its ship phase or leaving. An armed bomb detonates only once a positive
        /// FuseAt has passed, and 0 means no fuse is running.
        /// </summary>
        void TickBomb(double now)
        {
            if (!WeaponLit)
                return;
            if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase || StartOfRound.Instance.shipIsLeaving)
            {
                WeaponLit = false;
                InFlight = false;
                WeaponLost = true;
                return;
            }
            if (Armed)
            {
                if (FuseAt > 0 && now >= FuseAt)
                    DetonateBomb();
                return;
            }
        }
    }
}
