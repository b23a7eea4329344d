/*
 * Handles damage for a ganado-style enemy and the recovery that follows. Hit sends pool-specific
 * enemies to their own handlers and applies damage to the rest, then either picks a death state or
 * a hit-reaction state. TickReaction runs each tick while a reaction state is active: it moves the
 * body with ReactionTravel and chooses the next state when the clip or stun ends. Retrieve walks
 * an enemy back to a weapon it dropped. The three share Started, previousAge, Variant,
 * reactionGuard and retrieveAt.
 */
using System;
using Unity.Netcode;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace RE4Ganados;

public sealed partial class GanadoBrain
{
    /// <summary>
    /// Returns true when it has taken over this tick, by starting the pickup or moving toward the
    /// drop, and false so the caller can pick other behaviour. With no target, the distance passed
    /// on is infinity.
    /// </summary>
    bool Retrieve(double now)
    {
        float targetDistance = Target != null ? Vector3.Distance(Target.transform.position, Enemy.transform.position) : float.PositiveInfinity;

        if (!VillageRules.Recoverable(Weapon) || !EncounterRules.CanRetrieve(Armed, InFlight, WeaponLost, targetDistance, now, retrieveAt)) return false;

        // The drop point must snap to the navmesh within 1.2 units. If it cannot, the next attempt
        // is pushed 4 past now so the check is not repeated every tick.
        if (!NavMesh.SamplePosition(DropPosition, out var dropHit, 1.2f, Enemy.agent.areaMask) || Vector3.Distance(dropHit.position, DropPosition) > 1.2f)
        {
            retrieveAt = now + 4;

            return false;
        }

        // Within 1.05 units of the drop, the enemy stops and turns toward it. It starts the pickup
        // in place and does not path there.
        if (Vector3.Distance(DropPosition, Enemy.transform.position) <= 1.05f)
        {
            Stop();
            Face(DropPosition, 36000);
            Set(GanadoState.PickupWeapon, now);

            return true;
        }

        Set(GanadoState.RetrieveWeapon, now);

        // A failed path also delays retrying by 4. The enemy then falls back to Walk if it has a
        // target, otherwise to Search.
        if (!Move(dropHit.position, 1.25f, now))
        {
            retrieveAt = now + 4;
            Set(Target != null ? GanadoState.Walk : GanadoState.Search, now);

            return false;
        }

        return true;
    }

