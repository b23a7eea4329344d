// Stand-in for the game's items and map objects: held items and flashlights, the stun grenade, the landmine explosion, doors and ladders.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Battery { public float charge = 1; }

public class GrabbableObject : NetworkBehaviour {
	public PlayerControllerB playerHeldBy;
	public bool isBeingUsed;
	public Battery insertedBattery;
}

public class FlashlightItem : GrabbableObject {
	public Light flashlightBulb;
	public bool usingPlayerHelmetLight;
}

public class StunGrenadeItem : GrabbableObject {
	// Stuns every living enemy within 12 m of the blast for the given time, credited to the thrower.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static void StunExplosion(Vector3 explosionPosition, bool effect, float flashSeverityMultiplier, float enemyStunTime, float flashSeverityDistanceRolloff = 1, bool isHeldItem = false, PlayerControllerB playerHeldBy = null, PlayerControllerB playerThrownBy = null) {
		if (enemyStunTime <= 0) return;
		foreach (var enemy in Object.FindObjectsOfType<EnemyAI>())
			if (!enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, explosionPosition) < 12) enemy.SetEnemyStunned(true, enemyStunTime, playerThrownBy);
	}
}

public class Landmine : MonoBehaviour {
	public AudioClip mineDetonate;
	// Kills players within killRange; within damageRange deals nonLethalDamage falling off linearly with distance.
	public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1, float damageRange = 1, int nonLethalDamage = 50, float physicsForce = 0, GameObject overridePrefab = null, bool goThroughCar = false) {
		var round = StartOfRound.Instance;
		var prefab = overridePrefab != null ? overridePrefab : round != null ? round.explosionPrefab : null;
		// The effect the game shows, as a line: where and when.
		if (spawnExplosionEffect) System.Console.WriteLine(System.FormattableString.Invariant($"[Explosion] {explosionPosition} at {Time.time:0.00} s"));
		if (spawnExplosionEffect && prefab != null) Object.Destroy(Object.Instantiate(prefab, explosionPosition, Quaternion.identity), 5);
		if (round == null) return;
		foreach (var player in round.allPlayerScripts) {
			if (player == null || player.isPlayerDead || !player.isPlayerControlled) continue;
			Vector3 away = player.transform.position - explosionPosition; float distance = away.magnitude;
			if (distance < killRange) player.KillPlayer(away.normalized * physicsForce, true, CauseOfDeath.Blast);
			else if (distance < damageRange) player.DamagePlayer(Mathf.Max(1, Mathf.RoundToInt(nonLethalDamage * (1 - distance / damageRange))), true, true, CauseOfDeath.Blast, 0, false, away.normalized * physicsForce);
		}
	}
}

public class DoorLock : NetworkBehaviour {
	public bool isLocked;
	bool isDoorOpened;
	float enemyDoorMeter;
	// Opens the door: it no longer blocks, so its solid colliders are switched off.
	public void OpenDoorAsEnemyServerRpc() {
		isDoorOpened = true;
		foreach (var collider in GetComponentsInChildren<Collider>()) if (!collider.isTrigger) collider.enabled = false;
	}
}

public class AnimatedObjectTrigger : MonoBehaviour {
	public bool boolValue;
	public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false) => boolValue = overrideBool ? !setBoolFalse : !boolValue;
}

public class InteractTrigger : MonoBehaviour {
	public bool isLadder, interactable = true, usingLadder;
	public Transform bottomOfLadderPosition, topOfLadderPosition, ladderHorizontalPosition, ladderPlayerPositionNode;
	[MethodImpl(MethodImplOptions.NoInlining)] void OnEnable() => usingLadder = false;
	[MethodImpl(MethodImplOptions.NoInlining)] void Start() {}
	[MethodImpl(MethodImplOptions.NoInlining)] void OnDestroy() => usingLadder = false;
}
