// Stand-in for Unity's meshes and renderers (Mesh, BoneWeight, MeshFilter, Renderer, SkinnedMeshRenderer): they hold their data; bounds and baking are computed.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine.Rendering { public enum IndexFormat { UInt16, UInt32 } }
namespace UnityEngine
{
    /// <summary>
    /// Only three bone slots exist here, whereas Unity's BoneWeight has four.
    /// </summary>
    public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2; public float weight0, weight1, weight2; }

    // Arrays are copied in and out and replaced, never changed in place, so a cloned mesh shares nothing it can change.
    public class Mesh : Object
    {
        internal Vector3[] verts = [], norms = [];
        internal Vector2[] uvs = [];
        internal BoneWeight[] weights = [];
        internal Matrix4x4[] poses = [];
        internal int[][] subMeshes = [[]];
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])poses.Clone(); set => poses = (Matrix4x4[])value.Clone(); }
        public int subMeshCount { get => subMeshes.Length; set { var s = new int[Math.Max(value, 1)][]; for (int i = 0; i < s.Length; i++) s[i] = i < subMeshes.Length ? subMeshes[i] : []; subMeshes = s; } }
        public int[] triangles { get => subMeshes.SelectMany(s => s).ToArray(); set { subMeshes = [Checked(value)]; RecalculateBounds(); } }
        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles((IList<int>)triangles, submesh);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles((IList<int>)triangles, submesh);
        void SetTriangles(IList<int> triangles, int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Length) throw new IndexOutOfRangeException($"Mesh {name}: submesh {submesh} out of range ({subMeshes.Length})");
            var s = (int[][])subMeshes.Clone(); s[submesh] = Checked(triangles.ToArray()); subMeshes = s; RecalculateBounds();
        }
        int[] Checked(int[] t)
        {
            if (t.Length % 3 != 0) throw new ArgumentException($"Mesh {name}: triangle index count {t.Length} is not a multiple of 3");
            // Bad indices throw here, whereas Unity logs an error and leaves the mesh's triangles
            // as they were.
            foreach (int i in t) if (i < 0 || i >= verts.Length) throw new ArgumentException($"Mesh {name}: triangle index {i} out of range ({verts.Length} vertices)");
            return t;
        }
        public void GetVertices(List<Vector3> list) { list.Clear(); list.AddRange(verts); }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero); foreach (var v in verts) b.Encapsulate(v); bounds = b;
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new();
        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public class Renderer : Component
    {
        Material[] materials = [];
        Bounds? local;
        readonly MaterialPropertyBlock block = new();
        public bool enabled = true, forceRenderingOff;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set { var m = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1]; m[0] = value; materials = m; } }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        protected virtual Mesh DrawnMesh => null;
        public Bounds localBounds { get => local ?? (DrawnMesh is { } m ? m.bounds : default); set => local = value; }
        public void GetPropertyBlock(MaterialPropertyBlock into) { into.colors.Clear(); foreach (var p in block.colors) into.colors[p.Key] = p.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock from) { block.colors.Clear(); foreach (var p in from.colors) block.colors[p.Key] = p.Value; }
    }

    public class MeshRenderer : Renderer { protected override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh; }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = [];
        public Transform rootBone;
        public bool updateWhenOffscreen;
        protected override Mesh DrawnMesh => sharedMesh;
        // Skins each vertex by its bones' current pose and bind pose, into this renderer's space without its scale.
        public void BakeMesh(Mesh mesh)
        {
            var src = sharedMesh; if (src == null) return;
            var verts = src.verts; var weights = src.weights; var poses = src.poses;
            if (weights.Length == verts.Length && bones.Length > 0 && poses.Length == bones.Length)
            {
                var toLocal = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                var skin = new Matrix4x4[bones.Length];
                for (int b = 0; b < bones.Length; b++) skin[b] = bones[b] != null ? toLocal * bones[b].localToWorldMatrix * poses[b] : Matrix4x4.identity;
                verts = new Vector3[verts.Length];
                for (int i = 0; i < verts.Length; i++)
                {
                    var w = weights[i]; var v = src.verts[i];
                    // Normals are copied unskinned below, whereas Unity's BakeMesh skins them as
                    // well.
                    verts[i] = skin[w.boneIndex0].MultiplyPoint3x4(v) * w.weight0 + skin[w.boneIndex1].MultiplyPoint3x4(v) * w.weight1 + skin[w.boneIndex2].MultiplyPoint3x4(v) * w.weight2;
                }
            }
            mesh.verts = verts; mesh.norms = src.norms; mesh.uvs = src.uvs; mesh.subMeshes = src.subMeshes; mesh.RecalculateBounds();
        }
    }
}
