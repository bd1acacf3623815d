// Stand-in for Unity's rendering types (UnityEngine, UnityEngine.Rendering): meshes, renderers, materials, shaders,
// textures, sprites, lights and the camera's projection. Data is held and read back; nothing is drawn. Plain; not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Keeps mesh, material and texture data in memory so it can be copied and read back. Bounds,
    /// normals, skinning and pixel copies are computed on the CPU, while calls that in Unity would
    /// reach the GPU do nothing.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        int[] _triangles = Array.Empty<int>();

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone();
        }

        /// <summary>Setting the triangles recalculates the bounds, as in Unity.</summary>
        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set
            {
                _triangles = (int[])(value ?? Array.Empty<int>()).Clone();
                RecalculateBounds();
            }
        }

        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();
        public BoneWeight[] boneWeights { get; set; } = Array.Empty<BoneWeight>();
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true here, whereas Unity reports false for meshes imported without read/write
        /// access.
        /// </summary>
        public bool isReadable => true;

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        /// <summary>
        /// The colours are dropped, unlike Unity, which stores them on the mesh.
        /// </summary>
        public void SetColors(List<Color> inColors) { }

        /// <summary>
        /// The submesh index is ignored: the list replaces the single triangle set.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            _triangles = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void MarkDynamic() { }

        public void Clear()
        {
            _vertices = Array.Empty<Vector3>();
            _triangles = Array.Empty<int>();
            normals = Array.Empty<Vector3>();
            boneWeights = Array.Empty<BoneWeight>();
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Each vertex normal is the normalised sum of its triangles' area-weighted face normals.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (var i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                var face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += face;
                n[b] += face;
                n[c] += face;
            }
            for (var i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        /// <summary>The world-space box around <paramref name="local"/> transformed by <paramref name="m"/>.</summary>
        internal static Bounds Transformed(Bounds local, Matrix4x4 m)
        {
            Vector3 min = local.min, max = local.max;
            var b = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
            for (var i = 1; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        bool _instanced;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])(value ?? Array.Empty<Material>()).Clone();
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        /// <summary>As in Unity, the first read gives this renderer its own copy of the shared material.</summary>
        public Material material
        {
            get
            {
                if (!_instanced && sharedMaterial != null)
                {
                    sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                    _instanced = true;
                }
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                _instanced = true;
            }
        }

        /// <summary>The world-space box of the drawn mesh, or an empty box at the transform when there is none.</summary>
        public Bounds bounds
        {
            get
            {
                var (mesh, space) = Drawn();
                return mesh != null && space != null
                    ? Mesh.Transformed(mesh.bounds, space.localToWorldMatrix)
                    : new Bounds(transform.position, Vector3.zero);
            }
        }

        /// <summary>
        /// Plain renderers, and LineRenderer, TrailRenderer and ParticleSystemRenderer, give no
        /// mesh here. Their bounds are therefore always an empty box at the transform, unlike
        /// Unity's.
        /// </summary>
        internal virtual (Mesh, Transform) Drawn() => (null, null);
    }

    public class MeshRenderer : Renderer
    {
        internal override (Mesh, Transform) Drawn() => (GetComponent<MeshFilter>()?.sharedMesh, transform);
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }

        internal override (Mesh, Transform) Drawn() => (sharedMesh, rootBone != null ? rootBone : transform);

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        /// <summary>
        /// Writes the skinned vertices, in this renderer's local space: each vertex follows its bones by the bind
        /// poses and weights (unscaled by the transform unless <paramref name="useScale"/>); normals from the posed faces.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            var src = sharedMesh;
            if (mesh == null || src == null) return;
            var v = src.vertices;
            var w = src.boneWeights;
            var bind = src.bindposes;
            var toLocal = useScale ? transform.worldToLocalMatrix
                : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            if (w.Length == v.Length && bind.Length > 0 && bones.Length >= bind.Length)
            {
                var skin = new Matrix4x4[bind.Length];
                for (var i = 0; i < bind.Length; i++)
                    skin[i] = bones[i] != null ? toLocal * bones[i].localToWorldMatrix * bind[i] : Matrix4x4.identity;
                for (var i = 0; i < v.Length; i++)
                {
                    var bw = w[i];
                    var p = v[i];
                    v[i] = skin[bw.boneIndex0].MultiplyPoint3x4(p) * bw.weight0 + skin[bw.boneIndex1].MultiplyPoint3x4(p) * bw.weight1
                        + skin[bw.boneIndex2].MultiplyPoint3x4(p) * bw.weight2 + skin[bw.boneIndex3].MultiplyPoint3x4(p) * bw.weight3;
                }
            }
            mesh.vertices = v;
            mesh.triangles = src.triangles;
            mesh.RecalculateNormals();
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[2];

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(value, 0));
        }

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public class TrailRenderer : Renderer { }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        Shader() { }

        /// <summary>The shader of that name; the stand-in has every shader, one object per name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out var s) || s == null)
                s_shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out var id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        static readonly int s_color = Shader.PropertyToID("_Color");
        static readonly int s_mainTex = Shader.PropertyToID("_MainTex");
        readonly Dictionary<int, object> _props = new Dictionary<int, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            _props[s_color] = Color.white;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            mainTextureOffset = source.mainTextureOffset;
            mainTextureScale = source.mainTextureScale;
            _props = new Dictionary<int, object>(source._props);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;

        public Color color
        {
            get => GetColor(s_color);
            set => SetColor(s_color, value);
        }

        public Texture mainTexture
        {
            get => GetTexture(s_mainTex);
            set => SetTexture(s_mainTex, value);
        }

        /// <summary>
        /// Only properties already set on this material count here, while Unity's HasProperty
        /// answers from the shader's properties. A new material built from a shader has only
        /// _Color.
        /// </summary>
        public bool HasProperty(string name) => _props.ContainsKey(Shader.PropertyToID(name));
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _props.TryGetValue(nameID, out var v) && v is Color c ? c : default;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _props[nameID] = value;
        public Texture GetTexture(int nameID) => _props.TryGetValue(nameID, out var v) ? v as Texture : null;
        public void SetTexture(int nameID, Texture value) => _props[nameID] = value;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    /// <summary>Textures keep their pixels (row by row from the bottom), so copies and read-backs carry real data.</summary>
    public class Texture : Object
    {
        internal Color32[] m_pixels = Array.Empty<Color32>();
        internal int m_width, m_height;

        public virtual int width => m_width;
        public virtual int height => m_height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h)
        {
            m_width = Math.Max(w, 0);
            m_height = Math.Max(h, 0);
            m_pixels = new Color32[m_width * m_height];
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) => Resize(width, height);
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);
        /// <summary>
        /// Temporaries are never pooled: each GetTemporary allocates a new texture and
        /// ReleaseTemporary does nothing.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipmap flag are ignored; pixels are always stored as Color32.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = ToColor32(color);
        }

        Color GetPixel(int x, int y) => ToColor(m_pixels[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)]);

        public void SetPixels(Color[] colors)
        {
            for (var i = 0; i < m_pixels.Length && i < colors.Length; i++) m_pixels[i] = ToColor32(colors[i]);
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (var j = 0; j < blockHeight; j++)
                for (var i = 0; i < blockWidth; i++)
                    r[j * blockWidth + i] = GetPixel(x + i, y + j);
            return r;
        }

        /// <summary>Copies the active render texture's pixels in <paramref name="source"/> to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            // Unity reads from the screen when no render texture is active; here nothing is copied
            // in that case.
            if (rt == null) return;
            for (var j = 0; j < (int)source.height; j++)
                for (var i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                    if (sx < rt.width && sy < rt.height && dx < m_width && dy < m_height && sx >= 0 && sy >= 0 && dx >= 0 && dy >= 0)
                        m_pixels[dy * m_width + dx] = rt.m_pixels[sy * rt.width + sx];
                }
        }

        /// <summary>
        /// Pixels already live in m_pixels, so Apply has nothing to upload, unlike Unity.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }

        internal static Color32 ToColor32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        internal static Color ToColor(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        static byte Byte(float f) => (byte)Mathf.Round(Mathf.Clamp01(f) * 255f);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect and pivot are dropped; only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels to the destination, scaled to its size by nearest sample.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null || source.width == 0 || source.height == 0) return;
            // The source's filterMode is not consulted. Each target pixel takes the source pixel
            // at the integer-scaled position; for example, a 4-wide source blitted into a 2-wide
            // target reads columns 0 and 2.
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.m_pixels[y * dest.width + x] = source.m_pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public enum LightType { Spot = 0, Point = 2 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera in an active object (the stand-in has no tags).</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.enabled && c.gameObject.activeInHierarchy) return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// Read-only here and always the screen's ratio, whereas Unity's camera aspect can be set
        /// and follows the camera's viewport.
        /// </summary>
        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        /// <summary>Perspective projection: (0,0) bottom left, (1,1) top right, z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (p.z == 0f) return new Vector3(0.5f, 0.5f, 0f);
            return new Vector3(0.5f + 0.5f * p.x / (p.z * t * aspect), 0.5f + 0.5f * p.y / (p.z * t), p.z);
        }
    }
}
