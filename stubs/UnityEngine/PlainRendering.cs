// Stand-in for the engine's rendering types (renderers, meshes, materials, shaders, textures, screen): plain data, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        [NonSerialized]
        private MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0) shared = new Material[1];
                shared[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Bounds bounds
        {
            get
            {
                Mesh mesh = LocalMesh();
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 s = transform.lossyScale;
                // Only the size is scaled by lossyScale and only the center is transformed, so
                // rotation never widens the box. Unity's renderer bounds instead enclose the
                // rotated mesh along the world axes.
                Vector3 size = new Vector3(Mathf.Abs(local.size.x * s.x), Mathf.Abs(local.size.y * s.y), Mathf.Abs(local.size.z * s.z));
                return new Bounds(transform.TransformPoint(local.center), size);
            }
        }

        internal virtual Mesh LocalMesh()
        {
            return null;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) return;
            dest.Clear();
            if (block != null) dest.CopyFrom(block);
        }

        public void SetPropertyBlock(MaterialPropertyBlock source)
        {
            if (source == null)
            {
                block = null;
                return;
            }
            if (block == null) block = new MaterialPropertyBlock();
            block.Clear();
            block.CopyFrom(source);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh LocalMesh()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter ? filter.sharedMesh : null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];

        internal override Mesh LocalMesh()
        {
            return sharedMesh;
        }

        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) return;
            mesh.Clear();
            if (!sharedMesh) return;
            // The copy is the unskinned shared mesh and useScale is ignored, unlike Unity, which
            // bakes the current bone pose into the vertices.
            mesh.CopyFrom(sharedMesh);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector2[] uvs = new Vector2[0];
        private Color[] cols = new Color[0];
        private Matrix4x4[] binds = new Matrix4x4[0];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };

        public Bounds bounds { get; set; }

        public int vertexCount => verts.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set => verts = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])binds.Clone();
            set => binds = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0];
        }

        public Vector3[] normals
        {
            get => (Vector3[])norms.Clone();
            set => norms = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector2[] uv
        {
            get => (Vector2[])uvs.Clone();
            set => uvs = value != null ? (Vector2[])value.Clone() : new Vector2[0];
        }

        public Color[] colors
        {
            get => (Color[])cols.Clone();
            set => cols = value != null ? (Color[])value.Clone() : new Color[0];
        }

        public Color32[] colors32
        {
            get
            {
                var result = new Color32[cols.Length];
                for (int i = 0; i < cols.Length; i++) result[i] = cols[i];
                return result;
            }
            set
            {
                cols = new Color[value != null ? value.Length : 0];
                for (int i = 0; i < cols.Length; i++) cols[i] = value[i];
            }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                subMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
            }
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                int n = Math.Max(1, value);
                while (subMeshes.Count < n) subMeshes.Add(new int[0]);
                while (subMeshes.Count > n) subMeshes.RemoveAt(subMeshes.Count - 1);
            }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            verts = inVertices != null ? inVertices.ToArray() : new Vector3[0];
        }

        public void SetUVs(int channel, List<Vector2> inUVs)
        {
            // Any channel other than 0 is ignored and nothing is kept, unlike Unity, which stores
            // UVs for the other channels too.
            if (channel == 0) uvs = inUVs != null ? inUVs.ToArray() : new Vector2[0];
        }

        public void SetColors(List<Color> inColors)
        {
            cols = inColors != null ? inColors.ToArray() : new Color[0];
        }

        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            SetTriangles(inTriangles != null ? inTriangles.ToArray() : new int[0], submesh);
        }

        public void SetTriangles(int[] inTriangles, int submesh)
        {
            // An index past the last submesh grows subMeshCount to fit, whereas Unity reports an
            // error and sets nothing. A negative index still throws from the list.
            if (submesh >= subMeshes.Count) subMeshCount = submesh + 1;
            subMeshes[submesh] = inTriangles != null ? (int[])inTriangles.Clone() : new int[0];
        }

        public void MarkDynamic()
        {
        }

        // The data is kept either way: nothing is uploaded.
        public void UploadMeshData(bool markNoLongerReadable)
        {
        }

        public void Clear()
        {
            verts = new Vector3[0];
            norms = new Vector3[0];
            uvs = new Vector2[0];
            cols = new Color[0];
            subMeshes = new List<int[]> { new int[0] };
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var sum = new Vector3[verts.Length];
            foreach (int[] tris in subMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 n = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    sum[a] += n;
                    sum[b] += n;
                    sum[c] += n;
                }
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            norms = sum;
        }

        internal void CopyFrom(Mesh source)
        {
            verts = (Vector3[])source.verts.Clone();
            norms = (Vector3[])source.norms.Clone();
            uvs = (Vector2[])source.uvs.Clone();
            cols = (Color[])source.cols.Clone();
            binds = (Matrix4x4[])source.binds.Clone();
            subMeshes = new List<int[]>();
            foreach (int[] s in source.subMeshes) subMeshes.Add((int[])s.Clone());
            bounds = source.bounds;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> idNames = new List<string>();

        // Property names this shader declares; materials made from it answer HasProperty for them. The game stand-in may add more.
        public HashSet<string> propertyNames = new HashSet<string> { "_Color", "_MainTex" };

        public int renderQueue { get; set; } = 2000;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name yields a shader, made on the first request and reused afterwards,
            // unlike Unity, whose Find returns null when no shader of that name exists.
            if (!found.TryGetValue(name, out Shader shader) || !shader)
            {
                shader = new Shader { name = name };
                found[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            name = name ?? "";
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id))
                {
                    id = idNames.Count + 1;
                    ids[name] = id;
                    idNames.Add(name);
                }
                return id;
            }
        }

        internal static string NameOf(int id)
        {
            lock (ids)
            {
                return id >= 1 && id <= idNames.Count ? idNames[id - 1] : "";
            }
        }
    }

    // Values of material-like property sets, by property name.
    [Serializable]
    internal class PropertyValues
    {
        internal Dictionary<string, object> values = new Dictionary<string, object>();

        internal T Get<T>(string name, T fallback)
        {
            return values.TryGetValue(name, out object v) && v is T t ? t : fallback;
        }
    }

    public class Material : Object
    {
        private PropertyValues props = new PropertyValues();
        private HashSet<string> keywords = new HashSet<string>();
        private int queue = -1;

        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public int renderQueue
        {
            get => queue >= 0 ? queue : (shader ? shader.renderQueue : 2000);
            set => queue = value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public Vector2 mainTextureScale
        {
            get => GetTextureScale("_MainTex");
            set => SetTextureScale("_MainTex", value);
        }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset("_MainTex");
            set => SetTextureOffset("_MainTex", value);
        }

        public bool HasProperty(string name)
        {
            // Any name ever set on this material counts, even if the shader does not declare it,
            // unlike Unity, where HasProperty depends on the shader's properties alone.
            return props.values.ContainsKey(name) || (shader && shader.propertyNames.Contains(name));
        }

        public bool HasProperty(int nameID)
        {
            return HasProperty(Shader.NameOf(nameID));
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return keywords.Contains(keyword);
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            foreach (var pair in mat.props.values) props.values[pair.Key] = pair.Value;
            keywords.Clear();
            keywords.UnionWith(mat.keywords);
            queue = mat.queue;
        }

        public void SetColor(string name, Color value) => props.values[name] = value;
        public Color GetColor(string name) => props.Get(name, Color.white);
        public void SetFloat(string name, float value) => props.values[name] = value;
        public void SetInt(string name, int value) => props.values[name] = (float)value;
        public void SetTexture(string name, Texture value) => props.values[name] = value;
        public Texture GetTexture(string name) => props.Get<Texture>(name, null);
        public void SetTextureScale(string name, Vector2 value) => props.values[name + "_ST.scale"] = value;
        public Vector2 GetTextureScale(string name) => props.Get(name + "_ST.scale", Vector2.one);
        public void SetTextureScale(int nameID, Vector2 value) => SetTextureScale(Shader.NameOf(nameID), value);
        public void SetTextureOffset(string name, Vector2 value) => props.values[name + "_ST.offset"] = value;
        public void SetTextureOffset(int nameID, Vector2 value) => SetTextureOffset(Shader.NameOf(nameID), value);
        public Vector2 GetTextureOffset(string name) => props.Get(name + "_ST.offset", Vector2.zero);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly PropertyValues props = new PropertyValues();

        public void Clear() => props.values.Clear();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (var pair in other.props.values) props.values[pair.Key] = pair.Value;
        }

        public void SetColor(string name, Color value) => props.values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public void SetFloat(string name, float value) => props.values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        Default,
        Linear
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
            pixels = new Color[this.width * this.height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        // Nothing on screen to read: the pixels are left as they are.
        public void ReadPixels(Rect source, int destX, int destY)
        {
        }

        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        internal void Resize(int w, int h)
        {
            width = Math.Max(1, w);
            height = Math.Max(1, h);
            pixels = new Color[width * height];
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // Each call makes a new texture, and the format and read-write mode are ignored. The
            // depth goes to a constructor that drops it. Unity instead hands out textures from a
            // pool that ReleaseTemporary, empty here, returns them to.
            return new RenderTexture(width, height, depthBuffer);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // The rect and pivot are dropped, and a null texture gives a sprite with an empty
            // name, unlike Unity, which builds the sprite from that rect and pivot.
            return new Sprite { texture = texture, name = texture ? texture.name : "" };
        }
    }

    // Texture encoding gives empty bytes: there is no renderer. Loading reads only a PNG's size; the pixels stay blank.
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // JPG data, which Unity also loads, gives false here, as does any input shorter than
            // 24 bytes.
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < signature.Length; i++)
            {
                if (data[i] != signature[i]) return false;
            }
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            tex.Resize(w, h);
            return true;
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            return new byte[0];
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows, bool useLightProbes)
        {
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed, unlike Unity, which reports the current window or display resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            // The result is a blank texture of the fixed screen size, since nothing is rendered,
            // unlike Unity, which copies the last rendered frame.
            return new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }

    public enum LightProbeUsage
    {
        Off,
        BlendProbes
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes
    }

    public enum CullMode
    {
        Off
    }

    public enum CompareFunction
    {
        Disabled,
        Never,
        Less,
        Equal,
        LessEqual,
        Greater,
        NotEqual,
        GreaterEqual,
        Always
    }
}
