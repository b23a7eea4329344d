// Stand-in for Unity's materials and textures (Shader, Material, Texture2D, ImageConversion, HDMaterial): they hold what is set; PNG size read from its header.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { ARGB32, RGBA32 }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new();
        // The property names this shader declares; Material.HasProperty answers from them.
        public readonly HashSet<string> properties = new();
        /// <summary>
        /// An unknown name yields a new, empty shader here, which is cached, unlike Unity, where
        /// Find returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) { if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name }; return s; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new();
        readonly Dictionary<string, float> floats = new();
        readonly Dictionary<string, Texture> textures = new();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader shader) => this.shader = shader;
        public Texture mainTexture { get => textures.GetValueOrDefault("_MainTex"); set => textures["_MainTex"] = value; }
        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name) || colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
    }

    public class Texture : Object
    {
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public TextureFormat format { get; internal set; }
        /// <summary>
        /// The mip chain flag is ignored here.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; this.format = format; }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length < width * height) throw new ArgumentException($"Texture {name}: {colors.Length} pixels for {width}x{height}");
            pixels = colors[..(width * height)];
        }
        /// <summary>
        /// Apply does nothing here, whereas Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
        internal void Resize(int w, int h) { width = w; height = h; pixels = null; }
    }

    public static class ImageConversion
    {
        static readonly byte[] png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 };
        // Reads the size from the PNG's IHDR chunk (width and height, big-endian, at bytes 16 and 20).
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only PNG is recognised and no pixels are decoded here, whereas Unity's LoadImage
            // also reads JPG and fills the texture's pixels.
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(png) || !data.AsSpan(12, 4).SequenceEqual("IHDR"u8)) return false;
            int w = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), h = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h); tex.format = TextureFormat.RGBA32; return true;
        }
    }
}
namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        public static bool ValidateMaterial(Material material) => material.shader != null && material.shader.name.StartsWith("HDRP/");
    }
}
