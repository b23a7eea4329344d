/*
 * Indoor Ganado variants and host-to-client state replication, sharing the `visuals` map keyed by
 * network object id. On the host each visual owns a `GanadoBrain`, and the brain's decisions come
 * back here for door opening, hit resolution, flashes, neck damage and crawler spawns. `Replicate`
 * captures a `StatePacket` per brain and sends it reliably when an important field changed, plus
 * unreliable batches at most every 0.1 s. Clients take packets through `OnBatch` and
 * `AcceptState`, parking them in `pending` until the matching visual is registered. Crawlers are
 * queued by `QueueCrawler` and created later when `SpawnCrawlers` drains the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Unity.Netcode;
using BepInEx;
using HarmonyLib;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine.AI;
using Newtonsoft.Json;
using Object = UnityEngine.Object;
using System.Text.RegularExpressions;
namespace RE4Ganados {
    public sealed partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Builds a Garrador presentation parented under the enemy with local pose kept. Only the
        /// host gets a brain. A client adopts any packet that arrived before registration and snaps
        /// the enemy to its position and yaw. The enemy's renderer arrays are replaced with the
        /// presentation's, so code reading them sees the new meshes.
        /// </summary>
        void RegisterGarrador(ulong id, GanadoEnemy enemy, Renderer[] hidden) {
            GarradorPresentation presentation=new GarradorPresentation();
            GameObject root=presentation.Root;
            root.transform.SetParent(enemy.transform,false);
            GanadoHurtboxes hurtboxes=new GanadoHurtboxes(enemy,presentation);
            // Default packet until host or pending state replaces it: PoseFrame -1, weapon scale
            // 1, current HP and position, started now.
            Visual visual=new Visual{Enemy=enemy,Root=root,Hurtboxes=hurtboxes,Hitbox=hurtboxes.Root,
                Hidden=hidden,Renderers=root.GetComponentsInChildren<Renderer>(true),Scan=new EnemyScan(enemy),Garrador=presentation,
                State=new StatePacket{Id=id,Pool=GanadoPool.Garrador,State=GanadoState.GarradorIdle,Loadout=VillageWeapon.None,
                    PoseFrame=-1,WeaponScale=1,Health=enemy.enemyHP,Position=enemy.transform.position,Started=Now}};
            if(IsHost)visual.Brain=new GanadoBrain(enemy);
            else if(pending.TryGetValue(id,out StatePacket state)){
                visual.State=state;
                enemy.transform.SetPositionAndRotation(state.Position,Quaternion.Euler(0,state.Yaw,0));
            }
            enemy.meshRenderers=root.GetComponentsInChildren<MeshRenderer>(true);
            enemy.skinnedMeshRenderers=root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Removing the pending entry stops an older parked packet from being applied again;
            // Dirty marks the visual set as changed.
            visuals[id]=visual; pending.Remove(id); Dirty=true; Log("Garrador "+id+" initialized for indoor spawning.");
        }
        /// <summary>
        /// Host-side door pushing for indoor pools and Garradors, throttled per enemy to one
        /// attempt every 0.25 s. Among unlocked, unopened doors within 1.2 m of a point 1 m above
        /// the feet, only doors not behind the enemy count. Of those, the one nearest on the
        /// horizontal plane is chosen. Its meter grows by 0.25 times the enemy's door speed per
        /// attempt. With speed 1 it reads 0.25, 0.5, 0.75, 1.0 and then 1.25, so the fifth attempt
        /// (about 1 s) opens the door and resets the meter.
        /// </summary>
        public void IndoorDoor(GanadoEnemy enemy) {
            if(!IsHost||(!IndoorRules.Pool(enemy.Pool)&&enemy.Pool!=GanadoPool.Garrador)||enemy.isEnemyDead)return;
            ulong id=enemy.NetworkObjectId;
            if(indoorDoorAt.TryGetValue(id,out double nextAttempt)&&Now<nextAttempt)return;
            indoorDoorAt[id]=Now+0.25;
            DoorLock chosen=null; float best=float.MaxValue;
            foreach(Collider collider in Physics.OverlapSphere(enemy.transform.position+Vector3.up,1.2f,-1,QueryTriggerInteraction.Collide)){
                DoorLock door=collider.GetComponentInParent<DoorLock>();
                if(door==null||door.isLocked||doorOpened(door))continue;
                Vector3 toDoor=door.transform.position-enemy.transform.position; toDoor.y=0;
                if(Vector3.Dot(toDoor,enemy.transform.forward)<0f)continue;
                float measured=toDoor.sqrMagnitude;
                if(measured<best){chosen=door;best=measured;}
            }
            if(chosen==null)return;
            AnimatedObjectTrigger animation=chosen.GetComponent<AnimatedObjectTrigger>();
            if(animation==null)return;
            doorMeter(chosen)+=0.25f*enemy.openDoorSpeedMultiplier;
            if(doorMeter(chosen)<=1)return;
            doorMeter(chosen)=0;
            animation.TriggerAnimationNonPlayer(enemy.useSecondaryAudiosOnAnimatedObjects,true);
            chosen.OpenDoorAsEnemyServerRpc();
        }
        /// <summary>
        /// Reports the grab hand only when the enemy has an indoor presentation; otherwise hand is
        /// zero and the result false.
        /// </summary>
        public bool IndoorHand(GanadoEnemy enemy,out Vector3 hand) {
            if(visuals.TryGetValue(enemy.NetworkObjectId,out Visual visual)&&visual.Indoor!=null){hand=visual.Indoor.GrabHand;return true;}
            hand=default;return false;
        }
        /// <summary>
        /// True only inside 5 times the Armadura scale, when more than one other living Armadura
        /// brain (the caller excluded) targets the same player and stands closer to them than the
        /// given distance. For example, two such closer allies give true, one gives false.
        /// </summary>
        public bool IndoorCrowded(GanadoBrain caller,PlayerControllerB target,float distance) {
            return distance<5*IndoorRules.Scale(GanadoPool.Armadura)&&visuals.Values.Count(v=>v.Brain!=null&&v.Brain!=caller&&v.Enemy.Pool==GanadoPool.Armadura&&
                !v.Enemy.isEnemyDead&&v.Brain.Target==target&&Vector3.Distance(v.Enemy.transform.position,target.transform.position)<distance)>1;
        }
        /// <summary>
        /// The ray cache is refreshed at most every 0.1 s and shared by all enemies. Rays are
        /// packed eight floats each: source xyz, direction xyz, then two values handed to
        /// FreezeBeam; a trailing partial group is skipped.
        /// </summary>
        public bool IndoorIlluminated(GanadoEnemy enemy) {
            if(Now>=indoorLightsAt){indoorLightsAt=Now+0.1;indoorRays=GameplayBridge.RealRays();}
            if(!visuals.TryGetValue(enemy.NetworkObjectId,out Visual visual))return false;
            foreach(Collider box in visual.Hurtboxes.Root.GetComponentsInChildren<Collider>()) {
                if(box==null||!box.enabled)continue;
                Bounds bounds=box.bounds;
                // For each enabled hurtbox, the box centre is projected onto the ray, clamped so
                // nothing behind the source is used. The nearest bounds point to that spot gives
                // distance and alignment (cosine to the ray, 1 when closer than 1 mm), plus an
                // unobstructed line test.
                for(int i=0;i+7<indoorRays.Length;i+=8) {
                    if(!IndoorRules.ValidRay(indoorRays,i))continue;
                    Vector3 source=new Vector3(indoorRays[i],indoorRays[i+1],indoorRays[i+2]),direction=new Vector3(indoorRays[i+3],indoorRays[i+4],indoorRays[i+5]);
                    float projected=Vector3.Dot(bounds.center-source,direction);
                    Vector3 closest=bounds.ClosestPoint(source+direction*Mathf.Max(0,projected)),path=closest-source;
                    float distance=path.magnitude,alignment=distance>0.001f?Vector3.Dot(direction,path/distance):1;
                    bool open=!Physics.Linecast(source,closest,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore);
                    if(IndoorRules.FreezeBeam(true,true,true,indoorRays[i+6],distance,alignment,indoorRays[i+7],open))return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Host-side shot resolution for indoor pools. False means the shot was not taken here (not
        /// host, no brain, or not an indoor pool). True means it was consumed, even when it dealt
        /// no damage.
        /// </summary>
        public bool IndoorShot(GanadoEnemy enemy,ulong client,int weapon,int level,float distance,Vector3 source,Vector3 direction,Vector3 point,HitRegion region,float referenceScale=1) {
            if(!IsHost||!visuals.TryGetValue(enemy.NetworkObjectId,out Visual visual)||visual.Brain==null||!IndoorRules.Pool(enemy.Pool))return false;
            PlayerControllerB player=StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p=>p!=null&&p.isPlayerControlled&&p.actualClientId==client);
            int nativeWeapon=OriginalWeaponDamage.NativeWeapon(weapon);
            if(nativeWeapon==14)nativeWeapon=19;
            // Regenerator weak points: with weapon 9, 10 or 40 and thermal view, each live bit of
            // the five-bit Anatomy mask is tested as a sphere of radius 0.1 times scale. It must
            // lie ahead on the ray, be nearer than the best so far, and have a clear line. At
            // scale 1, a point 3 m ahead and 0.08 m off the ray is hit. The nearest hit goes to
            // WeakIndoor instead of normal damage.
            if(enemy.Pool==GanadoPool.Regenerator&&nativeWeapon is 9 or 10 or 40&&GameplayBridge.Thermal(client)&&visual.Indoor!=null){
                float nearest=float.MaxValue;int weak=-1; Vector3 unit=direction.normalized;
                for(int i=0;i<5;i++){
                    if((visual.Brain.Anatomy&(1u<<i))==0)continue;
                    Vector3 weakPoint=visual.Indoor.WeakPoint(i),toPoint=weakPoint-source;float travel=Vector3.Dot(toPoint,unit);
                    float radius=.1f*IndoorRules.Scale(enemy.Pool);
                    if(travel<=0||travel>=nearest||(toPoint-unit*travel).sqrMagnitude>radius*radius||
                        Physics.Linecast(source,weakPoint,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore))continue;
                    nearest=travel;weak=i;
                }
                if(weak>=0){visual.Brain.WeakIndoor(weak,player,Now);return true;}
            }
            bool headshot=false;
            // Armadura headshots: a Parasite region never counts and a Head region always does.
            // Otherwise it counts while unexposed if the impact is over 1.55 times scale above the
            // feet; at scale 1, a hit 1.7 m up counts, and the region is rewritten to Head.
            if(enemy.Pool==GanadoPool.Armadura){
                bool exposed=(visual.Brain.Anatomy&IndoorRules.Exposed)!=0;
                headshot=region!=HitRegion.Parasite&&(region==HitRegion.Head||
                    !exposed&&point.y-enemy.transform.position.y>1.55f*IndoorRules.Scale(enemy.Pool));
                if(headshot)region=HitRegion.Head;
            }
            int damage=IndoorWeaponRules.Damage(enemy.Pool,nativeWeapon,level,distance,headshot);if(damage<=0)return true;
            // Damage and stagger power are both converted from native values to health units with
            // the health multiplier, then scaled by referenceScale.
            visual.Brain.IndoorWeaponHit(OriginalWeaponDamage.ToHealth(damage,GameplayBridge.HealthMultiplier)*referenceScale,player,region,ColmillosRules.WeaponKind(nativeWeapon,distance),source,nativeWeapon,distance,point,OriginalWeaponDamage.ToHealth(IndoorWeaponRules.Power(enemy.Pool,nativeWeapon,level,distance,headshot),GameplayBridge.HealthMultiplier)*referenceScale);return true;
        }
        /// <summary>
        /// Claims knife hits for every indoor pool but damages only Regenerators, using native
        /// weapon 16 at body damage scaled by the attacker's knife factor.
        /// </summary>
        public bool IndoorKnife(GanadoEnemy enemy,PlayerControllerB p){
            if(!IndoorRules.Pool(enemy.Pool))return false;
            if(enemy.Pool==GanadoPool.Regenerator&&visuals.TryGetValue(enemy.NetworkObjectId,out Visual visual))
                visual.Brain?.Hit(OriginalWeaponDamage.ToHealth(IndoorDamage.Native(enemy.Pool,16,0,true),GameplayBridge.HealthMultiplier)*GameplayBridge.KnifeScale(p.actualClientId),p,HitRegion.Body,false,false,ImpactKind.Bullet,null,false,16);
            return true;
        }
        /// <summary>
        /// Always reports the item as handled. Id 1 deals blast damage computed as weapon 19 at the
        /// given point; any other id sets only Regenerators burning.
        /// </summary>
        public bool IndoorConsumable(GanadoEnemy enemy,PlayerControllerB player,int id,Vector3 point){
            if(!visuals.TryGetValue(enemy.NetworkObjectId,out Visual visual)||visual.Brain==null)return true;
            if(id==1)visual.Brain.Hit(OriginalWeaponDamage.ToHealth(IndoorWeaponRules.Damage(enemy.Pool,19,0,0,false),GameplayBridge.HealthMultiplier),player,HitRegion.Body,false,false,ImpactKind.Blast,point,false,19);
            else if(enemy.Pool==GanadoPool.Regenerator)visual.Brain.BurnIndoor(player,point);
            return true;
        }
        /// <summary>
        /// Rebuilds the player's CharacterController capsule in world space. Radius is scaled by
        /// the larger horizontal lossy scale, and the segment half-length is half the scaled height
        /// minus radius, floored at zero. Radius 0.4 and height 2 at scale 1 give a 0.6 m
        /// half-segment. The enemy position is tested as a zero-length segment with the radius
        /// widened by 1.5 times the pool scale.
        /// </summary>
        public bool IronMaidenSpineContact(GanadoEnemy enemy,PlayerControllerB player){
            System.Numerics.Vector3 N(Vector3 point)=>new(point.x,point.y,point.z);
            if(!CompanionTargets.Hittable(player)||player.thisController==null)return false;
            CharacterController body=player.thisController;Vector3 scale=body.transform.lossyScale;
            float radius=body.radius*Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.z));
            Vector3 center=body.transform.TransformPoint(body.center),upper=body.transform.up*Mathf.Max(0,body.height*Mathf.Abs(scale.y)*.5f-radius);
            System.Numerics.Vector3 point=N(enemy.transform.position);
            return ProjectileRules.CapsuleContact(point,point,N(center-upper),N(center+upper),radius+1.5f*IndoorRules.Scale(enemy.Pool),out float _);
        }
        /// <summary>
        /// Host only. The amount is scaled by faction power (truncated to int) and clamped to
        /// 0..80. With keepOne, SafeRaw reduces it against the lower of predicted and actual
        /// health, using the game's incoming-damage estimate, so the victim can be left alive.
        /// </summary>
        public int NeckDamage(GanadoBrain brain,PlayerControllerB player,int amount,bool keepOne,int predictedHealth) {
            if(!IsHost||player.isPlayerDead||!player.isPlayerControlled)return 0;
            amount=(int)(amount*GanadoFactionRules.Power(brain.Enemy.Faction,brain.Enemy.NetworkObjectId));
            int currentHealth=Math.Min(predictedHealth,player.health);
            amount=Math.Clamp(amount,0,80);
            if(keepOne)amount=NeckHangRules.SafeRaw(amount,currentHealth,n=>GameplayBridge.IncomingDamage(player,n));
            if(amount<=0)return 0;
            int predicted=GameplayBridge.IncomingDamage(player,amount);
            // Companions and host-owned players are damaged directly and the real health loss is
            // returned. Remote players get a message and the locally predicted loss is returned
            // instead.
            if(CompanionTargets.Is(player)){
                int before=player.health;CompanionTargets.Damage(player,amount);
                return Math.Max(0,before-player.health);
            }
            if(player.IsOwner){
                int before=player.health;
                player.DamagePlayer(amount,true,true,CauseOfDeath.Strangulation,0,false,Vector3.zero);
                return Math.Max(0,before-player.health);
            }
            // The 17-byte payload is enemy id (8), serial (4), signed amount (4) and explosion
            // flag (1). keepOne is encoded as -amount-2, so 10 becomes -12. Since amount is
            // already above zero, these values are at most -3 and never collide with plain
            // amounts.
            using(FastBufferWriter writer=new(17,Allocator.Temp)){
                ulong enemyId=brain.Enemy.NetworkObjectId;writer.WriteValueSafe(ref enemyId);
                uint serial=++damageSerial;writer.WriteValueSafe(ref serial);
                int signed=keepOne?-amount-2:amount;writer.WriteValueSafe(ref signed);
                bool explosion=false;writer.WriteValueSafe(ref explosion);
                network.CustomMessagingManager.SendNamedMessage(Damage,player.actualClientId,writer,NetworkDelivery.ReliableSequenced);
                return predicted;
            }
        }
        /// <summary>
        /// Fields whose change forces a reliable resend. Position and yaw are absent, so pure
        /// movement travels only in unreliable batches. While aiming or firing, Variant bits under
        /// mask 0x1FF0000 are ignored, so those bits alone do not trigger a resend.
        /// </summary>
        static bool Important(StatePacket a,StatePacket b)=>a.CoreState!=b.CoreState||a.CoreStarted!=b.CoreStarted||a.VictimAt!=b.VictimAt||
            a.VictimClient!=b.VictimClient||a.VictimActive!=b.VictimActive||a.VictimMirror!=b.VictimMirror||a.Anatomy!=b.Anatomy||a.AnatomyAt!=b.AnatomyAt||
            a.CoreAttackAt!=b.CoreAttackAt||a.Plaga!=b.Plaga||a.PlagaAt!=b.PlagaAt||a.PoisonActive!=b.PoisonActive||a.PoisonAt!=b.PoisonAt||a.Pool!=b.Pool||a.Loadout!=b.Loadout||a.Faction!=b.Faction||
            (FactionCombatRules.Aim(a.State)||FactionCombatRules.Fire(a.State)?(a.Variant&~0x1FF0000)!=(b.Variant&~0x1FF0000):a.Variant!=b.Variant)||
            a.State!=b.State||a.Started!=b.Started||a.Health!=b.Health||a.RemainingHealth!=b.RemainingHealth||a.TargetClient!=b.TargetClient||
            a.Armed!=b.Armed||a.InFlight!=b.InFlight||a.WeaponLost!=b.WeaponLost||a.WeaponLit!=b.WeaponLit||a.FuseAt!=b.FuseAt||a.ExplosionSerial!=b.ExplosionSerial;
        void Replicate() {
            using var cost=new PerformanceSample("snapshot replication");
            // More than one connected id means at least one client besides the host.
            snapshots.Clear();bool remoteClients=network.ConnectedClientsIds.Count>1;
            foreach(Visual visual in visuals.Values) {
                if(visual.Enemy==null||!visual.Enemy.IsSpawned||visual.Brain==null)continue;
                StatePacket packet=Capture(visual);visual.State=packet;
                snapshots.Add(packet);
                // The first packet for an id, or one differing in an important field, becomes the
                // new reliable baseline. The baseline is recorded even with no remote clients.
                if(reliableState.TryGetValue(packet.Id,out StatePacket previous)&&!Important(previous,packet))continue;
                reliableState[packet.Id]=packet;
                if(!remoteClients)continue;
                FastBufferWriter writer=new(StatePacket.Bytes,Allocator.Temp);
                try{
                    packet.Write(ref writer);
                    foreach(ulong client in network.ConnectedClientsIds)
                        if(client!=network.LocalClientId)network.CustomMessagingManager.SendNamedMessage(Snapshot,client,writer,NetworkDelivery.ReliableSequenced);
                }finally{writer.Dispose();}
            }
            Dirty=false;
            // Dirty is cleared every call, but batches go out at most every 0.1 s of game time.
            if(Time.time<syncAt)return;syncAt=Time.time+.1f;
            if(!remoteClients)return;
            // Snapshots are split into batches of BatchSize, the last holding the remainder. Each
            // batch carries a two-byte count header, so its buffer needs 2 plus packet size times
            // count bytes.
            for(int index=0;index<snapshots.Count;index+=BatchSize) {
                int count=Math.Min(BatchSize,snapshots.Count-index);
                FastBufferWriter writer=new(2+StatePacket.Bytes*count,Allocator.Temp);
                try{
                    ushort packets=(ushort)count;writer.WriteValueSafe(ref packets);
                    for(int offset=0;offset<count;offset++)snapshots[index+offset].Write(ref writer);
                    foreach(ulong client in network.ConnectedClientsIds)
                        if(client!=network.LocalClientId)network.CustomMessagingManager.SendNamedMessage(Batch,client,writer,NetworkDelivery.UnreliableSequenced);
                }finally{writer.Dispose();}
            }
        }
        /// <summary>
        /// Accepts batches only from client id 0, the server in Netcode. The count must fit the
        /// remaining bytes per SnapshotBatchRules. All packets are read before any is applied, so
        /// one invalid packet discards the whole batch.
        /// </summary>
        void OnBatch(ulong sender,FastBufferReader reader) {
            if(sender!=0||reader.Length-reader.Position<2)return;
            reader.ReadValueSafe(out ushort count);
            if(!SnapshotBatchRules.Valid(count,reader.Length-reader.Position))return;
            Span<StatePacket> packets=stackalloc StatePacket[BatchSize];
            for(int index=0;index<count;index++){packets[index]=StatePacket.Read(ref reader);if(!packets[index].Valid)return;}
            for(int index=0;index<count;index++)AcceptState(packets[index]);
        }
        void AcceptState(StatePacket packet) {
            // Drops invalid packets and retired ids, and ignores new ids once 128 distinct ids are
            // marked.
            if(!packet.Valid||retiredEnemies.Contains(packet.Id)||marked.Count>=128&&!marked.Contains(packet.Id))return;
            if(!reportedSnapshot){reportedSnapshot=true;Log("First Ganado host snapshot accepted; v44 batched movement and reliable state changes active.");}
            marked.Add(packet.Id);
            if(visuals.TryGetValue(packet.Id,out Visual visual)) {
                // Only a packet at least as new as the current one replaces it. On the first real
                // packet (Sent 0), its explosion serial is recorded as already seen, so only later
                // serials differ.
                if(packet.Sent>=visual.State.Sent){
                    if(visual.State.Sent==0)visual.SeenExplosion=packet.ExplosionSerial;
                    visual.State=packet;
                }
            }
            else if(!pending.TryGetValue(packet.Id,out StatePacket old)||packet.Sent>=old.Sent)pending[packet.Id]=packet;
        }
        void ClearReplication(){snapshots.Clear();reliableState.Clear();}
        /// <summary>
        /// Counts other living brains with a Blade, Biter or Spider Plaga within the group radius
        /// of the source enemy.
        /// </summary>
        public int ActivePlagas(GanadoBrain source) => visuals.Values.Count(v=>v.Brain!=null&&v.Brain!=source&&!v.Enemy.isEnemyDead&&v.Brain.Plaga is PlagaForm.Blade or PlagaForm.Biter or PlagaForm.Spider&&
            Vector3.Distance(v.Enemy.transform.position,source.Enemy.transform.position)<=GanadoRules.GroupRadius);
        /// <summary>
        /// Prefers host brain values and falls back to the last replicated state on clients; the
        /// same pattern applies to IsExposed, which also waits until PlagaAt has passed.
        /// </summary>
        public bool ColmillosExposed(GanadoEnemy enemy)=>visuals.TryGetValue(enemy.NetworkObjectId,out Visual visual)&&(visual.Brain?.Armed??visual.State.Armed);
        public bool IsExposed(GanadoEnemy enemy)=>visuals.TryGetValue(enemy.NetworkObjectId,out Visual visual)&&
            PlagaRules.Exposed(visual.Brain?.Plaga??visual.State.Plaga)&&Now>=(visual.Brain?.PlagaAt??visual.State.PlagaAt);
        public bool IsCrawler(GanadoEnemy enemy)=>SpawnRules.Crawler(enemy.Pool);
        /// <summary>
        /// Host only; Flash routes to the indoor, Colmillos or standard flash handler by pool,
        /// false without a brain.
        /// </summary>
        public bool Flash(GanadoEnemy enemy,PlayerControllerB player) {
            if(IsHost&&visuals.TryGetValue(enemy.NetworkObjectId,out Visual visual))
                return IndoorRules.Pool(enemy.Pool)?visual.Brain?.FlashIndoor(player)??false:
                    enemy.Pool==GanadoPool.Colmillos?visual.Brain?.FlashColmillos(player)??false:visual.Brain?.Flash(player)??false;
            return false;
        }
        /// <summary>
        /// A flash reaches targets within 12 m with a clear line. Armadura is tested at a chest
        /// point 1.8 m above the root, and Colmillos at the head point from 0.5 m above the flash.
        /// Both skip the Plaga test below.
        /// </summary>
        public void FlashArea(Vector3 point,PlayerControllerB player) {
            foreach(Visual visual in visuals.Values) {
                Vector3 mouth;
                if(visual.Brain!=null&&!visual.Enemy.isEnemyDead&&visual.Enemy.Pool==GanadoPool.Armadura){
                    Vector3 chest=visual.Root.transform.position+Vector3.up*1.8f;
                    if(Vector3.Distance(point,chest)<12&&!Physics.Linecast(point,chest,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore))
                        visual.Brain.FlashIndoor(player);
                    continue;
                }
                if(visual.Brain!=null&&!visual.Enemy.isEnemyDead&&visual.Enemy.Pool==GanadoPool.Colmillos){
                    Vector3 eyes=HeadPoint(visual.Enemy.NetworkObjectId);
                    if(Vector3.Distance(point,eyes)<12&&!Physics.Linecast(point+Vector3.up*.5f,eyes,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore))
                        visual.Brain.FlashColmillos(player);
                    continue;
                }
                // Other enemies react only with an exposed Plaga whose reveal time has passed;
                // crawlers use their root, others the Plaga mouth.
                if(visual.Brain==null||visual.Enemy.isEnemyDead||!PlagaRules.Exposed(visual.Brain.Plaga)||Now<visual.Brain.PlagaAt)continue;
                mouth=SpawnRules.Crawler(visual.Enemy.Pool)?visual.Root.transform.position:
                    PlagaMouth(visual.Brain);
                if(Vector3.Distance(point,mouth)>=12||Physics.Linecast(point+Vector3.up*.5f,mouth,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore))continue;
                visual.Brain.Flash(player);
            }
        }
        /// <summary>
        /// Host only, and never while the ship is in orbit or leaving. The spawn point is the Plaga
        /// mouth dropped to the host's height, or the host's own position if a wall lies between.
        /// It must land within 2 m of the navmesh or nothing is queued.
        /// </summary>
        public void QueueCrawler(GanadoBrain parent) {
            if(!IsHost||StartOfRound.Instance.inShipPhase||StartOfRound.Instance.shipIsLeaving)return;
            Vector3 point=PlagaMouth(parent);point.y=parent.Enemy.transform.position.y;
            if(Physics.Linecast(parent.Enemy.transform.position+Vector3.up*.1f,point+Vector3.up*.1f,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore))
                point=parent.Enemy.transform.position;
            if(!NavMesh.SamplePosition(point,out NavMeshHit hit,2,NavMesh.AllAreas))return;
            crawlers.Add((hit.position,parent.Enemy.transform.eulerAngles.y,parent.Target,parent.LootOwner));
        }
        /// <summary>
        /// Drains the queue built by QueueCrawler. Each entry becomes a Parasite-pool enemy
        /// carrying the host's target as victim and its loot owner, and is added to the round's
        /// spawned-enemy list.
        /// </summary>
        void SpawnCrawlers() {
            foreach(var item in crawlers){
                GanadoEnemy enemy=GanadoPrefab.Spawn(item.point,item.yaw,GanadoPool.Parasite).GetComponent<GanadoEnemy>();
                enemy.ParasiteVictim=item.target;enemy.ParasiteOwner=item.owner;
                RoundManager.Instance.SpawnedEnemies.Add(enemy);
            }
            crawlers.Clear();
        }
        /// <summary>
        /// Fallbacks in order: 1.5 m above the enemy when no visual exists, then the parasite
        /// presentation's mouth, then the head point.
        /// </summary>
        public Vector3 PlagaMouth(GanadoBrain brain) {
            if(!visuals.TryGetValue(brain.Enemy.NetworkObjectId,out Visual visual))return brain.Enemy.transform.position+Vector3.up*1.5f;
            return visual.Parasite?.Mouth??HeadPoint(brain.Enemy.NetworkObjectId);
        }
        public bool PlagaContact(GanadoBrain brain,PlayerControllerB target,float radius,bool blade) {
            if(!CompanionTargets.Hittable(target))return false;
            if(!visuals.TryGetValue(brain.Enemy.NetworkObjectId,out Visual visual)||visual.Parasite==null)return false;
            // The Plaga is posed and physics transforms synced first, so the contact test sees
            // this frame's colliders rather than last frame's.
            PresentPlaga(visual,true);Physics.SyncTransforms();
            return visual.Parasite.Contact(target,radius,blade,false);
        }
        public float PlagaInclination(GanadoBrain brain)=>visuals.TryGetValue(brain.Enemy.NetworkObjectId,out Visual visual)?visual.Parasite?.HostInclination??0:0;
        /// <summary>
        /// Same contact path with radius 500 and the final flag set. Transforms are posed but not
        /// synced here.
        /// </summary>
        public bool PlagaIdleContact(GanadoBrain brain,PlayerControllerB target) {
            if(!CompanionTargets.Hittable(target))return false;
            if(!visuals.TryGetValue(brain.Enemy.NetworkObjectId,out Visual visual)||visual.Parasite==null)return false;
            PresentPlaga(visual,true);
            return visual.Parasite.Contact(target,500,true,true);
        }
        /// <summary>
        /// The brain's damage limiter accepts part of the native damage, bounded by the axe damage
        /// setting. Any accepted amount is clamped to 1..80 before HurtAmount.
        /// </summary>
        public void ParasiteDamage(GanadoBrain brain,PlayerControllerB player,int nativeDamage) {
            if(nativeDamage<=0)return;
            int accepted=brain.PlayerDamage.Take(nativeDamage,EnemySettings.Current.AxeDamage);if(accepted<=0)return;
            HurtAmount(brain,player,Mathf.Clamp(accepted,1,80),true);
        }
    }
}
