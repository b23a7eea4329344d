/*
 * Plans and places outdoor ganado arrivals and hooks the round manager's spawn routines. Once the
 * ship has landed, Tick builds a per-level plan from the map seed and settings. Each later call
 * drains the arrivals now due, filters them by phase, time and a living cap, and places them near
 * outdoor AI nodes. Register keeps the mob's outdoor entry, weight and spawn permission current;
 * the level-load, prediction and selection patches call it.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
namespace RE4Ganados;
internal static class SpawnEcology {
 /// <summary>
 /// plan belongs to level, and Tick rebuilds both whenever the current level differs.
 /// </summary>
 private static ArrivalPlan plan;
 private static SelectableLevel level;
 private static bool mobSeen;
 private static int mobAssigned,ambientLimit;
 private static System.Random random=new();

 public static void Clear(){plan=null;level=null;mobSeen=false;mobAssigned=ambientLimit=0;}
 /// <summary>
 /// Post-increment means the first mob member gets weapon 0, the next gets 1, and so on until Clear
 /// resets the count.
 /// </summary>
 public static VillageWeapon NextMobWeapon()=>GanadoLoadouts.MobWeapon(mobAssigned++);
 public static void MarkMob(){if(!mobSeen)Plugin.Log("Ganado mob selected; waiting for the native group spawn result.");mobSeen=true;}
 private static bool Host=>Plugin.Instance!=null&&Plugin.Instance.IsHost;
 internal static bool Night=>TimeOfDay.Instance!=null&&TimeOfDay.Instance.GetDayPhase(TimeOfDay.Instance.normalizedTimeOfDay)>=DayMode.Sundown;
 private static bool Live(EnemyAI e)=>e!=null&&e.IsSpawned&&!e.isEnemyDead;
 private static bool Major(EnemyType t)=>t!=null&&SpawnRules.Major(t.isOutsideEnemy,t.isDaytimeEnemy,t.PowerLevel);

 public static void Tick(RoundManager manager,StartOfRound round){
  // Staying on or leaving the ship drops the plan, so the next landing builds a new one.
  if (round.inShipPhase||round.shipIsLeaving){Clear();return;}
  SelectableLevel current=round.currentLevel;
  if (current==null||current.sceneName=="CompanyBuilding"||!current.spawnEnemiesAndScrap||TimeOfDay.Instance==null)return;
  if (!round.shipHasLanded||manager.dungeonIsGenerating)return;
  float time=TimeOfDay.Instance.normalizedTimeOfDay;
  if (plan==null||level!=current){
   Clear();level=current;
   EnemyHostSettings settings=EnemySettings.Current;
   random=new System.Random(round.randomMapSeed^0x524534);
   int baseline=SpawnRules.Baseline(current.riskLevel,current.maxOutsideEnemyPowerCount);
   int dayAverage=SpawnRules.PhaseAverage(settings.DayCount,baseline,settings.ScaleDifficulty);
   int nightAverage=SpawnRules.NightAverage(settings.NightCount,baseline,settings.ScaleDifficulty);
   ambientLimit=SpawnRules.LivingLimit(dayAverage,nightAverage);
   plan=new ArrivalPlan(round.randomMapSeed^0x47414E,dayAverage,nightAverage);
   plan.SkipThrough(time);
   Plugin.Log($"Ganado ecology planned: risk {current.riskLevel}, outdoor capacity {current.maxOutsideEnemyPowerCount}, day average {dayAverage}, night average {nightAverage}, living ordinary cap {ambientLimit}; no landing wave.");
  }
  // A Day arrival is skipped at night and any other pool's arrival is skipped in daytime, because
  // (Pool==Day)==Night is true for exactly those mismatches.
  while(plan.Next(time,out var arrival)){
   if(!Plugin.Instance.EncountersEnabled||(arrival.Pool==GanadoPool.Day)==Night)continue;
   if(time>SpawnRules.LastArrival)continue;
   double chance=.5;
   if(arrival.Selection>=chance){Plugin.Log($"Ganado {arrival.Pool} arrival skipped: arrival chance {chance:F2}.");continue;}
   // The cap counts only living Day and Night pool ganados, so other enemies never block an
   // arrival.
   int alive=manager.SpawnedEnemies.Count(e=>Live(e)&&e is GanadoEnemy g&&(g.Pool==GanadoPool.Day||g.Pool==GanadoPool.Night));
   if(alive>=ambientLimit)continue;
   TryAmbient(manager,round,arrival.Pool);
  }
 }

 /// <summary>
 /// Makes up to 80 tries. Each try takes a random node, offsets it by up to 12 on x and z, and
 /// samples the NavMesh within 2. Points within 22 of the ship, 18 of a living player or 5 of a
 /// live enemy are rejected. The first point that passes spawns the enemy.
 /// </summary>
 private static void TryAmbient(RoundManager manager,StartOfRound round,GanadoPool pool){
  GameObject[] nodes=GameObject.FindGameObjectsWithTag("OutsideAINode");
  if(nodes.Length==0)return;
  Vector3 ship=round.middleOfShipNode.position;
  // A rejected NavMesh sample must not fall through and spawn its source node.
  for(int tries=0;tries<80;tries++){
   if(!NavMesh.SamplePosition(nodes[random.Next(nodes.Length)].transform.position+new Vector3((float)(random.NextDouble()*24-12),0,(float)(random.NextDouble()*24-12)),out NavMeshHit hit,2,NavMesh.AllAreas))continue;
   if(Vector3.Distance(hit.position,ship)<22f||round.allPlayerScripts.Any(p=>p!=null&&p.isPlayerControlled&&!p.isPlayerDead&&Vector3.Distance(hit.position,p.transform.position)<18f))continue;
   if(manager.SpawnedEnemies.Any(e=>Live(e)&&Vector3.Distance(e.transform.position,hit.position)<5f))continue;
   var enemy=GanadoPrefab.Spawn(hit.position,random.Next(360),pool).GetComponent<GanadoEnemy>();
   manager.SpawnedEnemies.Add(enemy);
   Plugin.Log($"Ganado {pool} arrival spawned; ambient alive {manager.SpawnedEnemies.Count(e=>Live(e)&&e is GanadoEnemy g&&(g.Pool==GanadoPool.Day||g.Pool==GanadoPool.Night))}.");return;
  }
  Plugin.Log($"Ganado {pool} arrival skipped: no safe outdoor placement.");
 }
 public static void Register(SelectableLevel current){
  // These registrations run before the level check, so they also see null and excluded levels.
  IndoorEnemySpawns.Register(current);
  ColmillosSpawns.Register(current);
  IndoorPlagaSpawns.Register(current);
  ChainsawSpawns.Register(current);
  if(current==null||current.sceneName=="CompanyBuilding"||!current.spawnEnemiesAndScrap||current.OutsideEnemies==null)return;
  EnemyType mob=GanadoPrefab.MobType;
  // Reuses the existing entry or adds one with rarity 0, so repeated calls never duplicate it.
  var entry=current.OutsideEnemies.FirstOrDefault(e=>e.enemyType==mob)??
   new SpawnableEnemyWithRarity(mob,0);
  if(!current.OutsideEnemies.Contains(entry))current.OutsideEnemies.Add(entry);
  RoundManager round=RoundManager.Instance;
  EnemyHostSettings settings=EnemySettings.Current;
  EnemyType salvador=GanadoPrefab.TypeFor(GanadoPool.Salvador),bella=GanadoPrefab.TypeFor(GanadoPool.Bella);
  // Sums the rarity of major outdoor enemies other than the mob and the Salvador and Bella types,
  // counting negative rarities as 0.
  int otherWeight=current.OutsideEnemies.Where(e=>e.enemyType!=mob&&e.enemyType!=salvador&&e.enemyType!=bella&&Major(e.enemyType)).Sum(e=>Math.Max(0,e.rarity));
  entry.rarity=SpawnRules.MobWeight(otherWeight,settings.MobPercent);
  mob.spawningDisabled=round==null||!SpawnRules.MobEligible(settings.Enabled&&settings.Mobs&&settings.MobPercent>0&&otherWeight>0,Night,false,mobSeen||mob.numberSpawned>0,round?.currentMaxOutsidePower??0,round?.currentOutsideEnemyPowerNoDeaths??0);
 }
 public static void ReportMobSelection(RoundManager manager,int before){
  if(!Host)return;
  // The prefix stored numberSpawned before the native selection, so this difference is what that
  // selection added.
  int spawned=GanadoPrefab.MobType.numberSpawned-Math.Max(0,before);
  if(spawned<=0)return;
  string diagnosis=spawned<SpawnRules.MobSize?
   " Partial group: check available power, other spawn patches and native spawn errors.":"";
  Plugin.Log($"Ganado mob native spawn completed: {spawned}/{SpawnRules.MobSize} members; group setting {GanadoPrefab.MobType.spawnInGroupsOf}, cost {spawned*GanadoPrefab.MobType.PowerLevel:F2} outdoor power, remaining {manager.currentMaxOutsidePower-manager.currentOutsideEnemyPowerNoDeaths:F2}.{diagnosis}");
 }
 public static void BeginSelection(RoundManager manager)=>Register(manager.currentLevel);
}

[HarmonyLib.HarmonyPatch(typeof(RoundManager),"LoadNewLevel")]
internal static class GanadoNightLevel {
 [HarmonyLib.HarmonyPostfix] private static void Postfix(RoundManager __instance){
  SpawnEcology.Clear();GanadoThemes.Clear();ColmillosSpawns.Clear();IndoorEnemySpawns.Clear();
  // Counters are zeroed before Register runs, so its eligibility check starts from no mob spawned
  // this level.
  ChainsawSpawns.Clear();GanadoPrefab.MobType.numberSpawned=0;
  GanadoPrefab.TypeFor(GanadoPool.IndoorParasite).numberSpawned=0;
  SpawnEcology.Register(__instance.currentLevel);
 }
}
[HarmonyLib.HarmonyPatch(typeof(RoundManager),"PredictAllOutsideEnemies")]
internal static class GanadoNightPredict {
 [HarmonyLib.HarmonyPrefix] private static void Prefix(RoundManager __instance)=>
  SpawnEcology.Register(__instance.currentLevel);
}
[HarmonyLib.HarmonyPatch(typeof(RoundManager),"SpawnRandomOutsideEnemy")]
internal static class GanadoNightSelect {
 [HarmonyLib.HarmonyPrefix] private static void Prefix(RoundManager __instance,out int __state){
  SpawnEcology.BeginSelection(__instance);__state=GanadoPrefab.MobType.numberSpawned;
 }
 [HarmonyLib.HarmonyPostfix] private static void Postfix(RoundManager __instance,int __state)=>
  SpawnEcology.ReportMobSelection(__instance,__state);
}
