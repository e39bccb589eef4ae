// Stand-in for Unity's rendering types: shaders found by name, materials holding their properties,
// tags and keywords, meshes with bounds, renderers, particle systems and lights as plain state,
// and textures whose pixels are real arrays (rows from the bottom up). Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public class Shader : Object
    {
        // The host (or a bundle) makes the shaders the game has; Find looks among the live ones.
        public Shader(string name, bool isSupported = true, int renderQueue = 2000)
        {
            this.name = name;
            this.isSupported = isSupported;
            this.renderQueue = renderQueue;
        }

        public bool isSupported { get; }
        public int renderQueue { get; }

        public static Shader? Find(string name)
            => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        private Dictionary<string, float> floats = new();
        private Dictionary<string, Color> colors = new();
        private Dictionary<string, Texture?> textures = new();
        private Dictionary<string, string> tags = new();
        private List<string> keywords = new();
        private int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            queue = source.queue;
            CopyCollections(source);
        }

        private void CopyCollections(Material source)
        {
            floats = new Dictionary<string, float>(source.floats);
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture?>(source.textures);
            tags = new Dictionary<string, string>(source.tags);
            keywords = new List<string>(source.keywords);
        }

        protected override Object CloneSelf()
        {
            var copy = (Material)base.CloneSelf();
            copy.CopyCollections(this);
            return copy;
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        // -1 (the default) means the shader's queue.
        public int renderQueue
        {
            get => queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000;
            set => queue = value;
        }

        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set => keywords = value.Distinct().ToList();
        }

        /// <summary>
        /// True only for names already stored on this material. Unity's HasProperty asks the shader
        /// instead, so a property the shader declares counts there even if it was never set.
        /// </summary>
        public bool HasProperty(string name) => floats.ContainsKey(name) || colors.ContainsKey(name) || textures.ContainsKey(name);

        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float v) ? v : 0f;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : Color.clear;

        public void EnableKeyword(string keyword)
        {
            if (!keywords.Contains(keyword)) keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        // An empty value removes the override.
        public void SetOverrideTag(string tag, string value)
        {
            if (string.IsNullOrEmpty(value)) tags.Remove(tag);
            else tags[tag] = value;
        }

        /// <summary>
        /// searchFallbacks is ignored, and only tags set through SetOverrideTag are seen. Unity
        /// also looks in the shader's own tags, so a tag that only the shader declares gives the
        /// default here.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => tags.TryGetValue(tag, out string? v) ? v : defaultValue;
    }

    public class Mesh : Object
    {
        private Vector3[] points = Array.Empty<Vector3>();

        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;

        // Setting the vertices recomputes the bounds.
        public Vector3[] vertices
        {
            get => (Vector3[])points.Clone();
            set
            {
                points = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public void RecalculateBounds()
        {
            if (points.Length == 0)
            {
                bounds = default;
                return;
            }

            var b = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points) b.Encapsulate(p);
            bounds = b;
        }

        protected override Object CloneSelf()
        {
            var copy = (Mesh)base.CloneSelf();
            copy.points = (Vector3[])points.Clone();
            return copy;
        }
    }

    internal static class WorldBounds
    {
        // The world-space box around a local box placed by the transform.
        internal static Bounds Of(Transform t, Bounds local)
        {
            Vector3 lo = local.min, hi = local.max;
            var world = new Bounds(t.TransformPoint(lo), Vector3.zero);
            for (int i = 1; i < 8; i++)
                world.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
            return world;
        }
    }

    public class MeshFilter : Component
    {
        [SerializeField] private Mesh? m_Mesh;
        private Mesh? own;

        public Mesh? sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }

        // The first read makes this filter its own copy of the shared mesh.
        public Mesh? mesh
        {
            get
            {
                if (m_Mesh != null && m_Mesh != own)
                {
                    string source = m_Mesh.name;
                    own = Instantiate(m_Mesh);
                    own.name = source + " Instance";
                    m_Mesh = own;
                }

                return m_Mesh;
            }
            set => m_Mesh = own = value;
        }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material?[] m_Materials = Array.Empty<Material?>();
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        private readonly HashSet<Material> instances = new();

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public ShadowCastingMode shadowCastingMode
        {
            get => m_CastShadows;
            set => m_CastShadows = value;
        }

        public Material? sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material?[1];
                m_Materials[0] = value;
            }
        }

        public Material?[] sharedMaterials
        {
            get => (Material?[])m_Materials.Clone();
            set => m_Materials = value == null ? Array.Empty<Material?>() : (Material?[])value.Clone();
        }

        // Reading these gives this renderer its own copies of its shared materials.
        public Material? material
        {
            get => m_Materials.Length > 0 ? Own(0) : null;
            set => sharedMaterial = value;
        }

        public Material?[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++) Own(i);
                return sharedMaterials;
            }
            set => sharedMaterials = value;
        }

        private Material? Own(int slot)
        {
            Material? shared = m_Materials[slot];
            if (shared == null || instances.Contains(shared)) return shared;
            var copy = new Material(shared) { name = shared.name + " (Instance)" };
            instances.Add(copy);
            return m_Materials[slot] = copy;
        }

        /// <summary>
        /// Renderers with no mesh, such as ParticleSystemRenderer, report a zero-size box at the
        /// transform's position here. Unity gives the bounds of what they draw.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
            => GetComponent<MeshFilter>()?.sharedMesh is { } mesh ? WorldBounds.Of(transform, mesh.bounds) : base.bounds;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh? m_Mesh;

        public Mesh? sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }

        public override Bounds bounds => m_Mesh != null ? WorldBounds.Of(transform, m_Mesh.bounds) : base.bounds;
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public enum ParticleSystemShapeType
    {
        Sphere,
        Hemisphere,
        Cone,
        ConeVolume,
        Box,
        BoxShell,
        BoxEdge,
        Circle,
        SingleSidedEdge,
        Donut,
        Rectangle,
        Mesh,
        MeshRenderer,
        SkinnedMeshRenderer,
        Sprite,
        SpriteRenderer
    }

    public class ParticleSystem : Component
    {
        [SerializeField] private ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        [SerializeField] private MeshRenderer? m_ShapeMeshRenderer;
        [SerializeField] private Vector3 m_ShapePosition;
        [SerializeField] private bool m_EmissionEnabled = true;

        public ShapeModule shape => new(this);
        public EmissionModule emission => new(this);

        // Handles that read and write the system they came from.
        public readonly struct ShapeModule
        {
            private readonly ParticleSystem system;

            internal ShapeModule(ParticleSystem system) => this.system = system;

            public ParticleSystemShapeType shapeType
            {
                get => system.m_ShapeType;
                set => system.m_ShapeType = value;
            }

            public MeshRenderer? meshRenderer
            {
                get => system.m_ShapeMeshRenderer;
                set => system.m_ShapeMeshRenderer = value;
            }

            public Vector3 position
            {
                get => system.m_ShapePosition;
                set => system.m_ShapePosition = value;
            }
        }

        public readonly struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system) => this.system = system;

            public bool enabled
            {
                get => system.m_EmissionEnabled;
                set => system.m_EmissionEnabled = value;
            }
        }
    }

    public class ParticleSystemForceField : Behaviour
    {
        [SerializeField] private float m_StartRange;
        [SerializeField] private float m_EndRange = 1f;
        [SerializeField] private float m_Gravity;

        public float startRange
        {
            get => m_StartRange;
            set => m_StartRange = value;
        }

        public float endRange
        {
            get => m_EndRange;
            set => m_EndRange = value;
        }

        public float gravity
        {
            get => m_Gravity;
            set => m_Gravity = value;
        }
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point,
        Area
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public class Light : Behaviour
    {
        [SerializeField] private LightType m_Type = LightType.Point;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private float m_Range = 10f;
        [SerializeField] private float m_Intensity = 1f;
        [SerializeField] private LightShadows m_Shadows = LightShadows.None;

        public LightType type
        {
            get => m_Type;
            set => m_Type = value;
        }

        public Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        public float range
        {
            get => m_Range;
            set => m_Range = value;
        }

        public float intensity
        {
            get => m_Intensity;
            set => m_Intensity = value;
        }

        public LightShadows shadows
        {
            get => m_Shadows;
            set => m_Shadows = value;
        }
    }

    public class LODGroup : Component
    {
    }

    public class Camera : Behaviour
    {
    }

    public enum TextureFormat
    {
        Alpha8,
        RGB24,
        RGBA32,
        ARGB32,
        RGBAFloat
    }

    public enum RenderTextureFormat
    {
        ARGB32,
        Default,
        ARGBFloat
    }

    public class Texture : Object
    {
        // What the graphics card holds: Blit reads this.
        internal Color[] gpu = Array.Empty<Color>();
        internal bool readable = true;

        public int width { get; protected set; }
        public int height { get; protected set; }

        // Bilinear, clamped at the edges; u and v run 0..1 over the texture.
        internal Color Sample(float u, float v)
        {
            if (width == 0 || height == 0) return Color.clear;
            float fx = Mathf.Clamp(u * width - 0.5f, 0f, width - 1), fy = Mathf.Clamp(v * height - 0.5f, 0f, height - 1);
            int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, width - 1), y1 = Math.Min(y0 + 1, height - 1);
            float tx = fx - x0, ty = fy - y0;
            Color bottom = Color.Lerp(gpu[y0 * width + x0], gpu[y0 * width + x1], tx);
            Color top = Color.Lerp(gpu[y1 * width + x0], gpu[y1 * width + x1], tx);
            return Color.Lerp(bottom, top, ty);
        }

        protected override Object CloneSelf()
        {
            var copy = (Texture)base.CloneSelf();
            copy.gpu = (Color[])gpu.Clone();
            return copy;
        }
    }

    public class Texture2D : Texture
    {
        // The CPU copy; Apply uploads it.
        private Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// format and mipChain are ignored, and every texel is a full-precision Color. So RGB24
        /// keeps alpha and RGBA32 keeps values between its 8-bit steps, where Unity would store 0.3
        /// as 77/255 and RGB24 alpha as 1.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"Texture size {width}x{height} is not positive");
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
            gpu = new Color[width * height];
        }

        private void CheckReadable()
        {
            if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable");
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here. Unity clamps or repeats by
        /// the texture's wrap mode, and new textures default to repeat, so GetPixel(-1, 0) gives
        /// the left edge here but the right edge in Unity.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            return pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != pixels.Length)
                throw new ArgumentException($"SetPixels needs {pixels.Length} colors for {width}x{height}, got {colors.Length}");
            colors.CopyTo(pixels, 0);
        }

        public void Apply() => Apply(true, false);

        /// <summary>
        /// updateMipmaps is ignored, since no mip levels exist here.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            gpu = (Color[])pixels.Clone();
            if (!makeNoLongerReadable) return;
            readable = false;
            pixels = Array.Empty<Color>();
        }

        // Copies a block of the active render texture into the CPU copy, at destX, destY.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            // With no active render texture this throws. Unity's ReadPixels reads from the screen
            // in that case.
            RenderTexture from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active render texture");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height) continue;
                if (tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                pixels[ty * width + tx] = from.gpu[fy * from.width + fx];
            }
        }

        protected override Object CloneSelf()
        {
            var copy = (Texture2D)base.CloneSelf();
            copy.pixels = (Color[])pixels.Clone();
            return copy;
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> pool = new();

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
            gpu = new Color[width * height];
        }

        public int depth { get; }
        public RenderTextureFormat format { get; }

        public static RenderTexture? active { get; set; }

        // A released texture of the same kind is handed out again, with whatever it last held.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            RenderTexture? reused = pool.FirstOrDefault(t => t && t.width == width && t.height == height && t.depth == depthBuffer && t.format == format);
            if (reused == null) return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            pool.Remove(reused);
            return reused;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp && !pool.Contains(temp)) pool.Add(temp);
        }
    }

    public static class Graphics
    {
        // Draws source over the whole of dest, scaled with bilinear filtering.
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            for (int x = 0; x < dest.width; x++)
                dest.gpu[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }

    public class Sprite : Object
    {
        private Sprite(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            this.texture = texture;
            this.rect = rect;
            this.pivot = pivot;
            this.pixelsPerUnit = pixelsPerUnit;
        }

        public Texture2D texture { get; }
        public Rect rect { get; }
        public Rect textureRect => rect;
        // In pixels from the rect's bottom-left corner.
        public Vector2 pivot { get; }
        public float pixelsPerUnit { get; }

        // pivot is given relative to the rect: (0.5, 0.5) is its centre.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException($"Sprite rect {rect} lies outside the {texture.width}x{texture.height} texture");
            return new Sprite(texture, rect, new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit);
        }
    }
}
