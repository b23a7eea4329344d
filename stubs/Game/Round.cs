// Stand-in for the game's round: levels, the enemy spawner and its power, the ship, the day clock, the network manager and the HUD.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum DayMode { Dawn, Noon, Sundown, Midnight }

public class FootstepSurface { public AudioClip[] clips; }

public class SelectableLevel : ScriptableObject {
	public string sceneName, riskLevel;
	public bool spawnEnemiesAndScrap = true;
	public int maxOutsideEnemyPowerCount, maxEnemyPowerCount;
	public List<SpawnableEnemyWithRarity> OutsideEnemies = new(), Enemies = new();
}

public class RoundManager : NetworkBehaviour {
	public static RoundManager Instance;
	public SelectableLevel currentLevel;
	public List<EnemyAI> SpawnedEnemies = new();
	public List<EnemyType> predictedOutsideEnemies = new();
	public float currentEnemyPower, currentEnemyPowerNoDeaths, currentOutsideEnemyPower, currentOutsideEnemyPowerNoDeaths, currentMaxOutsidePower, currentMaxInsidePower;
	public GameObject[] outsideAINodes = Array.Empty<GameObject>(), insideAINodes = Array.Empty<GameObject>();
	public GameObject mapPropsContainer;
	public bool dungeonIsGenerating;
	public int numberOfEnemiesInScene;
	public System.Random random = new(0);
	int seed;
	const int hoursInDay = 18;
	void Awake() => Instance = this;
	/// <summary>
	/// No interior or scrap is generated from the seed, as the game's LoadNewLevel does. Here the
	/// level's counters and power are only reset and its AI nodes gathered by tag.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void LoadNewLevel(int randomSeed, SelectableLevel newLevel) {
		currentLevel = newLevel; seed = randomSeed; random = new System.Random(randomSeed);
		SpawnedEnemies.Clear(); numberOfEnemiesInScene = 0;
		currentEnemyPower = currentEnemyPowerNoDeaths = currentOutsideEnemyPower = currentOutsideEnemyPowerNoDeaths = 0;
		currentMaxOutsidePower = newLevel.maxOutsideEnemyPowerCount; currentMaxInsidePower = newLevel.maxEnemyPowerCount;
		foreach (var entry in newLevel.OutsideEnemies.Concat(newLevel.Enemies)) if (entry.enemyType != null) entry.enemyType.numberSpawned = 0;
		outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode"); insideAINodes = GameObject.FindGameObjectsWithTag("AINode");
		if (mapPropsContainer == null) mapPropsContainer = new GameObject("Map props container");
	}
	// Rolls the day's outdoor picks hour by hour on a stream of its own, spending power as the spawner would.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void PredictAllOutsideEnemies() {
		predictedOutsideEnemies.Clear();
		if (currentLevel == null) return;
		var roll = new System.Random(seed + 1); float spent = 0;
		for (int hour = 0; hour < hoursInDay; hour++) {
			var type = Pick(currentLevel.OutsideEnemies, currentMaxOutsidePower - spent, (float)hour / hoursInDay, true, roll);
			if (type == null) continue;
			predictedOutsideEnemies.Add(type); spent += type.PowerLevel * Math.Max(1, type.spawnInGroupsOf);
		}
	}
	[MethodImpl(MethodImplOptions.NoInlining)]
	public GameObject SpawnRandomOutsideEnemy(GameObject[] spawnPoints, float timeUpToCurrentHour) => Spawn(currentLevel?.OutsideEnemies, spawnPoints, timeUpToCurrentHour, true);
	[MethodImpl(MethodImplOptions.NoInlining)]
	public GameObject SpawnInsideEnemy() => Spawn(currentLevel?.Enemies, insideAINodes, TimeOfDay.Instance != null ? TimeOfDay.Instance.normalizedTimeOfDay : 0, false);
	// Weight: rarity, times the time-of-day curve and the falloff by count; nothing for disabled, full, unaffordable, or (outdoors) night types by day.
	EnemyType Pick(List<SpawnableEnemyWithRarity> list, float free, float time, bool outside, System.Random roll) {
		bool day = TimeOfDay.Instance != null && TimeOfDay.Instance.GetDayPhase(time) < DayMode.Sundown;
		int[] weights = list.Select(e => {
			var t = e.enemyType;
			if (t == null || t.enemyPrefab == null || t.spawningDisabled || e.rarity <= 0 || t.numberSpawned >= t.MaxCount || t.PowerLevel > free || outside && day && !t.isDaytimeEnemy) return 0;
			float w = e.rarity * (t.probabilityCurve != null ? t.probabilityCurve.Evaluate(time) : 1);
			if (t.useNumberSpawnedFalloff && t.numberSpawnedFalloff != null) w *= t.numberSpawnedFalloff.Evaluate(t.numberSpawned / 10f);
			return Math.Max(0, (int)(w * 100));
		}).ToArray();
		int total = weights.Sum();
		if (total <= 0) return null;
		int pick = roll.Next(total);
		for (int i = 0; i < weights.Length; i++) if ((pick -= weights[i]) < 0) return list[i].enemyType;
		return null;
	}
	// Spawns a group of the picked type around one node while its power lasts; returns the first.
	GameObject Spawn(List<SpawnableEnemyWithRarity> list, GameObject[] points, float time, bool outside) {
		if (list == null || points == null || points.Length == 0) return null;
		float Free() => outside ? currentMaxOutsidePower - currentOutsideEnemyPowerNoDeaths : currentMaxInsidePower - currentEnemyPowerNoDeaths;
		var type = Pick(list, Free(), time, outside, random);
		if (type == null) return null;
		Vector3 at = points[random.Next(points.Length)].transform.position;
		GameObject first = null;
		for (int i = 0; i < Math.Max(1, type.spawnInGroupsOf) && Free() >= type.PowerLevel; i++) {
			var spawned = UnityEngine.Object.Instantiate(type.enemyPrefab, at + Quaternion.Euler(0, 137.5f * i, 0) * Vector3.forward * Mathf.Sqrt(i) * 1.5f, Quaternion.Euler(0, random.Next(360), 0));
			var enemy = spawned.GetComponent<EnemyAI>();
			enemy.enemyType = type; enemy.isOutside = outside;
			spawned.GetComponent<NetworkObject>().Spawn(true);
			SpawnedEnemies.Add(enemy); type.numberSpawned++;
			if (outside) { currentOutsideEnemyPower += type.PowerLevel; currentOutsideEnemyPowerNoDeaths += type.PowerLevel; }
			else { currentEnemyPower += type.PowerLevel; currentEnemyPowerNoDeaths += type.PowerLevel; }
			first ??= spawned;
		}
		return first;
	}
}

