/*
 * Runs the faction side of a ganado: picking a melee, scythe-throw, bow or rocket attack, then
 * stepping each attack state through its motion script. The same code also handles shield and
 * helmet damage, construction, line-of-sight and turning helpers, state changes, investigation
 * spots and thrown-weapon flight. TryFactionCombat starts an attack through FactionSet.
 * TickFactionCombat then reads the script's age each tick, using previousAge and the contact flag
 * so each event fires once per state. Set clears both flags on every state change. Weapon hits
 * pass through FactionDefense, which may absorb them with the shield or rescale the damage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RE4Ganados {
public sealed partial class GanadoBrain {
	/// <summary>
	/// Returns false for any state outside faction combat so the caller can handle it. Otherwise it
	/// consumes the tick. The scythe-throw and the bow and rocket lower states are allowed to run
	/// unarmed, because they are the ones that drop or throw the weapon.
	/// </summary>
	private bool TickFactionCombat(double now, double age) {
		if (!FactionCombatRules.State(State)) return false;
		if (Plaga != PlagaForm.None || !Armed && State != GanadoState.FactionScytheThrow && State != GanadoState.FactionBowLower && State != GanadoState.FactionRocketLower) { Set(GanadoState.Walk, now); return true; }
		Stop();
		var role = FactionCombatRules.Role(State, Variant);
		var aim = FactionCombatRules.Aim(State);
		var fire = FactionCombatRules.Fire(State);
		// When the target is lost, ranged users lower their weapon first rather than searching. If
		// they are already lowering, the code falls through so the lower animation can finish and
		// reach the default Walk case at the end.
		if (Target == null || !Eligible(Target)) {
			if (State != GanadoState.FactionBowLower && State != GanadoState.FactionRocketLower) { if (FactionCombatRules.Ranged(Weapon)) FactionSet(Weapon == VillageWeapon.Rocket ? GanadoState.FactionRocketLower : GanadoState.FactionBowLower, now); else Set(GanadoState.Search, now); return true; }
		}
		var targetSeen = Target != null && Clear(Target);
		// Aim and fire states track the target slowly and update the weapon pitch. The raise
		// states only turn, but four times faster, so the enemy is roughly lined up before aiming
		// starts.
		if ((aim || fire) && Target != null) { Face(Target.transform.position, 168.75f); FactionPitch(age); }
		else if (Target != null && (State == GanadoState.FactionBowRaise || State == GanadoState.FactionRocketRaise)) Face(Target.transform.position, 675f);
		var found = MotionBank.Sequences.TryGetValue(role, out var script);
		if (State == GanadoState.FactionMelee || State == GanadoState.FactionScythe || State == GanadoState.FactionShield) {
			// The turn is slowest (84.375°/s) while script slot 8 is active. Before that, shield
			// users turn at 168.75°/s and other melee at 337.5°/s, and only during the first
			// second. Target is non-null here because a missing target returns earlier for these
			// states.
			if (age < 1d || (found && script.Active(age, 8))) Face(Target.transform.position, found && script.Active(age, 8) ? 84.375f : State == GanadoState.FactionShield ? 168.75f : 337.5f);
			// Root motion comes from the distance the reaction curve covers between the last
			// tick's age and this one. It is turned into world space, scaled by model size and
			// capped at 0.6 per tick.
			var step = MotionBank.ReactionStep(role, Math.Max(0d, previousAge), age);
			if (ready) Enemy.agent.Move(Vector3.ClampMagnitude(Enemy.transform.TransformDirection(new Vector3(step.X, 0f, step.Z)) * Plugin.Instance.ModelScale(Enemy.NetworkObjectId), 0.6f));
			// A hit can land while slot 1 is active, or if a short frame skipped over it between
			// previousAge and age.
			var probe = found && (script.Active(age, 1) || script.Crossed(previousAge, age, 1));
			if (!contact && probe && targetSeen && !Plugin.Instance.Grabbed(Target) && Plugin.Instance.FactionMeleeContact(this, Target, age, previousAge)) {
				contact = true;
				Plugin.Instance.FactionMeleeDamage(this, Target, FactionCombatRules.Power(State, Weapon));
				Plugin.Instance.Rank10MeleeContact(this, now);
				// Flail and stun-rod melee hits start a victim reaction. The flag passed is true
				// only for the flail, and only when the enemy stands behind the target (the
				// target's forward vector points away from it).
				if (State == GanadoState.FactionMelee && Weapon is VillageWeapon.Flail or VillageWeapon.StunRod) BeginVictim(now, Target, Weapon != VillageWeapon.StunRod && Vector3.Dot(Target.transform.forward, Enemy.transform.position - Target.transform.position) < 0f);
			}
			previousAge = age;
			// NextAttack only moves later, so a longer cooldown set elsewhere is never shortened.
			if (age >= MotionBank.Duration(role)) { NextAttack = Math.Max(NextAttack, now + FactionCombatRules.Recovery(contact, Weapon)); Set(GanadoState.Walk, now); }
			return true;
		}
		if (State == GanadoState.FactionScytheThrow) {
			if (age < 0.3333333333333333d && Target != null) Face(Target.transform.position, 168.75f);
			// The projectile leaves once, at slot 1. The enemy is disarmed only if the launch
			// succeeded, so a failed launch keeps the scythe.
			if (!contact && found && (script.Active(age,1) || script.Crossed(previousAge,age,1))) { contact = true; if (Plugin.Instance.LaunchFactionProjectile(this)) { Armed=false; WeaponLost=true; Plugin.Instance.Dirty=true; } }
			previousAge = age; if (age >= MotionBank.Duration(role)) { NextAttack=Math.Max(NextAttack,now+.5d); Set(GanadoState.Walk,now); } return true;
		}
		if (aim) {
			if (!targetSeen) { FactionSet(Weapon == VillageWeapon.Rocket ? GanadoState.FactionRocketLower : GanadoState.FactionBowLower, now); return true; }
			// A blocked lane sends the enemy into a dodge with a random variant of 0 or 1, and
			// pauses new attack checks for one second.
			if (Plugin.Instance.FactionBlockedLane(this, Target)) { Variant = UnityEngine.Random.Range(0,256)&1; factionSeekAgain = now+1d; Set(GanadoState.Dodge, now); return true; }
			// The target is almost directly above or below, so there is no usable horizontal
			// direction. The enemy lowers the weapon instead of aiming.
			var toTarget = Target.transform.position - Enemy.transform.position; toTarget.y=0f; if(toTarget.sqrMagnitude<.0001f){factionSeekAgain=now+1d;FactionSet(Weapon == VillageWeapon.Rocket ? GanadoState.FactionRocketLower : GanadoState.FactionBowLower, now); return true;}
			// Firing needs three things: the aim window set at the end of raise or reload has
			// passed, the attack cooldown is over, and the facing is within 11.25° of the target.
			if(now>=factionAimUntil&&now>=NextAttack&&Vector3.Dot(Enemy.transform.forward,toTarget.normalized)>MathF.Cos(11.25f*MathF.PI/180f)) {
				FactionSet(Weapon == VillageWeapon.Rocket ? GanadoState.FactionRocketFire : GanadoState.FactionBowFire, now);
				// A rocket launches on entering the fire state, and WeaponLit records that it is
				// live. A failed launch goes straight to lowering.
				if(Weapon==VillageWeapon.Rocket){WeaponLit=Plugin.Instance.LaunchFactionProjectile(this);if(!WeaponLit)FactionSet(GanadoState.FactionRocketLower,now);}
			}
			return true;
		}
		// Each bow shot uses one bolt, never going below zero. A failed shot cancels to lowering.
		if(State==GanadoState.FactionBowFire&&!contact&&found&&(script.Active(age,1)||script.Crossed(previousAge,age,1))){contact=true;if(Plugin.Instance.LaunchFactionProjectile(this))factionBolts=Math.Max(0,factionBolts-1);else{FactionSet(GanadoState.FactionBowLower,now);return true;}}
		// Reloading refills bolts to 2 when slot 1 is reached, matching the starting count in the
		// field below.
		if(State==GanadoState.FactionBowReload&&found&&(script.Active(age,1)||script.Crossed(previousAge,age,1)))factionBolts=2;
		// A rocket that is still lit when lowering is discarded at slot 1, leaving the enemy
		// unarmed.
		if(State==GanadoState.FactionRocketLower&&WeaponLit&&!contact&&found&&(script.Active(age,1)||script.Crossed(previousAge,age,1))){contact=true;Armed=false;WeaponLit=false;WeaponLost=true;Plugin.Instance.Dirty=true;}
		previousAge=age;
		if(age<MotionBank.Duration(role))return true;
		// After each script ends, the aim window is (Random.Range(0,256)%30+30)/30 seconds, from
		// 1.0 up to 59/30 ≈ 1.97. The fire state chains back to aim while bolts remain, otherwise
		// to reload. Lower and melee-like states fall to the default: Walk, with a 0.3 s pause
		// before the next attack check.
		switch(State){case GanadoState.FactionBowRaise:case GanadoState.FactionBowReload:factionAimUntil=now+(UnityEngine.Random.Range(0,256)%30+30)/30d;FactionSet(GanadoState.FactionBowAim,now);break;case GanadoState.FactionBowFire:if(factionBolts>0){factionAimUntil=now+(UnityEngine.Random.Range(0,256)%30+30)/30d;FactionSet(GanadoState.FactionBowAim,now);}else FactionSet(GanadoState.FactionBowReload,now);break;case GanadoState.FactionRocketRaise:factionAimUntil=now+(UnityEngine.Random.Range(0,256)%30+30)/30d;FactionSet(GanadoState.FactionRocketAim,now);break;case GanadoState.FactionRocketFire:FactionSet(GanadoState.FactionRocketLower,now);break;default:factionSeekAgain=now+.3;Set(GanadoState.Walk,now);break;
		}
		return true;
	}
	/// <summary>
	/// Decides whether to start a faction attack this tick and returns true if a state was entered.
	/// Distances are divided by model scale so the thresholds below stay the same for scaled
	/// enemies.
	/// </summary>
	private bool TryFactionCombat(double now, bool clear, float distance) {
		if (Enemy.Faction==GanadoFaction.None||Target==null||Plaga!=PlagaForm.None||!Armed||now<NextAttack||now<factionSeekAgain)return false;
		// Ranged weapons recompute line of sight and true distance here rather than using the
		// caller's values.
		if(FactionCombatRules.Ranged(Weapon)){clear=Clear(Target);distance=Vector3.Distance(Target.transform.position,Enemy.transform.position);}
		var scale=Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
		var combatDistance=distance/scale;
		var toTarget=Target.transform.position-Enemy.transform.position;
		var combatVertical=Math.Abs(toTarget.y)/scale;
		toTarget.y=0f;
		var facing=Vector3.Dot(Enemy.transform.forward,toTarget.normalized);
		// The target counts as approaching if it is sprinting and facing the enemy within 45°.
		// This widens the reach used for close attacks, for example 1.7 to 4 for hammers.
		var approaching=Target.isSprinting&&Vector3.Dot(Target.transform.forward,-toTarget.normalized)>MathF.Cos(45f*MathF.PI/180f);
		if(clear&&facing>MathF.Cos(45f*MathF.PI/180f)&&combatVertical<1.5f){
			// Shield bearers react within 2 (4.3 when approached). A flail user picks melee or a
			// shield bash on a random bit and passes variant 2. Other shield users pass variant 0.
			if(FactionShielded&&combatDistance<=(approaching?4.3f:2f)){FactionSet(Weapon==VillageWeapon.Flail&&(UnityEngine.Random.Range(0,256)&1)!=0?GanadoState.FactionMelee:GanadoState.FactionShield,now,Weapon==VillageWeapon.Flail?2:0);return true;}
			if(Weapon==VillageWeapon.Scythe&&combatDistance<=(approaching?4.5f:2f)){
				// Variant 1 (a low swing) is picked when the target's body centre is less than 1.3
				// × scale above the enemy's feet. The centre comes from the character controller,
				// or from the position plus 0.7 when crouching or 1.3 when standing.
				FactionSet(GanadoState.FactionScythe,now,(Target.thisController!=null?Target.thisController.transform.TransformPoint(Target.thisController.center).y:Target.transform.position.y+(Target.isCrouching?.7f:1.3f))-Enemy.transform.position.y<1.3f*scale?1:0);return true;}
			if((Weapon==VillageWeapon.Flail||Weapon==VillageWeapon.StunRod||Weapon==VillageWeapon.Hammer)&&combatDistance<=(approaching?4f:1.7f)){FactionSet(Weapon==VillageWeapon.Scythe?GanadoState.FactionScythe:GanadoState.FactionMelee,now,FactionShielded?2:0);return true;}
		}
		// The scythe throw is only for mid range (4.5 to 7). The target must be facing the enemy
		// within 22.5°, no other ganado may be attacking it, and throwAt must have passed. Then a
		// coin flip decides.
		if(Weapon==VillageWeapon.Scythe&&clear&&combatDistance>=4.5f&&combatDistance<=7f&&facing>=MathF.Cos(45f*MathF.PI/180f)&&Vector3.Dot(Target.transform.forward,-toTarget.normalized)>=MathF.Cos(22.5f*MathF.PI/180f)&&Plugin.Instance.OthersAttacking(this,Target)==0&&now>=throwAt&&(UnityEngine.Random.Range(0,256)&1)==0){
			// Sets throwAt 4 s ahead and reserves the throw, so repeats and simultaneous throws
			// are spaced out.
			throwAt=now+4d;Plugin.Instance.ReserveThrow(this,now);FactionSet(GanadoState.FactionScytheThrow,now);return true;
		}
		if(FactionCombatRules.Ranged(Weapon)&&FactionCombatRules.CanShoot(combatDistance,combatVertical,facing,clear,Armed,false,now,NextAttack)){
			if(Plugin.Instance.FactionBlockedLane(this,Target)){Variant=UnityEngine.Random.Range(0,256)&1;Set(GanadoState.Dodge,now);factionSeekAgain=now+1d;return true;}
			// The bow raises when bolts remain and reloads first when they are empty.
			FactionSet(Weapon==VillageWeapon.Rocket?GanadoState.FactionRocketRaise:factionBolts>0?GanadoState.FactionBowRaise:GanadoState.FactionBowReload,now);return true;
		}
		return false;
	}
	/// <summary>
	/// Gives faction members a shield when the weapon allows one and bit 0 of NetworkObjectId/3 is
	/// set. For example, id 3 gives 1 (shield) and id 6 gives 2 (no shield). Helmets depend on
	/// faction, appearance type and, for one faction, NetworkObjectId%4 == 0. The result is fixed
	/// per network id, apart from the random shield seed.
	/// </summary>
	private void InitializeFaction(){if(Enemy.Faction==GanadoFaction.None)return;if(GanadoFactionRules.ShieldWeapon(Weapon)&&(Enemy.NetworkObjectId/3UL&1UL)!=0){Anatomy|=GanadoFactionRules.Shield;factionShield=new GanadoShieldRules(UnityEngine.Random.Range(0,256));}var native=GanadoFactionRules.NativeType(GanadoFactionRules.Appearance(Enemy.Faction,Enemy.NetworkObjectId));if(Enemy.Faction==GanadoFaction.Zealot&&native!=8&&Enemy.NetworkObjectId%4UL==0||Enemy.Faction==GanadoFaction.Soldier&&(native==15||native==19))Anatomy|=GanadoFactionRules.Helmet;AnatomyAt=Plugin.Now;}
	internal bool FactionHelmet(HitRegion region)=>Enemy.Faction!=GanadoFaction.None&&region==HitRegion.Head&&(Anatomy&GanadoFactionRules.Helmet)!=0&&Plaga==PlagaForm.None;
	/// <summary>
	/// factionExact is set only while Hit runs and is cleared in finally even if Hit throws. While
	/// it is set, FactionDefense skips its damage rescaling.
	/// </summary>
	internal void HitFactionWeapon(float force,GameNetcodeStuff.PlayerControllerB player,HitRegion region,bool ankle,ImpactKind kind,Vector3? source,bool suppressPlaga,int nativeWeapon,float distance,Vector3? impact){factionExact=true;try{Hit(force,player,region,false,ankle,kind,source,suppressPlaga,nativeWeapon,distance,impact);}finally{factionExact=false;}}
	/// <summary>
	/// Returns false when the shield absorbs a non-blast hit. Otherwise it may rewrite force and
	/// region by ref and returns true. Non-faction enemies pass straight through.
	/// </summary>
	private bool FactionDefense(ref float force,ref HitRegion region,GameNetcodeStuff.PlayerControllerB player,ImpactKind kind,Vector3? source,int weapon,float distance,Vector3? impact){
		if(Enemy.Faction==GanadoFaction.None)return true;
		bool shielded=(Anatomy&GanadoFactionRules.Shield)!=0&&Plaga==PlagaForm.None;int part=1;
		// part starts at 1 and may be overwritten by the contact test. The source falls back to
		// the player's chest height, and the impact falls back to one unit above the enemy.
		bool projectile=shielded&&Plugin.Instance.FactionShieldContact(Enemy,source??(player!=null?player.transform.position+Vector3.up*1.3f:(Vector3?)null),impact??Enemy.transform.position+Vector3.up,ref part);
		if(shielded&&(region==HitRegion.Shield||projectile||kind==ImpactKind.Blast)){
			if(region==HitRegion.Shield&&impact!=null)part=Plugin.Instance.FactionShieldPart(Enemy,impact.Value);
			factionShield??=new GanadoShieldRules(UnityEngine.Random.Range(0,256));
			// Unknown weapons (negative) use code 19 for blasts and 16 otherwise, and unknown
			// distance becomes 2. The return value reports whether the shield's look changed.
			bool changed=factionShield.Hit(weapon<0?kind==ImpactKind.Blast?19:16:weapon,distance<0?2f:distance,part,UnityEngine.Random.Range(0,256));
			// Plank bits are replaced wholesale with the shield's current broken mask.
			Anatomy=Anatomy&~GanadoFactionRules.Planks|factionShield.Broken;
			if(factionShield.Destroyed){
				Anatomy&=~GanadoFactionRules.Shield;
				// Losing the shield knocks the enemy down, unless it is in a capture state.
				if(!GanadoRules.Capturing(State))Set(GanadoState.ForwardKnockdown,Plugin.Now);
			}
			if(changed){AnatomyAt=Plugin.Now;Plugin.Instance.Dirty=true;}
			// Blasts damage the shield and still carry on to hurt the body.
			if(kind!=ImpactKind.Blast)return false;
		}
		if(!factionExact){
			var unit=Math.Max(.000001f,OriginalWeaponDamage.ToHealth(1,GameplayBridge.HealthMultiplier));
			// Force is converted to whole health units, scaled by 5/9 for one faction and 5/11
			// otherwise, floored, then one unit is added. For example, 10 units gives
			// floor(5.56)+1 = 6 or floor(4.55)+1 = 5.
			force=MathF.Floor(force/Math.Max(.000001f,unit)*(Enemy.Faction==GanadoFaction.Zealot?0.5555556f:0.45454544f))*unit+unit;
			// Armour hits are then quartered the same way, except for weapon codes 13 and 18. For
			// example, 6 units becomes floor(1.5)+1 = 2.
			if(Plugin.Instance.FactionArmor(Enemy,region,impact)&&weapon!=13&&weapon!=18)force=MathF.Floor(force/unit/4f)*unit+unit;
		}
		// Armour sends the hit to the body region even for exact hits, so head-only effects do not
		// apply.
		if(Plugin.Instance.FactionArmor(Enemy,region,impact))region=HitRegion.Body;
		return true;
	}
	public float HitPoints => hitPoints.Remaining;
	/// <summary>
	/// factionBolts starts at 2, the same count a bow reload restores.
	/// </summary>
	private double armorObserved=-1;private double coreBodyInstance=-1;private readonly UnityEngine.AI.NavMeshPath ashleyNavPath=new UnityEngine.AI.NavMeshPath();private UnityEngine.Vector3[] ashleyNodes=Array.Empty<UnityEngine.Vector3>();private readonly ColmillosLockClock dogLock=new ColmillosLockClock();public double VictimAt=-1;private int factionBolts=2;private readonly DynamiteSupply bombSupply=new DynamiteSupply(DynamiteSupply.SpareFlag);public float WeaponScale=1f;
	public double WeaponAt=>flightAt;
	public bool Kickable=>MotionBank.Kickable(State,Plugin.Now-Started,Variant);
	/// <summary>
	/// Clears the attack cooldown and scythe-throw spacing so the enemy may attack at once.
	/// </summary>
	public void ReleaseLocks(double now){NextAttack=throwAt=now;}
	/// <summary>
	/// Only presses from the grabbed target's client count, and GrabRules.AcceptPress compares each
	/// one against the last accepted press time.
	/// </summary>
	public void Escape(ulong client,double now){if(BreakFreeRules.Allowed(State)&&Target!=null&&Target.actualClientId==client&&GrabRules.AcceptPress(now,lastEscape)){lastEscape=now;escapePresses++;}}
	/// <summary>
	/// previousAge starts just below zero, here and in Set, so an event at age 0 counts as crossed
	/// on the first tick. hitResistance is a random 2, 3 or 4, since the upper bound is exclusive.
	/// </summary>
	private double seenAt=-100,previousAge=-.001,lastEscape=-100;private int hitResistance=UnityEngine.Random.Range(2,5);private readonly UnityEngine.AI.NavMeshPath path=new UnityEngine.AI.NavMeshPath();public float PoseFrame=-1;private double navigationProgressAt=-1,garradorHeardAt=-100,indoorNoiseUntil=-1,dodgeAimAt=-1,headLockAt=-1,headAimSince=-1,walkInstance=-1;private readonly GarradorCombat garradorCombat=new GarradorCombat();private readonly double[] regrow=new double[7];private int restoreLimb=-1;private readonly UnityEngine.AI.NavMeshPath indoorHearingPath=new UnityEngine.AI.NavMeshPath();private readonly Dictionary<ulong,(Vector3 point,double age)> indoorSteps=new();
	public double CoreAttackAt{get;private set;}=-1;private double corePrevious=-.001;public readonly PlagaDamageAccumulator PlayerDamage=new PlagaDamageAccumulator();
	public GanadoBrain(GanadoEnemy enemy) {
		Enemy=enemy;
		// Starting health is scaled per pool, and the game-side enemyHP is rounded up to a whole
		// number.
		hitPoints=new HealthPool(Plugin.Instance.StartingHealth*ChainsawRules.HealthRatio(enemy.Pool));
		// InitializeFaction runs before the pool-specific setups, several of which return early.
		Enemy.enemyHP=UnityEngine.Mathf.CeilToInt(hitPoints.Remaining);Weapon=enemy.Loadout;Armed=Weapon!=VillageWeapon.None;InitializeFaction();
		// Variant is NetworkObjectId%19. The first idle lasts 4 to 8 seconds, set by
		// NetworkObjectId%5.
		LastSeen=enemy.transform.position;Started=Plugin.Now;Variant=(int)(enemy.NetworkObjectId%19);idleUntil=Plugin.Now+4f+enemy.NetworkObjectId%5;throwAt=Plugin.Now;
		// Staggers timers by up to 149/30 ≈ 4.97 s and 149/90 ≈ 1.66 s so a group spawned together
		// does not act in step.
		dashCatchAt=Plugin.Now+UnityEngine.Random.Range(0,150)/30d;runAgain=Plugin.Now+UnityEngine.Random.Range(0,150)/(30d*3);
		if(enemy.Pool==GanadoPool.Garrador){InitializeGarrador();return;}
		if(IndoorRules.Pool(enemy.Pool)){InitializeIndoor();return;}
		if(enemy.Pool==GanadoPool.Colmillos){InitializeColmillos();return;}
		// Crawlers start already locked onto their parasite victim and record the loot owner.
		if(SpawnRules.Crawler(enemy.Pool)){InitializeCrawler(Plugin.Now);Target=enemy.ParasiteVictim;LootOwner=enemy.ParasiteOwner;if(Target!=null){LastSeen=Target.transform.position;seenAt=Plugin.Now;}}
		else{var attached=enemy.InitialPlaga;if(attached==PlagaForm.Blade||attached==PlagaForm.Biter||attached==PlagaForm.Spider)InitializeAttachedPlaga(enemy.InitialPlaga,Plugin.Now);}
	}
	/// <summary>
	/// Companion targets are allowed only for eligible pools, and only when this enemy may target
	/// companions. The indoor test flag changes the inside/outside value passed to the validity
	/// check.
	/// </summary>
	private bool Eligible(GameNetcodeStuff.PlayerControllerB p)=>p!=null&&(!CompanionTargets.Is(p)||(CompanionTargetRules.Eligible(Enemy.Pool)&&CompanionTargets.Targetable(Enemy)))&&GanadoRules.ValidTarget(p.isPlayerControlled,p.isPlayerDead,p.isInsideFactory,ShipSanctuary.Contains(p),Enemy.IndoorTest?!p.isInsideFactory:Enemy.isOutside);
	/// <summary>
	/// The line-of-sight ray starts at an eye height that depends on the pool (0.7, 0.3 or 1.6) and
	/// ends 1.2 above the player's feet. Trigger colliders are ignored.
	/// </summary>
	private bool Clear(GameNetcodeStuff.PlayerControllerB p){var center=Enemy.transform.position+Vector3.up*(Enemy.Pool==GanadoPool.Colmillos?.7f:SpawnRules.Crawler(Enemy.Pool)?.3f:1.6f);var target=p.transform.position+Vector3.up*1.2f;return !UnityEngine.Physics.Linecast(center,target,StartOfRound.Instance.collidersAndRoomMaskAndDefault,UnityEngine.QueryTriggerInteraction.Ignore);}
	private bool Visible(GameNetcodeStuff.PlayerControllerB p){var delta=p.transform.position-Enemy.transform.position;var distance=delta.magnitude;return distance<=GanadoRules.Sight&&GanadoRules.Detect(distance,Vector3.Dot(Enemy.transform.forward,delta.normalized),Clear(p),p.isSprinting);}
	/// <summary>
	/// Face turns only around the vertical axis at degrees per second. It skips near-zero
	/// directions, which have no usable look rotation. Stop also resets the navigation-progress
	/// timer.
	/// </summary>
	private void Face(UnityEngine.Vector3 point,float degrees){var direction=point-Enemy.transform.position;direction.y=0;if(direction.sqrMagnitude>.001f)Enemy.transform.rotation=Quaternion.RotateTowards(Enemy.transform.rotation,Quaternion.LookRotation(direction),degrees*Time.deltaTime);}private void Stop(){navigationProgressAt=-1;if(ready){Enemy.agent.isStopped=true;Enemy.agent.velocity=Vector3.zero;}}
	/// <summary>
	/// Setting the current state again does nothing, so timers and per-state flags are only reset
	/// on a real change. StartBombThrow sees the new state before State changes.
	/// </summary>
	private void Set(GanadoState state,double now){if(State==state)return;StartBombThrow(state,now);State=state;Started=now;if(ChainsawRules.Swing(state))hitResistance=0;if(state==GanadoState.Alert)pointNotified=false;previousAge=-.001;contact=false;routeAt=0;Plugin.Instance.Dirty=true;}
	public void Alert(UnityEngine.Vector3 point,double now){if(CanInvestigate)Plugin.Instance.QueueInvestigation(this,point);}
	public bool CanInvestigate=>Enemy.Pool!=GanadoPool.Garrador&&!IndoorRules.Pool(Enemy.Pool)&&Enemy.Pool!=GanadoPool.Colmillos&&Enemy!=null&&Target==null&&!Enemy.isEnemyDead&&!OnLadder&&!GanadoRules.Attacking(State)&&!DamageReactionRules.IsReaction(State);
	public void Investigate(UnityEngine.Vector3 point,double now){
		if(!CanInvestigate)return;
		// Multiplying the id by the golden angle, π(3−√5), spreads ganados alerted to the same
		// point around it. The radius is 2 + (id%7)·0.65, for example 3.95 for id 3.
		float angle=(float)(Enemy.NetworkObjectId*Math.PI*(3-Math.Sqrt(5)));
		float radius=2f+(Enemy.NetworkObjectId%7)*.65f;
		// If no navmesh point lies within 3 of the offset spot, the alert is ignored.
		if(!UnityEngine.AI.NavMesh.SamplePosition(point+new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle),0,UnityEngine.Mathf.Sin(angle))*radius,out var hit,3f,Enemy.agent.areaMask))return;
		investigation=hit.position;investigateUntil=now+30;Set(GanadoState.Investigate,now);
	}
	/// <summary>
	/// A weapon in flight lands pointing along its velocity. Otherwise it takes the enemy's yaw. If
	/// nothing lies within 40 below, it is marked lost.
	/// </summary>
	private void LandWeapon(UnityEngine.Vector3 point){WeaponYaw=InFlight?UnityEngine.Mathf.Atan2(WeaponVelocity.x,WeaponVelocity.z)*UnityEngine.Mathf.Rad2Deg:Enemy.transform.eulerAngles.y;InFlight=false;WeaponVelocity=UnityEngine.Vector3.zero;if(UnityEngine.Physics.Raycast(point+UnityEngine.Vector3.up*.2f,UnityEngine.Vector3.down,out var surface,40,StartOfRound.Instance.collidersAndRoomMaskAndDefault,UnityEngine.QueryTriggerInteraction.Ignore))DropPosition=surface.point;else{DropPosition=point;WeaponLost=true;}Plugin.Instance.Dirty=true;}
	public void TickWeapon(double now){
		System.Numerics.Vector3 Numeric(Vector3 at)=>new System.Numerics.Vector3(at.x,at.y,at.z);
		if(Weapon==VillageWeapon.Dynamite){TickBomb(now);return;}
		if(!InFlight)return;
		// A weapon still flying when the round ends is marked lost rather than simulated.
		if(StartOfRound.Instance==null||StartOfRound.Instance.inShipPhase||StartOfRound.Instance.shipIsLeaving){InFlight=false;WeaponLost=true;Plugin.Instance.Dirty=true;return;}
		// Flight runs in fixed ticks to catch up with real time, at most 15 per call. The 1e-8
		// stops rounding from dropping a tick that is exactly due.
		int steps=Math.Min(15,Math.Max(0,(int)Math.Floor((now-flightAt)/OriginalAxe.Tick+1e-8)));
		while(steps-- >0&&InFlight){
			float dt=1/30f;flightAt+=OriginalAxe.Tick;System.Numerics.Vector3 delta=System.Numerics.Vector3.Zero,velocity=Numeric(WeaponVelocity);OriginalAxe.Step(ref delta,ref velocity,WeaponScale,dt);Vector3 move=new Vector3(delta.X,delta.Y,delta.Z);WeaponVelocity=new Vector3(velocity.X,velocity.Y,velocity.Z);float length=move.magnitude;
			// Players are tested only over the path up to the first wall, so anyone behind it is
			// missed. Capsules are widened by the projectile radius, and the nearest hit fraction
			// wins over the wall.
			if(length>1e-5f){bool wall=UnityEngine.Physics.SphereCast(DropPosition,EncounterRules.ProjectileRadius,move/length,out var barrier,length,StartOfRound.Instance.collidersAndRoomMaskAndDefault,UnityEngine.QueryTriggerInteraction.Ignore);float distance=wall?barrier.distance:length;GameNetcodeStuff.PlayerControllerB struck=null;float best=1f;var traveled=move/length*distance;foreach(var player in CompanionTargets.Players(StartOfRound.Instance).Where(Eligible).Where(CompanionTargets.Hittable)){var controller=player.thisController;var center=controller!=null?controller.transform.TransformPoint(controller.center):player.transform.position+Vector3.up*.9f;var scale=controller!=null?controller.transform.lossyScale:Vector3.one;var radius=controller!=null?controller.radius*Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.z)):.35f;var height=controller!=null?controller.height*Mathf.Abs(scale.y):1.8f;var half=(controller!=null?controller.transform.up:Vector3.up)*Mathf.Max(0,height*.5f-radius);if(ProjectileRules.CapsuleContact(Numeric(DropPosition),Numeric(DropPosition+traveled),Numeric(center-half),Numeric(center+half),radius+EncounterRules.ProjectileRadius,out float value)&&value<=best){struck=player;best=value;}}if(struck!=null){DropPosition+=traveled*best;Plugin.Instance.Hurt(this,struck,true);LandWeapon(DropPosition);break;}if(wall){DropPosition+=move/length*barrier.distance;LandWeapon(DropPosition);break;}}
			DropPosition+=move;
		}
		// A weapon still airborne 6 s after launch is forced to land where it is.
		if(InFlight&&now-Launched>6)LandWeapon(DropPosition);
	}
}
}
