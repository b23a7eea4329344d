/*
 * Builds trigger hurtboxes on layer 19 under an enemy, each tagged with a GanadoHurtRegion and an
 * EnemyAICollisionDetect that points back at the enemy. The rig constructor chooses torso and head
 * vertices by bone weight and adds capsule limbs, while the Garrador constructor uses fixed boxes
 * and a parasite box that follows a vent. Update must run every frame: baked-mesh box fitting is
 * throttled to 30 per second, while limb capsules follow bones on every call. Dispose frees the
 * bake meshes.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace RE4Ganados;
public sealed class GanadoHurtboxes:System.IDisposable{
 public readonly GameObject Root;
 readonly Re4Rig rig;readonly SkinnedMeshRenderer bodySkin,headSkin;SkinnedMeshRenderer parasiteSkin;readonly bool crawler;SkinnedMeshRenderer extraSkin;BoxCollider extra;
 /// <summary>
 /// Each limb stores its start and end bone ids and an unscaled radius.
 /// </summary>
 readonly List<(CapsuleCollider collider,int from,int to,float radius)> limbs=[];readonly BoxCollider body,head;readonly Mesh bodyBake=new(),headBake=new(),extraBake=new();
 /// <summary>
 /// The index arrays point into the baked vertex lists. bakeAt is the earliest time the next bake
 /// may run.
 /// </summary>
 readonly List<Vector3> extraPoints=[],bodyPoints=[],headPoints=[];readonly int[] torsoVertices,headVertices;float bakeAt;
 Transform garradorVent;
 internal GanadoHurtboxes(EnemyAI enemy,GarradorPresentation garrador){
  // Rig and skins stay null here, so Update depends on garradorVent to return before it reads
  // them.
  Root=new GameObject("Garrador anatomical hurtboxes");Root.transform.SetParent(enemy.transform,false);rig=null;bodySkin=headSkin=null;torsoVertices=System.Array.Empty<int>();
  body=Factory("Garrador body",HitRegion.Body,Root.transform,new Vector3(0,1.06f,0),new Vector3(.9f,2.1f,.7f));
  head=Factory("Exposed back parasite",HitRegion.Parasite,Root.transform,new Vector3(0,1.4f,-.46f),new Vector3(.48f,.42f,.25f));
  garradorVent=garrador.Vent;Update();
  BoxCollider Factory(string name,HitRegion region,Transform parent,Vector3 point,Vector3 size){
   var g=new GameObject(name){layer=19};g.transform.SetParent(parent,false);g.transform.localPosition=point;g.AddComponent<GanadoHurtRegion>().Region=region;
   var d=g.AddComponent<EnemyAICollisionDetect>();d.mainScript=enemy;d.alwaysAllowHitting=true;d.canCollideWithEnemies=false;var c=g.AddComponent<BoxCollider>();c.isTrigger=true;c.size=size;return c;
  }
 }
 public GanadoHurtboxes(EnemyAI enemy,Re4Rig rig,bool crawler=false,bool canine=false,bool indoor=false){
  this.crawler=crawler;this.rig=rig;Root=new GameObject("Ganado anatomical hurtboxes");Root.transform.SetParent(enemy.transform,false);
  // For the indoor regenerator, the body box fits child part 6 rather than the rig's own renderer.
  bodySkin=indoor&&rig.gameObject.name=="regenerator"?rig.transform.Find("regenerator_part_6_0").GetComponent<SkinnedMeshRenderer>():rig.GetComponent<SkinnedMeshRenderer>();
  var extraSkins=rig.GetComponentsInChildren<SkinnedMeshRenderer>();
  // Outside the indoor and crawler or canine cases, salvador_sack is preferred, then the first
  // renderer ending in "_head". First throws if neither exists.
  headSkin=indoor?rig.gameObject.name=="regenerator"?rig.transform.Find("regenerator_part_1_0").GetComponent<SkinnedMeshRenderer>():bodySkin:crawler||canine?bodySkin:extraSkins.FirstOrDefault(s=>s.gameObject.name=="salvador_sack")??extraSkins.First(s=>s.gameObject.name.EndsWith("_head",System.StringComparison.Ordinal));
  // Torso bones are ids up to 3, plus 5, 6 and 12. Out-of-range bone indices count as non-torso.
  var weights=bodySkin.sharedMesh.boneWeights;var ids=rig.Ids;bool Torso(int b)=>b>=0&&b<ids.Length&&(ids[b]<=3||ids[b]==5||ids[b]==6||ids[b]==12);
  // A vertex is kept when its first three weights on torso bones sum to at least 0.45. For
  // example, 0.3 and 0.2 on torso bones with 0.5 on an arm gives 0.5, so it is kept. Indoor,
  // crawler and canine rigs keep every vertex.
  torsoVertices=Enumerable.Range(0,weights.Length).Where(i=>{var w=weights[i];return indoor||crawler||canine||(Torso(w.boneIndex0)?w.weight0:0)+(Torso(w.boneIndex1)?w.weight1:0)+(Torso(w.boneIndex2)?w.weight2:0)>=.45f;}).ToArray();
  // Elsewhere headVertices stays null, so Fit uses every vertex of the head skin.
  if(canine||indoor&&rig.gameObject.name=="armadura"){
   // Indoor armadura uses bone ids 3 and 4. Canine uses 3..8.
   bool HeadBone(int b)=>b>=0&&b<ids.Length&&(indoor?ids[b]==3||ids[b]==4:ids[b]>=3&&ids[b]<=8);
   headVertices=Enumerable.Range(0,weights.Length).Where(i=>{var w=weights[i];return (HeadBone(w.boneIndex0)?w.weight0:0)+(HeadBone(w.boneIndex1)?w.weight1:0)+(HeadBone(w.boneIndex2)?w.weight2:0)>=.45f;}).ToArray();
  }
  // Without torso vertices, Fit would only box the skin's origin.
  if(torsoVertices.Length==0)throw new System.InvalidOperationException("Ganado torso has no skinned vertices");
  GameObject Region(string name,HitRegion region){
   var go=new GameObject(name);go.transform.SetParent(Root.transform,false);go.layer=19;go.AddComponent<GanadoHurtRegion>().Region=region;
   var detect=go.AddComponent<EnemyAICollisionDetect>();detect.mainScript=enemy;detect.alwaysAllowHitting=true;detect.canCollideWithEnemies=false;return go;
  }
  // On a crawler the torso itself is the parasite target.
  body=Region("Torso",crawler?HitRegion.Parasite:HitRegion.Body).AddComponent<BoxCollider>();body.isTrigger=true;body.GetComponent<GanadoHurtRegion>().NativePart=2;
  // The lower torso is fitted to the regenerator rig's own renderer, because bodySkin is a child
  // part.
  if(indoor&&rig.gameObject.name=="regenerator"){extraSkin=rig.GetComponent<SkinnedMeshRenderer>();extra=Region("Lower torso",HitRegion.Body).AddComponent<BoxCollider>();extra.isTrigger=true;}
  head=Region("Head",HitRegion.Head).AddComponent<BoxCollider>();head.isTrigger=true;head.GetComponent<GanadoHurtRegion>().NativePart=5;
  if(!(crawler||canine)){
   void Limb(string name,int from,int to,float radius,HitRegion region){
    // direction 1 aligns the capsule with local Y, which Update turns along the bone span.
    var c=Region(name,region).AddComponent<CapsuleCollider>();c.isTrigger=true;c.direction=1;c.GetComponent<GanadoHurtRegion>().NativePart=to;limbs.Add((c,from,to,radius));
   }
   Limb("Right thigh",18,19,.13f,HitRegion.Leg);Limb("Right shin",19,20,.12f,HitRegion.Leg);Limb("Left thigh",22,23,.13f,HitRegion.Leg);Limb("Left shin",23,24,.12f,HitRegion.Leg);
   Limb("Right upper arm",7,8,.11f,HitRegion.RightArm);Limb("Right forearm",8,10,.1f,HitRegion.RightArm);Limb("Left upper arm",13,14,.11f,HitRegion.LeftArm);Limb("Left forearm",14,16,.1f,HitRegion.LeftArm);
  }
  // SetHeadEnabled also keeps a crawler's head box off.
  if(crawler)head.enabled=false;
  Update();
 }
 public void SetParasite(SkinnedMeshRenderer skin){
  // Setting bakeAt to 0 forces the next Update to refit the head to the new mesh. A null skin
  // restores the Head region.
  if(parasiteSkin==skin)return;parasiteSkin=skin;head.GetComponent<GanadoHurtRegion>().Region=skin!=null?HitRegion.Parasite:HitRegion.Head;bakeAt=0;
 }
 public void SetHeadEnabled(bool enabled)=>head.enabled=enabled&&!crawler;
 static void Fit(BoxCollider collider,SkinnedMeshRenderer skin,List<Vector3> vertices,IEnumerable<int> subset){
  // An empty subset leaves a zero-size box at the local origin.
  var bounds=new Bounds();var first=true;foreach(int i in subset??Enumerable.Range(0,vertices.Count)){if(first){bounds=new Bounds(vertices[i],Vector3.zero);first=false;}else bounds.Encapsulate(vertices[i]);}
  // Bounds.Expand grows the total size by 0.06, which is 0.03 on each face. The collider is moved
  // onto the skin transform so that local-space bounds line up.
  bounds.Expand(.06f);collider.transform.SetPositionAndRotation(skin.transform.position,skin.transform.rotation);
  // Bakes are in the skin's unscaled local space, so the center and size are multiplied by its
  // lossyScale.
  collider.center=Vector3.Scale(bounds.center,skin.transform.lossyScale);collider.size=Vector3.Scale(bounds.size,skin.transform.lossyScale);
 }
 public void Update(){
  // A Garrador only moves the parasite box 0.08 back along the vent's local Z.
  if(garradorVent!=null){head.transform.SetPositionAndRotation(garradorVent.TransformPoint(new Vector3(0,0,-.08f)),garradorVent.rotation);return;}
  // Each of these refits runs at most every 1/30 s. A parasite skin is fitted with all its
  // vertices.
  if(Time.time>=bakeAt){bakeAt=Time.time+1/30f;if(extraSkin!=null&&extra!=null){extraSkin.BakeMesh(extraBake);extraBake.GetVertices(extraPoints);Fit(extra,extraSkin,extraPoints,null);}bodySkin.BakeMesh(bodyBake);bodyBake.GetVertices(bodyPoints);Fit(body,bodySkin,bodyPoints,torsoVertices);if(head.enabled){var skin=parasiteSkin!=null?parasiteSkin:headSkin;skin.BakeMesh(headBake);headBake.GetVertices(headPoints);Fit(head,skin,headPoints,parasiteSkin==null?headVertices:null);}}
  float scale=rig.transform.lossyScale.y;
  // Limbs are placed each call. Height is the span plus both hemispheres, so a span of 0.4 with
  // radius 0.13 gives 0.66. A limb whose bones are missing keeps its last pose.
  foreach(var (collider,from,to,radius)in limbs){var fromBone=rig.Bone(from);var toBone=rig.Bone(to);if(fromBone==null||toBone==null)continue;var span=toBone.position-fromBone.position;collider.transform.position=(fromBone.position+toBone.position)*.5f;collider.transform.rotation=Quaternion.FromToRotation(Vector3.up,span);collider.radius=radius*scale;collider.height=span.magnitude+2*collider.radius;}
 }
 /// <summary>
 /// Only the three bake meshes are destroyed. Root and its colliders are not.
 /// </summary>
 public void Dispose(){Object.Destroy(extraBake);Object.Destroy(bodyBake);Object.Destroy(headBake);}
}
