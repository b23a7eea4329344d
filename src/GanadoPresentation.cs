/*
 * Keeps a Re4Rig standing on the ground beneath its enemy by raycasting down and shifting the rig
 * vertically. Locomotion states snap the mesh bottom to the hit point, and other states adjust by
 * the lower foot bone.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using GameNetcodeStuff;
using Random=System.Random;
namespace RE4Ganados;
public sealed class GanadoGrounding(Re4Rig rig){
 /// <summary>
 /// This is the lower foot bone's height above the mesh bind bottom, in world units. It is 0 when
 /// either foot bone is missing.
 /// </summary>
 readonly float sole=rig.Bone(20) is {} left&&rig.Bone(24) is {} right?(Mathf.Min(rig.transform.InverseTransformPoint(left.position).y,rig.transform.InverseTransformPoint(right.position).y)-rig.GetComponent<SkinnedMeshRenderer>().sharedMesh.bounds.min.y)*rig.transform.lossyScale.y:0;
 readonly float bindBottom=rig.GetComponent<SkinnedMeshRenderer>().sharedMesh.bounds.min.y*rig.transform.lossyScale.y;
 public void Apply(EnemyAI enemy,GanadoState state){
  // Falls, getups, hits, deaths, attacks and similar states are skipped.
  if(DamageReactionRules.Falling(state)||DamageReactionRules.GettingUp(state)||DamageReactionRules.DownHit(state)||GanadoRules.Dead(state)||GanadoRules.Attacking(state)||state is GanadoState.Hold or GanadoState.Knockdown or GanadoState.GetUp or GanadoState.AxeSwing or GanadoState.AxeThrow or GanadoState.PickupWeapon||StartOfRound.Instance==null)return;
  var left=rig.Bone(20);var right=rig.Bone(24);if(left==null||right==null)return;
  // The ray starts 1.5 up and runs 3, so it finds ground up to 1.5 below the enemy.
  if(!Physics.Raycast(enemy.transform.position+Vector3.up*1.5f,Vector3.down,out var ground,3,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore))return;
  if(state is GanadoState.PlagaWalk or GanadoState.Investigate or GanadoState.GuardWalk or GanadoState.Walk or GanadoState.Run or GanadoState.Search or GanadoState.RetrieveWeapon){var position=rig.transform.position;position.y=ground.point.y-bindBottom;rig.transform.position=position;return;}
  // Other states lift or lower by GroundOffset from the lower heel and the stored sole height.
  var heel=Mathf.Min(left.position.y,right.position.y);rig.transform.position += Vector3.up*GanadoRules.GroundOffset(ground.point.y,heel,sole);
 }
}
/// <summary>
/// -1 means unset. Hurtboxes use 2 for the torso, 5 for the head, and the end bone id for limbs.
/// </summary>
public sealed class GanadoHurtRegion:MonoBehaviour{public HitRegion Region;public int NativePart=-1;}
