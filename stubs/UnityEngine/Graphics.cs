// Stand-in for the engine's shaders, materials, renderers, meshes, lights, cameras and
// textures. Values are kept in memory; nothing is drawn, since there is no GPU here.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4, RGBAHalf = 17 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBFloat = 11, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        private readonly HashSet<int> _properties = new HashSet<int>();

        /// <summary>
        /// Stand-in only: declares a shader by name with the names of its properties, so that
        /// Shader.Find gives it.
        /// </summary>
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            foreach (string p in properties) _properties.Add(PropertyToID(p));
        }

        /// <summary>
        /// Always true here, whereas Unity reports false for a shader the current graphics device
        /// cannot run.
        /// </summary>
        public bool isSupported { get { return true; } }

        internal bool Declares(int id)
        {
            return _properties.Contains(id);
        }

        public static Shader Find(string name)
        {
            return Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name);
        }

        public static int PropertyToID(string name)
        {
            int id;
            if (!_ids.TryGetValue(name, out id))
            {
                id = _ids.Count + 1;
                _ids[name] = id;
                _names[id] = name;
            }
            return id;
        }

        internal static string NameOf(int id)
        {
            string name;
            return _names.TryGetValue(id, out name) ? name : "#" + id;
        }
    }

    /// <summary>
    /// Keeps every value by property id. A colour reads back as a vector and the other way round.
    /// </summary>
    public class PropertyValues
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        public void SetFloat(string name, float value) { Values[Shader.PropertyToID(name)] = value; }
        public void SetFloat(int id, float value) { Values[id] = value; }
        public void SetColor(string name, Color value) { Values[Shader.PropertyToID(name)] = value; }
        public void SetColor(int id, Color value) { Values[id] = value; }
        public void SetVector(string name, Vector4 value) { Values[Shader.PropertyToID(name)] = value; }
        public void SetVector(int id, Vector4 value) { Values[id] = value; }
        public void SetTexture(string name, Texture value) { Values[Shader.PropertyToID(name)] = value; }
        public void SetTexture(int id, Texture value) { Values[id] = value; }

        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int id) { object v; return Values.TryGetValue(id, out v) && v is float ? (float)v : 0f; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int id) { return GetVector(id); }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }

        public Vector4 GetVector(int id)
        {
            object v;
            if (!Values.TryGetValue(id, out v)) return Vector4.zero;
            if (v is Color) return (Color)v;
            return v is Vector4 ? (Vector4)v : Vector4.zero;
        }

        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int id) { object v; return Values.TryGetValue(id, out v) ? v as Texture : null; }
    }

    public class MaterialPropertyBlock : PropertyValues
    {
        public void Clear()
        {
            Values.Clear();
        }
    }

    public class Material : Object
    {
        private readonly PropertyValues _values = new PropertyValues();
        private readonly Dictionary<int, Vector2> _scales = new Dictionary<int, Vector2>();
        private readonly Dictionary<int, Vector2> _offsets = new Dictionary<int, Vector2>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source._values.Values) _values.Values[kv.Key] = kv.Value;
            foreach (var kv in source._scales) _scales[kv.Key] = kv.Value;
            foreach (var kv in source._offsets) _offsets[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }

        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        public bool HasProperty(int id) { return shader != null && shader.Declares(id); }

        public void SetFloat(string name, float value) { _values.SetFloat(name, value); }
        public void SetFloat(int id, float value) { _values.SetFloat(id, value); }
        public float GetFloat(string name) { return _values.GetFloat(name); }
        public float GetFloat(int id) { return _values.GetFloat(id); }
        public void SetColor(string name, Color value) { _values.SetColor(name, value); }
        public void SetColor(int id, Color value) { _values.SetColor(id, value); }
        public Color GetColor(string name) { return _values.GetColor(name); }
        public Color GetColor(int id) { return _values.GetColor(id); }
        public void SetVector(string name, Vector4 value) { _values.SetVector(name, value); }
        public void SetVector(int id, Vector4 value) { _values.SetVector(id, value); }
        public Vector4 GetVector(string name) { return _values.GetVector(name); }
        public Vector4 GetVector(int id) { return _values.GetVector(id); }
        public void SetTexture(string name, Texture value) { _values.SetTexture(name, value); }
        public void SetTexture(int id, Texture value) { _values.SetTexture(id, value); }
        public Texture GetTexture(string name) { return _values.GetTexture(name); }
        public Texture GetTexture(int id) { return _values.GetTexture(id); }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public void SetTextureScale(int id, Vector2 value) { _scales[id] = value; }
        public Vector2 GetTextureScale(int id) { Vector2 v; return _scales.TryGetValue(id, out v) ? v : Vector2.one; }
        public void SetTextureOffset(int id, Vector2 value) { _offsets[id] = value; }
        public Vector2 GetTextureOffset(int id) { Vector2 v; return _offsets.TryGetValue(id, out v) ? v : Vector2.zero; }
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];

        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set
            {
                _vertices = (Vector3[])value.Clone();
                if (_vertices.Length == 0) { bounds = new Bounds(); return; }
                Vector3 min = _vertices[0], max = _vertices[0];
                foreach (Vector3 v in _vertices)
                {
                    min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                    max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
                }
                bounds = new Bounds((min + max) / 2f, max - min);
            }
        }

        /// <summary>
        /// uv and triangles are kept as given, neither copied nor checked against the vertex count.
        /// Unity copies them and rejects triangles that index past the vertices or a uv array of
        /// another length.
        /// </summary>
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount { get { return _vertices.Length; } }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// Keeps its materials and property blocks, the whole-renderer one and one per material
    /// index.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private MaterialPropertyBlock _block;
        private readonly Dictionary<int, MaterialPropertyBlock> _indexBlocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set { _materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set { _materials = new[] { value }; }
        }

        public bool HasPropertyBlock()
        {
            return _block != null || _indexBlocks.Count > 0;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            Copy(_block, dest);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            MaterialPropertyBlock block;
            _indexBlocks.TryGetValue(materialIndex, out block);
            Copy(block, dest);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = Clone(properties);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) _indexBlocks.Remove(materialIndex);
            else _indexBlocks[materialIndex] = Clone(properties);
        }

        private static MaterialPropertyBlock Clone(MaterialPropertyBlock source)
        {
            if (source == null) return null;
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            Copy(source, copy);
            return copy;
        }

        private static void Copy(MaterialPropertyBlock source, MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (source == null) return;
            foreach (var kv in source.Values) dest.Values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SpriteRenderer : Renderer
    {
    }

    public class Flare : Object
    {
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public Flare flare { get; set; }
    }

    public class LensFlare : Behaviour
    {
    }

    /// <summary>
    /// The game's part sets the pixel size and HDR. Command buffers are kept per camera event.
    /// </summary>
    public class Camera : Behaviour
    {
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> _buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        /// <summary>
        /// In Unity these two are read-only and follow the camera's target texture or the screen.
        /// </summary>
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;
        public bool allowHDR { get; set; }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!_buffers.ContainsKey(evt)) _buffers[evt] = new List<CommandBuffer>();
            _buffers[evt].Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            List<CommandBuffer> list;
            if (_buffers.TryGetValue(evt, out list)) list.Remove(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt)
        {
            List<CommandBuffer> list;
            return _buffers.TryGetValue(evt, out list) ? list.ToArray() : new CommandBuffer[0];
        }
    }

    /// <summary>
    /// Keeps its pixels, row by row from the bottom.
    /// </summary>
    public class Texture : Object
    {
        internal Color[] Pixels;

        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        protected void Allocate(int w, int h)
        {
            width = w;
            height = h;
            Pixels = new Color[w * h];
        }

        /// <summary>
        /// Clamps out-of-range coordinates whatever wrapMode says. Unity's GetPixel clamps or
        /// repeats according to the wrap mode.
        /// </summary>
        internal Color Sample(int x, int y)
        {
            return Pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }

        /// <summary>
        /// format, mipChain and linear are ignored, and every texture keeps full-precision Color
        /// pixels. Unity stores the pixels in the given format, so an RGBA32 texture there rounds
        /// each channel to 8 bits.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            Allocate(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < _white.Pixels.Length; i++) _white.Pixels[i] = Color.white;
                }
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color color) { Pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y) { return Sample(x, y); }
        /// <summary>
        /// Takes an array of any length as the pixels, while Unity requires width times height
        /// colours.
        /// </summary>
        public void SetPixels(Color[] colors) { Pixels = (Color[])colors.Clone(); }
        public Color[] GetPixels() { return (Color[])Pixels.Clone(); }
        /// <summary>
        /// Does nothing, since readers see set pixels at once. Unity needs Apply to upload them to
        /// the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>
        /// Copies from RenderTexture.active into this texture at destX, destY.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // A null active texture throws here, whereas Unity then reads from the screen.
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int dx = destX + x, dy = destY + y;
                    if (dx < width && dy < height) Pixels[dy * width + dx] = rt.Sample((int)source.x + x, (int)source.y + y);
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// depth and format are ignored, and Create and Release do nothing, while Unity allocates
        /// and frees GPU memory there.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Allocate(width, height);
        }

        public bool Create() { return true; }
        public void Release() { }

        /// <summary>
        /// Stand-in only: writes a texel, as the GPU would.
        /// </summary>
        public void SetTexel(int x, int y, Color color) { Pixels[y * width + x] = color; }

        /// <summary>
        /// Always makes a new texture, ignoring depth, format and readWrite. ReleaseTemporary
        /// destroys it, whereas Unity reuses textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height, depth, format) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            Destroy(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies the source into the destination by nearest sampling.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    dest.Pixels[y * dest.width + x] = source.Sample(x * source.width / dest.width, y * source.height / dest.height);
                }
            }
        }
    }
}
