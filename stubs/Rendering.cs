// Stand-in for the Unity engine's mesh, renderer, material and asset bundle types (UnityEngine,
// UnityEngine.Rendering). They hold the data the plugin reads and writes; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        private Vector2[] uvs = new Vector2[0];
        private BoneWeight[] weights = new BoneWeight[0];
        private Matrix4x4[] poses = new Matrix4x4[0];
        private int[][] tris = { new int[0] };

        // False once the data was uploaded without a copy kept; then reads give empty arrays.
        public bool isReadable { get; private set; } = true;
        /// <summary>
        /// The setter is private here, unlike Unity, where bounds can be assigned directly.
        /// </summary>
        public Bounds bounds { get; private set; }

        private T[] Read<T>(T[] data) => isReadable ? (T[])data.Clone() : new T[0];
        public Vector3[] vertices { get => Read(verts); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => Read(norms); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => Read(uvs); set => uvs = (Vector2[])value.Clone(); }
        public BoneWeight[] boneWeights { get => Read(weights); set => weights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])poses.Clone(); set => poses = (Matrix4x4[])value.Clone(); }
        public int subMeshCount
        {
            get => tris.Length;
            set => tris = Enumerable.Range(0, value).Select(i => i < tris.Length ? tris[i] : new int[0]).ToArray();
        }
        public int[] GetTriangles(int submesh) => Read(tris[submesh]);
        public void SetTriangles(IEnumerable<int> triangles, int submesh)
        {
            var t = (int[][])tris.Clone();
            t[submesh] = triangles.ToArray();
            tris = t;
        }
        public void SetVertices(List<Vector3> v) => verts = v.ToArray();
        public void SetNormals(List<Vector3> n) => norms = n.ToArray();
        // Channel 0 is the only UV set kept.
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uvs = u.ToArray(); }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) / 2f, max - min);
        }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
    }

    public class Shader : Object
    {
        private readonly string[] properties;
        private Shader(string name, params string[] properties) { this.name = name; this.properties = properties; }
        internal bool Has(string property) => properties.Contains(property);

        // The built-in shaders the plugin may ask for, each with its property list.
        private static readonly Shader[] BuiltIn =
        {
            new Shader("Legacy Shaders/Self-Illumin/Diffuse", "_Color", "_MainTex", "_Illum", "_Emission"),
            new Shader("Unlit/Color", "_Color"),
            new Shader("Sprites/Default", "_MainTex", "_Color", "_RendererColor"),
            new Shader("Standard", "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_EmissionMap"),
        };
        /// <summary>
        /// Only the four names above are found; any other name gives null here, whereas Unity finds
        /// any shader included in the build.
        /// </summary>
        public static Shader Find(string name) => BuiltIn.FirstOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        private readonly Shader shader;
        private readonly Dictionary<string, Color> colors;
        private readonly HashSet<string> keywords;
        public Material(Shader shader) { this.shader = shader; name = shader.name; colors = new Dictionary<string, Color>(); keywords = new HashSet<string>(); }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            keywords = new HashSet<string>(source.keywords);
        }
        public bool HasProperty(string name) => shader.Has(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        /// <summary>
        /// A colour never set gives (0, 0, 0, 0) here, unlike Unity, which returns the shader's
        /// default value for the property.
        /// </summary>
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Collider : Component { }

    public class Rigidbody : Component { }

    public class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();
        // The stand-in reads no bundle format, so no data makes a bundle: the blank placeholder
        // that the plugin ships gives null here, as data that is no bundle does in the engine.
        public static AssetBundle LoadFromMemory(byte[] binary) => null;
        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name);
        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();
    }
}
