// Stand-in for the game's player controller (GameNetcodeStuff.PlayerControllerB) and its causes of death: health, flags, movement from input.
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Unknown, Bludgeoning, Gunshots, Mauling, Strangulation, Blast }

namespace GameNetcodeStuff {
public class PlayerControllerB : NetworkBehaviour {
	public int health = 100;
	public bool isPlayerDead, isPlayerControlled = true, isInHangarShipRoom, isInsideFactory, isClimbingLadder, isCrouching, isSprinting;
	public bool inSpecialInteractAnimation, inTerminalMenu, inVehicleAnimation, isTypingChat;
	public ulong actualClientId;
	public Camera gameplayCamera;
	public Transform thisPlayerBody;
	public CharacterController thisController;
	public Vector2 moveInputVector;
	public QuickMenuManager quickMenuManager;
	public TextMeshProUGUI cursorTip;
	public Light helmetLight;
	public CauseOfDeath causeOfDeath;
	// The prefab's parts: the Player layer (3, outside collidersAndRoomMaskAndDefault), body, controller, an eye-height camera, a helmet spot light and the menu.
	void Awake() {
		gameObject.layer = 3; thisPlayerBody = transform; thisController = GetComponent<CharacterController>() ?? gameObject.AddComponent<CharacterController>(); thisController.center = Vector3.up;
		var eye = new GameObject("Camera"); eye.transform.SetParent(transform, false); eye.transform.localPosition = new Vector3(0, 1.6f, 0);
		gameplayCamera = eye.AddComponent<Camera>(); helmetLight = eye.AddComponent<Light>(); helmetLight.type = LightType.Spot; helmetLight.enabled = false;
		quickMenuManager = gameObject.AddComponent<QuickMenuManager>();
	}
	void Update() {
		if (isPlayerDead || !isPlayerControlled || inSpecialInteractAnimation || inTerminalMenu || isTypingChat || moveInputVector.magnitude == 0) return;
		float speed = isCrouching ? 2f : isSprinting ? 9f : 4.5f;
		thisController.Move(thisPlayerBody.TransformDirection(new Vector3(moveInputVector.x, 0, moveInputVector.y)) * speed * Time.deltaTime);
	}
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void LateUpdate() {
		var round = StartOfRound.Instance;
		isInHangarShipRoom = round != null && round.shipInnerRoomBounds != null && round.shipInnerRoomBounds.bounds.Contains(transform.position);
	}
	public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default) {
		if (isPlayerDead || !isPlayerControlled) return;
		health -= damageNumber;
		if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
	}
	public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default) {
		if (isPlayerDead) return;
		isPlayerDead = true; health = 0; this.causeOfDeath = causeOfDeath;
	}
}
}
