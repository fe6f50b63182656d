// Stand-in for the Unity engine: meshes, renderers, materials, shaders, textures and sprites.
// They hold their data (vertices, bounds, pixels, colours); nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];

        public Mesh() { }

        /// <summary>A copy each time, as in Unity.</summary>
        public Vector3[] vertices => (Vector3[])_vertices.Clone();
        public Bounds bounds { get; set; }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        /// <summary>
        /// UVs given for any channel other than 0 are dropped in this stub, whereas Unity stores
        /// each UV channel separately.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored here, so the list replaces the mesh's whole index list.
        /// Unity instead sets only the triangles of that submesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            _triangles = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        /// <summary>The box around the vertices (zero at the origin for no vertices).</summary>
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Tangents are not kept.</summary>
        public void RecalculateTangents() { }

        internal void CopyFrom(Mesh other)
        {
            _vertices = other._vertices;
            _normals = other._normals;
            _uv = other._uv;
            _triangles = other._triangles;
            bounds = other.bounds;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private bool _enabled = true;
        private Material[] _materials = new Material[0];

        public bool enabled { get => _enabled; set => _enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                _materials = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                _materials[0] = value;
            }
        }

        /// <summary>A copy of the array each time.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])(value ?? new Material[0]).Clone();
        }

        /// <summary>The world-space box around the mesh's bounds (zero size at the position without a mesh).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Bounds world = new Bounds(m.MultiplyPoint3x4(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }

        internal virtual Mesh DrawnMesh => null;
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh
        {
            get { MeshFilter f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; }
        }
    }

    /// <summary>No skinning: the mesh stays in its bind pose.</summary>
    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Mesh DrawnMesh => sharedMesh;

        /// <summary>Fills mesh with the current pose, which here is the shared mesh itself.</summary>
        public void BakeMesh(Mesh mesh)
        {
            if (sharedMesh != null) mesh.CopyFrom(sharedMesh);
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component
    {
        /// <summary>
        /// Nothing in this stub fills _lods, so GetLODs always returns an empty array. In Unity it
        /// returns the levels set in the editor or by SetLODs.
        /// </summary>
        private LOD[] _lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])_lods.Clone();
    }

    /// <summary>Only the shaders listed here exist; each knows its properties and their defaults.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _known = new Dictionary<string, Shader>();
        internal readonly Dictionary<string, object> Defaults;

        private Shader(string name, Dictionary<string, object> defaults) { this.name = name; Defaults = defaults; }

        public static Shader Find(string name)
        {
            if (_known.TryGetValue(name, out Shader s) && s != null) return s;
            if (name != "Standard") return null;
            return _known[name] = new Shader(name, new Dictionary<string, object>
            {
                ["_Color"] = Color.white, ["_MainTex"] = null, ["_Glossiness"] = 0.5f, ["_Metallic"] = 0f,
                ["_BumpMap"] = null, ["_EmissionColor"] = Color.black,
            });
        }
    }

    public class Material : Object
    {
        private Dictionary<string, object> _values;

        public Material(Shader shader)
        {
            this.shader = shader;
            _values = shader != null ? new Dictionary<string, object>(shader.Defaults) : new Dictionary<string, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
        }

        public Shader shader { get; set; }

        public bool HasProperty(string name) => shader != null && shader.Defaults.ContainsKey(name);

        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy._values = new Dictionary<string, object>(_values);
            return copy;
        }
    }

    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    /// <summary>Holds its pixels, row by row from the bottom.</summary>
    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;

        /// <summary>
        /// The textureFormat and mipChain arguments are ignored in this stub and only Color pixels
        /// are kept. Unity allocates the texture in the given format, with mipmaps when mipChain is
        /// true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }

        /// <summary>Outside the texture, the coordinates wrap or clamp as wrapMode says.</summary>
        public Color GetPixel(int x, int y)
        {
            if (width == 0 || height == 0) return default;
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            else
            {
                x = Math.Clamp(x, 0, width - 1);
                y = Math.Clamp(y, 0, height - 1);
            }
            return _pixels[y * width + x];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("SetPixels: the array must hold width * height colours.");
            Array.Copy(colors, _pixels, colors.Length);
        }

        /// <summary>Nothing to upload.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        internal override Object CloneAsset()
        {
            var copy = (Texture2D)base.CloneAsset();
            copy._pixels = (Color[])_pixels.Clone();
            return copy;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>The pivot and pixelsPerUnit are not kept.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect };
    }
}
