/*
 * Builds Unity characters and props from R4M binary meshes and PNG textures in the plugin's asset
 * folder. ReadModel parses a model into ModelData cached by name, and Material builds one lit
 * material per texture reference; both are kept across scene loads. Each Model call creates a
 * fresh bone hierarchy and SkinnedMeshRenderer that reuse the cached mesh and materials. Ganado
 * and SharedPart attach parts under a body and rebind their skins to the body's bones by id.
 */
namespace RE4Ganados;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

public sealed class ModelInfo { public string[] textures = []; }

public static class Assets
{
    /// <summary>
    /// Every bone id in the part must also exist in root's Re4Rig, or the dictionary lookup throws.
    /// </summary>
    public static GameObject SharedPart(GameObject root,string name)
    {
        var source=Model(name); source.transform.SetParent(root.transform,false);
        var master=root.GetComponent<Re4Rig>();var local=source.GetComponent<Re4Rig>();
        var map=master.Ids.Select((id,i)=>(id,i)).ToDictionary(p=>p.id,p=>master.Bones[p.i]);
        var bones=local.Ids.Select(id=>map[id]).ToArray();
        // The mesh is copied because Model hands out the cached shared mesh. Bindposes use the
        // master bones' current pose in root space, where the part's vertices sit after parenting
        // with a default local transform.
        var renderer=source.GetComponent<SkinnedMeshRenderer>();renderer.sharedMesh=UnityEngine.Object.Instantiate(renderer.sharedMesh);renderer.sharedMesh.bindposes=bones.Select(b=>b.worldToLocalMatrix*root.transform.localToWorldMatrix).ToArray();
        renderer.bones=bones;renderer.rootBone=master.Bones[0];local.SharedRig=master;return source;
    }
    private static readonly Dictionary<string,Texture2D> textures=new();
    private static readonly Dictionary<string,Material> materials=new();
    private static Material Material(string reference)
    {
        // Destroyed Unity objects compare equal to null, so a destroyed cached entry is rebuilt
        // instead of returned.
        if(materials.TryGetValue(reference,out var material)&&material!=null)return material;
        if(!textures.TryGetValue(reference,out var texture)||texture==null){
            // The 2x2 size is a placeholder, since LoadImage resizes the texture to the PNG's
            // dimensions; a missing file throws.
            texture=new Texture2D(2,2,TextureFormat.RGBA32,true);
            ImageConversion.LoadImage(texture,File.ReadAllBytes(Path.Combine(Plugin.AssetPath,"textures",reference+".png")));
            texture.wrapMode=TextureWrapMode.Repeat;texture.filterMode=FilterMode.Trilinear;
            UnityEngine.Object.DontDestroyOnLoad(texture);textures[reference]=texture;
        }
        // Falls back to Standard when HDRP/Lit is unavailable; the HasProperty checks let one
        // setup serve either shader, with a white tint leaving the texture unaltered.
        var shader=Shader.Find("HDRP/Lit")??Shader.Find("Standard");material=new Material(shader);
        material.mainTexture=texture;
        if(material.HasProperty("_BaseColorMap"))material.SetTexture("_BaseColorMap",texture);
        if(material.HasProperty("_BaseColor"))material.SetColor("_BaseColor",Color.white);
        if(material.HasProperty("_Color"))material.SetColor("_Color",Color.white);
        if(material.HasProperty("_Metallic"))material.SetFloat("_Metallic",0f);
        if(material.HasProperty("_Smoothness"))material.SetFloat("_Smoothness",0.15f);
        // Only HDRP materials are validated, so HDRP can derive its keywords and passes from the
        // properties just set.
        if(shader.name.StartsWith("HDRP/"))HDMaterial.ValidateMaterial(material);
        UnityEngine.Object.DontDestroyOnLoad(material);materials[reference]=material;return material;
    }
    public static GameObject Model(string name)
    {
        // Data is reread when uncached or when its mesh or any material was destroyed; otherwise
        // every instance of the name shares one Mesh and Materials array.
        if(!models.TryGetValue(name,out var data)||data.Mesh==null||data.Materials.Any(m=>m==null)){data=ReadModel(name);models[name]=data;}
        var root=new GameObject(name);
        try{
            var bones=new Transform[data.Ids.Length];var index=new Dictionary<int,int>();
            for(var i=0;i<bones.Length;i++)
            {
                var bone=new GameObject("bone_"+data.Ids[i]).transform;bone.SetParent(root.transform,false);bone.localPosition=data.Rest[i];bones[i]=bone;index[data.Ids[i]]=i;
            }
            for(var i=0;i<bones.Length;i++)
                if(index.TryGetValue(data.Parents[i],out var parent)&&parent!=i)bones[i].SetParent(bones[parent],false);
            var renderer=root.AddComponent<SkinnedMeshRenderer>();renderer.sharedMesh=data.Mesh;renderer.sharedMaterials=data.Materials;renderer.bones=bones;renderer.rootBone=bones[0];renderer.updateWhenOffscreen=true;
            // A fixed box, centred one unit above root and six units per side, serves as the
            // renderer's local bounds.
            renderer.localBounds=new Bounds(Vector3.up,Vector3.one*6f);
            var rig=root.AddComponent<Re4Rig>();rig.Bones=bones;rig.Ids=(int[])data.Ids.Clone();
            // Only models with one of these name prefixes are flagged for NativeScaleCompensate.
            rig.NativeScaleCompensate=name.StartsWith("garrador_core",StringComparison.Ordinal)||
                                      name.StartsWith("plaga_",StringComparison.Ordinal)||
                                      name.StartsWith("colmillos",StringComparison.Ordinal)||
                                      name.StartsWith("regenerator",StringComparison.Ordinal)||
                                      name.StartsWith("iron_maiden",StringComparison.Ordinal)||
                                      name.StartsWith("armadura",StringComparison.Ordinal);
            return root;
        }catch{UnityEngine.Object.Destroy(root);throw;}
    }
    private sealed class ModelData{public Mesh Mesh=null!;public int[] Ids=[];public int[] Parents=[];public Vector3[] Rest=[];public Material[] Materials=[];}
    private static readonly Dictionary<string,ModelData> models=new();
    /// <summary>
    /// Names already cached are skipped even if their mesh was destroyed; Model detects that and
    /// rereads them.
    /// </summary>
    public static void PreloadParasites()
    {
        foreach(var name in new[]{"plaga_blade","plaga_biter","plaga_spider","plaga_tendril","plaga_spider_tendril"})
            if(!models.ContainsKey(name)) models.Add(name, ReadModel(name));
    }
    private static ModelData ReadModel(string name)
    {
        using var r=new BinaryReader(File.OpenRead(Path.Combine(Plugin.AssetPath,"models",name+".r4m")));
        if(new string(r.ReadChars(4))!="R4M1")throw new InvalidDataException("Invalid Ganado model");
        var vertices=r.ReadInt32();var boneCount=r.ReadInt32();var subMeshCount=r.ReadInt32();
        if(vertices<1||vertices>1000000||boneCount<1||boneCount>512||subMeshCount<1||subMeshCount>256)throw new InvalidDataException("Invalid Ganado model dimensions");
        // This temporary hierarchy exists only to derive rest positions and bindposes and is
        // destroyed at the end, or with the partial mesh when reading fails.
        var root=new GameObject(name);Mesh mesh=null;try{Vector3 V(){return new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());}
        var bones=new Transform[boneCount];var ids=new int[boneCount];var parents=new int[boneCount];var index=new Dictionary<int,int>();
        for(var i=0;i<boneCount;i++)
        {
            ids[i]=r.ReadInt32();parents[i]=r.ReadInt32();var bone=new GameObject("bone_"+ids[i]).transform;bone.SetParent(root.transform,false);bone.localPosition=V();bones[i]=bone;index[ids[i]]=i;
        }
        for(var i=0;i<boneCount;i++)if(index.TryGetValue(parents[i],out var parent)&&parent!=i)bones[i].SetParent(bones[parent],false);
        var vs=new Vector3[vertices];var ns=new Vector3[vertices];var uv=new Vector2[vertices];var weights=new BoneWeight[vertices];
        for(var i=0;i<vertices;i++)
        {
            // Each vertex record is a position, a normal normalized on read, a UV pair, three bone
            // ids and three weights.
            vs[i]=V();ns[i]=V().normalized;uv[i]=new Vector2(r.ReadSingle(),r.ReadSingle());
            // Weights are divided by their sum, so 2, 1, 1 become 0.5, 0.25, 0.25; a sum below
            // 0.001 sets the first weight and divisor to 1, so 0, 0, 0 becomes 1, 0, 0.
            var a=r.ReadInt32();var b=r.ReadInt32();var c=r.ReadInt32();var wa=r.ReadSingle();var wb=r.ReadSingle();var wc=r.ReadSingle();var sum=wa+wb+wc;if(sum<0.001f){wa=1;sum=1;}
            weights[i]=new BoneWeight{boneIndex0=index.TryGetValue(a,out var ia)?ia:0,boneIndex1=index.TryGetValue(b,out var ib)?ib:0,boneIndex2=index.TryGetValue(c,out var ic)?ic:0,weight0=wa/sum,weight1=wb/sum,weight2=wc/sum};
        }
        mesh=new Mesh{name="Original RE4 Ganado "+name,indexFormat=UnityEngine.Rendering.IndexFormat.UInt32,vertices=vs,normals=ns,uv=uv,boneWeights=weights,subMeshCount=subMeshCount};
        mesh.bindposes=bones.Select(b=>b.worldToLocalMatrix*root.transform.localToWorldMatrix).ToArray();
        var resourceJson=File.ReadAllText(Path.Combine(Plugin.AssetPath,"models",name+".json"));
        var info=JsonConvert.DeserializeObject<ModelInfo>(resourceJson)!;var materials=new Material[subMeshCount];
        for(var m=0;m<subMeshCount;m++)
        {
            var texture=r.ReadInt32();var triangles=r.ReadInt32();
            // Each submesh record is a texture index into the sidecar JSON list, a triangle index
            // count and that many indices.
            if(texture<0||texture>=info.textures.Length||triangles<0||triangles>3000000)throw new InvalidDataException("Invalid Ganado material");
            var tri=new int[triangles];for(var i=0;i<triangles;i++)tri[i]=r.ReadInt32();
            mesh.SetTriangles(tri,m);materials[m]=Material(info.textures[texture]);
        }
        mesh.RecalculateBounds();UnityEngine.Object.DontDestroyOnLoad(mesh);
        // Rest is read back before the temporary hierarchy is destroyed, so only plain data, mesh
        // and materials survive.
        var data=new ModelData{Ids=ids,Parents=parents,Rest=bones.Select(b=>b.localPosition).ToArray(),Mesh=mesh,Materials=materials};
        UnityEngine.Object.Destroy(root);return data;
        }catch{UnityEngine.Object.Destroy(root);if(mesh!=null)UnityEngine.Object.Destroy(mesh);throw;}
    }

    public static void HandPose(GameObject root,GanadoState state,bool armed,VillageWeapon kind=VillageWeapon.Hatchet)
    {
        // Rocket and scythe poses count only when that hand child exists, otherwise the plain grip
        // or open hand is used.
        var hoe=armed&&(kind==VillageWeapon.Hoe||kind==VillageWeapon.Chainsaw);
        var rocket=armed&&kind==VillageWeapon.Rocket&&root.transform.Find("ganado_right_hand_rocket")!=null;
        var scythe=armed&&kind==VillageWeapon.Scythe&&root.transform.Find("ganado_left_hand_scythe")!=null;
        root.transform.Find("ganado_right_hand_rocket")?.gameObject.SetActive(rocket);
        root.transform.Find("ganado_left_hand_scythe")?.gameObject.SetActive(scythe);
        // Transform.Find searches only root's direct children; missing children are skipped.
        var alert = state == GanadoState.Alert && !armed;
        root.transform.Find("ganado_right_hand")?.gameObject.SetActive(!armed);
        root.transform.Find("ganado_right_hand_grip")?.gameObject.SetActive(armed && !rocket);
        root.transform.Find("ganado_right_hand_point")?.gameObject.SetActive(false);
        // The open left hand yields to the pointing hand, the hoe or chainsaw grip, or the scythe
        // hand, so at most one left variant shows.
        root.transform.Find("ganado_left_hand")?.gameObject.SetActive(!alert && !hoe && !scythe);
        root.transform.Find("ganado_left_hand_grip")?.gameObject.SetActive(hoe);
        root.transform.Find("ganado_left_hand_point")?.gameObject.SetActive(alert);
    }

    public static GameObject Hatchet(Re4Rig rig)=>Weapon(rig,VillageWeapon.Hatchet);

    /// <summary>
    /// FactionEquipment takes precedence; otherwise a new prop is parented to bone 10 with a
    /// per-kind offset and yaw.
    /// </summary>
    public static GameObject Weapon(Re4Rig rig,VillageWeapon kind)
    {
        var external=FactionEquipment.Weapon(rig,kind);
        if(external!=null) return external;

        if(kind==VillageWeapon.Chainsaw)
        {
            var saw=Model(rig.gameObject.name.StartsWith("bella",StringComparison.Ordinal)?"ganado_chainsaw_bella":"ganado_chainsaw");
            saw.transform.SetParent(rig.Bone(10),false);
            saw.transform.localPosition=new Vector3(-0.30424f,-0.01786f,0.05743f);
            saw.transform.localRotation=Quaternion.AngleAxis(-90f,Vector3.forward)*Quaternion.AngleAxis(-85f,Vector3.right);
            return saw;
        }

        var original="ganado_"+VillageRules.Model(kind);var weapon=Model(original);
        weapon.name="Original RE4 "+VillageRules.Model(kind);
        weapon.transform.SetParent(rig.Bone(10),false);
        weapon.transform.localPosition=kind switch
        {
            VillageWeapon.Bucket=>new Vector3(-0.08f,-0.035f,0.01f),
            VillageWeapon.Hoe=>new Vector3(-0.84358f,0.00581f,-0.86687f),
            _=>new Vector3(-0.31385f,-0.0212f,-0.10221f),
        };
        weapon.transform.localRotation=Quaternion.AngleAxis((kind==VillageWeapon.Bucket?2.0943952f:kind==VillageWeapon.Hoe?0.7166758f:1.0402162f)*Mathf.Rad2Deg,Vector3.up);
        return weapon;
    }

    /// <summary>
    /// Faction appearances come from GanadoFactionAssets; others build a body, attach parts rebound
    /// as in SharedPart, then scale and place it.
    /// </summary>
    public static GameObject Ganado(float height,int appearance)
    {
        if(GanadoFactionRules.Style(appearance))
            return GanadoFactionAssets.Character(height,appearance);

        var body=VillageRules.Body(appearance);var root=Model(body);var master=root.GetComponent<Re4Rig>();
        var map=master.Ids.Select((id,i)=>(id,i)).ToDictionary(p=>p.id,p=>master.Bones[p.i]);
        // Appearance 5 gets salvador head and sack, above 5 the bella sack, below 5 the body's own
        // head and stump; upper sets use the saw hand instead of the right grip.
        var parts=appearance>=5
            ? appearance==5
                ? new[] {"salvador_head","salvador_sack","ganado_right_hand","ganado_right_hand_saw","ganado_right_hand_point","ganado_left_hand","ganado_left_hand_point","ganado_left_hand_grip"}
                : new[] {"bella_sack","ganado_right_hand","ganado_right_hand_saw","ganado_right_hand_point","ganado_left_hand","ganado_left_hand_point","ganado_left_hand_grip"}
            : new[] {body+"_head",body+"_stump","ganado_right_hand","ganado_right_hand_grip","ganado_right_hand_point","ganado_left_hand","ganado_left_hand_point","ganado_left_hand_grip"};
        foreach(var p in parts)
        {
            var part=Model(p);
            if(p=="bella_sack")part.name=body+"_head";
            if(p=="ganado_right_hand_saw")part.name="ganado_right_hand_grip";
            part.transform.SetParent(root.transform,false);
            var rig=part.GetComponent<Re4Rig>();var renderer=part.GetComponent<SkinnedMeshRenderer>();
            var bones=rig.Ids.Select(id=>map[id]).ToArray();
            renderer.sharedMesh=UnityEngine.Object.Instantiate(renderer.sharedMesh);renderer.sharedMesh.bindposes=bones.Select(b=>b.worldToLocalMatrix*root.transform.localToWorldMatrix).ToArray();
            renderer.bones=bones;renderer.rootBone=master.Bones[0];rig.SharedRig=master;
            // Stumps, the saw and every grip or point hand start hidden; HandPose can switch them
            // on by name.
            if(p=="ganado_right_hand_saw"||p.EndsWith("_stump",StringComparison.Ordinal)||p.EndsWith("_hand_grip",StringComparison.Ordinal)||p.EndsWith("_hand_point",StringComparison.Ordinal))part.SetActive(false);
        }
        // Inactive parts are skipped by GetComponentsInChildren, so hidden parts do not widen the
        // bounds; renderers[0] is the body itself.
        var renderers=root.GetComponentsInChildren<SkinnedMeshRenderer>();var b=renderers[0].sharedMesh.bounds;
        foreach(var r in renderers)b.Encapsulate(r.sharedMesh.bounds);
        // For height 1.8 and bounds height 2.0 the scale is 0.9, and a lowest vertex at -0.1 is
        // lifted by 0.09.
        var scale=height/b.size.y;
        // Raise the polygons so the lowest actual vertex, not the pelvis bone,
        // rests on the floor.
        root.transform.localScale=Vector3.one*scale;root.transform.localPosition=Vector3.up*(-b.min.y*scale);root.transform.localRotation=Quaternion.Euler(0f,180f,0f);return root;
    }
}
