/*
 * Network enemy whose hits, noises, registration and despawn are forwarded to Plugin.Instance. Its
 * own Update only counts down stun invincibility, and its AI interval and collision hooks do
 * nothing. It keeps the base stun and kill fields in step so the rest of the game sees a stunned
 * or dead enemy.
 */
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace RE4Ganados;

public sealed class GanadoEnemy : EnemyAI {
	static readonly MethodInfo releasePower = AccessTools.Method(typeof(EnemyAI),"SubtractFromPowerLevel");
	public GanadoFaction Faction;
	internal bool IronMaiden;
	internal bool? TestIronMaiden;
	public GanadoPool Pool;
	internal bool IndoorTest;
	internal PlayerControllerB ParasiteVictim,ParasiteOwner;
	internal PlagaForm TestPlaga,InitialPlaga;
	public VillageWeapon Loadout;
	public bool LoadoutAssigned;
	bool started;
	public override void OnNetworkSpawn() {
		base.OnNetworkSpawn();
		Plugin.Instance.Register(this);
	}
	public override void OnNetworkDespawn() {
		Plugin.Instance?.EnemyDespawned(NetworkObjectId);
		base.OnNetworkDespawn();
	}
	public override void Start() {
		// The started flag makes setup run once even if Start is called again.
		if (started) return;
		started = true;
		DawnCompat.Ensure(Pool,enemyType);
		// The index is taken from the scene count before base.Start runs.
		thisEnemyIndex = RoundManager.Instance.numberOfEnemiesInScene;
		base.Start();
		Plugin.Instance.Register(this);
	}
	/// <summary>
	/// Counts down without calling the base Update, and stops at -1 so the check in SetEnemyStunned
	/// sees it as expired.
	/// </summary>
	public override void Update() => postStunInvincibilityTimer = Mathf.Max(-1, postStunInvincibilityTimer-Time.deltaTime);
	public override void DoAIInterval() {}
	public override void OnCollideWithPlayer(Collider other) {}
	public override void HitEnemy(int force=1, PlayerControllerB playerWhoHit=null, bool playHitSFX=false, int hitID=-1)
		=> Plugin.Instance.Hit(this,force,playerWhoHit);
	public override void DetectNoise(Vector3 noisePosition,float noiseLoudness,int timesPlayedInOneSpot=0,int noiseID=0)
		=> Plugin.Instance.Noise(this,noisePosition,noiseLoudness);
	public override void SetEnemyStunned(bool setToStunned,float setToStunTime=1,PlayerControllerB setStunnedByPlayer=null) {
		if (isEnemyDead||!enemyType.canBeStunned) return;
		if (setToStunned) {
			// Each stun starts 0.5 s of invincibility, so a second stun within that time is
			// ignored.
			if (postStunInvincibilityTimer >= 0) return;
			stunnedByPlayer = setStunnedByPlayer;
			postStunInvincibilityTimer = .5f;
			stunNormalizedTimer = setToStunTime;
		} else {
			stunnedByPlayer = null;
			if (stunNormalizedTimer > 0) stunNormalizedTimer = 0;
		}
	}
	public override void KillEnemy(bool destroy=false) {
		// SubtractFromPowerLevel is called by reflection, and only on the server.
		if (IsServer && RoundManager.Instance != null) releasePower.Invoke(this,null);
		// The network object is despawned only by a spawned server; in every other case the enemy
		// is marked dead and its agent is stopped in place.
		if (destroy&&IsServer&&IsSpawned) thisNetworkObject.Despawn();
		else {
			isEnemyDead = true;
			if (agent != null && agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
		}
	}
}
