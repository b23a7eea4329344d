// Stand-in for the game's enemy base (EnemyAI), enemy types, hit detection and the native enemies src looks for.
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType : ScriptableObject {
	public string enemyName;
	public GameObject enemyPrefab;
	public float PowerLevel = 1, stunTimeMultiplier = 1, normalizedTimeInDayToLeave = 1;
	public int MaxCount = 1, numberSpawned, spawnInGroupsOf = 1;
	public bool spawningDisabled, isDaytimeEnemy, isOutsideEnemy, canBeStunned = true, useNumberSpawnedFalloff;
	public AnimationCurve probabilityCurve, numberSpawnedFalloff;
}

public class SpawnableEnemyWithRarity {
	public EnemyType enemyType;
	public int rarity;
	public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity) { this.enemyType = enemyType; this.rarity = rarity; }
}

public class AISearchRoutine { public bool inProgress; }

public interface IHittable { bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1); }

public class EnemyAI : NetworkBehaviour {
	public EnemyType enemyType;
	public NavMeshAgent agent;
	public NetworkObject thisNetworkObject;
	public int enemyHP = 3, thisEnemyIndex, stunnedIndefinitely;
	public bool isEnemyDead, isOutside, inSpecialAnimation, isInsidePlayerShip, moveTowardsDestination = true, movingTowardsTargetPlayer, ventAnimationFinished, useSecondaryAudiosOnAnimatedObjects;
	public float stunNormalizedTimer, postStunInvincibilityTimer, exitVentAnimationTime = 1, openDoorSpeedMultiplier = 1;
	public PlayerControllerB stunnedByPlayer;
	public Animator creatureAnimator;
	public GameObject[] allAINodes;
	public MeshRenderer[] meshRenderers;
	public SkinnedMeshRenderer[] skinnedMeshRenderers;
	public AISearchRoutine currentSearch;
	float aiInterval;
	bool removedPowerLevel;
	public virtual void Start() {
		agent = GetComponentInChildren<NavMeshAgent>(); thisNetworkObject = NetworkObject;
		if (RoundManager.Instance != null) thisEnemyIndex = RoundManager.Instance.numberOfEnemiesInScene++;
		if (NetworkManager != null && NetworkManager.IsServer) NetworkManager.CustomMessagingManager.RegisterNamedMessageHandler(HitMessage, OnHit);
	}
	// Counts the stun down (scaled by the type's multiplier) and runs the AI every 0.2 s on the server.
	public virtual void Update() {
		if (stunNormalizedTimer > 0) stunNormalizedTimer -= Time.deltaTime / Mathf.Max(.1f, enemyType != null ? enemyType.stunTimeMultiplier : 1);
		else stunnedByPlayer = null;
		postStunInvincibilityTimer -= Time.deltaTime;
		if (isEnemyDead || !IsServer || (aiInterval -= Time.deltaTime) > 0) return;
		aiInterval = .2f; DoAIInterval();
	}
	public virtual void DoAIInterval() {}
	public virtual void OnCollideWithPlayer(Collider other) {}
	public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) {}
	/// <summary>
	/// The stub's base HitEnemy subtracts force from enemyHP and kills the enemy at zero on its
	/// owner. The game's base EnemyAI.HitEnemy only plays hit sounds and leaves health to each
	/// enemy's override.
	/// </summary>
	public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
		if (isEnemyDead) return;
		enemyHP -= force;
		if (enemyHP <= 0) KillEnemyOnOwnerClient();
	}
	// The game runs a hit on every peer: a client's hit also goes to the host, which runs the enemy.
	const string HitMessage = "EnemyAI.Hit";
	public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
		HitEnemy(force, playerWhoHit, playHitSFX, hitID);
		var net = NetworkManager;
		if (net == null || !net.IsListening || net.IsServer || !IsSpawned) return;
		using var w = new FastBufferWriter(16, Allocator.Temp);
		w.WriteValueSafe(NetworkObjectId); w.WriteValueSafe(force); w.WriteValueSafe(hitID);
		net.CustomMessagingManager.SendNamedMessage(HitMessage, NetworkManager.ServerClientId, w);
	}
	static void OnHit(ulong sender, FastBufferReader r) {
		r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int force); r.ReadValueSafe(out int hitID);
		if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var o) && o.GetComponent<EnemyAI>() is EnemyAI enemy)
			enemy.HitEnemy(force, StartOfRound.Instance?.allPlayerScripts.FirstOrDefault(p => p != null && p.actualClientId == sender), true, hitID);
	}
	public void KillEnemyOnOwnerClient(bool overrideDestroy = false) { if (IsOwner) KillEnemy(overrideDestroy); }
	public virtual void KillEnemy(bool destroy = false) {
		if (IsServer) SubtractFromPowerLevel();
		isEnemyDead = true;
		if (destroy && IsServer && IsSpawned) thisNetworkObject.Despawn();
	}
	public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1, PlayerControllerB setStunnedByPlayer = null) {
		if (isEnemyDead || enemyType == null || !enemyType.canBeStunned) return;
		if (!setToStunned) { stunNormalizedTimer = 0; stunnedByPlayer = null; return; }
		if (postStunInvincibilityTimer > 0) return;
		stunNormalizedTimer = setToStunTime; stunnedByPlayer = setStunnedByPlayer; postStunInvincibilityTimer = .5f;
	}
	public void StopSearch(AISearchRoutine search, bool clear = true) {
		if (search == null) return;
		search.inProgress = false;
		if (clear && currentSearch == search) currentSearch = null;
	}
	// An enemy that leaves the round gives its power back to the side it counted against, once.
	void SubtractFromPowerLevel() {
		var round = RoundManager.Instance;
		if (removedPowerLevel || round == null || enemyType == null) return;
		removedPowerLevel = true;
		if (isOutside) round.currentOutsideEnemyPower = Mathf.Max(0, round.currentOutsideEnemyPower - enemyType.PowerLevel);
		else round.currentEnemyPower = Mathf.Max(0, round.currentEnemyPower - enemyType.PowerLevel);
	}
}

public class EnemyAICollisionDetect : MonoBehaviour, IHittable {
	public EnemyAI mainScript;
	public bool canCollideWithEnemies, alwaysAllowHitting;
	public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
		if (mainScript == null || mainScript.isEnemyDead && !alwaysAllowHitting) return false;
		mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
		return true;
	}
}

public class CentipedeAI : EnemyAI { public PlayerControllerB clingingToPlayer; }
public class FlowerSnakeEnemy : EnemyAI { public PlayerControllerB clingingToPlayer; }
public class ForestGiantAI : EnemyAI {}

public class ScanNodeProperties : MonoBehaviour {
	public string headerText, subText;
	public int nodeType, creatureScanID, minRange, maxRange, scrapValue;
	public bool requiresLineOfSight;
}
