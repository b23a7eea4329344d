// Stand-in for the game's player controller (GameNetcodeStuff.PlayerControllerB) and its causes of death: health, flags, movement from input, sync between peers.
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Collections;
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
	// The prefab's parts: the Player layer (3, outside collidersAndRoomMaskAndDefault), body, controller, an eye-height camera, a helmet spot light, the cursor tip and the menu.
	void Awake() {
		gameObject.layer = 3; thisPlayerBody = transform; thisController = GetComponent<CharacterController>() ?? gameObject.AddComponent<CharacterController>(); thisController.center = Vector3.up;
		var eye = new GameObject("Camera"); eye.transform.SetParent(transform, false); eye.transform.localPosition = new Vector3(0, 1.6f, 0);
		gameplayCamera = eye.AddComponent<Camera>(); helmetLight = eye.AddComponent<Light>(); helmetLight.type = LightType.Spot; helmetLight.enabled = false; cursorTip = eye.AddComponent<TextMeshProUGUI>();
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
		Share();
	}
	// The game keeps players in step: each frame a client sends its own player to the host, the host every player to the clients that do not own it.
	const string Sync = "PlayerControllerB.Sync";
	void Start() { if (NetworkManager != null) NetworkManager.CustomMessagingManager.RegisterNamedMessageHandler(Sync, Apply); }
	void Share() {
		var net = NetworkManager;
		if (net == null || !net.IsListening || !IsOwner && !net.IsServer) return;
		using var w = new FastBufferWriter(29, Allocator.Temp);
		w.WriteValueSafe(actualClientId); w.WriteValueSafe(transform.position); w.WriteValueSafe(transform.eulerAngles.y); w.WriteValueSafe(health);
		w.WriteValueSafe((byte)((isPlayerDead ? 1 : 0) | (isPlayerControlled ? 2 : 0) | (isInsideFactory ? 4 : 0) | (inSpecialInteractAnimation ? 8 : 0) | (isCrouching ? 16 : 0) | (isSprinting ? 32 : 0)));
		foreach (ulong id in net.ConnectedClientsIds)
			if (id != net.LocalClientId && id != actualClientId && (net.IsServer || id == NetworkManager.ServerClientId)) net.CustomMessagingManager.SendNamedMessage(Sync, id, w, NetworkDelivery.UnreliableSequenced);
	}
	// Applies a peer's player: the host takes a client's own player only from that client.
	static void Apply(ulong sender, FastBufferReader r) {
		r.ReadValueSafe(out ulong id); r.ReadValueSafe(out Vector3 at); r.ReadValueSafe(out float yaw); r.ReadValueSafe(out int hp); r.ReadValueSafe(out byte flags);
		var p = StartOfRound.Instance?.allPlayerScripts.FirstOrDefault(p => p != null && p.actualClientId == id && !p.IsOwner && (sender == NetworkManager.ServerClientId || sender == id));
		if (p == null) return;
		p.transform.SetPositionAndRotation(at, Quaternion.Euler(0, yaw, 0)); p.health = hp;
		p.isPlayerDead = (flags & 1) != 0; p.isPlayerControlled = (flags & 2) != 0; p.isInsideFactory = (flags & 4) != 0; p.inSpecialInteractAnimation = (flags & 8) != 0; p.isCrouching = (flags & 16) != 0; p.isSprinting = (flags & 32) != 0;
	}
	/// <summary>
	/// hasDamageSFX and callRPC are ignored here. The game plays the hurt sound and sends the
	/// damage to the other peers through them.
	/// </summary>
	public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default) {
		if (isPlayerDead || !isPlayerControlled) return;
		health -= damageNumber;
		if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
	}
	/// <summary>
	/// This only marks the player dead, sets health to zero and records the cause, and spawnBody is
	/// ignored. The game's KillPlayer also drops held items and, with spawnBody, leaves a body.
	/// </summary>
	public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default) {
		if (isPlayerDead) return;
		isPlayerDead = true; health = 0; this.causeOfDeath = causeOfDeath;
	}
}
}