public class StartOfRound : NetworkBehaviour {
	public static StartOfRound Instance;
	public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
	public Collider shipBounds, shipInnerRoomBounds;
	public Transform middleOfShipNode, shipDoorNode;
	public bool shipHasLanded, inShipPhase = true, shipIsLeaving;
	public int randomMapSeed, collidersAndRoomMaskAndDefault = 1 | 1 << 8 | 1 << 11; // layers Default, Room (8) and Colliders (11)
	public SelectableLevel currentLevel;
	public GameObject explosionPrefab;
	public FootstepSurface[] footstepSurfaces = Array.Empty<FootstepSurface>();
	// The ship prefab's parts around this object: its middle, its door 7 m behind, the hull and the inner room as trigger boxes.
	void Awake() {
		Instance = this;
		middleOfShipNode = Part("Middle of ship", Vector3.zero).transform; shipDoorNode = Part("Ship door", new Vector3(0, 0, -7)).transform;
		shipBounds = Box("Ship bounds", new Vector3(0, 3, 0), new Vector3(14, 8, 24)); shipInnerRoomBounds = Box("Ship inner room", new Vector3(0, 2, 0), new Vector3(8, 4, 13));
	}
	GameObject Part(string name, Vector3 at) { var part = new GameObject(name); part.transform.SetParent(transform, false); part.transform.localPosition = at; return part; }
	BoxCollider Box(string name, Vector3 at, Vector3 size) { var box = Part(name, at).AddComponent<BoxCollider>(); box.size = size; box.isTrigger = true; return box; }
	// Lands on a level: the round loads it with the seed and predicts its outdoor enemies; the day starts.
	public void Land(SelectableLevel level, int seed) {
		currentLevel = level; randomMapSeed = seed; inShipPhase = shipIsLeaving = false;
		RoundManager.Instance.LoadNewLevel(seed, level); RoundManager.Instance.PredictAllOutsideEnemies();
		if (TimeOfDay.Instance != null) TimeOfDay.Instance.normalizedTimeOfDay = 0;
		shipHasLanded = true;
	}
	// The ship leaves when the day is over.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Update() {
		if (shipHasLanded && !shipIsLeaving && TimeOfDay.Instance != null && TimeOfDay.Instance.normalizedTimeOfDay >= 1) shipIsLeaving = true;
	}
}

public class TimeOfDay : MonoBehaviour {
	public static TimeOfDay Instance;
	public float normalizedTimeOfDay, lengthOfDay = 720;
	static readonly float[] phaseEnds = { .25f, .63f, .9f };
	void Awake() => Instance = this;
	void Update() {
		var round = StartOfRound.Instance;
		if (round != null && round.shipHasLanded && !round.shipIsLeaving) normalizedTimeOfDay = Mathf.Min(1, normalizedTimeOfDay + Time.deltaTime / lengthOfDay);
	}
	public DayMode GetDayPhase(float time) { int phase = 0; while (phase < phaseEnds.Length && time >= phaseEnds[phase]) phase++; return (DayMode)phase; }
}

public class GameNetworkManager : MonoBehaviour {
	public static GameNetworkManager Instance;
	public PlayerControllerB localPlayerController;
	void Awake() => Instance = this;
}

public class HUDManager : MonoBehaviour {
	public static HUDManager Instance;
	void Awake() => Instance = this;
	/// <summary>
	/// This only writes the tip to the console and ignores useSave and prefsKey. The game shows the
	/// tip on its HUD, and with useSave it records prefsKey so the tip is not shown again.
	/// </summary>
	public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") => Console.WriteLine($"[Tip{(isWarning ? " warning" : "")}] {headerText}: {bodyText}");
}

public class QuickMenuManager : MonoBehaviour { public bool isMenuOpen; }
