namespace RE4Ganados;

using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

/// <summary>One enemy type and network prefab per pool, and the spawn calls that put a Ganado on the network.</summary>
public static class GanadoPrefab
{
    private static readonly Dictionary<GanadoPool,EnemyType> types=new();
    private static GameObject templates;
    private static NetworkManager registered;
    public static EnemyType MobType=>TypeFor(GanadoPool.Mob);
    /// <summary>
    /// Both sisters share Bella's type, so the native spawner and the callers count the pair
    /// together. A type whose prefab was destroyed is built again.
    /// </summary>
    public static EnemyType TypeFor(GanadoPool pool)
    {
        if(pool==GanadoPool.BellaSecond)pool=GanadoPool.Bella;
        if(!types.TryGetValue(pool,out var type)||type==null||type.enemyPrefab==null)types[pool]=type=Create(pool);
        return type;
    }
    private static EnemyType Create(GanadoPool pool)
    {
        var type=ScriptableObject.CreateInstance<EnemyType>();type.name=type.enemyName="RE4 "+pool;
        // PowerLevel is per member: a mob of 16 costs SpawnRules.MobPower and a Bella or Colmillos
        // pair twice the member power. Indoor maxima are set by IndoorEnemySpawns.
        type.PowerLevel=SpawnRules.Power(pool);
        type.isOutsideEnemy=pool is not (GanadoPool.IndoorParasite or GanadoPool.Regenerator or GanadoPool.Armadura or GanadoPool.Garrador or GanadoPool.Facility);
        type.spawnInGroupsOf=pool==GanadoPool.Mob?SpawnRules.MobSize:pool is GanadoPool.Bella or GanadoPool.Colmillos?ColmillosRules.PairSize:1;
        type.MaxCount=type.spawnInGroupsOf;type.probabilityCurve=AnimationCurve.Linear(0,1,1,1);
        type.canBeStunned=true;type.stunTimeMultiplier=type.normalizedTimeInDayToLeave=1;
        // Templates sit under an inactive holder, so they never run, while their clones start
        // active at the root.
        if(templates==null){templates=new GameObject("RE4 Ganado prefabs");templates.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(templates);}
        var prefab=new GameObject(type.enemyName);prefab.transform.SetParent(templates.transform,false);
        prefab.AddComponent<NetworkObject>();prefab.AddComponent<NavMeshAgent>();
        var enemy=prefab.AddComponent<GanadoEnemy>();enemy.Pool=pool;enemy.enemyType=type;type.enemyPrefab=prefab;return type;
    }
    /// <summary>
    /// Runs every tick; a new network manager gets every prefab once, so clients can build what the
    /// host spawns.
    /// </summary>
    public static void Register(NetworkManager network)
    {
        if(registered==network)return;registered=network;
        foreach(var type in Enum.GetValues<GanadoPool>().Select(TypeFor).Distinct())network.AddNetworkPrefab(type.enemyPrefab);
    }
    public static GameObject Spawn(Vector3 point,float yaw,GanadoPool pool)=>Make(point,yaw,pool,null).gameObject;
    /// <summary>A Ganado that starts with the attached form out, or a crawler for the crawler form.</summary>
    public static GanadoEnemy SpawnPlaga(Vector3 point,float yaw,PlagaForm form)=>
        Make(point,yaw,form==PlagaForm.Crawler?GanadoPool.Parasite:GanadoPool.Night,e=>e.InitialPlaga=form);
    /// <summary>The loadout is a hatchet, marked assigned, so no dynamite or chainsaw keeps the form in.</summary>
    public static GanadoEnemy SpawnTest(Vector3 point,float yaw,PlagaForm form)=>Make(point,yaw,GanadoPool.Night,e=>{e.TestPlaga=form;e.Loadout=VillageWeapon.Hatchet;e.LoadoutAssigned=true;});
    public static GanadoEnemy SpawnChainsaw(Vector3 point,float yaw,GanadoPool pool)=>Make(point,yaw,pool,null);
    public static GanadoEnemy SpawnRegeneratorTest(Vector3 point,float yaw,bool ironMaiden)=>Make(point,yaw,GanadoPool.Regenerator,e=>e.TestIronMaiden=ironMaiden);
    /// <summary>The loadout is marked assigned, so registration keeps the asked faction and weapon.</summary>
    public static GanadoEnemy SpawnFactionTest(Vector3 point,float yaw,GanadoFaction faction,VillageWeapon weapon)=>
        Make(point,yaw,GanadoPool.Night,e=>{e.Faction=faction;e.Loadout=weapon;e.LoadoutAssigned=true;});
    /// <summary>
    /// Fields are set before the network spawn, because OnNetworkSpawn registers the enemy at once.
    /// </summary>
    private static GanadoEnemy Make(Vector3 point,float yaw,GanadoPool pool,Action<GanadoEnemy> set)
    {
        var enemy=UnityEngine.Object.Instantiate(TypeFor(pool).enemyPrefab,point,Quaternion.Euler(0f,yaw,0f)).GetComponent<GanadoEnemy>();
        enemy.Pool=pool;set?.Invoke(enemy);enemy.GetComponent<NetworkObject>().Spawn(true);return enemy;
    }
}
