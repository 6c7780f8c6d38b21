// Stand-in for the Unity engine (UnityEngine): rendering assets and components as plain holders (nothing is drawn), written for this project. Not Unity's code.
using System;
using System.Collections.Generic;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new();

        /// <summary>
        /// Every shader here reports the same fixed set of property names, whatever name it was
        /// found by. In Unity the set comes from the shader's own source.
        /// </summary>
        internal readonly HashSet<string> properties = new()
            { "_Color", "_MainTex", "_TintColor", "_EmissionColor", "_EnableCutout", "_Cutoff", "_InvFade", "_Boost" };

        Shader() { }

        /// <summary>
        /// An unknown name gives a new, empty shader here, cached by name and made again once the
        /// cached one is destroyed. Unity instead returns null when no shader by that name is
        /// found.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out Shader shader) || !shader) found[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        Dictionary<string, Color> colors = new();

        Dictionary<string, float> floats = new();

        Dictionary<string, Texture> textures = new();

        HashSet<string> keywords = new();

        public Material(Shader shader)
        {
            this.shader = shader;
            if (HasProperty("_Color")) colors["_Color"] = Color.white;
        }

        void CopyValues(Material source)
        {
            colors = new(source.colors);
            floats = new(source.floats);
            textures = new(source.textures);
            keywords = new(source.keywords);
        }

        protected internal override Object Clone()
        {
            var copy = (Material)base.Clone();
            copy.CopyValues(this);
            return copy;
        }

        public Shader shader { get; set; }

        public int renderQueue { get; set; } = 2000;

        public Texture mainTexture { set => SetTexture("_MainTex", value); }

        /// <summary>
        /// Here, setting any colour, float or texture makes HasProperty true for that name. In
        /// Unity it reports only the properties the material's shader declares.
        /// </summary>
        public bool HasProperty(string name) => (shader != null && shader.properties.Contains(name)) || colors.ContainsKey(name)
            || floats.ContainsKey(name) || textures.ContainsKey(name);

        public void SetColor(string name, Color value) => colors[name] = value;

        public void SetFloat(string name, float value) => floats[name] = value;

        public void SetTexture(string name, Texture value) => textures[name] = value;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }

        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;

        internal Color[] pixels;

        public Texture2D(int width, int height) => Resize(width, height);

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) => Resize(width, height);

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        public static Texture2D whiteTexture => white ? white : (white = Solid("UnityWhite", Color.white));

        static Texture2D Solid(string name, Color colour)
        {
            var texture = new Texture2D(4, 4) { name = name };
            Array.Fill(texture.pixels, colour);
            return texture;
        }

        // Rows from the bottom up: index y * width + x.
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels: the array is smaller than width * height.");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        // Unity uploads to the GPU here.
        public void Apply() { }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decoding goes through StbImageSharp, so image formats other than PNG and JPEG also load
        /// here. Unity's LoadImage reads only PNG and JPEG.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null) return false;
            int w = image.Width, h = image.Height;
            byte[] px = image.Data;
            tex.Resize(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int at = ((h - 1 - y) * w + x) * 4; // the file's rows run top down
                    tex.pixels[y * w + x] = new Color(px[at] / 255f, px[at + 1] / 255f, px[at + 2] / 255f, px[at + 3] / 255f);
                }
            return true;
        }
    }

    public class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        // In pixels, as Unity reports it; Create takes it normalised.
        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite
        {
            texture = texture,
            rect = rect,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            pixelsPerUnit = pixelsPerUnit,
        };
    }

    public class Mesh : Object
    {
        Vector3[] verts, norms;

        Vector2[][] uvs;

        Color[] cols;

        int[] tris;

        BoneWeight[] weights;

        Matrix4x4[] poses;

        public Mesh() => Clear();

        // The other arrays are replaced, never written in place, so they can be shared.
        protected internal override Object Clone()
        {
            var copy = (Mesh)base.Clone();
            copy.uvs = (Vector2[][])uvs.Clone();
            return copy;
        }

        static T[] Copy<T>(T[] source) => source == null ? new T[0] : (T[])source.Clone();

        // A per-vertex array must match the vertex count, or Unity refuses it.
        T[] Fit<T>(T[] value, T[] old, string what)
        {
            if (value == null || value.Length == 0 || value.Length == verts.Length) return Copy(value);
            Debug.LogError($"Mesh.{what} is out of bounds: it must be as long as Mesh.vertices.");
            return old;
        }

        public IndexFormat indexFormat { get; set; }

        public Vector3[] vertices
        {
            get => Copy(verts);
            set
            {
                if (indexFormat == IndexFormat.UInt16 && value != null && value.Length > 65535)
                    Debug.LogError("Mesh.vertices is too large for 16-bit indices.");
                else verts = Copy(value);
            }
        }

        public Vector3[] normals { get => Copy(norms); set => norms = Fit(value, norms, "normals"); }

        public Vector2[] uv { get => Copy(uvs[0]); set => uvs[0] = Fit(value, uvs[0], "uv"); }

        public Color[] colors { get => Copy(cols); set => cols = Fit(value, cols, "colors"); }

        public int[] triangles { get => Copy(tris); set => SetTriangles(value, 0); }

        public BoneWeight[] boneWeights { get => Copy(weights); set => weights = Fit(value, weights, "boneWeights"); }

        public Matrix4x4[] bindposes { get => Copy(poses); set => poses = Copy(value); }

        public int vertexCount => verts.Length;

        // Unity computes these for drawing and culling; nothing is drawn here.
        public void RecalculateBounds() { }

        public void RecalculateNormals() { }

        public void Clear()
        {
            verts = norms = new Vector3[0];
            uvs = new Vector2[8][];
            cols = new Color[0];
            tris = new int[0];
            weights = new BoneWeight[0];
            poses = new Matrix4x4[0];
        }

        // A GPU hint in Unity.
        public void MarkDynamic() { }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);

        public void SetTriangles(int[] triangles, int submesh)
        {
            triangles ??= new int[0];
            if (submesh != 0 || triangles.Length % 3 != 0 || Array.Exists(triangles, i => i < 0 || i >= verts.Length))
                Debug.LogError("Failed setting triangles: bad submesh, count or vertex index.");
            else
            {
                tris = Copy(triangles);
                RecalculateBounds();
            }
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;

        public Material sharedMaterial;

        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        public bool receiveShadows = true;
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public enum SkinQuality { Bone4 = 4 }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;

        public Transform[] bones = new Transform[0];

        public Transform rootBone;

        public SkinQuality quality;

        public bool updateWhenOffscreen;
    }

    public enum LineAlignment { View }

    public enum LineTextureMode { Stretch }

    public class LineRenderer : Renderer
    {
        public bool useWorldSpace = true;

        public LineAlignment alignment;

        public LineTextureMode textureMode;

        public int numCapVertices;

        public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));

        public float widthMultiplier = 1f;

        public Color startColor = Color.white, endColor = Color.white;

        [SerializeField] Vector3[] points = { Vector3.zero, Vector3.forward };

        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f;

        public float minVertexDistance = 0.1f;

        public bool autodestruct;

        public bool emitting = true;

        public LineAlignment alignment;

        public LineTextureMode textureMode;

        public int numCapVertices;

        public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));

        public float widthMultiplier = 1f;

        // No trail points are recorded.
        public void Clear() { }
    }

    public enum LightType { Point = 2 }

    public enum LightShadows { None }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;

        public Color color = Color.white;

        public float intensity = 1f;

        public float range = 10f;

        public LightShadows shadows;
    }

    public class Camera : Behaviour
    {
        // No camera is made here: the game's main camera belongs to its renderer.
        public static Camera main => null;
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve { constant = constant };
        }

        public struct MinMaxGradient
        {
            public Color color;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
        }

        public struct MainModule
        {
            readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) => this.system = system;

            public MinMaxGradient startColor { get => system.colour; set => system.colour = value; }

            public MinMaxCurve startSize { get => system.size; set => system.size = value; }

            public MinMaxCurve startLifetime { get => system.lifetime; set => system.lifetime = value; }

            public MinMaxCurve startSpeed { get => system.speed; set => system.speed = value; }

            public float duration { get => system.length; set => system.length = value; }

            public bool loop { get => system.looping; set => system.looping = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system) => this.system = system;

            public bool enabled { get => system.emitting; set => system.emitting = value; }

            public MinMaxCurve rateOverTime { get => system.rate; set => system.rate = value; }
        }

        [SerializeField] MinMaxGradient colour = Color.white;

        [SerializeField] MinMaxCurve size = 1f, lifetime = 5f, speed = 5f, rate = 10f;

        [SerializeField] float length = 5f;

        [SerializeField] bool looping = true, emitting = true;

        public MainModule main => new MainModule(this);

        public EmissionModule emission => new EmissionModule(this);

        // Nothing is drawn, so nothing is simulated.
        public void Play() { }

        public void Stop() { }

        public void Emit(int count) { }
    }

    public class ParticleSystemRenderer : Renderer { }
}
