/*
 * Pure decision functions for the enemy patches. They sort states into families (capturing, dead,
 * opening, attacking, looping), pick clip names and leg reactions, and test detection, catch,
 * targeting and cooldown from plain numbers. Several checks ask the faction, indoor, dog, iron
 * maiden and carry rule classes first and only then use their own lists. Two checks test enum
 * ranges, so their answers depend on the declaration order of GanadoState.
 */
using System;
// Pure combat vocabulary used by the game patches; no game or Unity API dependencies.
namespace RE4Ganados;
/// <summary>
/// Sent as one byte, so Grd173 stays last and below 256. Ranges tested by order hold exactly their
/// family: ForwardKnockdown..GetUpFront ignore hits, PropaneSwing..HammerHold attack,
/// Confused..ParasiteReturn keep village clips for factions, then every Dog, Faction, Reg (with
/// RegGetUp, RegDead right after RegDownIdle), iron maiden and Armor state (ArmorDead last before
/// ArmorFrozen).
/// </summary>
public enum GanadoState:byte{
 Idle,Walk,Run,Wait,Search,Investigate,Alert,IdleTurn,Recover,RetrieveWeapon,PickupWeapon,HideSide,GuardWalk,
 Grab,Hold,GrabEscape,RearEscape,AxeSwing,AxeThrow,NeckThrowOff,NeckEscape,AshleyLift,AshleyCarry,AshleyExit,SawStart,
 Flinch,BackFlinch,Disarm,HeadStagger,LegFlinch,LegPain,LegStagger,LegCollapse,FlashStagger,FlashRecover,FlashRecoverEnd,
 Knockdown,GetUp,RunStumble,RunTrip,KneeFall,DownHitFront,DownHitBack,ForwardKnockdown,GetUpFront,
 Dead,DeadFront,DeadBack,DeadRun,DeadBlownFront,DeadBlownBack,DeadLadderFall,
 PropaneSwing,HoeThrust,TorchBreath,Ignite,BombReload,BombThrow,DashGrab,RearHold,BombHold,Dodge,Guard,Threat,LadderMount,
 LadderClimb,LadderTop,LadderFall,LadderLand,SawSwing,SawCritical,SawHold,SawFatal,SawEscape,SawRelease,HammerHold,
 Confused,PlagaEmerge,PlagaIdle,PlagaWalk,PlagaAttack,PlagaThrow,PlagaPull,PlagaHurt,PlagaHitReact,PlagaPowerHurt,PlagaDie,ParasiteReturn,
 SpiderIdle,SpiderWalk,SpiderRun,SpiderTurn,SpiderLeap,SpiderLand,SpiderGetUp,SpiderHold,SpiderFlinch,SpiderBlown,SpiderBurn,SpiderDie,SpiderFriendly,
 GarradorIdle,GarradorInvestigate,GarradorWindup,GarradorCharge,GarradorStagger,GarradorRecover,GarradorRecoverWait,GarradorFatal,
 DogSpawn,DogIdle,DogTurn,DogRunAbout,DogRun,DogThreat,DogEscape,DogDodge,DogPounce,DogJump,DogCatch,DogHold,DogRelease,DogFatal,
 DogFlinch,DogBlown,DogGetUp,DogGrow,DogDead,DogLash,DogLashHold,
 FactionMelee,FactionShield,FactionScythe,FactionBowRaise,FactionBowAim,FactionBowFire,FactionBowReload,FactionBowLower,
 FactionRocketRaise,FactionRocketAim,FactionRocketFire,FactionRocketLower,FactionScytheThrow,
 RegIdle,RegWalk,RegRun,RegTurn,RegThreat,RegSwing,RegCatch,RegLongCatch,RegHold,RegRelease,RegFatal,RegLeap,RegCrawl,RegCrawlHold,
 RegCrawlRelease,RegFall,RegFlinch,RegWeakHit,RegGrowArm,RegGrowLeg,RegDownIdle,RegGetUp,RegDead,
 RegSpine,RegDownSpine,RegImpale,RegImpaleFatal,RegPull,RegLostCatch,RegCrawlFatal,
 ArmorIdle,ArmorWalk,ArmorRun,ArmorTurn,ArmorSwing,ArmorKick,ArmorCoreAttack,ArmorHead,ArmorFlinch,ArmorHeavy,ArmorStagger,ArmorBreak,
 ArmorDead,ArmorFrozen,Grd173
}
/// <summary>
/// Torso is declared equal to Body, so comparing against either one matches the other.
/// </summary>
public enum HitRegion:byte{Body,Head,Leg,LeftArm,RightArm,Parasite,Shield,Ground,Torso=Body}
public enum ImpactKind:byte{Bullet,Shotgun,Heavy,Blast,Light,Melee}

