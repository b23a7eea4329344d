/*
 * Sets up the plugin and draws two effects each frame. Awake must run first: it sets the static
 * Instance, binds host and client settings through SplitConfig, preloads motion, audio and
 * presentation assets, applies Harmony patches and hands Tick and LateTick to LoopBridge. Register
 * records each spawned enemy's NetworkObjectId in marked and, on the host, picks its faction, Iron
 * Maiden flag and weapon once. InitializeCarrier turns off the vanilla enemy's animator,
 * colliders, lights and audio and sets up its nav agent. PresentPlaga and PresentPoison read each
 * value from Brain when it exists and from the replicated State otherwise.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace RE4Ganados
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Draws the parasite only when the form is not None; a form of None returns without hiding
        /// an existing Parasite. When poseBody is set and the pool is not a crawler, the body
        /// motion style is 8 for a Biter and otherwise NetworkObjectId % 5, so id 17 gives style 2.
        /// </summary>
        private void PresentPlaga(Visual v, bool poseBody=false)
        {
            PlagaForm form=v.Brain?.Plaga??v.State.Plaga;
            GanadoState mode=v.Brain?.State??v.State.State;double start=v.Brain?.Started??v.State.Started;double changed=v.Brain?.PlagaAt??v.State.PlagaAt;if(form!=PlagaForm.None){
                // Math.Max keeps elapsed time at zero or above when start is later than Now.
                if(poseBody&&!SpawnRules.Crawler(v.Enemy.Pool)){v.Motion.Style=form==PlagaForm.Biter?8:(int)(v.Enemy.NetworkObjectId%5);v.Motion.Play(mode,Math.Max(0,Now-start),v.Brain?.Variant??v.State.Variant,start);v.Ground.Apply(v.Enemy,mode);}
                // The PlagaPresentation is built on the first call and reused after that, so Root
                // and Hurtboxes must already be set by then.
                v.Parasite??=new PlagaPresentation(v.Root,v.Hurtboxes,SpawnRules.Crawler(v.Enemy.Pool));
                PlayerControllerB target=v.Brain?.Target;
                // With no Brain, the target is found by matching TargetClient against
                // actualClientId, and ulong.MaxValue means no target. The aim point is 1.5 units
                // above the found player, or State.TargetPoint if no player matches.
                if(v.Brain==null&&v.State.TargetClient!=ulong.MaxValue&&StartOfRound.Instance!=null)
                    foreach(PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                        if(player!=null&&player.actualClientId==v.State.TargetClient){target=player;break;} v.Parasite.Present(form,mode,Math.Max(0,Now-start),Now-changed,v.Brain?.Variant??v.State.Variant,target!=null?target.transform.position+Vector3.up*1.5f:v.State.TargetPoint,v.Brain?.CoreAttackAt??v.State.CoreAttackAt,v.Brain?.CoreState??v.State.CoreState,v.Brain?.CoreStarted??v.State.CoreStarted);
            }
        }
        /// <summary>
        /// Hides the projectile while poison is inactive. Otherwise it creates a quad once per
        /// Visual and places it at the poison position on every call.
        /// </summary>
        private void PresentPoison(Visual v)
        {
            if(!(v.Brain?.PoisonActive??v.State.PoisonActive)){if(v.Poison!=null)v.Poison.SetActive(false);return;}
            // Removing the collider keeps the quad from touching physics. The 0.2 by 0.3 scale
            // sets its size in world units.
            if(v.Poison==null){v.Poison=GameObject.CreatePrimitive(PrimitiveType.Quad);v.Poison.name="Plaga poison projectile";Destroy(v.Poison.GetComponent<Collider>());v.Poison.transform.localScale=new Vector3(.2f,.3f,1);
            // One material is built for all projectiles and shared by them. It uses an HDRP unlit
            // transparent surface with a 0.05 alpha cutoff. The texture and material both survive
            // scene loads through DontDestroyOnLoad.
            if(poisonMaterial==null){poisonMaterial=new Material(Shader.Find("HDRP/Unlit"));Texture2D poison=new Texture2D(2,2,TextureFormat.ARGB32,false);ImageConversion.LoadImage(poison,File.ReadAllBytes(Path.Combine(AssetPath,"textures/00000025/0025.png")));DontDestroyOnLoad(poison);poisonMaterial.SetTexture("_UnlitColorMap",poison);poisonMaterial.SetColor("_UnlitColor",Color.white);poisonMaterial.SetFloat("_SurfaceType",1);poisonMaterial.SetFloat("_AlphaCutoffEnable",1);poisonMaterial.SetFloat("_AlphaCutoff",.05f);UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(poisonMaterial);DontDestroyOnLoad(poisonMaterial);}
            // The quad copies the local player's camera rotation every call, so it always faces
            // that camera. It is parented with worldPositionStays, but its position is still set
            // directly after that.
            v.Poison.GetComponent<Renderer>().sharedMaterial=poisonMaterial;v.Poison.transform.SetParent(v.Enemy.transform,true);}v.Poison.SetActive(true);Camera camera=GameNetworkManager.Instance?.localPlayerController?.gameplayCamera;if(camera!=null)v.Poison.transform.rotation=camera.transform.rotation;v.Poison.transform.position=v.Brain?.PoisonPosition??v.State.PoisonPosition;
        }
        /// <summary>
        /// Uses server time when a NetworkManager exists, so host and clients measure Started,
        /// PlagaAt and CoreStarted on the same clock. Otherwise it falls back to local Unity time.
        /// </summary>
        public static double Now=>NetworkManager.Singleton!=null?NetworkManager.Singleton.ServerTime.Time:Time.timeAsDouble;
        /// <summary>
        /// Builds a new snapshot on every access, with each config value clamped to its range.
        /// ColmillosMax uses integer halving, so it is always even from 2 to 12: 5 becomes 2 then
        /// 4, 1 becomes 0 then clamps to 1 then 2, and 20 becomes 12.
        /// </summary>
        public EnemyHostSettings LocalSettings=>new EnemyHostSettings{GanadoSet=Math.Clamp(ganadoSet.Value,0,2),FacilityGanadoWeight=Math.Clamp(facilityGanadoWeight.Value,0,1000),IronMaidenPercent=Math.Clamp(ironMaidenPercent.Value,0,100),GarradorWeight=Math.Clamp(garradorWeight.Value,0,1000),RegeneratorWeight=Math.Clamp(regeneratorWeight.Value,0,1000),RegeneratorMax=Math.Clamp(regeneratorMax.Value,1,8),ArmaduraWeight=Math.Clamp(armaduraWeight.Value,0,1000),ArmaduraMax=Math.Clamp(armaduraMax.Value,1,8),ColmillosWeight=Math.Clamp(colmillosWeight.Value,0,1000),ColmillosMax=2*Math.Clamp(colmillosMax.Value/2,1,6),Enabled=encountersEnabled.Value,ScaleDifficulty=scaleDifficulty.Value,Mobs=mobsEnabled.Value,DayCount=Math.Clamp(dayAverage.Value,0,8),NightCount=Math.Clamp(nightAverage.Value,0,8),MobPercent=Math.Clamp(mobPercent.Value,0,100),IndoorSpiderWeight=Math.Clamp(indoorSpiderWeight.Value,0,1000),SalvadorWeight=Math.Clamp(salvadorWeight.Value,0,1000),BellaWeight=Math.Clamp(bellaWeight.Value,0,1000),Health=Math.Clamp(health.Value,1,30),GrabDamage=Math.Clamp(grabDamage.Value,1,50),AxeDamage=Math.Clamp(axeDamage.Value,1,80),Loot=lootDrops.Value};
        /// <summary>
        /// Reads EnemySettings.Current, not LocalSettings. For example, Health 6 with a multiplier
        /// of 0.5 gives 3.
        /// </summary>
        public float StartingHealth=>EnemySettings.Current.Health*GameplayBridge.HealthMultiplier;
        public bool EncountersEnabled=>EnemySettings.Current.Enabled;
        /// <summary>
        /// False until a network reference exists.
        /// </summary>
        public bool IsHost=>network!=null&&network.IsHost;

        public float AudioVolume=>Mathf.Clamp01(audioVolume.Value);
        public static void Log(string text)=>Instance.Logger.LogInfo(text);
        public static void Error(Exception e)=>Instance.Logger.LogError(e);
        public static void Warn(string text)=>Instance.Logger.LogWarning(text);
        /// <summary>
        /// False before Awake sets Instance, and for any NetworkObjectId that Register has not
        /// marked.
        /// </summary>
        public static bool IsGanado(GanadoEnemy enemy)=>Instance!=null&&Instance.marked.Contains(enemy.NetworkObjectId);

        /// <summary>
        /// Instance is set first because Log, Warn and Error go through it, and Awake itself calls
        /// Log at the end.
        /// </summary>
        private void Awake()
        {
            Instance=this;
            DontDestroyOnLoad(gameObject);
            Application.quitting+=Shutdown;
            AssetPath=Path.Combine(Path.GetDirectoryName(Info.Location),"assets");
            var settings=new SplitConfig(Config,BepInEx.Paths.ConfigPath,"re4enemies");
            // Legacy migration: the old Encounters Count value is read from the host file if
            // present, else from the main config with a default of 5. A value above zero becomes
            // the default for Enabled, and then all old per-rating count keys are removed.
            // Complete runs only after every binding.
            bool legacyEnabled=settings.Host.Bind("Encounters","Count",Config.Bind("Encounters","Count",5,"Legacy migration only").Value,"Legacy migration only").Value>0;settings.Host.Remove(new ConfigDefinition("Encounters","Count"));foreach(string rating in EncounterDifficulty.Ratings){settings.Host.Bind("Encounters","Count "+rating,5,"Legacy migration only");settings.Host.Remove(new ConfigDefinition("Encounters","Count "+rating));}ganadoSet=settings.Host.Bind("Spawning","Ganado set",0,"0: random per moon. 1: outdoor villagers and indoor soldiers. 2: zealots outdoors and indoors. Changes apply next moon.");facilityGanadoWeight=settings.Host.Bind("Spawning","Indoor Ganado weight",20,"Native indoor relative weight, 0-1000; zero disables. Power 1, five total spawns per moon. The effective selection weight is half the previous version; other enemy weight multipliers are unchanged.");encountersEnabled=settings.Host.Bind("Spawning","Enabled",legacyEnabled,"Enable host-controlled daytime, nighttime and mob encounters.");scaleDifficulty=settings.Host.Bind("Spawning","Scale with moon difficulty",true,"Scale base arrivals by risk D/C=3, B/A=4, S and higher=5; nighttime adds two afterward. Unknown ratings use outdoor power <=6/<=12/>12; base phase settings apply at moderate difficulty.");dayAverage=settings.Host.Bind("Spawning","Daytime average",4,"Moderate-difficulty average daytime arrivals, 0-8; defaults scale to 3/4/5 across tiers, before placement limits. No landing wave or kill replacements.");nightAverage=settings.Host.Bind("Spawning","Nighttime average",4,"Base nighttime average at moderate difficulty, 0-8. After difficulty scaling, add two: default nighttime averages are 5/6/7. Other enemies and mobs do not suppress arrivals; zero disables nighttime arrivals.");mobsEnabled=settings.Host.Bind("Spawning","Mobs enabled",true,"Allow one native nighttime mob encounter of 16 normal Ganados, costing 3 outdoor power. Mobs compete with major threats, never despawn them.");mobPercent=settings.Host.Bind("Spawning","Mob relative weight percent",20,"Base mob selection weight as a percentage of the moon's major outdoor enemy weights, 0-100; zero disables mobs. Selection weight is doubled before entering the native pool. This is not a per-round probability.");indoorSpiderWeight=settings.Host.Bind("Spawning","Indoor spider weight",20,"Base relative indoor Spider Plaga selection weight on each moon, 0-1000; zero disables it. Power 1, diversity 0, max one per moon. The selection weight is doubled before entering the native pool.");salvadorWeight=settings.Host.Bind("Spawning","Dr Salvador weight",3,"Base rare outdoor relative weight, 0-1000; zero disables. Uses Giant timing; power 2. At most one Salvador OR one Sister pair per expedition. The selection weight is doubled before entering the native pool.");bellaWeight=settings.Host.Bind("Spawning","Bella Sisters weight",2,"Base rare outdoor pair relative weight, 0-1000; zero disables. Uses Giant timing; power 1 each (2 per pair). At most one Sister pair OR one Salvador per expedition. The selection weight is doubled before entering the native pool.");regeneratorWeight=settings.Host.Bind("Spawning","Regenerator weight",8,"Base native indoor relative weight, 0-1000; zero disables. Power 2, diversity 0. The selection weight is doubled before entering the native pool.");ironMaidenPercent=settings.Host.Bind("Indoor enemies","IronMaidenPercent",25,"Percent of Regenerator spawns that are Iron Maidens; shared power cost and maximum count.");regeneratorMax=settings.Host.Bind("Spawning","Regenerator maximum",2,"Maximum Regenerators per expedition, 1-8.");armaduraWeight=settings.Host.Bind("Spawning","Armadura weight",15,"Base native indoor relative weight, 0-1000; zero disables. Power 2, diversity 0. The selection weight is doubled before entering the native pool.");armaduraMax=settings.Host.Bind("Spawning","Armadura maximum",3,"Maximum Armaduras per expedition, 1-8.");garradorWeight=settings.Host.Bind("Spawning","Garrador weight",7,"Base native indoor relative weight, 0-1000; zero disables. Power 1, max one. The selection weight is doubled before entering the native pool.");colmillosWeight=settings.Host.Bind("Spawning","Colmillos weight",20,"Base relative outdoor weight after sundown, 0-1000; zero disables. Native pairs cost 1 power, diversity 0. LC adaptation, not an original campaign spawn rate. The selection weight is doubled before entering the native pool.");colmillosMax=settings.Host.Bind("Spawning","Colmillos maximum",4,"Maximum native Colmillos per expedition, even values 2-12. Spawn in pairs.");audioVolume=settings.Client.Bind("Audio","Volume",.35f,"Volume of original Ganado voices and sound effects, 0 to 1.");health=settings.Host.Bind("Combat","Health",6,"Base enemy health, 1 to 30. Scaled by RE4 Gameplay firearm balance automatically: default base 6 becomes 3 HP with current 2x firearm multiplier. Standalone health remains 6.");grabDamage=settings.Host.Bind("Combat","GrabDamage",12,"Villager choke/throw damage scale: 12 uses original fixed-rank10 power; range1-50. Use the kick binding to resist, or have an ally interrupt the grab.");axeDamage=settings.Host.Bind("Combat","AxeDamage",22,"Damage per successful hatchet swing or thrown axe, 1 to 80.");lootDrops=settings.Host.Bind("Loot","Enabled",true,"Use the original campaign adaptive loot selection for defeated Ganados. Requires RE4 Gameplay 0.24.2 for all outcomes; the original table can select no drop.");settings.Complete();
            MotionBank.Load(Path.Combine(AssetPath,"motions"));
            GanadoAudio.Preload();
            Assets.PreloadParasites();
            IndoorPresentation.Preload();
            ColmillosPresentation.Preload();
            harmony.PatchAll();
            // The preloads and PatchAll run before LoopBridge starts calling Tick and LateTick.
            LadderCache.Seed();DawnCompat.Initialize();GameplayBridge.Install(harmony);LoopBridge.Install(Tick,LateTick);Log("Ganado health: base "+Mathf.Clamp(health.Value,1,30)+", effective "+StartingHealth+"; RE4 damage scale "+GameplayBridge.HealthScale+", health multiplier "+GameplayBridge.HealthMultiplier);Log("RE4 Enemies 2.28.2 active; protocol 44.");
        }
        private void Update(){Tick();}
        private void LateUpdate(){LateTick();}
        /// <summary>
        /// Does nothing for null or unspawned enemies. It clears the id from retiredEnemies so a
        /// re-registered object counts as live again.
        /// </summary>
        public void Register(GanadoEnemy enemy)
        {
            if(enemy==null||!enemy.IsSpawned)return;retiredEnemies.Remove(enemy.NetworkObjectId);
            if(IsHost&&!enemy.LoadoutAssigned)
            {
                // If theme registration fails, the id is marked but LoadoutAssigned stays false.
                // The mob mark and Dirty are skipped, so a later host Register tries again.
                if(!GanadoThemes.Register(enemy)){marked.Add(enemy.NetworkObjectId);return;}
                // The Iron Maiden flag applies only to Regenerators. TestIronMaiden overrides the
                // roll, which otherwise compares the configured percent against a random value
                // from 0 to 99.
                ChainsawSpawns.Assign(enemy);enemy.Faction=GanadoThemes.Assign(enemy.Pool);if(enemy.Pool==GanadoPool.Regenerator)enemy.IronMaiden=enemy.TestIronMaiden??IronMaidenRules.Roll(EnemySettings.Current.IronMaidenPercent,UnityEngine.Random.Range(0,100));
                // A faction other than Original picks its own weapon, with the indoor table for
                // Facility. For Original, the order is: Garrador unarmed, chainsaw pools get a
                // chainsaw, indoor, Colmillos and crawler pools unarmed, mobs take the next mob
                // weapon, and everything else is chosen by NetworkObjectId.
                enemy.Loadout=enemy.Faction!=GanadoFaction.Original?(enemy.Pool==GanadoPool.Facility?GanadoFactionRules.IndoorWeapon(enemy.Faction,enemy.NetworkObjectId):GanadoFactionRules.Weapon(enemy.Faction,enemy.NetworkObjectId)):enemy.Pool==GanadoPool.Garrador?VillageWeapon.None:ChainsawRules.IsChainsaw(enemy.Pool)?VillageWeapon.Chainsaw:IndoorRules.Pool(enemy.Pool)||enemy.Pool==GanadoPool.Colmillos||(SpawnRules.Crawler(enemy.Pool))?VillageWeapon.None:enemy.Pool==GanadoPool.Mob?SpawnEcology.NextMobWeapon():VillageRules.Weapon(enemy.NetworkObjectId);enemy.LoadoutAssigned=true;
            }
            // On the host, MarkMob runs on every Register call for a mob enemy, not only the
            // first.
            marked.Add(enemy.NetworkObjectId);if(IsHost&&enemy.Pool==GanadoPool.Mob)SpawnEcology.MarkMob();Dirty=true;
        }
        /// <summary>
        /// Runs once per Unity instance: initialized.Add returns false for any instance ID it has
        /// already seen.
        /// </summary>
        public void InitializeCarrier(GanadoEnemy enemy)
        {
            if(!initialized.Add(enemy.GetInstanceID()))return;enemy.StopAllCoroutines();
            // Only the IndoorParasite, Garrador, Facility and indoor-rule pools count as inside.
            // HP rounds up, so 3.4 becomes 4.
            enemy.isOutside=enemy.Pool!=GanadoPool.IndoorParasite&&enemy.Pool!=GanadoPool.Garrador&&enemy.Pool!=GanadoPool.Facility&&!IndoorRules.Pool(enemy.Pool);enemy.enemyHP=Mathf.CeilToInt(StartingHealth);
            enemy.movingTowardsTargetPlayer=false;enemy.moveTowardsDestination=false;enemy.inSpecialAnimation=false;
            enemy.ventAnimationFinished=true;enemy.exitVentAnimationTime=0;enemy.isInsidePlayerShip=false;
            // The node tag follows isOutside, so the pool rule above decides which AI nodes are
            // searched.
            enemy.allAINodes=GameObject.FindGameObjectsWithTag(enemy.isOutside?"OutsideAINode":"AINode");
            enemy.gameObject.name=(enemy.Pool==GanadoPool.Garrador?"Garrador":"RE4 Ganado")+" ("+enemy.NetworkObjectId+")";
            if(enemy.currentSearch!=null&&enemy.currentSearch.inProgress)enemy.StopSearch(enemy.currentSearch,true);
            if(enemy.creatureAnimator!=null)enemy.creatureAnimator.enabled=false;
            // GetComponentsInChildren with true also reaches inactive children, so no vanilla
            // collider or light can switch back on when its child is activated.
            foreach(Collider collider in enemy.GetComponentsInChildren<Collider>(true))collider.enabled=false;
            foreach(Light light in enemy.GetComponentsInChildren<Light>(true))light.enabled=false;
            // Audio sources are stopped and muted but left enabled.
            foreach(AudioSource source in enemy.GetComponentsInChildren<AudioSource>(true)){source.Stop();source.mute=true;source.playOnAwake=false;source.enabled=true;}
            // The nav agent runs only on the host. updateRotation is off, so the agent does not
            // turn the body.
            if(enemy.agent!=null){enemy.agent.enabled=network!=null&&network.IsHost;enemy.agent.updateRotation=false;enemy.agent.autoRepath=true;enemy.agent.autoBraking=true;enemy.agent.stoppingDistance=.1f;enemy.agent.acceleration=10f;enemy.agent.radius=.3f;}
        }
    }
}