    public void Hit(float force, PlayerControllerB? player, HitRegion region = HitRegion.Body, bool kick = false, bool ankle = false, ImpactKind kind = ImpactKind.Bullet, Vector3? source = null, bool suppressPlaga = false, int nativeWeapon = -1, float weaponDistance = -1, Vector3? impactPoint = null)
    {
        // Dead enemies, NaN, infinite or non-positive force, and a SpiderBurn enemy already at
        // zero hit points all ignore the hit.
        if (Enemy.isEnemyDead || !float.IsFinite(force) || force <= 0 || State == GanadoState.SpiderBurn && HitPoints <= 0) return;

        // Garrador, indoor and Colmillos pools each hand the whole hit to their own handler and
        // skip everything below.
        if (Enemy.Pool == GanadoPool.Garrador)
        {
            HitGarrador(force, player, region, kind, source, impactPoint, nativeWeapon);

            return;
        }

        if (IndoorRules.Pool(Enemy.Pool))
        {
            HitIndoor(force, player, region, kind, source, nativeWeapon, weaponDistance, impactPoint, -1);

            return;
        }

        if (Enemy.Pool == GanadoPool.Colmillos)
        {
            HitColmillos(force, player, kind, source, nativeWeapon);

            return;
        }

        // A crawler ignores hits during a short contact window. For nativeWeapon 16 the window is
        // 17/30 ≈ 0.57, otherwise 1/30.
        if (Plaga == PlagaForm.Crawler && Plugin.Now < crawlerContactUntil) return;
        if (Plaga == PlagaForm.Crawler) crawlerContactUntil = Plugin.Now + (nativeWeapon == 16 ? 17 : 1) / 30.0;

        // Hits are ignored for every state declared between ForwardKnockdown and GetUpFront, so
        // this check depends on the enum's declaration order.
        if (State is >= GanadoState.ForwardKnockdown and <= GanadoState.GetUpFront) return;
        if (player != null) LootOwner = player;
        // FactionDefense may lower force or change region through ref, or cancel the hit by
        // returning false.
        if (!FactionDefense(ref force, ref region, player, kind, source, nativeWeapon, weaponDistance, impactPoint)) return;

        // Captured before ReleaseAshley clears ashleyVictim, because it later chooses between
        // DeadRun and RunTrip.
        bool wasAshley = ashleyVictim != null;
        ReleaseAshley();
        hitPoints.Hit(force);
        // Rounded up, so 0.2 remaining hit points still reports 1.
        Enemy.enemyHP = Mathf.CeilToInt(hitPoints.Remaining);

        if (Eligible(player))
        {
            Target = player;
            LastSeen = player.transform.position;
            seenAt = Plugin.Now;
        }

        double age = Math.Max(0, Plugin.Now - Started);
        // Measured from the state before this hit changes anything.
        bool wasDown = MotionBank.Prone(State, age, Variant);
        // With no source or player, the point one unit ahead is used, so front comes out true.
        Vector3 from = source ?? (player != null ? player.transform.position : Enemy.transform.position + Enemy.transform.forward);
        // Front means the source lies in the half-space the enemy faces (dot product ≥ 0).
        bool front = Vector3.Dot(Enemy.transform.forward, from - Enemy.transform.position) >= 0;

        if (nativeWeapon >= 0)
        {
            // A measured distance is divided by the model scale, floored at 0.01 to avoid dividing
            // by zero.
            float estimatedDistance = weaponDistance >= 0
                ? weaponDistance
                : Vector3.Distance(from, Enemy.transform.position) / Mathf.Max(0.01f, Plugin.Instance.ModelScale(Enemy.NetworkObjectId));

            kind = EnemyHitRules.VillageKind(nativeWeapon, estimatedDistance, kind);
        }

        if (hitPoints.Remaining <= 0)
        {
            // Transformation is tried only when the hit did not come via ashleyVictim, no bomb is
            // detonating, and the enemy is not holding lit dynamite.
            if (!wasAshley && !bombDetonating && (Weapon != VillageWeapon.Dynamite || !Armed || !WeaponLit) && TryTransform(player, suppressPlaga)) return;

            if (Plaga != PlagaForm.Human)
            {
                DiePlaga(suppressPlaga, Plugin.Now, true);

                return;
            }

            // Order of choice: the ashleyVictim case, then the prone recovery side, then heavy
            // impacts or kicks that blow the body away from the source (front gives
            // DeadBlownBack), then a running death, then plain Dead.
            GanadoState dead = wasAshley ? GanadoState.DeadRun : wasDown
                ? (DamageReactionRules.UsesFrontRecovery(State) ? GanadoState.DeadFront : GanadoState.DeadBack)
                : ((kind == ImpactKind.Shotgun || kind == ImpactKind.Heavy || kind == ImpactKind.Blast) || kick
                    ? (front ? GanadoState.DeadBlownBack : GanadoState.DeadBlownFront)
                    : State == GanadoState.Run ? GanadoState.DeadRun : GanadoState.Dead);

            // If the enemy is falling but not yet prone, the death follows the direction of that
            // fall.
            if (DamageReactionRules.Falling(State) && !wasDown)
                dead = State == GanadoState.ForwardKnockdown ? GanadoState.DeadBlownFront
                    : State == GanadoState.RunTrip ? GanadoState.DeadRun
                    : State == GanadoState.Knockdown ? GanadoState.DeadBlownBack
                    : State == GanadoState.GrabEscape ? GanadoState.DeadBlownFront
                    : dead;

            if (OnLadder || falling) dead = GanadoState.DeadLadderFall;
            // When the death clip matches the current clip, Started and previousAge are restored
            // after Set so the animation and its root motion carry on without restarting.
            bool alreadyDead = GanadoRules.Clip(dead, Variant) == GanadoRules.Clip(State, Variant);
            double keepStart = Started;
            double keepAge = previousAge;
            CancelLadder();
            DropWeapon();
            Set(dead, Plugin.Now);

            // A ladder-fall death keeps fallAt as its start, so its timing continues from the
            // fall.
            if (dead == GanadoState.DeadLadderFall) Started = fallAt;
            if (alreadyDead)
            {
                Started = keepStart;
                previousAge = keepAge;
            }

            Stop();
            Plugin.Instance.OnDeath(this);
            Enemy.KillEnemyOnOwnerClient();

            return;
        }

        Plugin.Instance.Dirty = true;

        if (wasAshley)
        {
            DropWeapon();
            Set(GanadoState.RunTrip, Plugin.Now);
            Stop();

            return;
        }

        bool softKnife = kind == ImpactKind.Melee && !kick;

        // Range(0, 3) returns 0–2, so nativeWeapon 16 hits are ignored one time in three. Head
        // hits, running enemies and enemies already reacting always react.
        if (nativeWeapon == 16 && region != HitRegion.Head && State != GanadoState.Run && !DamageReactionRules.IsReaction(State) && UnityEngine.Random.Range(0, 3) == 0)
            return;

        // Chainsaw wielders and Blade, Biter or Spider plagas may shrug off knife hits (not
        // kicks), depending on Guarded and hitResistance.
        if ((Weapon == VillageWeapon.Chainsaw || Plaga is PlagaForm.Blade or PlagaForm.Biter or PlagaForm.Spider) && softKnife && EnemyHitRules.Guarded(ref hitResistance, UnityEngine.Random.Range(0, 3)))
            return;

        if (Plaga != PlagaForm.Human)
        {
            HurtPlaga(kind, Plugin.Now);

            return;
        }

        if (Weapon == VillageWeapon.Chainsaw && kind == ImpactKind.Shotgun) kind = ImpactKind.Bullet;

        // No reaction while falling, or while on a ladder outside its vulnerable window.
        if (falling || (OnLadder && !MotionBank.LadderVulnerable(State, Plugin.Now - Started, Variant))) return;

        double now = Plugin.Now;
        double currentAge = Math.Max(0, now - Started);
        // random is 0–182. Its remainders mod 3 and mod 2 drive the reaction choice and Variant.
        int random = UnityEngine.Random.Range(0, 183);
        // A leg stagger counts as active only after the first event in the leg_stagger sequence.
        bool activeLegStagger = State == GanadoState.LegStagger && currentAge >= MotionBank.Sequences["leg_stagger"].FirstEvent(2);

        if (Weapon == VillageWeapon.Chainsaw && region == HitRegion.RightArm) region = HitRegion.Body;

        GanadoState? selected = DamageReactionRules.Select(State, region, ankle, random % 3, now < reactionGuard, MotionBank.Prone(State, currentAge, Variant), activeLegStagger, kick, kind, front, Armed);

        if (selected is null) return;

        if (OnLadder)
        {
            CancelLadder();
            DropWeapon();
            // On a ladder, any selected reaction becomes a LadderFall with one of two variants.
            Variant = random % 2;
            Set(GanadoState.LadderFall, now);
            Stop();

            return;
        }

        CancelLadder();
        // A head hit from behind with random % 3 == 2 uses random − 1, whose remainder mod 3 is 1.
        // For example, 5 becomes 4.
        Variant = region == HitRegion.Head && !front && random % 3 == 2 ? random - 1 : random;
        NextAttack = now + 1.5;
        retrieveAt = now + 3;
        reactionGuard = now + DamageReactionRules.Guard(selected.Value);
        if (DamageReactionRules.Falling(selected.Value) || selected == GanadoState.Disarm) DropWeapon();
        if (kick && player != null) Face(player.transform.position, 36000);
        // State is set to Idle before Set, so Set is always given a state that differs from the
        // current one, even when the same reaction repeats.
        State = GanadoState.Idle;
        Set(selected.Value, now);
        Enemy.stunNormalizedTimer = -1;
        Stop();
    }