public static class GanadoRules {
 /// <summary>
 /// Detect reads Sight and Hearing, and CanCatch reads ContactRange.
 /// </summary>
 public const float Sight=32f,Hearing=8f,AttackRange=1.65f,ContactRange=1.85f,
  Memory=10f,GroupRadius=14f;
 /// <summary>
 /// Covers iron maiden states other than its burst states, every Ashley carry state, and each
 /// family's listed hold, release, fatal and escape states. Grab itself is absent, so a grab counts
 /// as capturing only from Hold or GrabEscape.
 /// </summary>
 public static bool Capturing(GanadoState s)=>(IronMaidenRules.State(s)&&!IronMaidenRules.Burst(s))||AshleyCarryRules.State(s)||s is GanadoState.Hold or
  GanadoState.GrabEscape or GanadoState.RearHold or GanadoState.BombHold or
  GanadoState.RearEscape or GanadoState.SpiderHold or
  GanadoState.SawHold or GanadoState.SawFatal or GanadoState.SawEscape or
  GanadoState.SawRelease or GanadoState.DogCatch or GanadoState.DogHold or
  GanadoState.DogRelease or GanadoState.DogFatal or GanadoState.DogLashHold or
  GanadoState.RegHold or GanadoState.RegRelease or GanadoState.RegFatal
  or GanadoState.RegCrawlHold or GanadoState.RegCrawlRelease or GanadoState.GarradorFatal
  or GanadoState.RegPull or GanadoState.RegCrawlFatal
  or GanadoState.NeckThrowOff or GanadoState.NeckEscape;
 /// <summary>
 /// Each family's terminal states. ArmorFrozen sits right after ArmorDead but is not treated as
 /// dead here, and neither is SpiderBurn.
 /// </summary>
 public static bool Dead(GanadoState s)=>s is GanadoState.Dead or GanadoState.DeadFront
  or GanadoState.DeadBack or GanadoState.DeadRun or GanadoState.DeadBlownFront
  or GanadoState.DeadBlownBack or GanadoState.DeadLadderFall or GanadoState.PlagaDie or
  GanadoState.SpiderDie or GanadoState.DogDead or GanadoState.RegDead or GanadoState.ArmorDead;
 /// <summary>
 /// Zero or a negative setting turns encounters off. Any positive value is clamped into 5..12, so 3
 /// gives 5, 8 stays 8 and 20 gives 12.
 /// </summary>
 public static int EncounterCount(int configured)=>configured>0?Math.Clamp(configured,5,12):0;
 /// <summary>
 /// Subtracts the foot's height above its sole from the ground height, then clamps to ±0.6. Ground
 /// 1.0, foot 0.3 and sole 0.1 give 0.8, which is clamped to 0.6.
 /// </summary>
 public static float GroundOffset(float ground,float foot,float sole)=>
  Math.Clamp(ground-(foot-sole),-.6f,.6f);
 /// <summary>
 /// Both thresholds are inclusive: 0.78 and up is Head, 0.46 and down is Leg, and a value such as
 /// 0.6 is Body. Height alone never yields an arm, parasite, shield or ground region.
 /// </summary>
 public static HitRegion Region(float relativeHeight)=>
  relativeHeight>=.78f?HitRegion.Head:relativeHeight<=.46f?HitRegion.Leg:HitRegion.Body;
 public static bool IsOpening(GanadoState s)=>s is GanadoState.HeadStagger or
  GanadoState.LegStagger or GanadoState.FlashStagger or GanadoState.FlashRecover or
  GanadoState.FlashRecoverEnd;
 /// <summary>
 /// FlashStagger and FlashRecover are kickable at any age. The other openings are kickable only
 /// from 0.12 s after the start until 0.12 s before the end, so a 1.0 s clip allows 0.12 &lt;= age
 /// &lt; 0.88, and a clip of 0.24 s or less never allows a kick.
 /// </summary>
 public static bool Kickable(GanadoState s,double age,float duration)=>IsOpening(s)&&(s is GanadoState.FlashStagger or GanadoState.FlashRecover||age>=.12&&age<duration-.12);
 /// <summary>
 /// The final relational pattern takes every state declared from PropaneSwing through HammerHold,
 /// including the ladder, dodge, guard, threat and saw states. A state inserted inside that range
 /// therefore counts as attacking.
 /// </summary>
 public static bool Attacking(GanadoState s)=>FactionCombatRules.State(s)||AshleyCarryRules.State(s)||s is
  GanadoState.NeckThrowOff or GanadoState.NeckEscape||IndoorRules.Attacking(s)||ColmillosRules.Attacking(s)||
  s is GanadoState.PlagaAttack or GanadoState.SpiderLeap or
  GanadoState.SpiderLand or GanadoState.SpiderGetUp or GanadoState.AshleyCarry or GanadoState.Grab or GanadoState.Hold
  or GanadoState.AxeSwing or GanadoState.AxeThrow or (>=GanadoState.PropaneSwing and <=GanadoState.HammerHold);
 /// <summary>
 /// Uses the remainder mod 3. Without an ankle hit, 0, 1 and 2 give LegFlinch, LegPain and
 /// LegCollapse; an ankle hit collapses on 2 and staggers otherwise. C# keeps the dividend's sign,
 /// so a roll of -4 (remainder -1) gives LegCollapse without an ankle hit and LegStagger with one.
 /// </summary>
 public static GanadoState LegReaction(int roll,bool ankle)=>ankle?
  (roll%3==2?GanadoState.LegCollapse:GanadoState.LegStagger):
  roll%3==0?GanadoState.LegFlinch:roll%3==1?GanadoState.LegPain:GanadoState.LegCollapse;
 /// <summary>
 /// The faction, indoor and dog rule classes answer for their own states first. In the switch, some
 /// states reuse another state's clip (DeadRun plays run_trip, BombThrow plays axe_throw). The
 /// variant picks alternates: Walk by parity, HeadStagger by mod 3, Flinch plain only on remainder
 /// 0, Guard side from 2 up. Any unlisted state plays idle.
 /// </summary>
 public static string Clip(GanadoState state,int variant)=>FactionCombatRules.State(state)?FactionCombatRules.Role(state,variant):
  IndoorRules.State(state)?IndoorRules.Role(state,variant):ColmillosRules.IsDog(state)?ColmillosRules.Role(state,variant):state switch
 {
  GanadoState.AshleyLift=>"ashley_village_lift",GanadoState.AshleyCarry=>"ashley_village_carry",
  GanadoState.AshleyExit=>"ashley_village_exit",GanadoState.NeckThrowOff=>"neck_throwoff",
  GanadoState.NeckEscape=>"grab_escape",
  GanadoState.SawStart=>"saw_start",GanadoState.SawSwing=>"saw_swing",
  GanadoState.SawCritical=>"saw_critical",GanadoState.SawHold=>"saw_hold",
  GanadoState.SawFatal=>"saw_fatal",GanadoState.SawEscape=>"saw_escape",
  GanadoState.SawRelease=>"saw_release",
  GanadoState.PlagaEmerge or GanadoState.PlagaIdle=>"idle",
  GanadoState.PlagaWalk=>"walk",GanadoState.PlagaAttack=>"plaga_body_attack",
  GanadoState.PlagaHurt=>"flinch",GanadoState.PlagaDie=>"death",
  GanadoState.SpiderBurn=>"plaga_spider_burn",
  GanadoState.SpiderLand or GanadoState.SpiderGetUp=>"plaga_spider_land",
  GanadoState.SpiderIdle=>"plaga_spider_floor_idle",
  GanadoState.SpiderWalk=>"plaga_spider_walk",GanadoState.SpiderRun=>"plaga_spider_run",
  GanadoState.SpiderTurn=>"plaga_spider_turn",GanadoState.SpiderLeap=>"plaga_spider_leap",
  GanadoState.SpiderHold=>"plaga_spider_hold",GanadoState.SpiderFlinch=>"plaga_spider_flinch",
  GanadoState.SpiderBlown=>"plaga_spider_blown",
  GanadoState.SpiderDie=>variant%2==0?"plaga_spider_die":"plaga_spider_die_big",
  GanadoState.Walk or GanadoState.Search or GanadoState.RetrieveWeapon or GanadoState.Investigate=>variant%2==0?"walk":"walk_alt",
  GanadoState.RearHold or GanadoState.BombHold=>"rear_hold",GanadoState.RearEscape=>"rear_escape",
  GanadoState.DashGrab=>"dash_grab",GanadoState.Dodge=>"dodge",
  GanadoState.GuardWalk=>"guard_walk",GanadoState.Guard=>variant>=2?"guard_side":"guard",GanadoState.Threat=>"threat",
  GanadoState.LadderMount=>"ladder_player_mount",GanadoState.LadderClimb=>"ladder_player",GanadoState.LadderTop=>"ladder_player_top",
  GanadoState.DeadLadderFall=>"ladder_fall",GanadoState.LadderLand=>"ladder_land",
  GanadoState.LadderFall=>"ladder_fall",
  GanadoState.IdleTurn=>"turn",GanadoState.Alert=>"alert",GanadoState.Run=>"run",
  GanadoState.Grab=>"grab",GanadoState.Hold=>"hold",
  GanadoState.HeadStagger=>variant%3==0?"head_stagger":variant%3==1?"head_stagger_alt":"head_stagger_side",
  GanadoState.LegFlinch=>"leg_flinch",GanadoState.LegPain=>"leg_pain",
  GanadoState.LegStagger=>"leg_stagger",GanadoState.FlashStagger=>"flash_stagger",
  GanadoState.AxeSwing=>"axe_swing",GanadoState.Knockdown=>"knockdown",
  GanadoState.GetUp=>"get_up",GanadoState.HoeThrust=>variant%3==1?"hoe_level":variant%3==2?"hoe_low":"hoe_middle",
  GanadoState.TorchBreath=>"torch_breath",GanadoState.Ignite=>"ignite",
  GanadoState.BombReload=>"weapon_pickup",GanadoState.BombThrow=>"axe_throw",
  GanadoState.AxeThrow=>"axe_throw",GanadoState.PickupWeapon=>"weapon_pickup",
  GanadoState.LegCollapse=>"leg_collapse",GanadoState.RunStumble=>"run_stumble",
  GanadoState.RunTrip=>"run_trip",GanadoState.KneeFall=>"knee_fall",
  GanadoState.FlashRecover=>"flash_recover",GanadoState.FlashRecoverEnd=>"flash_recover_alt",
  GanadoState.ForwardKnockdown=>"knockdown_forward",GanadoState.BackFlinch=>"back_flinch",
  GanadoState.Disarm=>"disarm",GanadoState.GrabEscape=>"grab_escape",
  GanadoState.DeadFront=>"death_front",
  GanadoState.DeadBack=>"death_back",GanadoState.DeadRun=>"run_trip",
  GanadoState.DeadBlownFront=>"knockdown_forward",GanadoState.DeadBlownBack=>"knockdown",
  GanadoState.GetUpFront=>"get_up_front",GanadoState.DownHitFront=>"down_hit_front",
  GanadoState.DownHitBack=>"down_hit_back",
  GanadoState.Flinch=>variant%3==0?"flinch":"flinch_alt",
  GanadoState.Dead=>"death",_=>"idle"
 };
 public static bool Loops(GanadoState s)=>FactionCombatRules.Loop(s)||s is GanadoState.Idle or GanadoState.Walk or GanadoState.Run or GanadoState.Wait or GanadoState.Hold or
  GanadoState.Recover or GanadoState.Search or GanadoState.FlashStagger or
  GanadoState.RetrieveWeapon or GanadoState.FlashRecover or
  GanadoState.RearHold or GanadoState.BombHold or GanadoState.HideSide or GanadoState.LadderClimb or GanadoState.GuardWalk or GanadoState.PlagaIdle or
  GanadoState.PlagaWalk or GanadoState.SpiderIdle or GanadoState.SpiderWalk or GanadoState.SpiderRun or GanadoState.AshleyCarry||
  IndoorRules.Loop(s)||ColmillosRules.Loop(s);
 /// <summary>
 /// With outside left true, the player must be outside. With outside false, the player must be
 /// inside. In both cases the player must also be controlled, alive and off the ship.
 /// </summary>
 public static bool ValidTarget(bool controlled,bool dead,bool inside,bool inShip,bool outside=true)=>
  controlled&&!dead&&!inShip&&(outside?!inside:inside);
 /// <summary>
 /// Needs a clear line and a distance within Sight. After that, any one of three passes: closer
 /// than 2, forwardDot of at least 0.258819, or noise within Hearing. A noisy player behind the
 /// enemy is detected at 6 but not at 10.
 /// </summary>
 public static bool Detect(float distance,float forwardDot,bool clear,bool noisy)=>
  clear&&distance<=Sight&&(distance<2f||forwardDot>=.258819f||noisy&&distance<=Hearing);
 /// <summary>
 /// Every condition must hold: distance within 1.85 inclusive, facing dot strictly above 0.5,
 /// height difference under 0.9 either way, and a clear line.
 /// </summary>
 public static bool CanCatch(float distance,float facingDot,float vertical,bool clear)=>distance<=ContactRange && facingDot>.5f && Math.Abs(vertical)<.9f &&
  clear;
 /// <summary>
 /// cooldown is an absolute time compared with now, not a duration. A single other attacker is
 /// enough to block this one.
 /// </summary>
 public static bool Ready(double now,double cooldown,int othersAttacking)=>
  now>=cooldown&&othersAttacking==0;
 /// <summary>
 /// A stride of 0.001 or less, or NaN, leaves the phase unchanged. A negative distance counts as 0,
 /// and frames below 1 wrap at 1. Phase 10, distance 0.5, stride 1 and 30 frames give 25.
 /// </summary>
 public static float AdvanceCycle(float phase,float distance,float stride,int frames)=>
  !(stride>.001f)?phase:(phase+Math.Max(0f,distance)/stride*frames)%Math.Max(1,frames);
}
