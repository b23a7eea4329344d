/*
 * Manages a ganado's weapon model: holding it in the hand, dropping it, throwing it, its lit
 * effects, and player hit tests. The constructor records the hand pose and the mesh's visible
 * bounds. Present then either reparents the model to the hand or places it in the world, flying
 * along OriginalAxe's trajectory or resting on the ground. Contact tests the model's current pose
 * against one player.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace RE4Ganados;

public sealed class GanadoWeapon {
	readonly Transform hand;
	readonly Vector3 heldPosition,heldScale,flightCenter;
	readonly Quaternion heldRotation;
	readonly Vector3[] visiblePoints;
	readonly FactionFlail flail;
	readonly VillageWeapon kind;
	readonly GameObject flame;
	readonly BoxCollider bombHitbox;
	public readonly GameObject Root;
	public Vector3 ReleasePoint => Root.transform.TransformPoint(flightCenter);
	public GanadoWeapon(Re4Rig rig, VillageWeapon kind = VillageWeapon.Hatchet) {
		this.kind = kind;
		Root = Assets.Weapon(rig,kind);
		if (kind == VillageWeapon.Flail) flail = new FactionFlail(Root.GetComponent<Re4Rig>(),rig);
		hand = Root.transform.parent;
		heldPosition = Root.transform.localPosition;
		heldRotation = Root.transform.localRotation;
		heldScale = Root.transform.localScale;
		var mesh = Root.GetComponent<SkinnedMeshRenderer>().sharedMesh;
		Vector3[] points = mesh.vertices;
		// Only vertices used by triangles count, so unused vertices do not widen the bounds or
		// change the resting height.
		visiblePoints = mesh.triangles.Distinct().Select(i=>points[i]).ToArray();
		var bounds = new Bounds(visiblePoints[0],Vector3.zero);
		foreach (var point in visiblePoints) bounds.Encapsulate(point);
		// The centre of the visible bounds is the point that flight prediction moves and the
		// release point reports.
		flightCenter = bounds.center;
		if (kind == VillageWeapon.Dynamite) {
			bombHitbox = Root.AddComponent<BoxCollider>();
			bombHitbox!.isTrigger = true;
			bombHitbox.center = bounds.center;
			bombHitbox.size = bounds.size + Vector3.one*0.03f;
			Root.AddComponent<GanadoWeaponHit>().Enemy = rig.GetComponentInParent<GanadoEnemy>();
			// The bomb trigger starts disabled; Present turns it on only while lit and not lost.
			bombHitbox.enabled = false;
		}
		// Torch flames pass true here, while dynamite flames pass false and are shown only while
		// lit.
		if (kind is VillageWeapon.Torch or VillageWeapon.Dynamite) flame = VillageFlame.Create(Root.transform,kind==VillageWeapon.Torch);
	}
	internal void SimulateFlail() => flail?.Step(Plugin.Now);
	public void Present(bool armed, Vector3 drop, bool flying, Vector3 velocity, double launched, bool lost, float yaw, float extrapolate, float weaponScale,bool lit=false) {
		if (bombHitbox != null) bombHitbox.enabled = lit && !lost;
		if (flame != null) flame.SetActive(!lost && (kind == VillageWeapon.Torch || lit));
		Root.SetActive(!lost);
		if (kind == VillageWeapon.Chainsaw) {
			var blade=Root.GetComponent<Re4Rig>()?.Bone(1);
			if (blade != null) {
				var position = blade.localPosition;
				// While lit, the blade flips between z = -0.010 and 0 thirty times a second. Now =
				// 1.05 gives 31, which is odd, so z = -0.010.
				position.z = lit && ((int)(Plugin.Now*30)&1) != 0 ? -0.010f : 0;
				blade.localPosition = position;
			}
		}
		if (kind == VillageWeapon.Rocket) {
			var bullet=Root.GetComponent<Re4Rig>()?.Bone(2);
			// A lit rocket hides its bullet bone by scaling it to zero.
			if (bullet != null) bullet.localScale = lit ? Vector3.zero : Vector3.one;
		}
		if (armed) {
			SimulateFlail();
			// The held pose is restored only when the model is being reattached, not while it is
			// already in the hand.
			if (Root.transform.parent != hand) {
				Root.transform.SetParent(hand,false);
				Root.transform.localPosition = heldPosition;
				Root.transform.localRotation = heldRotation;
				Root.transform.localScale = heldScale;
			}
			return;
		}
		// Detaching keeps the world pose, so the weapon starts from where the hand left it.
		if (Root.transform.parent != null) Root.transform.SetParent(null,true);
		if (flying) {
			var rotation = OriginalAxe.Rotation(new(velocity.x,velocity.y,velocity.z),Plugin.Now-launched);
			Root.transform.rotation = new(rotation.X,rotation.Y,rotation.Z,rotation.W);
			var predicted = OriginalAxe.Predict(new(drop.x,drop.y,drop.z),new(velocity.x,velocity.y,velocity.z),weaponScale,extrapolate);
			var center = new Vector3(predicted.X,predicted.Y,predicted.Z);
			// The rotation is set before this line because TransformVector uses it; the predicted
			// point is where the bounds centre lands.
			Root.transform.position = center-Root.transform.TransformVector(flightCenter);
		} else {
			Root.transform.rotation = Quaternion.Euler(0,yaw,0);
			var lowest = visiblePoints.Min(p=>Root.transform.TransformVector(p-flightCenter).y);
			// Lifts the model so its lowest visible point sits 0.005 above drop. Any point's
			// height works out to drop.y + 0.005 + (its offset − lowest).
			Root.transform.position = drop+Vector3.up*(0.005f-lowest)-Root.transform.TransformVector(flightCenter);
		}
	}
	public bool Contact(PlayerControllerB target) {
		static System.Numerics.Vector3 N(Vector3 v)=>new(v.x,v.y,v.z);
		if (kind == VillageWeapon.Chainsaw) {
			var character=target.thisController;
			var center = character!=null?character.transform.TransformPoint(character.center):target.transform.position+Vector3.up*0.9f;
			var scale = character!=null?character.transform.lossyScale:Vector3.one;
			var bodyRadius = character!=null?character.radius*Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.z)):0.35f;
			var height = character!=null?character.height*Mathf.Abs(scale.y):1.8f;
			// Half the length of the player capsule's core segment, clamped at zero so a radius
			// larger than half the height gives a sphere.
			var vertical = (character!=null?character.transform.up:Vector3.up)*Mathf.Max(0,height*0.5f-bodyRadius);
			return ProjectileRules.CapsuleContact(N(Root.transform.TransformPoint(new(0,0,-0.5f))),N(Root.transform.TransformPoint(new(0,0,1))),N(center-vertical),N(center+vertical),bodyRadius+ChainsawRules.ContactRadius*Root.transform.lossyScale.y,out _);
		}
		// A hoe sweeps six capsules from local z = 2; other weapons sweep two from z = 1.
		float[] distances = kind==VillageWeapon.Hoe?new[]{1f,.7f,.4f,.1f,-.3f,-0.6f}:new[]{.2f,-.05f};
		var start = Root.transform.TransformPoint(new Vector3(0,0,kind==VillageWeapon.Hoe?2:1));
		float radius = .25f*Root.transform.lossyScale.y;
		foreach (var distance in distances) {
			var end = Root.transform.TransformPoint(new Vector3(0,0,distance));
			// Checks all layers, including triggers, and only counts colliders whose parent
			// PlayerControllerB is the target.
			if (Physics.OverlapCapsule(start,end,radius,-1,QueryTriggerInteraction.Collide).Any(c=>c.GetComponentInParent<PlayerControllerB>()==target)) return true;
		}
		return false;
	}
}
