// Stand-in for the Unity engine's rendering types (textures, sprites, materials, meshes, renderers, lights, particles, animators); no graphics device stands behind them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's rendering types as plain data holders: setters store values in fields,
    /// arrays or dictionaries, and getters read them back.
    /// </summary>
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public int mipmapCount { get; protected set; } = 1;
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;
        private static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        /// <summary>
        /// The format and mipChain arguments are ignored, so mipmapCount stays 1, while Unity gives
        /// a mip chain when asked for one.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4);
                Array.Fill(_white._pixels, new Color32(255, 255, 255, 255));
                return _white;
            }
        }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public void Apply(bool updateMipmaps = true) { }
        /// <summary>
        /// Nothing is copied here, so the texture keeps its pixels; Unity copies them from the
        /// active render target.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Each call makes a new texture and ReleaseTemporary does nothing, while Unity may hand
        /// back a pooled render texture.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture { width = width, height = height };
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Draws nothing, so dest is unchanged, while Unity renders source into dest with the scale
        /// and offset.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public class Shader : Object { }

    public class Camera : Behaviour { }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new();
        private readonly HashSet<string> _keywords = new();

        public Material(Shader shader) { }

        public Material(Material source)
        {
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// Every material here is taken to have the standard shader's properties.
        public bool HasProperty(string name) => true;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetVector(string name, Vector4 value) => _values[name] = value;
        public void SetColor(string name, Color value) => _values[name] = value;
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) ? (Color)v : Color.white;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public Texture GetTexture(string name) => _values.TryGetValue(name, out var v) ? (Texture)v : null;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        public int subMeshCount;
        public bool isReadable = true;
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        private readonly Dictionary<int, int[]> _triangles = new();

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetTriangles(List<int> triangles, int submesh) => _triangles[submesh] = triangles.ToArray();
        public void RecalculateBounds() { }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
    }

    public class ParticleSystemRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
    }

    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode;
        public bool fireEvents = true;
        public bool applyRootMotion;
    }

    public class ParticleSystem : Component
    {
        /// <summary>
        /// Each read gives a new module that is not tied to the system, so setting enabled has no
        /// effect here, while in Unity it switches emission.
        /// </summary>
        public EmissionModule emission => new EmissionModule();
        public MainModule main => new MainModule(this);

        public struct EmissionModule
        {
            public bool enabled { get; set; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public MinMaxGradient startColor { get => _system._startColor; set => _system._startColor = value; }
        }

        private MinMaxGradient _startColor = Color.white;

        public struct MinMaxGradient
        {
            public Color color;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
        }
    }
}
