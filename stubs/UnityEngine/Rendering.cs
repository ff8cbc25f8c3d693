// Stand-in for the Unity engine's rendering types (UnityEngine, UnityEngine.Rendering): meshes,
// renderers, materials, shaders, textures and sprites, kept as state. There is no renderer: nothing
// is drawn. PNG decoding goes through StbImageSharp. Not Unity's code; written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public struct VertexAttributeDescriptor { }
    public struct SubMeshDescriptor { }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] positions = [];
        private Vector3[] vertexNormals = [];
        private Vector2[] uvs = [];
        private List<int[]> submeshes = [[]];

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        // Every mesh here lives in memory, so each is readable.
        public bool isReadable => true;
        public int vertexCount => positions.Length;

        // The arrays are handed out and taken in as copies, as Unity does.
        public Vector3[] vertices { get => (Vector3[])positions.Clone(); set => positions = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])vertexNormals.Clone(); set => vertexNormals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }

        public int[] triangles
        {
            get => submeshes.SelectMany(s => s).ToArray();
            set
            {
                // Indices are not checked against the vertex count here. Unity rejects a triangle
                // array that points past the last vertex.
                submeshes = [(int[])value.Clone()];
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value) submeshes.Add([]);
            }
        }

        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();

        public void SetTriangles(List<int> triangles, int submesh)
        {
            submeshes[submesh] = triangles.ToArray();
            RecalculateBounds();
        }

        public void SetVertices(List<Vector3> v) => positions = v.ToArray();
        public void SetNormals(List<Vector3> n) => vertexNormals = n.ToArray();
        /// <summary>
        /// The channel argument is ignored, so every call replaces the single UV set. Unity keeps
        /// up to eight UV channels apart.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uv) => uvs = uv.ToArray();

        public void RecalculateBounds()
        {
            if (positions.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(positions[0], Vector3.zero);
            foreach (var p in positions) b.Encapsulate(p);
            bounds = b;
        }

        // Area-weighted face normals, summed at each corner.
        public void RecalculateNormals()
        {
            var sum = new Vector3[positions.Length];
            foreach (var tris in submeshes)
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    var n = Vector3.Cross(positions[tris[t + 1]] - positions[tris[t]], positions[tris[t + 2]] - positions[tris[t]]);
                    sum[tris[t]] += n;
                    sum[tris[t + 1]] += n;
                    sum[tris[t + 2]] += n;
                }
            vertexNormals = sum.Select(n => n.normalized).ToArray();
        }

        internal override Object CopyAsset()
        {
            var copy = (Mesh)MemberwiseClone();
            copy.submeshes = submeshes.ToList();
            return copy;
        }

        // Buffers on the GPU: no mesh here is ever unreadable, so these are never reached.
        public int vertexBufferCount => throw new NotSupportedException();
        /// <summary>
        /// Unity serves these buffer calls for any mesh, readable or not. This stub throws on every
        /// one of them.
        /// </summary>
        public VertexAttributeDescriptor[] GetVertexAttributes() => throw new NotSupportedException();
        public void SetVertexBufferParams(int count, params VertexAttributeDescriptor[] attributes) => throw new NotSupportedException();
        public GraphicsBuffer GetVertexBuffer(int index) => throw new NotSupportedException();
        public GraphicsBuffer GetIndexBuffer() => throw new NotSupportedException();
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream, MeshUpdateFlags flags) =>
            throw new NotSupportedException();
        public void SetIndexBufferParams(int count, IndexFormat format) => throw new NotSupportedException();
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags) =>
            throw new NotSupportedException();
        public SubMeshDescriptor GetSubMesh(int index) => throw new NotSupportedException();
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags) => throw new NotSupportedException();

        // Boxes given by their corners, eight vertices and twelve triangles each; u and v follow
        // the corner (u 0.25 or 0.75, v 0 or 0.5).
        internal static Mesh Boxes(string name, params Bounds[] boxes)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            int[] faces = { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            foreach (var b in boxes)
            {
                int first = v.Count;
                for (int i = 0; i < 8; i++)
                {
                    v.Add(new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z));
                    uv.Add(new Vector2((i & 1) == 0 ? 0.25f : 0.75f, (i & 2) == 0 ? 0f : 0.5f));
                }
                tris.AddRange(faces.Select(f => f + first));
            }
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            return mesh;
        }

        private static Mesh quad, cube;

        internal static Mesh Primitive(PrimitiveType type)
        {
            switch (type)
            {
                case PrimitiveType.Quad:
                    if (quad is not null) return quad;
                    quad = new Mesh { name = "Quad" };
                    quad.SetVertices([new(-0.5f, -0.5f, 0f), new(0.5f, -0.5f, 0f), new(-0.5f, 0.5f, 0f), new(0.5f, 0.5f, 0f)]);
                    quad.SetUVs(0, [new(0f, 0f), new(1f, 0f), new(0f, 1f), new(1f, 1f)]);
                    quad.SetTriangles([0, 3, 1, 3, 0, 2], 0);
                    quad.RecalculateNormals();
                    return quad;
                case PrimitiveType.Cube:
                    // The cube shares its eight corners between faces, so RecalculateNormals
                    // averages each corner's normal across three faces. Unity's built-in cube has
                    // 24 vertices with a flat normal per face. Sphere, capsule, cylinder and
                    // plane, which Unity builds, throw here.
                    return cube ??= Boxes("Cube", new Bounds(Vector3.zero, Vector3.one));
                default:
                    throw new NotSupportedException(type + " primitives are not part of this stand-in.");
            }
        }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        public int count => throw new NotSupportedException();
        public int stride => throw new NotSupportedException();
        public void GetData(Array data) => throw new NotSupportedException();
        public void Dispose() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        private Material[] slots = [];
        // Set once this renderer has made its own copies of its materials.
        [NonSerialized] private bool instanced;

        public Material sharedMaterial
        {
            get => slots.Length > 0 ? slots[0] : null;
            set => sharedMaterials = [value];
        }

        public Material[] sharedMaterials
        {
            get => (Material[])slots.Clone();
            set
            {
                slots = (Material[])value.Clone();
                instanced = false;
            }
        }

        public Material material => materials.FirstOrDefault();

        // The first access swaps the shared materials for copies this renderer owns.
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    slots = slots.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    instanced = true;
                }
                return (Material[])slots.Clone();
            }
        }

        // The world box around the mesh.
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return Physics.WorldBox(mesh.bounds, transform);
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new();
        internal string[] properties = [];

        static Shader()
        {
            // Only these two shader names exist, so Find gives null for any other name, including
            // built-in shaders that Unity can find.
            Register("Standard", "_Color", "_MainTex", "_EmissionColor", "_EmissionMap");
            Register("Sprites/Default", "_Color", "_MainTex");
        }

        internal static Shader Register(string name, params string[] properties) =>
            known[name] = new Shader { name = name, properties = properties };

        public static Shader Find(string name) => known.TryGetValue(name, out var s) ? s : null;
    }

    public class Material : Object
    {
        private Dictionary<string, object> values = new();
        public Shader shader { get; }
        public int renderQueue { get; set; } = 2000;
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            renderQueue = source.renderQueue;
            mainTextureOffset = source.mainTextureOffset;
            mainTextureScale = source.mainTextureScale;
        }

        public bool HasProperty(string property) => shader != null && shader.properties.Contains(property);
        public Color GetColor(string property) => values.TryGetValue(property, out var c) ? (Color)c : Color.white;
        public void SetColor(string property, Color color) => values[property] = color;
        public Texture GetTexture(string property) => values.TryGetValue(property, out var t) ? (Texture)t : null;
        public void SetTexture(string property, Texture texture) => values[property] = texture;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        internal override Object CopyAsset() => new Material(this);
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;
        public TextureFormat format { get; private set; }
        public bool mipmaps { get; }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Resize(width, height);
            this.format = format;
            mipmaps = mipChain;
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        /// <summary>
        /// This does nothing; pixels are always read straight from the array. Unity uploads them to
        /// the GPU here, and with makeNoLongerReadable true it makes later pixel reads fail, which
        /// this stub never does.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Decoded images are RGBA32; pixels go row by row from the image's first row.
        internal bool Decode(byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            Resize(image.Width, image.Height);
            format = TextureFormat.RGBA32;
            // StbImageSharp gives the top row of the image first, and it is stored first here.
            // Unity's pixel arrays start at the bottom row, so a decoded image comes out
            // vertically flipped against Unity's order.
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(image.Data[i * 4], image.Data[i * 4 + 1], image.Data[i * 4 + 2], image.Data[i * 4 + 3]);
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// markNonReadable is ignored here. In Unity, true leaves the pixels unreadable from script
        /// after loading.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) =>
            data is { Length: > 0 } && tex.Decode(data);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Light : Behaviour { }

    public sealed class Camera : Behaviour
    {
        // The first enabled camera tagged "MainCamera" in the scene.
        public static Camera main => PlayerLoop.objects
            .Where(o => o.tag == "MainCamera" && o.activeInHierarchy)
            .Select(o => o.GetComponent<Camera>())
            .FirstOrDefault(c => c != null && c.enabled);
    }
}