    void ReactionTravel(double age)
    {
        // An armed chainsaw wielder reads its root motion from the village clip, and other enemies
        // use the generic clip.
        string clipName = Weapon == VillageWeapon.Chainsaw && Armed
            ? VillageRules.Clip(State, Variant, Weapon, 0, true)
            : GanadoRules.Clip(State, Variant);

        // The displacement comes from the clip between the last sampled age and this one, so each
        // part of the motion is applied once.
        System.Numerics.Vector3 step = MotionBank.ReactionStep(clipName, previousAge, age);

        // Mirrored reaction variants for Regenerator and Colmillos flip the sideways component.
        if (Enemy.Pool == GanadoPool.Regenerator && RegeneratorReactionRules.Mirror(State, Variant) || Enemy.Pool == GanadoPool.Colmillos && EnemyHitRules.Mirrored(State, Variant)) step.X = -step.X;

        Vector3 delta = Enemy.transform.TransformDirection(new Vector3(step.X, step.Y, step.Z)) * Plugin.Instance.ModelScale(Enemy.NetworkObjectId);

        // Steps near zero are skipped. Larger ones are capped at 0.6 units per tick.
        if (delta.sqrMagnitude > 0.0000001f)
        {
            delta = Vector3.ClampMagnitude(delta, 0.6f);

            if (Enemy.agent.enabled && Enemy.agent.isOnNavMesh)
            {
                Enemy.agent.Move(delta);
            }
            else if (Enemy.isEnemyDead)
            {
                // A dead body off the navmesh is moved by hand. A sphere cast stops it 0.02 short
                // of any wall, then it is snapped to the navmesh within 0.8. A living enemy off
                // the navmesh does not move.
                float distance = delta.magnitude;

                if (Physics.SphereCast(Enemy.transform.position + Vector3.up * 0.5f, 0.2f, delta / distance, out var wall, distance, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    delta = delta.normalized * Mathf.Max(0, wall.distance - 0.02f);

                if (NavMesh.SamplePosition(Enemy.transform.position + delta, out var hit, 0.8f, NavMesh.AllAreas)) Enemy.transform.position = hit.position;
            }
        }

        // Always advanced, even when nothing moved, so the next step does not replay this span.
        previousAge = age;
    }

    /// <summary>
    /// Returns false when no reaction state is active, so the caller runs its normal logic.
    /// Otherwise the reaction owns this tick.
    /// </summary>
    bool TickReaction(double now)
    {
        if (!DamageReactionRules.IsReaction(State)) return false;

        Stop();
        double age = Math.Max(0, now - Started);
        bool activeStun = Enemy.stunNormalizedTimer > 0 || Enemy.stunnedIndefinitely > 0;
        string clip = VillageRules.Clip(State, Variant, Weapon, 0, Armed);
        ReactionTravel(age);

        if (DamageReactionRules.Falling(State))
        {
            // Falls stay down for the clip plus DownWait(Variant) and only get up once no stun is
            // active.
            if (age >= MotionBank.Duration(clip) + DamageReactionRules.DownWait(Variant) && !activeStun)
            {
                Set(DamageReactionRules.UsesFrontRecovery(State) ? GanadoState.GetUpFront : GanadoState.GetUp, now);
            }
        }
        else if (DamageReactionRules.DownHit(State))
        {
            if (age >= MotionBank.Duration(clip) && !activeStun) Set(DamageReactionRules.UsesFrontRecovery(State) ? GanadoState.GetUpFront : GanadoState.GetUp, now);
        }
        else if (DamageReactionRules.GettingUp(State))
        {
            if (age >= MotionBank.Duration(clip) && !activeStun) Set(GanadoState.Recover, now);
        }
        else if (State == GanadoState.FlashRecover)
        {
            // Flash recovery lasts 5 + Variant % 5 clip lengths. For example, Variant 7 gives 7. A
            // stun during it returns the enemy to FlashStagger.
            if (activeStun)
                Set(GanadoState.FlashStagger, now);
            else if (age >= MotionBank.Duration("flash_recover") * (5 + (Variant % 5)))
                Set(GanadoState.FlashRecoverEnd, now);
        }
        else if (State == GanadoState.FlashStagger)
        {
            if (age >= MotionBank.Duration(clip) && !activeStun) Set(GanadoState.FlashRecover, now);
        }
        else if (activeStun)
        {
            // A stun that interrupts any other reaction switches to FlashStagger and refreshes
            // reactionGuard.
            reactionGuard = now + DamageReactionRules.Guard(GanadoState.FlashStagger);
            Set(GanadoState.FlashStagger, now);
        }
        else if (age >= MotionBank.ReactionDuration(State, Variant, clip))
        {
            // After the reaction's length, the enemy goes back to Walk if it has a target,
            // otherwise to Search.
            Set(Target != null ? GanadoState.Walk : GanadoState.Search, now);
        }

        return true;
    }
}
