/*
 * Builds and drives a faction enemy's gear: a shield with per-plank trigger colliders, a helmet
 * and hood, hand weapons, and a swinging flail chain. Present takes an anatomy bitmask and sets
 * visibility, collider state and break sounds from it. Part and Blocks query the enabled plank
 * colliders for hits. Weapon attaches a model under a rig's bone 10. FactionFlail runs a fixed 30
 * Hz Verlet chain each time Step is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace RE4Ganados
{
internal sealed class FactionEquipment
{
    readonly Re4Rig carrier,shieldRig;
    readonly GameObject shield,helmet,hood;
    readonly bool hoodAllowed;
    readonly AudioSource sound;
    readonly List<(BoxCollider Collider,int Plank)> shapes=new List<(BoxCollider,int)>();
    readonly string prefix;
    uint lastAnatomy;
    bool initialized;
    internal FactionEquipment(GanadoEnemy enemy,GameObject root)
    {
        prefix=GanadoFactionRules.Prefix(enemy.Faction);
        sound=root.AddComponent<AudioSource>();sound.playOnAwake=false;sound.spatialBlend=1;sound.minDistance=2;sound.maxDistance=16;sound.dopplerLevel=0;
        carrier=root.GetComponent<Re4Rig>();shield=Assets.Model(prefix+"_shield");
        shield.transform.SetParent(root.transform,false);
        FactionShieldPose.Apply(carrier,shield.transform);
        shieldRig=shield.GetComponent<Re4Rig>();
        var mesh=shield.GetComponent<SkinnedMeshRenderer>().sharedMesh;
        var vertices=mesh.vertices;var weights=mesh.boneWeights;
        // Each collider is the mesh-space bounding box of vertices that have this plank as their
        // main bone with weight over 0.5, grown by 0.025 per axis. A plank with no such vertices
        // gets no entry in shapes.
        for(int plank=0;plank<10;plank++)
        {
            var points=Enumerable.Range(0,vertices.Length).Where(i=>shieldRig.Ids[weights[i].boneIndex0]==plank&&weights[i].weight0>.5f).Select(i=>vertices[i]).ToArray();
            if(points.Length==0)continue;
            var b=new Bounds(points[0],Vector3.zero);foreach(var p in points)b.Encapsulate(p);
            var child=new GameObject($"Original shield plank {plank}"){layer=19};child.transform.SetParent(shield.transform,false);
            var region=child.AddComponent<GanadoHurtRegion>();region.Region=HitRegion.Shield;
            var detector=child.AddComponent<EnemyAICollisionDetect>();
            detector.mainScript=enemy;detector.alwaysAllowHitting=true;detector.canCollideWithEnemies=false;
            var collider=child.AddComponent<BoxCollider>();collider.isTrigger=true;collider.center=b.center;collider.size=b.size+Vector3.one*.025f;
            shapes.Add((collider,plank));
        }
        helmet=root.transform.Find("Faction helmet")?.gameObject;
        hood=root.transform.Find("Faction hood")?.gameObject;hoodAllowed=hood!=null&&hood.activeSelf;
        // The shield starts hidden; Present sets its visibility from the anatomy bits.
        shield.SetActive(false);
    }
    internal void Present(uint anatomy,bool parasite,bool dead,GanadoState state)
    {
        FactionShieldPose.Apply(carrier,shield.transform);
        // The first call only records the anatomy. Later calls play a sound when any bit under
        // mask 0x801FF changes: the break clip once the Shield bit is clear, otherwise the plank
        // clip.
        if(initialized&&((lastAnatomy^anatomy)&0x801FF)!=0&&!parasite&&!dead)
        sound.PlayOneShot(GanadoAudio.Clip(prefix+((anatomy&GanadoFactionRules.Shield)==0?"_shield_break":"_shield_plank")),Plugin.Instance.AudioVolume);
        lastAnatomy=anatomy;initialized=true;
        bool standing=!parasite&&!dead&&(anatomy&GanadoFactionRules.Shield)!=0&&state!=GanadoState.LadderMount&&state!=GanadoState.LadderClimb&&state!=GanadoState.LadderTop;
        shield.SetActive(standing);
        foreach(var shape in shapes)
        {bool visible=shape.Plank==0||((int)anatomy&(1<<(shape.Plank-1)))==0;shape.Collider.enabled=standing&&visible;
        var bone=shieldRig.Bone(shape.Plank);if(bone)bone.localScale=visible?Vector3.one:Vector3.zero;}
        if(helmet)helmet.SetActive(!parasite&&(anatomy&GanadoFactionRules.Helmet)!=0);
        // The hood shows only if it was active at construction, and only while the Helmet bit is
        // clear.
        if(hood)hood.SetActive(hoodAllowed&&!parasite&&(anatomy&GanadoFactionRules.Helmet)==0);
    }
    /// <summary>
    /// Returns the enabled plank above 0 whose collider lies closest to the point. With none
    /// enabled, FirstOrDefault returns 0.
    /// </summary>
    internal int Part(Vector3 point)=>shapes.Where(k=>k.Collider.enabled&&k.Plank>0).OrderBy(k=>(k.Collider.ClosestPoint(point)-point).sqrMagnitude).Select(k=>k.Plank).FirstOrDefault();
    internal bool Blocks(Vector3 origin,Vector3 impact,out int part)
    {
        part=0;if(!shield.activeInHierarchy)return false;
        var direction=impact-origin;float length=direction.magnitude;if(length<.01f)return false;
        var ray=new Ray(origin,direction/length);float nearest=length;bool hit=false;
        // The ray runs 0.1 past the impact, so a plank just behind the hit point still counts. The
        // nearest hit sets part.
        foreach(var shape in shapes)if(shape.Collider.enabled&&shape.Collider.Raycast(ray,out var found,length+.1f)&&found.distance<nearest){nearest=found.distance;part=shape.Plank;hit=true;}
        return hit;
    }
    internal static GameObject Weapon(Re4Rig rig,VillageWeapon kind)
    {
        // Returns null for an enemy without a faction, an unlisted kind, or a missing .r4m file.
        var enemy=rig.GetComponentInParent<GanadoEnemy>();if(enemy==null||enemy.Faction==GanadoFaction.None)return null;
        string prefix=GanadoFactionRules.Prefix(enemy.Faction);
        string name=kind switch {VillageWeapon.Hammer=>"hammer",VillageWeapon.Scythe=>"scythe",VillageWeapon.Crossbow=>"crossbow",
            VillageWeapon.Flail=>"flail",VillageWeapon.Rocket=>"rocket",VillageWeapon.StunRod=>"stun_rod",VillageWeapon.Hatchet=>"hatchet",
            VillageWeapon.Torch=>"torch",VillageWeapon.Dynamite=>"dynamite",_=>""};
        if(name.Length==0||!File.Exists(Path.Combine(Plugin.AssetPath,"models",prefix+"_"+name+".r4m")))return null;
        var weapon=Assets.Model(prefix+"_"+name);weapon.transform.SetParent(rig.Bone(10),false);
        weapon.transform.localPosition=kind==VillageWeapon.Scythe?new Vector3(-.403f,-.12094f,-.29624f):kind==VillageWeapon.Flail?new Vector3(-.086f,-.028f,.006f):
            kind==VillageWeapon.Crossbow?new Vector3(-.38425f,-.02401f,-.01794f):kind==VillageWeapon.Rocket?new Vector3(.22f,.12f,-.025f):new Vector3(-.31385f,-.0212f,-.10221f);
        // Angles in the last branch are radians converted to degrees and applied about the up
        // axis.
        weapon.transform.localRotation=kind==VillageWeapon.Rocket?Quaternion.identity:kind==VillageWeapon.Crossbow?Quaternion.AngleAxis(-90,Vector3.forward)*Quaternion.AngleAxis(-90,Vector3.right):Quaternion.AngleAxis((kind==VillageWeapon.Flail?.7853982f:kind==VillageWeapon.Scythe?.73521996f:1.0402162f)*Mathf.Rad2Deg,Vector3.up);
        return weapon;
    }
}
internal sealed class FactionFlail
{
    readonly Vector3[] points=new Vector3[10],old=new Vector3[10],axes=new Vector3[9];
    readonly float[] lengths=new float[9];readonly Re4Rig weapon,owner;readonly Vector3 anchorLocal;double at=-1;
    internal FactionFlail(Re4Rig weapon,Re4Rig owner){this.weapon=weapon;this.owner=owner;anchorLocal=weapon.Bone(1).localPosition;Reset();
        // Rest lengths are divided by the owner's y scale and multiplied back each step, so the
        // chain follows later scale changes. axes holds each bone's local direction toward the
        // next bone.
        for(int i=0;i<9;++i){var bone=weapon.Bone(i+1);lengths[i]=Vector3.Distance(bone.position,weapon.Bone(i+2).position)/Math.Max(.0001f,owner.transform.lossyScale.y);
        axes[i]=bone.InverseTransformDirection(weapon.Bone(i+2).position-bone.position).normalized;}}
    void Reset(){for(int i=0;i<10;++i)points[i]=old[i]=weapon.Bone(i+1).position;}
    internal void Step(double now)
    {
        // On the first call, or if the anchor jumps more than 3 units, the chain snaps to the
        // current bones. at never lags more than 0.2 s, which caps catch-up at six steps.
        var anchor=weapon.Bone(1).parent.TransformPoint(anchorLocal);if(at<0||Vector3.Distance(points[0],anchor)>3){Reset();at=now;}points[0]=anchor;at=Math.Max(at,now-.2);
        // Only whole 1/30 s steps run. A 0.1 s gap gives 3 steps, and any remainder stays in at
        // for the next call.
        int steps=Math.Min(6,Math.Max(0,(int)Math.Floor((now-at)*30)));float scale=owner.transform.lossyScale.y;
        for(int step=0;step<steps;++step)
        {
            at+=1/30d;points[0]=anchor;
            // Verlet update that keeps 0.6 of the velocity and adds 0.025 of gravity per step,
            // both scaled.
            for(int i=1;i<10;++i){var position=points[i];points[i]+=(points[i]-old[i])*.6f+Vector3.down*(.025f*scale);old[i]=position;}
            for(int pass=0;pass<4;++pass)
            for(int i=1;i<10;++i)
            {
                var delta=points[i]-points[i-1];float length=delta.magnitude;
                // Point 0 is pinned, so the first segment moves only its child, while other
                // segments split the correction evenly. Four passes let the lengths settle.
                if(length>1e-5f){var correction=delta*((length-lengths[i-1]*scale)/length);if(i==1)points[i]-=correction;else{points[i]-=correction*.5f;points[i-1]+=correction*.5f;}}
                for(int blocker=0;blocker<3;++blocker)
                {
                    // Owner bones 4, 3 and 2 act as spheres of radius 0.2, 0.25 and 0.25, scaled.
                    // A point inside one is pushed to the surface, along the owner's forward if it
                    // sits at the centre.
                    var bone=owner.Bone(4-blocker);if(bone==null)continue;float radius=(blocker==0?.2f:.25f)*scale;
                    delta=points[i]-bone.position;if(delta.sqrMagnitude<radius*radius)points[i]=bone.position+(delta.sqrMagnitude>1e-6f?delta.normalized:owner.transform.forward)*radius;
                }
            }
        }
        for(int i=0;i<10;++i)
        {
            // Bone 0 keeps its local anchor instead of the simulated point. Each bone is then
            // rotated so its stored axis points at the next point.
            var bone=weapon.Bone(i+1);if(i>0)bone.position=points[i];else bone.localPosition=anchorLocal;
            if(i<9){var direction=points[i+1]-points[i];if(direction.sqrMagnitude>1e-6f)bone.rotation=Quaternion.FromToRotation(bone.TransformDirection(axes[i]),direction.normalized)*bone.rotation;}
        }
    }
}
}
