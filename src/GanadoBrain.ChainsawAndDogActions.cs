/*
 * Runs the chainsaw ganado's per-tick behaviour and the dog-type (Colmillos) enemy's helpers
 * inside GanadoBrain. TickChainsaw branches on State. It handles the revving start-up, swings that
 * can catch the target, the hold or fatal grab, and the escape and release clips. Otherwise it
 * chases the target, switching between walk and run. It returns false only when there is no target
 * or the target was last seen more than 10 seconds ago. The dog methods share Target, LastSeen,
 * Variant, dogInvincible and dogGoal. HitColmillos is gated by DogProtected and chooses death,
 * blown or flinch reactions through DogSet.
 */
using System.Collections.Concurrent;
using System.Linq;
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace RE4Ganados
{
    public sealed partial class GanadoBrain
    {
        private bool TickChainsaw(double now)
        {
            // Seconds since the current state began, clamped at zero so motion sampling never runs
            // backwards.
            double age=Math.Max(0,now-Started);
            if(State==GanadoState.SawStart)
            {
                Stop();
                var s=MotionBank.Sequences["saw_start"];
                // Checking Crossed between previousAge and age as well as Active catches event 4
                // even when a long frame skips past its window; lighting alerts other ganados
                // toward the target or last seen point.
                if(!WeaponLit&&(s.Active(age,4)||s.Crossed(previousAge,age,4)))
                {
                    WeaponLit=true; Plugin.Instance.AlertOthers(this,Target!=null?Target.transform.position:LastSeen);
                    Plugin.Instance.Dirty=true;
                }
                previousAge=age;
                // Reaching the clip's end lights the weapon even if the event was missed.
                if(age>=MotionBank.Duration("saw_start"))
                {
                    WeaponLit=true;
                    Set(Target!=null?GanadoState.Walk:GanadoState.Idle,now);
                }
                return true;
            }
            if(ChainsawRules.Swing(State))
            {
                Stop();
                string clip=GanadoRules.Clip(State,Variant);
                // shift offsets clip time for this swing state, so sampling uses age+shift and the
                // swing ends when age reaches Duration minus shift.
                double shift=ChainsawRules.Offset(State);
                if(Target==null&&!contact){Set(GanadoState.Recover,now);return true;}
                // Only during the first five 30 fps frames (about 0.167 s) does the swing keep
                // turning toward the target.
                if(age<5/30.0&&Target!=null)Face(Target.transform.position,168.75f);
                System.Numerics.Vector3 delta=MotionBank.ReactionStep(clip,Math.Max(0,previousAge)+shift,age+shift);
                Vector3 move=Enemy.transform.TransformDirection(new Vector3(delta.X,delta.Y,delta.Z))*Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
                // Root motion for the previousAge-to-age slice is rotated to world space, scaled
                // and clamped to 0.6 per tick, so a long frame cannot jump the enemy far.
                Enemy.agent.Move(Vector3.ClampMagnitude(move,.6f));
                var sequence=MotionBank.Sequences[clip];
                // A catch needs no earlier contact this swing, sequence event 1 active or crossed,
                // clear sight, AxeContact passing and a target not already grabbed.
                if(!contact&&Target!=null&&(sequence.Active(age+shift,1)||sequence.Crossed(previousAge+shift,age+shift,1))&&Clear(Target)&&Plugin.Instance.AxeContact(this,Target)&&!Plugin.Instance.Grabbed(Target))
                {
                    // A true result from CompanionTargets.Contact uses up the swing's catch
                    // without starting a hold.
                    if(CompanionTargets.Contact(Target,Enemy,1)){contact=true;previousAge=age;return true;}
                    // Example: at scale 1, a target 0.06 above the enemy gets SawHold even on a
                    // SawCritical swing.
                    bool critical=State==GanadoState.SawCritical&&Math.Abs(Target.transform.position.y-Enemy.transform.position.y)<=.05f*Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
                    contact=true;escapePresses=0;lastEscape=-100;sawKill=false;
                    Face(Target.transform.position,36000f);
                    var offsetVector=ChainsawRules.CaptureOffset(critical,GameplayBridge.IsAda(Target));
                    Vector3 point=Enemy.transform.position+Enemy.transform.TransformDirection(new Vector3(offsetVector.X,0,offsetVector.Z))*Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
                    // Half the horizontal gap to the capture point is stored; the hold branch then
                    // eases the enemy toward it over later ticks.
                    sawAdjustment=(Target.transform.position-point)*.5f;
                    sawAdjustment.y=0;
                    Set(critical?GanadoState.SawFatal:GanadoState.SawHold,now);
                    Plugin.Instance.SawCatch(this,Target);
                    return true;
                }
                previousAge=age;
                if(age>=(MotionBank.Duration(clip)-shift)){NextAttack=now;Set(GanadoState.Walk,now);}
                return true;
            }
            if(State==GanadoState.SawHold||State==GanadoState.SawFatal)
            {
                Stop();
                // Eligibility stops mattering once sawKill is set, so the kill animation can
                // finish on a target no longer eligible.
                if(Target==null||(!sawKill&&!Eligible(Target))||Vector3.Distance(Target.transform.position,Enemy.transform.position)>3.5f)
                {Set(GanadoState.Recover,now);return true;}
                Plugin.Instance.ReserveSawCapture(this,now);
                // Moves 1-0.8^(dt*30) of the remaining adjustment per tick, which is 20% per 30
                // fps frame at any rate; at dt=1/60 it is about 10.6%.
                Vector3 blend=sawAdjustment*(1-Mathf.Pow(.8f,Time.deltaTime*30));
                if(Enemy.agent.enabled&&Enemy.agent.isOnNavMesh){Enemy.agent.Move(blend);sawAdjustment-=blend;}
                // Only SawHold can be escaped, with a 0.5 s attack cooldown afterward.
                if(State==GanadoState.SawHold&&ChainsawRules.Escape(escapePresses))
                {NextAttack=now+.5;Set(GanadoState.SawEscape,now);return true;}
                double limit=State==GanadoState.SawFatal?.6:ChainsawRules.HoldLimitTicks()/30.0;
                // sawKill makes FatalHold fire once per hold.
                if(!sawKill&&age>=limit)
                {
                    sawKill=true; Plugin.Instance.FatalHold(this,Target,CauseOfDeath.Mauling);
                    if(State==GanadoState.SawHold)Set(GanadoState.SawRelease,now);
                }
                // SawFatal stays until its clip finishes, after the kill.
                if(State==GanadoState.SawFatal&&age>=MotionBank.Duration("saw_fatal"))Set(GanadoState.Recover,now);
                return true;
            }
            if(State==GanadoState.SawEscape||State==GanadoState.SawRelease)
            {Stop();if(age>=MotionBank.Duration(GanadoRules.Clip(State,Variant))){NextAttack=now+.5;Set(GanadoState.Walk,now);}return true;}
            // A target with an unlit weapon always triggers the start-up clip first.
            if(!WeaponLit&&Target!=null){Stop();Set(GanadoState.SawStart,now);return true;}
            if(Target==null||now-seenAt>10)return false;
            LastSeen=Clear(Target)?Target.transform.position:LastSeen;
            // Rule functions take distances where 1000 equals one scaled world unit; at scale 1 a
            // 2 m gap is passed as 2000.
            float worldScale=.001f*Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
            Vector3 offsetRaw=Target.transform.position-Enemy.transform.position,offset=offsetRaw;
            offset.y=0;Vector3 backward=Enemy.transform.position-Target.transform.position;backward.y=0;
            // The dot with the target's right vector measures how far the enemy sits sideways from
            // the target's facing line.
            bool runningToward=Target.isSprinting&&Math.Abs(Vector3.Dot(Target.transform.right,backward))<=1500*worldScale;
            bool companion=CompanionTargets.Is(Target);
            bool canAttack=companion
                ?ChainsawRules.CompanionAttack(offset.magnitude/worldScale,offsetRaw.y/worldScale,
                    Vector3.Dot(Enemy.transform.forward,offset.normalized),Clear(Target))
                :ChainsawRules.CanAttack(offset.magnitude/worldScale,offsetRaw.y/worldScale,
                    Vector3.Dot(Enemy.transform.forward,offset.normalized),runningToward,Clear(Target));
            if(now>=NextAttack&&canAttack)
            {
                // Only non-companion targets can roll a critical swing.
                Set(!companion&&ChainsawRules.Critical(UnityEngine.Random.Range(0,100),1)?GanadoState.SawCritical:GanadoState.SawSwing,now);
                Stop();return true;
            }
            if(TryLadder(now))return true;
            bool wasRunning=State==GanadoState.Run;
            float dot=Vector3.Dot(Target.transform.forward,backward.normalized);
            bool run=wasRunning||OriginalCombatRules.CanRun(offset.magnitude/worldScale,dot,
                Plugin.Instance.NearbyToPlayer(this,Target,3500f*worldScale),false,now,runAgain);
            // A run ends once the enemy closes within 2000 rule units.
            if(wasRunning&&offset.magnitude<2000f*worldScale)run=false;
            // For a non-negative Byte(), a run lasts 5 to 7 clip cycles and the next run becomes
            // allowed 150/90 to 299/90 s (about 1.67 to 3.32 s) later.
            if(run&&!wasRunning){runSteps=Byte()%3+5;runDistance=0;
                runAgain=now+((Byte()%150+150)/90.0);}
            Set(run?GanadoState.Run:GanadoState.Walk,now);
            string locomotion=VillageRules.Clip(State,Variant,Weapon,(int)(Enemy.NetworkObjectId%5),true);
            // Agent speed matches the clip's root distance per second, scaled, with a floor of
            // 0.1.
            float modelSpeed=MotionBank.Clips[locomotion].RootDistance/Math.Max(.01f,MotionBank.Duration(locomotion))*Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
            Move(LastSeen,Math.Max(.1f,modelSpeed),now);
            if(run)
            {
                runDistance+=Enemy.agent.velocity.magnitude*Time.deltaTime;
                float cycleDistance=MotionBank.Clips[locomotion].RootDistance*Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
                // Each full clip cycle of ground travelled uses one runStep, and the leftover
                // distance carries over.
                if(cycleDistance>.01f&&runDistance>=cycleDistance){runDistance-=cycleDistance;if(--runSteps<=0)Set(GanadoState.Walk,now);}
            }
            return true;
        }
        /// <summary>
        /// The dog ignores hits while dodging, inside the invincibility window, or once dogFatal is
        /// set.
        /// </summary>
        private bool DogProtected(double now)=>State==GanadoState.DogDodge||now<dogInvincible||dogFatal;
        private bool DogCharge(double now)
        {
            if(Target==null)return false;
            Vector3 toEnemy=Enemy.transform.position-Target.transform.position;toEnemy.y=0;
            return ColmillosDodgeRules.Charge(Vector3.Dot(Target.transform.forward,toEnemy.normalized),now<dogPlayerHurtUntil);
        }
        public void NoiseColmillos(Vector3 point,double now)
        {
            if(Enemy.isEnemyDead||ColmillosRules.Attacking(State))return;
            // Only the eligible player nearest the noise, and only within 3 units, is taken as
            // target.
            var candidate=CompanionTargets.Players(StartOfRound.Instance).Where(Eligible).OrderBy(p=>(p.transform.position-point).sqrMagnitude).FirstOrDefault();
            if(candidate==null||Vector3.Distance(candidate.transform.position,point)>3f)return;
            Target=candidate;LootOwner=candidate;LastSeen=point;seenAt=now;
            // Integer Range(3,6) gives 3 to 5 run-clip durations before the next decision.
            dogDecision=now+(UnityEngine.Random.Range(3,6)*MotionBank.Duration("colmillos_run_0"));
            DogSet(GanadoState.DogRunAbout,now);
        }
        private void InitializeColmillos()
        {
            Armed=false;State=GanadoState.DogIdle;
            dogGrowth=ColmillosRules.GrowthFrames(UnityEngine.Random.Range(0,900));
            dogTick=Plugin.Now;
        }
        private void DogSet(GanadoState state,double now)
        {
            // Starting just below zero lets a reaction event at age 0 count as crossed.
            if(State!=state)previousDogReaction=-.001;
            if(State!=state)dogLock.Reset(now);
            Set(state,now);if(!ColmillosRules.Locomotion(state))Stop();
        }
        private void DogRunAway(double now)
        {
            // Flee goal is 6.79 units directly away from the target, or from LastSeen if there is
            // none.
            dogGoal=Enemy.transform.position+(Enemy.transform.position-(Target?.transform.position??LastSeen)).normalized*6.793478f;
            dogDecision=now+(UnityEngine.Random.Range(30,60)/30.0);DogSet(GanadoState.DogEscape,now);
        }
        private void DogHurtPlayer(int native)
        {
            // Fractional damage accumulates; at 0.4 per call the third call deals 1 and leaves
            // 0.2.
            if(Target==null||!Eligible(Target))return;dogDamageFraction+=ColmillosRules.PlayerHealth(native);int damage=(int)dogDamageFraction;dogDamageFraction-=damage;
            if(damage>0)Plugin.Instance.DogDamage(this,Target,damage);
        }
        public bool FlashColmillos(PlayerControllerB player)
        {
            // Returning true while protected still consumes the flash.
            if(Enemy.isEnemyDead||Enemy.Pool!=GanadoPool.Colmillos)return false;if(DogProtected(Plugin.Now))return true;
            if(player!=null)LootOwner=player;dogInvincible=0;
            // An armed dog takes a maximum-force heavy hit; an unarmed one is knocked into
            // DogBlown with Variant 0.
            if(Armed)HitColmillos(float.MaxValue,player,ImpactKind.Heavy,player?.transform.position);
            else{if(Eligible(player))Target=player;Variant=0;DogSet(GanadoState.DogBlown,Plugin.Now);}return true;
        }
        public void KnifeColmillosGuard()
        {if(Enemy.Pool==GanadoPool.Colmillos)dogInvincible=Plugin.Now+17/30.0;}
        private void HitColmillos(float force,PlayerControllerB player,ImpactKind kind,Vector3? source,int nativeWeapon=-1)
        {
            double now=Plugin.Now;if(DogProtected(now))return;
            // Weapon 16 grants 17 frames of invincibility and any other weapon grants 1.
            dogInvincible=now+(nativeWeapon==16?17:1)/30.0;
            if(player!=null)LootOwner=player;hitPoints.Hit(force);Enemy.enemyHP=Mathf.CeilToInt(HitPoints);Plugin.Instance.Dirty=true;
            if(Eligible(player)){Target=player;LastSeen=player.transform.position;seenAt=now;}
            bool blastPose=State==GanadoState.DogPounce||State==GanadoState.DogJump;
            bool heavy=ColmillosRules.Heavy(kind,source!=null&&Vector3.Distance(source.Value,Enemy.transform.position)<8.152174f,(byte)UnityEngine.Random.Range(0,256));
            int direction=UnityEngine.Random.Range(0,4);
            if((heavy||blastPose||HitPoints<=0)&&source!=null)
            {
                Vector3 local=Enemy.transform.InverseTransformPoint(source.Value);
                float angle=Mathf.Atan2(local.x,local.z);
                // Within 45° ahead gives 1, beyond 135° behind gives 0, and otherwise left gives 5
                // and right gives 2; other hits keep the random 0 to 3.
                direction=Math.Abs(angle)<.7853982f?1:Math.Abs(angle)>2.3561945f?0:(local.x<0?5:2);
            }
            if(HitPoints<=0)
            {
                Variant=direction;DogSet(GanadoState.DogDead,now);Plugin.Instance.OnDeath(this);Enemy.KillEnemyOnOwnerClient();return;
            }
            // Light hits do not interrupt growing, being blown or getting up unless the dog is in
            // a blast pose.
            if(kind==ImpactKind.Light&&!blastPose&&State is GanadoState.DogGrow or GanadoState.DogBlown or GanadoState.DogGetUp)return;
            Variant=direction;escapePresses=0;dogDamageFraction=0;
            var reaction=heavy||blastPose?GanadoState.DogBlown:GanadoState.DogFlinch;
            // Forcing DogIdle makes DogSet see a state change, so a repeated reaction restarts.
            if(State==reaction)State=GanadoState.DogIdle;
            DogSet(reaction,now);
        }
        private bool DogContact(float width,float length)
        {
            if(Target==null||!Eligible(Target)||!Clear(Target)||Plugin.Instance.Grabbed(Target))return false;
            Vector3 local=Enemy.transform.InverseTransformPoint(Target.transform.position);
            // The target must be within 1.2 vertically, between 0.2 behind and length*Scale ahead,
            // and inside half the width plus 0.3 sideways.
            return Math.Abs(local.y)<1.2f&&local.z>=-.2f
                &&local.z<length*ColmillosRules.Scale&&Math.Abs(local.x)<width*.5f*ColmillosRules.Scale+.3f;
        }
        private void DogTravel(double age)
        {
            ReactionTravel(age);
        }
        private float DogSpeed(string role)=>Mathf.Max(.1f,MotionBank.Clips[role].RootDistance/Mathf.Max(.01f,MotionBank.Duration(role))*ColmillosRules.Scale);
        private bool DogDodge(double now)
        {
            float side=(UnityEngine.Random.Range(0,256)&1)==0?-1:1;
            Vector3 origin=Enemy.transform.position+Vector3.up*.6793478f;
            float distance=1.3586956f;
            float probeRadius=.25f;
            // A random side is tried first and then the other; if both are blocked, no dodge
            // happens.
            if(Physics.SphereCast(origin,probeRadius,Enemy.transform.right*side,out _,distance,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore))side=-side;
            if(Physics.SphereCast(origin,probeRadius,Enemy.transform.right*side,out _,distance,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore))return false;
            Variant=side<0?1:0;
            dogGoal=Enemy.transform.right*side;
            DogSet(GanadoState.DogDodge,now);
            // Max keeps a longer existing window from being shortened.
            dogInvincible=Math.Max(dogInvincible,now+(2/30.0));
            return true;
        }
    }
}
