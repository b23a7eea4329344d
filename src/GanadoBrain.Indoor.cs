/*
 * Runs the indoor behaviour of a ganado enemy in two roles, an armored one and a regenerating one,
 * for which the maiden is a variant. HitIndoor turns a hit into lost health, an optional torn limb
 * and a reaction state. TickIndoor steps the creature each frame: it handles ship phases and
 * nav-mesh recovery, light-based freezing for the armored type, grabs and holds, reactions, limb
 * regrowth, attack contact windows, and finally choosing an attack or moving toward LastSeen. The
 * methods share State, Started (ages are measured from it), the bit-packed Variant and Anatomy
 * fields, the 30 Hz indoorTick clock and previousAge. State changes go through IndoorSet, and
 * Plugin.Instance.Dirty is raised whenever shared fields change.
 */
using GameNetcodeStuff;
using System;
using UnityEngine;
using UnityEngine.AI;

namespace RE4Ganados
{
	public sealed partial class GanadoBrain
	{
		void HitIndoor(float force, PlayerControllerB player, HitRegion region, ImpactKind kind, Vector3? from, int nativeWeapon = -1, float weaponDistance = -1, Vector3? impactPoint = null, float reactionDamage = -1)
		{
			double now = Plugin.Now;
			// Hits landing before indoorGuard are dropped entirely, with no damage and no
			// reaction.
			if (Enemy.isEnemyDead || now < indoorGuard)
			{
				return;
			}
			// The guard lasts 1/30 s, or 17/30 s for a non-armored target hit by native weapon 16;
			// a hit at now = 10 with that weapon blocks further hits until about 10.567.
			indoorGuard = now + (!IsArmor && nativeWeapon == 16 ? 17 : 1) / 30.0;
			if (player != null)
			{
				// LootOwner follows any hitting player, even one that is not eligible as a target.
				LootOwner = player;
			}
			if (Eligible(player))
			{
				// Refreshing seenAt lets the chase code count the shooter as visible, since it
				// needs now - seenAt < 0.4.
				Target = player;
				LastSeen = player.transform.position;
				seenAt = now;
			}
			hitPoints.Hit(force);
			// CeilToInt keeps a fractional remainder such as 0.2 shown as 1, so enemyHP reaches 0
			// only when HitPoints <= 0.
			Enemy.enemyHP = Mathf.CeilToInt(HitPoints);
			Plugin.Instance.Dirty = true;
			if (HitPoints <= 0)
			{
				IndoorSet(IsArmor ? GanadoState.ArmorDead : GanadoState.RegDead, now);
				Plugin.Instance.OnDeath(this);
				Enemy.KillEnemyOnOwnerClient(false);
				return;
			}
			// Floor, leap and captured status are read before any severing below changes them.
			bool captured = IndoorRules.Captured(State), floor = OnFloor, leap = State == GanadoState.RegLeap;
			if (IsArmor)
			{
				// A frozen armor is judged by the state it had before freezing. A true result
				// skips the reaction, but the damage above still stands.
				if (EnemyHitRules.ArmorReaction(State == GanadoState.ArmorFrozen ? thawState : State))
				{
					return;
				}
				bool head = region == HitRegion.Head || region == HitRegion.Parasite;
				bool exposed = (Anatomy & IndoorRules.Exposed) != 0;
				if (head)
				{
					// A head hit spends both head health and a hit counter. A reaction fires when
					// either runs out, and the counter is then refilled with 1 to 3 (Range's upper
					// bound is exclusive).
					armorHeadHealth -= reactionDamage >= 0 ? reactionDamage : force;
					armorHeadCount--;
					if (armorHeadHealth <= 0 || armorHeadCount <= 0)
					{
						if (armorHeadCount <= 0)
						{
							armorHeadCount = UnityEngine.Random.Range(1, 4);
						}
						// Only a depleted head health on unexposed armor queues a break; a
						// counter-only trigger just staggers.
						armorBreakPending = !exposed && armorHeadHealth <= 0;
						ArmorReact(GanadoState.ArmorHead, now, from);
						return;
					}
				}
				else
				{
					// Without a native weapon id, the impact kind maps to one, with 1 as the
					// default in this branch.
					int weapon = nativeWeapon >= 0 ? nativeWeapon : (kind == ImpactKind.Blast ? 19 : kind == ImpactKind.Heavy ? 5 : kind == ImpactKind.Shotgun ? 7 : 1);
					float distance = weaponDistance >= 0 ? weaponDistance : (from.HasValue ? Vector3.Distance(from.Value, Enemy.transform.position) : 0);
					// ArmorBody receives: attacker closer than 6, health under half of
					// StartingHealth, already exposed, a roll of 0-3 and a roll of 0-9.
					GanadoState? react = EnemyHitRules.ArmorBody(weapon, distance < 6, HitPoints < Plugin.Instance.StartingHealth * 0.5f, exposed, UnityEngine.Random.Range(0, 4), UnityEngine.Random.Range(0, 10));
					if (react != null)
					{
						armorBreakPending = react == GanadoState.ArmorHeavy && !exposed && HitPoints < Plugin.Instance.StartingHealth * 0.5f;
						ArmorReact(react.Value, now, from);
					}
				}
				return;
			}
			// Damage already taken still counts, but a regenerator that is falling or getting up
			// gets no new reaction.
			if (State == GanadoState.RegFall || State == GanadoState.RegGetUp)
			{
				return;
			}
			if (region == HitRegion.Parasite)
			{
				// A parasite hit always plays clip 0 as a weak hit, on a random side.
				Variant = RegeneratorReactionRules.WithClip(Variant, 0, UnityEngine.Random.value < 0.5f);
				RestartIndoor(GanadoState.RegWeakHit, now);
				return;
			}
			// The fallback weapon here is 0, unlike 1 in the armor branch.
			int weaponRoll = nativeWeapon >= 0 ? nativeWeapon : kind == ImpactKind.Blast ? 19 : kind == ImpactKind.Heavy ? 5 : kind == ImpactKind.Shotgun ? 7 : 0;
			// Distance falls back from the explicit value, to the hit source, to the hitting
			// player, and finally to 0.
			float distanceRoll = weaponDistance >= 0 ? weaponDistance : from.HasValue ? Vector3.Distance(from.Value, Enemy.transform.position) : player != null ? Vector3.Distance(player.transform.position, Enemy.transform.position) : 0;
			// Area codes are 3 for left arm, 2 for right arm, 1 for head and 0 for anything else.
			// A leg hit gives 5 when the impact lies on the enemy's local +x side and 4 otherwise,
			// so a point at local x = 0.2 gives 5.
			int area = region == HitRegion.LeftArm ? 3 : region == HitRegion.RightArm ? 2 : region == HitRegion.Head ? 1 : region == HitRegion.Leg ? impactPoint.HasValue && Enemy.transform.InverseTransformPoint(impactPoint.Value).x > 0 ? 5 : 4 : 0;
			bool severed = false;
			if (RegeneratorReactionRules.Tears(weaponRoll, distanceRoll < 6, UnityEngine.Random.Range(0, 10), floor, leap))
			{
				uint before = Anatomy;
				SeverIndoor(area, now);
				// Severed is true only if Anatomy actually changed, so tearing an already missing
				// limb does not count.
				severed = Anatomy != before;
			}
			RegeneratorReaction reaction = RegeneratorReactionRules.Select(weaponRoll, distanceRoll < 6, floor, leap, severed);
			if (reaction == RegeneratorReaction.None)
			{
				// With no reaction, only a captured creature is forced back to idle, which
				// releases the grab.
				if (captured)
				{
					RestartIndoor(IndoorIdle, now);
				}
				return;
			}
			// Facing test: the dot of forward with the direction to the source. Without a source
			// or player it uses a point ahead, so the hit counts as from the front.
			bool front = Vector3.Dot(Enemy.transform.forward, (from ?? player?.transform.position ?? Enemy.transform.position + Enemy.transform.forward) - Enemy.transform.position) >= 0;
			int clip = reaction == RegeneratorReaction.DownJump ? 80 : reaction == RegeneratorReaction.Down ? 94 : reaction == RegeneratorReaction.Big ? UnityEngine.Random.value < 0.5f ? 72 : 73 : RegeneratorReactionRules.NormalClip(area, front);
			// DownJump always uses the right side. Normal uses the left side for area 3 or 5, and
			// the other reactions flip a coin.
			bool left = reaction == RegeneratorReaction.DownJump ? false : reaction == RegeneratorReaction.Normal ? area == 3 || area == 5 : UnityEngine.Random.value < 0.5f;
			Variant = RegeneratorReactionRules.WithClip(Variant, clip, left);
			// A normal reaction to a leg hit (area 4 or 5) knocks the creature down; everything
			// else flinches.
			RestartIndoor(reaction == RegeneratorReaction.Normal && area >= 4 ? GanadoState.RegFall : GanadoState.RegFlinch, now);
		}
		void ArmorReact(GanadoState state, double now, Vector3? source)
		{
			armorCore?.Hurt(now);
			bool front = Vector3.Dot(Enemy.transform.forward, (source ?? Target?.transform.position ?? Enemy.transform.position + Enemy.transform.forward) - Enemy.transform.position) >= 0;
			// Half the time the hit index is 2; otherwise it is 0 from the front and 1 from
			// behind. It is stored in Variant bits 1-2 (mask 6), so index 1 writes the value 2.
			int hit = UnityEngine.Random.Range(0, 2) != 0 ? 2 : front ? 0 : 1;
			Variant = Variant & ~6 | hit << 1;
			// armorExposeAt is compared against state age in TickIndoor, so only a heavy reaction
			// exposes at a fixed 2 s. Any other reaction waits for a motion marker or the end of
			// the clip.
			armorExposeAt = state == GanadoState.ArmorHeavy ? 2 : double.PositiveInfinity;
			// While frozen, State stays ArmorFrozen. The reaction is saved as the thaw state at
			// age 0, with its id packed into Variant above the low byte, and plays once the light
			// is gone.
			if (State == GanadoState.ArmorFrozen)
			{
				thawState = state;
				thawAge = 0;
				thawVariant = Variant & 0xff;
				Variant = (Variant & 0xff) | ((byte)state << 8);
				PoseFrame = 0;
				Plugin.Instance.Dirty = true;
				Stop();
				return;
			}
			IndoorSet(state, now);
		}
		void RestartIndoor(GanadoState state, double now)
		{
			// Setting State to a different value first ensures it never equals the requested state
			// when IndoorSet runs, even if the creature was already in that state.
			State = state == GanadoState.RegIdle ? GanadoState.RegThreat : GanadoState.RegIdle;
			IndoorSet(state, now);
		}
		void IndoorPlayerDamage(int native, bool hold = false)
		{
			if (Target == null || !Eligible(Target))
			{
				return;
			}
			// Native damage is divided by 12 and the fraction carried over. Native 20 gives 1.667:
			// 1 is dealt now and 0.667 is kept, so the next call deals 2.
			indoorDamageFraction += native / 12f;
			int damage = (int)indoorDamageFraction;
			indoorDamageFraction -= damage;
			if (hold)
			{
				// During a hold, damage is capped so the target keeps at least 1 health; the kill
				// is decided later by TickIndoor.
				damage = Math.Min(damage, Math.Max(0, Target.health - 1));
			}
			if (damage > 0)
			{
				Plugin.Instance.DogDamage(this, Target, damage);
			}
		}
		bool IndoorContact(float radius, float length)
		{
			if (Target == null || !Eligible(Target) || Plugin.Instance.Grabbed(Target) || !Clear(Target))
			{
				return false;
			}
			// A long catch tests against the hand: horizontal distance within 0.5 × scale (0.25
			// squared) and height within 0.5 × scale.
			if (State == GanadoState.RegLongCatch)
			{
				if (!Plugin.Instance.IndoorHand(Enemy, out Vector3 hand))
				{
					return false;
				}
				Vector3 offset = Target.transform.position - hand;
				float scale = IndoorRules.Scale(Enemy.Pool);
				return offset.x * offset.x + offset.z * offset.z <= 0.25f * scale * scale && Math.Abs(Target.transform.position.y - Enemy.transform.position.y) <= 0.5f * scale;
			}
			Vector3 local = Enemy.transform.InverseTransformPoint(Target.transform.position);
			float scale2 = IndoorRules.Scale(Enemy.Pool);
			// Otherwise the test is a box in enemy space: z from -0.15 to length × scale, |x|
			// below radius × scale, and |y| below 1.3 for armor (unscaled) or 0.5 × scale.
			return local.z >= -0.15f && local.z < length * scale2 && Math.Abs(local.x) < radius * scale2 && Math.Abs(local.y) < (IsArmor ? 1.3f : 0.5f * scale2);
		}
		bool MaidenSpineContact()
		{
			if (Target == null || !Eligible(Target) || Plugin.Instance.Grabbed(Target) || !Clear(Target))
			{
				return false;
			}
			return Plugin.Instance.IronMaidenSpineContact(Enemy, Target);
		}
		void IndoorCatch(double now, bool crawl)
		{
			if (IsMaiden)
			{
				Variant &= ~4;
				escapePresses = 0;
				indoorDamageFraction = 0;
				// The maiden impales at once. With the carry reset, 1100 native deals 91 health;
				// the death check then chooses the fatal variant.
				IndoorPlayerDamage(1100);
				IndoorSet(Target != null && (Target.isPlayerDead || Target.health <= 0) ? GanadoState.RegImpaleFatal : GanadoState.RegImpale, now);
				return;
			}
			escapePresses = 0;
			lastEscape = -100;
			indoorDamageFraction = 0;
			// A standing hold delays the first struggle tick by 25/30 s, while a crawl hold starts
			// damaging at once; lastEscape is pushed far into the past.
			indoorHitTick = now + (crawl ? 0 : 25.0 / 30);
			IndoorSet(crawl ? GanadoState.RegCrawlHold : GanadoState.RegHold, now);
		}
		void TickIndoor(double now)
		{
			StartOfRound round = StartOfRound.Instance;
			if (round == null || Enemy.agent == null)
			{
				return;
			}
			ready = Enemy.agent.enabled && Enemy.agent.isOnNavMesh;
			// The stun timer runs down by frame time and bottoms out at -1.
			Enemy.stunNormalizedTimer = Mathf.Max(-1, Enemy.stunNormalizedTimer - Time.deltaTime);
			double age = Math.Max(0, now - Started);
			CheckVictim(now);
			TrackArmorPlayer(now);
			if (round.inShipPhase || round.shipIsLeaving)
			{
				Victim = null;
				VictimAt = -1;
				Target = null;
				Stop();
				// Moving indoorTick to now stops a burst of catch-up steps when the round resumes.
				indoorTick = now;
				return;
			}
			if (Enemy.isEnemyDead)
			{
				Stop();
				return;
			}
			if (!ready && !IndoorRules.Captured(State))
			{
				// Off the nav mesh, every 2 s it samples the mesh within 2 units and warps the
				// agent back. Attacks keep playing meanwhile, but everything else waits.
				if (now >= routeAt)
				{
					routeAt = now + 2;
					if (NavMesh.SamplePosition(Enemy.transform.position, out NavMeshHit p, 2, NavMesh.AllAreas))
					{
						Enemy.agent.enabled = true;
						Enemy.agent.Warp(p.position);
					}
				}
				if (!IndoorRules.Attacking(State))
				{
					return;
				}
			}
			if (State == GanadoState.RegImpale && Target != null && (Target.isPlayerDead || Target.health <= 0))
			{
				State = GanadoState.RegImpaleFatal;
				Plugin.Instance.Dirty = true;
			}
			// Fatal capture states keep their target even once it is no longer eligible.
			if (Target != null && !Eligible(Target) && !RegeneratorCaptureRules.Fatal(State))
			{
				Target = null;
				IndoorSet(IndoorIdle, now);
				Stop();
				return;
			}
			// Whole 1/30 s steps since indoorTick, capped at 6. A gap of 0.12 s gives 3 steps, and
			// the extra 0.02 s carries over.
			int fixedSteps = Math.Min(6, Math.Max(0, (int)Math.Floor((now - indoorTick) * 30)));
			if (fixedSteps > 0)
			{
				indoorTick += fixedSteps / 30.0;
			}
			// A backlog over 0.25 s is dropped: a 0.5 s gap advances only 0.2 s, so the clock
			// snaps to now.
			if (now - indoorTick > 0.25)
			{
				indoorTick = now;
			}
			if (!IsArmor && fixedSteps > 0 && Target != null && Clear(Target))
			{
				// The find countdown runs only while the target is in clear view.
				regFindTicks = Math.Max(0, regFindTicks - fixedSteps);
			}
			if (!IsArmor && fixedSteps > 0)
			{
				hitPoints.Regenerate(OriginalWeaponDamage.ToHealth(fixedSteps, GameplayBridge.HealthMultiplier));
				Enemy.enemyHP = Mathf.CeilToInt(HitPoints);
			}
			if (IsArmor && !IndoorRules.Captured(State))
			{
				// Light freezes armor in place: it snapshots state, age and variant, holds the
				// current pose frame and packs the state into Variant bits 8 and up.
				bool lit = Plugin.Instance.IndoorIlluminated(Enemy);
				if (lit && State != GanadoState.ArmorFrozen)
				{
					armorCore?.Pause(now);
					thawState = State;
					thawAge = age;
					thawVariant = Variant;
					PoseFrame = MotionBank.Frame(IndoorRules.Role(State, Variant, IsMaiden), age, IndoorRules.Loop(State));
					Variant = (Variant & 0xff) | ((byte)State << 8);
					IndoorSetFrozen(now);
					return;
				}
				if (State == GanadoState.ArmorFrozen)
				{
					Stop();
					if (lit)
					{
						return;
					}
					// When thawing, AnatomyAt for exposed armor is shifted by the blocked time
					// from Resume, and Started is rewound so the saved age carries on.
					double blockedFor = armorCore?.Resume(now) ?? 0;
					if ((Anatomy & IndoorRules.Exposed) != 0)
					{
						AnatomyAt += blockedFor;
					}
					State = thawState;
					Started = now - thawAge;
					Variant = thawVariant;
					PoseFrame = -1;
					previousAge = thawAge;
					Plugin.Instance.Dirty = true;
					return;
				}
			}
			TickArmorCore(now);
			string role = IndoorRules.Role(State, Variant, IsMaiden);
			if (IndoorRules.Captured(State))
			{
				Stop();
				// A grab ends if the target is gone, or is out of clear view outside a fatal
				// state.
				if (Target == null || !RegeneratorCaptureRules.Fatal(State) && !Clear(Target))
				{
					Target = null;
					IndoorSet(IndoorIdle, now);
					return;
				}
				if (State == GanadoState.RegPull)
				{
					// Once the pull clip ends, a find wait is rolled and the pull becomes a
					// standing hold.
					if (age >= MotionBank.Duration(role))
					{
						regFindTicks = IndoorPerceptionRules.FindWait(UnityEngine.Random.Range(0, 150), false);
						IndoorCatch(now, false);
					}
					return;
				}
				if (State == GanadoState.RegHold || State == GanadoState.RegCrawlHold)
				{
					// Struggle ticks run on their own 1/30 s clock, with a small epsilon so
					// rounding does not lose a tick. Each tick is worth 20 native, so 3 ticks deal
					// 60/12 = 5 health.
					int struggleTicks = Math.Min(6, Math.Max(0, (int)Math.Floor((now - indoorHitTick) * 30 + 0.0000001)));
					if (struggleTicks > 0)
					{
						indoorHitTick += struggleTicks / 30.0;
						IndoorPlayerDamage(struggleTicks * 20, true);
					}
					// More than 30 escape presses or the end of the clip ends the hold; a target
					// at 1 health or less is killed instead of released.
					if (escapePresses > 30 || age >= MotionBank.Duration(role))
					{
						if (Target.health <= 1)
						{
							IndoorSet(State == GanadoState.RegCrawlHold ? GanadoState.RegCrawlFatal : GanadoState.RegFatal, now);
							Plugin.Instance.FatalHold(this, Target, CauseOfDeath.Strangulation);
							return;
						}
						IndoorSet(State == GanadoState.RegCrawlHold ? GanadoState.RegCrawlRelease : GanadoState.RegRelease, now);
					}
					return;
				}
				// Other captured states end at the longer of their own clip and the player's clip.
				// An impale returns to threat, anything else to idle, with a 1 s attack cooldown.
				if (age >= Math.Max(MotionBank.Duration(role), State == GanadoState.RegFatal ? MotionBank.Duration("regenerator_07a") : State == GanadoState.RegImpale || State == GanadoState.RegImpaleFatal ? MotionBank.Duration(RegeneratorCaptureRules.PlayerClip(State)) : 0))
				{
					bool stayImpaled = State == GanadoState.RegImpale;
					Target = null;
					NextAttack = now + 1;
					IndoorSet(stayImpaled ? GanadoState.RegThreat : IndoorIdle, now);
				}
				return;
			}
			if (State == GanadoState.RegFall || State == GanadoState.RegGrowArm || State == GanadoState.RegGrowLeg ||
				State == GanadoState.RegFlinch || State == GanadoState.RegWeakHit || State == GanadoState.ArmorFlinch || State == GanadoState.ArmorHeavy || State == GanadoState.ArmorHead || State == GanadoState.RegGetUp)
			{
				Stop();
				ReactionTravel(age);
				// A heavy reaction exposes armor once armorExposeAt passes. Other reactions expose
				// it when marker 1 is crossed or the clip ends.
				if (IsArmor && armorBreakPending && (State == GanadoState.ArmorHeavy ? age >= armorExposeAt :
					MotionBank.Sequences.TryGetValue(role, out MotionSequence breakMotion) && breakMotion.Crossed(previousAge, age, 1) || age >= MotionBank.Duration(role)))
				{
					Anatomy |= IndoorRules.Exposed;
					AnatomyAt = now;
					armorBreakPending = false;
					Plugin.Instance.Dirty = true;
				}
				previousAge = age;
				if (age >= MotionBank.Duration(role) && Enemy.stunNormalizedTimer <= 0 && Enemy.stunnedIndefinitely <= 0)
				{
					// Finishing a grow animation clears that limb's severed bit (8 + limb) and its
					// timer.
					if (restoreLimb >= 0)
					{
						Anatomy &= ~(1u << 8 + restoreLimb);
						regrow[restoreLimb] = 0;
						restoreLimb = -1;
						AnatomyAt = now;
					}
					if (State == GanadoState.RegGetUp)
					{
						Variant &= ~4;
					}
					// A regenerator still lying down with legs gets up; everything else idles.
					IndoorSet(!IsArmor && OnFloor && !IndoorRules.LegsLost(Anatomy) ? GanadoState.RegGetUp : IndoorIdle, now);
				}
				return;
			}
			if (Enemy.stunNormalizedTimer > 0 || Enemy.stunnedIndefinitely > 0)
			{
				if (!IsArmor)
				{
					Variant = RegeneratorReactionRules.WithClip(Variant, 0, false);
				}
				IndoorSet(IsArmor ? GanadoState.ArmorFlinch : GanadoState.RegFlinch, now);
				Stop();
				return;
			}
			if (!IsArmor && !IndoorRules.Attacking(State))
			{
				// Anatomy bits 8-14 mark severed parts, and regrow[i] is when part i returns.
				// Parts 0 and 1 come back instantly, while 2-6 play a grow clip. An odd index sets
				// Variant bit value 2, and index 4 or above grows a leg.
				for (int i = 0; i < 7; i++)
				{
					if ((Anatomy & (1 << 8 + i)) != 0 && now >= regrow[i])
					{
						if (i <= 1)
						{
							Anatomy &= ~(1u << 8 + i);
							regrow[i] = 0;
							AnatomyAt = now;
							Plugin.Instance.Dirty = true;
						}
						else
						{
							restoreLimb = i;
							Variant = Variant & ~2 | (i % 2 == 1 ? 2 : 0);
							IndoorSet(i >= 4 ? GanadoState.RegGrowLeg : GanadoState.RegGrowArm, now);
							return;
						}
					}
				}
			}
			if (IndoorRules.Attacking(State))
			{
				Stop();
				double previous = previousAge;
				bool hadMotion = MotionBank.Sequences.TryGetValue(role, out MotionSequence motion);
				if (IsArmor)
				{
					if (Target != null && age < 1 && State == GanadoState.ArmorSwing)
					{
						Face(ArmorPrediction, 168.75f);
					}
					if (State != GanadoState.ArmorCoreAttack)
					{
						ReactionTravel(age);
					}
				}
				else
				{
					// Marker 8 drives homing, and previousAge catches markers skipped within one
					// frame.
					RegAttackHome(age, hadMotion && (motion.Active(age, 8) || motion.Crossed(previous, age, 8)));
					RegAttackTravel(role, age);
				}
				// Catches, leaps and lost catches use marker 2 as their contact window; other
				// attacks use marker 1.
				bool contactWindow = hadMotion && (IndoorRules.Catching(State) || State == GanadoState.RegLeap || State == GanadoState.RegLostCatch ? motion.Active(age, 2) || motion.Crossed(previous, age, 2)
					: motion.Active(age, 1) || motion.Crossed(previous, age, 1));
				if (State == GanadoState.ArmorCoreAttack)
				{
					contactWindow = false;
				}
				// contact latches on the first hit, so each attack damages at most once. A spine
				// burst deals 78 to companions or 780 native (65 health) to players.
				if (IsMaiden && IronMaidenRules.Burst(State) && !contact && contactWindow && MaidenSpineContact())
				{
					contact = true;
					if (Target != null && CompanionTargets.Is(Target))
					{
						CompanionTargets.Damage(Target, 78);
					}
					else
					{
						IndoorPlayerDamage(780);
					}
					previousAge = age;
					return;
				}
				if (!IronMaidenRules.Burst(State) && !contact && contactWindow && (IsArmor ? Target != null && !Plugin.Instance.Grabbed(Target) && Clear(Target) && Plugin.Instance.ArmorContact(this, Target, false, 0, age) :
					State == GanadoState.RegSwing ? Target != null && Eligible(Target) && !Plugin.Instance.Grabbed(Target) && Clear(Target) && Plugin.Instance.RegeneratorSwingContact(this, Target, age) :
					IndoorContact(0.4f, State == GanadoState.RegCatch ? 1.7f : 1)))
				{
					contact = true;
					if (IndoorRules.Catching(State) || State == GanadoState.RegLeap || State == GanadoState.RegLostCatch)
					{
						if (State == GanadoState.RegLongCatch)
						{
							IndoorSet(GanadoState.RegPull, now);
							return;
						}
						IndoorCatch(now, State == GanadoState.RegLeap || State == GanadoState.RegLostCatch);
						return;
					}
					// A kick deals 380 native (31 health plus the carried fraction); other blows
					// deal 780.
					int damage = State == GanadoState.ArmorKick ? 380 : 780;
					if (!IsArmor && Target != null && CompanionTargets.Is(Target))
					{
						CompanionTargets.RegeneratorImpact(Enemy, 780);
						previousAge = age;
						return;
					}
					IndoorPlayerDamage(damage);
					if (Target != null)
					{
						if (IsArmor && State == GanadoState.ArmorKick)
						{
							ArmorVictim(now, Target);
						}
						else if (State == GanadoState.RegSwing)
						{
							RegSwingVictim(now, Target);
						}
					}
				}
				previousAge = age;
				double duration = State == GanadoState.ArmorCoreAttack ? 4 : MotionBank.Duration(role);
				if (age >= duration)
				{
					if (IsArmor)
					{
						// Armor waits 1.5 s before the next attack if it connected or the target
						// is within 2.5 × scale.
						NextAttack = now + (contact || (Target != null && Vector3.Distance(Target.transform.position, Enemy.transform.position) < 2.5f * IndoorRules.Scale(Enemy.Pool)) ? 1.5 : 0);
						IndoorSet(GanadoState.ArmorIdle, now);
					}
					else
					{
						FinishRegAttack(now);
					}
				}
				return;
			}
			if (State == GanadoState.RegTurn || State == GanadoState.RegThreat || State == GanadoState.ArmorTurn)
			{
				Stop();
				// Turn and threat states face LastSeen, then move on to running, idling on the
				// floor or walking.
				Face(LastSeen, 168.75f);
				if (age >= MotionBank.Duration(role))
				{
					IndoorSet(IsArmor ? GanadoState.ArmorRun : OnFloor ? GanadoState.RegDownIdle : GanadoState.RegWalk, now);
				}
				return;
			}
			SeekIndoor(now);
			if (!IsArmor && now < regRecoveryUntil)
			{
				Stop();
				return;
			}
			if (!IsArmor && OnFloor && !IndoorRules.LegsLost(Anatomy))
			{
				IndoorSet(GanadoState.RegGetUp, now);
				return;
			}
			if (Target == null)
			{
				Target = null;
				IndoorSet(IndoorIdle, now);
				Stop();
				return;
			}
			float distance = Vector3.Distance(LastSeen, Enemy.transform.position), scale = IndoorRules.Scale(Enemy.Pool);
			// Visible needs both clear sight and a sighting within the last 0.4 s.
			bool visible = Clear(Target) && now - seenAt < 0.4;
			Vector3 direction = LastSeen - Enemy.transform.position;
			direction.y = 0;
			float front = Vector3.Dot(Enemy.transform.forward, direction.normalized);
			// Armor turns when the target is more than 120° off its facing (dot below -0.5).
			if (IsArmor && front < -0.5f)
			{
				IndoorSet(GanadoState.ArmorTurn, now);
				return;
			}
			if (now >= NextAttack && visible && (!IsArmor || front > 0) && IsArmor && Vector3.Distance(ArmorPrediction, Enemy.transform.position) < 2 * scale)
			{
				Vector3 point = Enemy.transform.InverseTransformPoint(ArmorPrediction);
				float targetYaw = Mathf.Atan2(point.x, point.z);
				// An exposed core always gets the core attack; otherwise Lunge chooses between
				// kick and swing from the yaw and a roll of 0-255.
				IndoorSet((Anatomy & IndoorRules.Exposed) != 0 ? GanadoState.ArmorCoreAttack : ArmaduraRules.Lunge(targetYaw, UnityEngine.Random.Range(0, 256), false) ? GanadoState.ArmorKick : GanadoState.ArmorSwing, now);
				return;
			}
			if (now >= NextAttack && visible && !IsArmor)
			{
				// lateral is the squared horizontal distance in scaled units. A legless
				// regenerator catches only within 6 units (36) and within 30° (cos 30° ≈ 0.866).
				Vector3 off = Enemy.transform.InverseTransformPoint(RegPrediction) / scale;
				float lateral = off.x * off.x + off.z * off.z;
				bool companion = CompanionTargets.Is(Target);
				GanadoState? attack = companion ? (OnFloor ? null :
					IndoorPerceptionRules.CompanionAttack(lateral, Math.Abs(Target.transform.position.y - Enemy.transform.position.y) / scale, RegeneratorCaptureRules.Armless(Anatomy))) : IsMaiden ? IronMaidenRules.Attack(lateral, Math.Abs(Target.transform.position.y - Enemy.transform.position.y) / scale, front, RegeneratorCaptureRules.ArmsMissing(Anatomy), RegeneratorCaptureRules.Armless(Anatomy), regFindTicks == 0, UnityEngine.Random.Range(0, 256), OnFloor) :
				IndoorRules.LegsLost(Anatomy) ? (lateral < 36 && front > 0.8660254f ? GanadoState.RegCatch : null) :
				IndoorPerceptionRules.StandingAttack(lateral, Math.Abs(Target.transform.position.y - Enemy.transform.position.y) / scale, front, RegeneratorCaptureRules.ArmsMissing(Anatomy), RegeneratorCaptureRules.Armless(Anatomy), regFindTicks == 0, UnityEngine.Random.Range(0, 256));
				if (companion && attack == GanadoState.RegGrowArm)
				{
					restoreLimb = 2;
					Variant &= ~2;
					IndoorSet(GanadoState.RegGrowArm, now);
					return;
				}
				if (attack != null)
				{
					// Variant bit 0 mirrors Anatomy bit 10; a leap adds a 3 s cooldown.
					Variant = Variant & ~1 | ((Anatomy & (1 << 10)) != 0 ? 1 : 0);
					if (attack == GanadoState.RegLeap)
					{
						NextAttack = now + 3;
					}
					IndoorSet(attack.Value, now);
					return;
				}
			}
			// A regenerator turns when the target lies more than 135° off its facing.
			if (!IsArmor && front < -1 / Mathf.Sqrt(2))
			{
				IndoorSet(GanadoState.RegTurn, now);
				return;
			}
			if (!IsArmor && (State == GanadoState.RegWalk || State == GanadoState.RegRun) && now >= indoorStrideUntil)
			{
				IndoorSet(GanadoState.RegThreat, now);
				return;
			}
			if (IsArmor && Plugin.Instance.IndoorCrowded(this, Target, distance))
			{
				Stop();
				IndoorSet(GanadoState.ArmorIdle, now);
				return;
			}
			// Running needs a distance over 7 × scale and applies only to non-maiden regenerators.
			GanadoState movement = IsArmor ? GanadoState.ArmorRun :
					IndoorRules.LegsLost(Anatomy) ? GanadoState.RegCrawl :
					!IsMaiden && distance > 7 * scale ? GanadoState.RegRun : GanadoState.RegWalk;
			IndoorSet(movement, now);
			role = IndoorRules.Role(State, Variant, IsMaiden);
			// Agent speed equals the clip's root distance over its duration, times scale, so the
			// feet match the ground; it never drops below 0.1.
			float rate = MotionBank.Clips[role].RootDistance / Mathf.Max(0.01f, MotionBank.Duration(role)) * scale;
			Move(LastSeen, Mathf.Max(0.1f, rate), now);
			Plugin.Instance.IndoorDoor(Enemy);
		}
		void IndoorSetFrozen(double now)
		{
			// PoseRate 0 holds the snapshotted PoseFrame still while frozen.
			State = GanadoState.ArmorFrozen;
			Started = now;
			PoseRate = 0;
			Stop();
			Plugin.Instance.Dirty = true;
		}
		bool IndoorFootsteps(PlayerControllerB player, double now)
		{
			Vector3 position = player.transform.position;
			// The sample is stored before any early return, so the next call always compares
			// against this one.
			bool old = indoorSteps.TryGetValue(player.actualClientId, out var record);
			indoorSteps[player.actualClientId] = (position, now);
			if (player.isCrouching || player.isClimbingLadder || player.inVehicleAnimation)
			{
				return false;
			}
			if (player.isSprinting)
			{
				return true;
			}
			double delta = now - record.Item2;
			// Walking counts only against a previous sample between 0.05 s and 0.5 s old.
			if (!old || delta < 1 / 20.0 || delta > 0.5)
			{
				return false;
			}
			Vector3 move = position - record.Item1;
			float rise = Math.Abs(move.y);
			move.y = 0;
			// Audible if the vertical change is under 0.45, the horizontal move exceeds 0.02 and
			// the speed is at most 20 units/s. Moving 0.5 in 0.1 s gives 0.25 ≤ 4, which is true.
			return rise < 0.45f && move.sqrMagnitude > 0.02f * 0.02f && move.sqrMagnitude <= 20 * 20 * delta * delta;
		}
	}
}
