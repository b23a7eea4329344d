/*
 * Faction combat for the plugin's enemy visuals: melee hit tests, damage scaling, armor and shield
 * lookups, projectile flight, projectile networking and corpse removal, all keyed by enemy
 * NetworkObjectId through the shared visuals dictionary. The host launches projectiles, steps them
 * in fixed 1/30 s increments against world colliders and player capsules, and sends spawn, end,
 * damage and clear messages on FactionProjectileChannel. Clients only check, store and draw those
 * projectiles, moving them in a straight line from launch data. Melee contact re-poses the weapon
 * at the previous and current animation ages and sweeps the weapon points between the two poses.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection.Emit;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Random = UnityEngine.Random;
using Vector3 = UnityEngine.Vector3;
namespace RE4Ganados
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Removes every per-enemy record for a corpse, then reports the despawn. The corpse timer,
        /// error entries and EnemyDespawned run even when no visual exists, so a partial record is
        /// still cleared.
        /// </summary>
        void DiscardCorpseVisual(ulong id)
        {
            if(visuals.TryGetValue(id,out Visual visual))
            {
                DisposeVisual(visual);
                // investigations is keyed by the brain, not the id, so this removal needs the
                // visual before it leaves the dictionary.
                if(visual.Brain!=null)investigations.Remove(visual.Brain);
                visuals.Remove(id);
            }
            corpseLifetime.Remove(id);
            // actorErrors is keyed by id plus a flag, so both flag values are removed.
            actorErrors.Remove((id,false));actorErrors.Remove((id,true));
            EnemyDespawned(id);
        }
        internal Vector3 FactionShoulder(GanadoEnemy enemy)
        {
            // Uses rig bone 3 when the visual and that bone exist; otherwise 1.5 units above the
            // enemy's position times model scale, e.g. 3 units up at scale 2.
            return visuals.TryGetValue(enemy.NetworkObjectId,out Visual visual)&&visual.Rig.Bone(3) is Transform shoulder?shoulder.position:enemy.transform.position+Vector3.up*1.5f*ModelScale(enemy.NetworkObjectId);
        }
        /// <summary>
        /// True when another living ordinary enemy on the same inside or outside side stands in a
        /// narrow horizontal corridor from the source to the target.
        /// </summary>
        internal bool FactionBlockedLane(GanadoBrain source,PlayerControllerB target)
        {
            Vector3 to=target.transform.position-source.Enemy.transform.position;to.y=0;
            // A target less than 0.01 units away horizontally never counts as blocked, which also
            // avoids dividing by zero below.
            float distance=to.magnitude;if(distance<0.01f)return false;
            // forward is the flat unit direction to the target and side is the flat perpendicular,
            // so along and the side offset ignore height.
            Vector3 forward=to/distance,side=Vector3.Cross(Vector3.up,forward);
            float scale=ModelScale(source.Enemy.NetworkObjectId);
            foreach(Visual visual in visuals.Values)
            {
                if(visual.Enemy==source.Enemy||visual.Enemy==null||visual.Enemy.isEnemyDead||visual.Enemy.isOutside!=source.Enemy.isOutside||!GanadoFactionRules.Ordinary(visual.Enemy.Pool))continue;
                Vector3 relative=visual.Enemy.transform.position-source.Enemy.transform.position;
                float along=Vector3.Dot(relative,forward);
                // Worked case at scale 1 and distance 10: an ally 4 ahead and 0.2 to the side
                // blocks, one 0.3 to the side or anywhere behind (along < 0) does not, and height
                // may differ by up to 1.5.
                if(along>=0&&along<=distance&&Math.Abs(relative.y)<=1.5f*scale&&Math.Abs(Vector3.Dot(relative,side))<=0.25f*scale)return true;
            }
            return false;
        }
        /// <summary>
        /// Sweeps each weapon point from its position at animation age previous to its position at
        /// age, testing the segment against the player's capsule; the visual is left posed at age.
        /// </summary>
        internal bool FactionMeleeContact(GanadoBrain brain,PlayerControllerB player,double age,double previous)
        {
            // ProjectileRules works on System.Numerics vectors, so Unity vectors are converted
            // field by field.
            static System.Numerics.Vector3 N(Vector3 v)=>new(v.x,v.y,v.z);
            if(!CompanionTargets.Hittable(player)||!visuals.TryGetValue(brain.Enemy.NetworkObjectId,out Visual visual)||visual.Weapon==null)return false;
            string role=FactionCombatRules.Role(brain.State,brain.Variant);
            float scale=ModelScale(brain.Enemy.NetworkObjectId);GameObject weapon=visual.Weapon.Root;
            Re4Rig held=weapon.GetComponent<Re4Rig>();
            // Shield state uses arm bone 16 and a point half a scaled unit below it; flail uses
            // bone 10 of the held rig; scythe, hammer and other weapons use 3, 4 and 2 points
            // along the weapon's local z axis. Both calls give the same count because the state
            // and weapon don't change within one call, which the index loop below relies on.
            Vector3[] Points()=>brain.State==GanadoState.FactionShield?new[]{visual.Rig.Bone(16).position,visual.Rig.Bone(16).position-Vector3.up*0.5f*scale}:brain.Weapon==VillageWeapon.Flail?new[]{held.Bone(10).position,held.Bone(10).TransformPoint(new Vector3(0,0,-0.15f))}:brain.Weapon==VillageWeapon.Scythe?new[]{weapon.transform.TransformPoint(new Vector3(0,0,-0.2f)),weapon.transform.TransformPoint(new Vector3(0,0,-0.4f)),weapon.transform.TransformPoint(new Vector3(0,0,-0.6f))}:brain.Weapon==VillageWeapon.Hammer?new[]{weapon.transform.TransformPoint(new Vector3(0,0,0.2f)),weapon.transform.TransformPoint(new Vector3(0,0,-0.05f)),weapon.transform.TransformPoint(new Vector3(0,0,-0.3f)),weapon.transform.TransformPoint(new Vector3(0,0,-0.55f))}:new[]{weapon.transform.TransformPoint(new Vector3(0,0,0.2f)),weapon.transform.TransformPoint(new Vector3(0,0,-0.05f))};
            Vector3[] previousPoints;
            if(brain.Weapon==VillageWeapon.Flail)
            {
                // The flail head is placed by SimulateFlail rather than by the pose, so its
                // current position is taken as the previous one before the pose advances and the
                // chain is simulated.
                previousPoints=Points();visual.Motion.SampleRole(role,age,false,-1);visual.Weapon.SimulateFlail();
            }
            else
            {
                // A negative previous age is clamped to 0 before sampling.
                visual.Motion.SampleRole(role,Math.Max(0,previous),false,-1);previousPoints=Points();visual.Motion.SampleRole(role,age,false,-1);
            }
            Vector3[] points=Points();
            CharacterController cc=player.thisController;
            Vector3 playerScale=cc!=null?cc.transform.lossyScale:Vector3.one;
            // Radius uses the larger of the horizontal scales; without a controller it falls back
            // to 0.35 radius, 1.8 height and a center 0.9 up.
            float playerRadius=cc!=null?cc.radius*Mathf.Max(Mathf.Abs(playerScale.x),Mathf.Abs(playerScale.z)):0.35f;
            Vector3 capsuleCenter=cc!=null?cc.transform.TransformPoint(cc.center):player.transform.position+Vector3.up*0.9f;
            // Half the axis is half the height minus the radius, clamped at 0, so the segment ends
            // are the capsule's sphere centers; radius 0.5 and height 2 give endpoints 0.5 above
            // and below the center.
            Vector3 capsuleAxis=(cc!=null?cc.transform.up:Vector3.up)*Mathf.Max(0,(cc!=null?cc.height*Mathf.Abs(playerScale.y):1.8f)*0.5f-playerRadius);
            if(brain.Weapon==VillageWeapon.Scythe)
            {
                // For the scythe, the shaft from local z = -1 to each blade point is also tested
                // as a fixed segment with 0.25 extra scaled radius, so contact counts even with no
                // swing motion.
                Vector3 root=weapon.transform.TransformPoint(new Vector3(0,0,-1));
                foreach(Vector3 point in points)if(ProjectileRules.CapsuleContact(N(root),N(point),N(capsuleCenter-capsuleAxis),N(capsuleCenter+capsuleAxis),playerRadius+0.25f*scale,out _))return true;
            }
            // Point i of the previous pose is swept to point i of the current pose; the widening
            // radius depends on state and weapon.
            for(int i=0;i<previousPoints.Length;i++)
                if(ProjectileRules.CapsuleContact(N(previousPoints[i]),N(points[i]),N(capsuleCenter-capsuleAxis),N(capsuleCenter+capsuleAxis),playerRadius+FactionCombatRules.Radius(brain.State,brain.Weapon)*scale,out _))return true;
            return false;
        }
        internal void FactionMeleeDamage(GanadoBrain brain,PlayerControllerB player,int power)
        {
            // The faction multiplier is applied first; e.g. power 380 with multiplier 1 stays 380.
            power=(int)(power*GanadoFactionRules.Power(brain.Enemy.Faction,brain.Enemy.NetworkObjectId));
            // Companions take 60 percent divided by 6 with a floor of 1, so 380 becomes 228 / 6 =
            // 38.
            if(CompanionTargets.Is(player)){CompanionTargets.Damage(player,Math.Max(1,(int)(power*0.6f)/6));return;}
            // Players take the axeDamage setting scaled by power / 380, clamped to 1..80; with
            // axeDamage 20 and power 380 that is 20.
            HurtAmount(brain,player,Mathf.Clamp(Mathf.RoundToInt(axeDamage.Value*power/380f),1,80),true);
        }
        public bool FactionArmor(GanadoEnemy enemy,HitRegion region,Vector3? point,int part=-1)
        {
            // Civilians, parasite hits and shield hits are never armored, nor is an enemy with no
            // visual.
            if(enemy.Faction==GanadoFaction.Civilian||region==HitRegion.Parasite||region==HitRegion.Shield||!visuals.TryGetValue(enemy.NetworkObjectId,out Visual visual))return false;
            if(part<0)
            {
                // Head maps to part 5 and torso to part 2; limbs choose the existing candidate
                // bone closest to the hit point. With no point a limb hit keeps part -1, and if
                // none of the candidate bones exist FirstOrDefault yields 0.
                part=region==HitRegion.Head?5:region==HitRegion.Torso?2:-1;
                if(part<0&&point!=null)
                    part=(region==HitRegion.LeftArm?new[]{14,16}:region==HitRegion.RightArm?new[]{8,10}:new[]{18,19,20,22,23,24})
                        .Where(id=>visual.Rig.Bone(id)!=null).OrderBy(id=>(visual.Rig.Bone(id).position-point.Value).sqrMagnitude).FirstOrDefault();
            }
            // Armor depends on the native type of the enemy's appearance, the part, a helmet flag
            // and whether any Plaga is present; brain values are preferred over the visual's
            // stored state.
            return GanadoFactionRules.ArmoredPart(GanadoFactionRules.NativeType(GanadoFactionRules.Appearance(enemy.Faction,enemy.NetworkObjectId)),part,((visual.Brain?.Anatomy??visual.State.Anatomy)&GanadoAnatomyFlags.Helmet)!=0,(visual.Brain?.Plaga??visual.State.Plaga)!=PlagaForm.None);
        }
        public bool FactionHelmet(GanadoEnemy enemy,HitRegion region)
        {
            // A helmet counts only for head hits while no Plaga form is present.
            return visuals.TryGetValue(enemy.NetworkObjectId,out Visual visual)&&region==HitRegion.Head&&((visual.Brain?.Anatomy??visual.State.Anatomy)&GanadoAnatomyFlags.Helmet)!=0&&(visual.Brain?.Plaga??visual.State.Plaga)==PlagaForm.None;
        }
        /// <summary>
        /// Part 1 is the fallback when there is no visual or no faction gear.
        /// </summary>
        internal int FactionShieldPart(GanadoEnemy enemy,Vector3 point)=>visuals.TryGetValue(enemy.NetworkObjectId,out Visual visual)?visual.FactionGear?.Part(point)??1:1;
        internal bool FactionShieldContact(GanadoEnemy enemy,Vector3? source,Vector3 point,ref int part)
        {
            // part is written only when Blocks is reached; a missing source, visual or gear
            // returns false and leaves it unchanged.
            return source!=null&&visuals.TryGetValue(enemy.NetworkObjectId,out Visual visual)&&visual.FactionGear!=null&&visual.FactionGear.Blocks(source.Value,point,out part);
        }
        public void PrecisionFactionHit(GanadoEnemy enemy,float force,PlayerControllerB player,HitRegion region,bool ankle=false,ImpactKind kind=ImpactKind.Bullet,Vector3? source=default,bool suppressPlaga=false,int nativeWeapon=-1,float weaponDistance=-1,Vector3? impactPoint=default)
        {
            // Only the host forwards hits to the brain; on clients the call does nothing.
            if(IsHost&&visuals.TryGetValue(enemy.NetworkObjectId,out Visual visual)&&visual.Brain!=null)
                visual.Brain.HitFactionWeapon(force,player,region,ankle,kind,source,suppressPlaga,nativeWeapon,weaponDistance,impactPoint);
        }
        internal bool LaunchFactionProjectile(GanadoBrain brain)
        {
            // Host only, and at most 128 live projectiles; the weapon must exist because the
            // launch point comes from its transform.
            if(!IsHost||factionProjectiles.Count>=128||!visuals.TryGetValue(brain.Enemy.NetworkObjectId,out Visual visual)||visual.Weapon==null)return false;
            // The weapon is posed at the current state age and aim pose so the muzzle transform
            // matches what is shown.
            visual.Motion.SampleRole(FactionCombatRules.Role(brain.State,brain.Variant),Math.Max(0,Now-brain.Started),false,-1);
            visual.Motion.FactionAimPose(brain.State,Math.Max(0,Now-brain.Started),brain.Variant);
            Transform model=visual.Weapon.Root.transform;bool rocket=brain.Weapon==VillageWeapon.Rocket;
            bool scythe=brain.Weapon==VillageWeapon.Scythe;
            // Rockets leave at 15 units per second along the weapon's local -x; bolts leave at
            // about 30 along local -z with random spread of up to 1.5 sideways and 0 to 1.5
            // upward.
            Vector3 local=rocket?new Vector3(-15,0,0):new Vector3(Random.Range(-1f,1f)*1.5f,Random.value*1.5f,-30f-Random.Range(-1f,1f)*1.5f);
            Vector3 root=model.TransformPoint(new Vector3(0,0.0574f,-0.23298f));Vector3 velocity=model.TransformVector(local);
            if(scythe)
            {
                root=model.position;
                // A thrown scythe starts at the weapon origin and flies toward 1.5 scaled units
                // above the target's feet at 7.5 times model scale.
                velocity=(brain.Target.transform.position+Vector3.up*1.5f*ModelScale(brain.Enemy.NetworkObjectId)-root).normalized*7.5f*ModelScale(brain.Enemy.NetworkObjectId);
            }
            // A zero velocity (e.g. a scythe whose target sits at its origin) cancels the launch.
            if(velocity.sqrMagnitude<1e-8f)return false;
            FactionProjectile projectile=new()
            {
                Id=++nextFactionProjectile,Owner=brain.Enemy.NetworkObjectId,Kind=scythe?(byte)3:rocket?(byte)2:brain.Enemy.Faction==GanadoFaction.Zealot?(byte)0:(byte)1,Start=root,Position=root,
                Velocity=velocity,Launched=Now,At=Now,
                Scale=ModelScale(brain.Enemy.NetworkObjectId)
            };
            // Message kind 0 announces the new projectile to every other client.
            factionProjectiles.Add(projectile.Id,projectile);SendFactionProjectile(projectile,0);
            // Thrown scythes play no shot sound.
            if(!scythe)visual.Audio.FactionShot(rocket);
            return true;
        }
        /// <summary>
        /// Message layout: a kind byte, then id, owner, projectile kind, launch time, scale, start,
        /// velocity and position. Kind 0 is a spawn, 1 an end by timeout, 2 an end by hit; with a
        /// client only that client receives it, otherwise every client but the local one.
        /// </summary>
        void SendFactionProjectile(FactionProjectile p,byte kind,ulong? client=null)
        {
            if(network==null)return;
            using FastBufferWriter w=new(66,Allocator.Temp);
            w.WriteValueSafe(kind);w.WriteValueSafe(p.Id);w.WriteValueSafe(p.Owner);w.WriteValueSafe(p.Kind);
            w.WriteValueSafe(p.Launched);w.WriteValueSafe(p.Scale);w.WriteValueSafe(p.Start);w.WriteValueSafe(p.Velocity);w.WriteValueSafe(p.Position);
            if(client!=null)network.CustomMessagingManager.SendNamedMessage(FactionProjectileChannel,client.Value,w);
            else foreach(ulong id in network.ConnectedClientsIds)if(id!=network.LocalClientId)network.CustomMessagingManager.SendNamedMessage(FactionProjectileChannel,id,w);
        }
        /// <summary>
        /// Sends all live projectiles as spawns to one client.
        /// </summary>
        void SendFactionProjectiles(ulong client)
        {
            foreach(FactionProjectile p in factionProjectiles.Values)SendFactionProjectile(p,0,client);
        }
        void OnFactionProjectile(ulong sender,FastBufferReader reader)
        {
            // Rejects NaN, infinity and positions farther than 10^6 units from the origin.
            static bool finite(Vector3 v)=>float.IsFinite(v.x)&&float.IsFinite(v.y)&&float.IsFinite(v.z)&&v.sqrMagnitude<1e12f;
            // Processed only on clients and only from the server; an empty message is ignored.
            if(network==null||network.IsHost||sender!=NetworkManager.ServerClientId||reader.Length-reader.Position<1)return;
            reader.ReadValueSafe(out byte kind);
            if(kind==3)
            {
                // Kind 3 is damage to the local player: exactly 12 bytes, an id of 8 bytes and a
                // power of 4.
                if(reader.Length-reader.Position!=12)return;
                reader.ReadValueSafe(out ulong id);reader.ReadValueSafe(out int power);
                // Power must be 1..200 and each projectile id damages at most once, since the set
                // rejects a repeat.
                if(power<1||power>200||id==0||!factionProjectileDamage.Add(id))return;
                factionDamageOrder.Enqueue(id);
                while(factionDamageOrder.Count>256)factionProjectileDamage.Remove(factionDamageOrder.Dequeue());
                PlayerControllerB damaged=GameNetworkManager.Instance?.localPlayerController;
                if(damaged!=null&&!damaged.isPlayerDead)damaged.DamagePlayer(power,true,true,CauseOfDeath.Gunshots,0,false,Vector3.zero);
                return;
            }
            if(kind==4)
            {
                // Kind 4 clears every projectile, but only with no payload.
                if(reader.Length-reader.Position==0)ClearFactionProjectiles();
                return;
            }
            // Only kinds 0..2 with exactly FactionProjectile.Bytes of payload go on.
            if(kind>2||reader.Length-reader.Position!=FactionProjectile.Bytes)return;
            FactionProjectile p=new();
            reader.ReadValueSafe(out p.Id);reader.ReadValueSafe(out p.Owner);reader.ReadValueSafe(out p.Kind);
            reader.ReadValueSafe(out p.Launched);reader.ReadValueSafe(out p.Scale);reader.ReadValueSafe(out p.Start);
            reader.ReadValueSafe(out p.Velocity);reader.ReadValueSafe(out p.Position);p.At=Now;
            // Launch time may be at most 2 s ahead and at most 20 s old for spawns or 30 s for
            // ends; scale must be in (0, 10] and speed above zero and at most 1000.
            if(p.Id==0||p.Kind>3||!double.IsFinite(p.Launched)||p.Launched>Now+2||Now-p.Launched>(kind==0?20:30)||
               !float.IsFinite(p.Scale)||p.Scale<=0||p.Scale>10||!finite(p.Start)||!finite(p.Position)||
               !finite(p.Velocity)||p.Velocity.sqrMagnitude>1e6f||p.Velocity.sqrMagnitude<1e-8f)return;
            if(kind==0)
            {
                // Known ids are not replaced, and at most 128 are stored, as on the host.
                if(!factionProjectiles.ContainsKey(p.Id)&&factionProjectiles.Count<128)
                {
                    factionProjectiles[p.Id]=p;
                    // Shot sound only within 0.5 s of launch, so spawns sent late stay silent.
                    if(!p.Scythe&&Now-p.Launched<0.5&&visuals.TryGetValue(p.Owner,out Visual owner))owner.Audio.FactionShot(p.Rocket);
                }
            }
            else
            {
                // Kinds 1 and 2 remove the projectile and its model; only a direct end (2) of a
                // rocket explodes.
                if(factionProjectiles.TryGetValue(p.Id,out FactionProjectile old)&&old.Model!=null)Destroy(old.Model);
                factionProjectiles.Remove(p.Id);
                if(kind==2&&p.Rocket)NativeExplosion(p.Position);
            }
        }
        /// <summary>
        /// Companions take a fixed 70 from a scythe or 40 from a bolt.
        /// </summary>
        void HitFactionProjectile(FactionProjectile projectile,PlayerControllerB player)
        {
            if(CompanionTargets.Is(player))
            {
                CompanionTargets.Damage(player,projectile.Scythe?70:40);return;
            }
            // With axeDamage 20 a bolt gives round(20*400/380) = 21 and a scythe 37, clamped to
            // 1..80.
            int power=Mathf.Clamp(Mathf.RoundToInt(axeDamage.Value*(projectile.Scythe?700:400)/380f),1,80);
            // The owning client applies damage itself; any other player gets a kind-3 message
            // carrying the projectile id used for deduplication.
            if(player.IsOwner)player.DamagePlayer(power,true,true,CauseOfDeath.Gunshots,0,false,Vector3.zero);
            else
            {
                using FastBufferWriter writer=new(13,Allocator.Temp);byte msg=3;
                writer.WriteValueSafe(msg);writer.WriteValueSafe(projectile.Id);writer.WriteValueSafe(power);
                network.CustomMessagingManager.SendNamedMessage(FactionProjectileChannel,player.actualClientId,writer);
            }
        }
        void TickFactionProjectiles()
        {
            static System.Numerics.Vector3 N(Vector3 v)=>new(v.x,v.y,v.z);
            StartOfRound round=StartOfRound.Instance;
            // With no round, in ship phase or while leaving, all projectile state is cleared; the
            // host sends kind 4 only when something exists, so this happens once.
            if(round==null||round.inShipPhase||round.shipIsLeaving)
            {
                if(factionProjectiles.Count>0||factionProjectileDamage.Count>0||nextFactionProjectile!=0)
                {
                    if(IsHost&&network!=null)
                    {
                        using FastBufferWriter writer=new(1,Allocator.Temp);byte msg=4;
                        writer.WriteValueSafe(msg);
                        foreach(ulong id in network.ConnectedClientsIds)if(id!=network.LocalClientId)
                            network.CustomMessagingManager.SendNamedMessage(FactionProjectileChannel,id,writer);
                    }
                    ClearFactionProjectiles();
                }
                return;
            }
            // Iterates a copy because finished projectiles are removed inside the loop.
            foreach(FactionProjectile projectile in factionProjectiles.Values.ToArray())
            {
                bool done=Now-projectile.Launched>projectile.Lifetime;bool direct=false;
                // The host catches up in 1/30 s steps from At, at most 15 per tick; the 1e-7 stops
                // float error from losing a step, e.g. 0.1 s behind gives 3 steps.
                if(IsHost&&!done)for(int step=Math.Min(15,Math.Max(0,(int)Math.Floor((Now-projectile.At)*30+1e-7)));step-->0&&!done;)
                {
                    Vector3 delta=projectile.Velocity/30;float distance=delta.magnitude;
                    if(distance<1e-5f){done=true;break;}
                    float hitFraction=1;PlayerControllerB hit=null;RaycastHit surfaceHit=default;
                    // Rockets skip surface tests for their first 1/15 s of simulated flight, two
                    // steps; the sphere radius is 0.025 times scale.
                    bool arrived=(!projectile.Rocket||projectile.At-projectile.Launched>=1d/15)&&Physics.SphereCast(
                        projectile.Position,0.025f*projectile.Scale,delta/distance,out surfaceHit,
                        distance,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore);
                    if(arrived)hitFraction=Mathf.Clamp01(surfaceHit.distance/distance);
                    // Only living, controlled, hittable players outside ShipSanctuary are tested.
                    foreach(PlayerControllerB player in CompanionTargets.Players(StartOfRound.Instance).Where(player=>player!=null&&player.isPlayerControlled&&
                        !player.isPlayerDead&&CompanionTargets.Hittable(player)&&!ShipSanctuary.Contains(player)))
                    {
                        CharacterController cc=player.thisController;
                        Vector3 playerScale=cc!=null?cc.transform.lossyScale:Vector3.one;
                        Vector3 capsuleCenter=cc!=null?cc.transform.TransformPoint(cc.center):player.transform.position+Vector3.up*0.9f;
                        float playerRadius=cc!=null?cc.radius*Mathf.Max(Mathf.Abs(playerScale.x),Mathf.Abs(playerScale.z)):0.35f;
                        float playerHeight=cc!=null?cc.height*Mathf.Abs(playerScale.y):1.8f;
                        Vector3 capsuleAxis=(cc!=null?cc.transform.up:Vector3.up)*Mathf.Max(0,playerHeight*0.5f-playerRadius);
                        // The player's capsule grows by 0.5 for rockets, 0.75 for scythes and 0.25
                        // for bolts, times scale; the earliest contact in the step, player or
                        // surface, wins.
                        if(ProjectileRules.CapsuleContact(N(projectile.Position),N(projectile.Position+delta),
                            N(capsuleCenter-capsuleAxis),N(capsuleCenter+capsuleAxis),
                            playerRadius+(projectile.Rocket?.5f:projectile.Scythe?.75f:.25f)*projectile.Scale,out float contactFraction)&&contactFraction<hitFraction)
                        {
                            hitFraction=contactFraction;hit=player;
                        }
                    }
                    // The projectile moves only to the hit fraction, while At still advances a
                    // full step.
                    projectile.Position+=delta*hitFraction;projectile.At+=1d/30;
                    // Any surface or player hit ends the flight as direct; rockets deal no direct
                    // damage and rely on the explosion below.
                    if(hit!=null||arrived){direct=true;done=true;if(hit!=null&&!projectile.Rocket)HitFactionProjectile(projectile,hit);}
                }
                if(done)
                {
                    // The host broadcasts an end by hit (2) or by timeout (1); rockets explode
                    // only on a direct end.
                    if(IsHost){SendFactionProjectile(projectile,direct?(byte)2:(byte)1);if(direct&&projectile.Rocket)NativeExplosion(projectile.Position);}
                    if(projectile.Model!=null)Destroy(projectile.Model);factionProjectiles.Remove(projectile.Id);continue;
                }
                if(projectile.Model==null)
                {
                    // Models are created lazily, by kind, on host and clients alike.
                    projectile.Model=Assets.Model(projectile.Rocket?"ganado_rocket_projectile":projectile.Scythe?"zealot_scythe":projectile.Kind==0?"zealot_bolt":"soldier_bolt");
                    projectile.Model.transform.localScale=Vector3.one*projectile.Scale;
                }
                // The host shows its simulated position; clients extrapolate in a straight line
                // from the start with no gravity or collision.
                Vector3 shownPosition=IsHost?projectile.Position:projectile.Start+
                    projectile.Velocity*(float)Math.Max(0,Now-projectile.Launched);
                // Models face their velocity; scythes spin 36° per 1/30 s (one turn every 10
                // frames), others are rolled 90°.
                projectile.Model.transform.SetPositionAndRotation(shownPosition,
                        Quaternion.LookRotation(projectile.Velocity)*
                        (projectile.Scythe?
                            Quaternion.AngleAxis((float)(Math.Floor(Math.Max(0,Now-projectile.Launched)*30)*36),Vector3.up):
                            Quaternion.Euler(0,0,90)));
            }
        }
        void ClearFactionProjectiles()
        {
            foreach(FactionProjectile p in factionProjectiles.Values)if(p.Model!=null)Destroy(p.Model);
            factionProjectiles.Clear();
            factionProjectileDamage.Clear();
            factionDamageOrder.Clear();
            // Resetting the counter makes the next launched id 1, while 0 stays invalid on
            // receipt.
            nextFactionProjectile=0;
        }
        /// <summary>
        /// Host only: each corpse whose timer expired is removed from the round's spawned enemies,
        /// despawned over the network and stripped of its visual.
        /// </summary>
        void CleanupCorpses()
        {
            if(!IsHost)return;
            foreach(ulong id in corpseLifetime.Expired(Now))
            {
                // The timer is removed before the checks, so a skipped entry is not examined
                // again.
                corpseLifetime.Remove(id);
                if(!visuals.TryGetValue(id,out Visual visual)||visual.Enemy==null)continue;
                GanadoEnemy enemy=visual.Enemy;
                // Skipped only when both the enemy flag and the brain or visual state say it is
                // alive.
                if(!enemy.isEnemyDead&&!GanadoRules.Dead(visual.Brain?.State??visual.State.State))continue;
                if(RoundManager.Instance!=null)RoundManager.Instance.SpawnedEnemies.Remove(enemy);
                if(enemy.IsSpawned)enemy.NetworkObject.Despawn(true);
                DiscardCorpseVisual(id);
            }
        }
        public bool GarradorClawWall(GanadoBrain brain,double age)=>visuals.TryGetValue(brain.Enemy.NetworkObjectId,out Visual visual)&&visual.Garrador!=null&&visual.Garrador.ClawWall(age);
        public bool GarradorClawContact(GanadoBrain brain,PlayerControllerB player,string role,double age,bool left)=>visuals.TryGetValue(brain.Enemy.NetworkObjectId,out Visual visual)&&visual.Garrador!=null&&visual.Garrador.ClawContact(player,role,age,left);
        /// <summary>
        /// Parasite hits always map to part 37; otherwise a point on a Garrador visual picks the
        /// part, else part 1.
        /// </summary>
        public int GarradorPart(ulong id,Vector3? point,HitRegion region)=>region==HitRegion.Parasite?37:point!=null&&visuals.TryGetValue(id,out Visual visual)&&visual.Garrador!=null?visual.Garrador.Part(point.Value):1;
    }
}
