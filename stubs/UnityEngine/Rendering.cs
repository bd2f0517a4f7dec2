// Stand-in for the Unity engine (UnityEngine.dll): meshes, renderers, materials, textures and LOD
// groups, as data only. Nothing is drawn; visibility follows the enabled, active and forced LOD state.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Holds mesh, material, texture and LOD data as plain fields: a mesh works out its own bounds
    /// and tangents, Renderer.bounds carries the mesh's box into world space through the transform
    /// matrix, and isVisible checks the forced level of every live LODGroup.
    /// </summary>
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Vector3[] tangents = new Vector3[0];
        public int[] triangles = new int[0];
        public Bounds bounds;

        public int vertexCount { get { return vertices.Length; } }
        public void SetVertices(List<Vector3> values) { vertices = values.ToArray(); }
        public void SetNormals(List<Vector3> values) { normals = values.ToArray(); }

        /// <summary>
        /// Channels other than 0 are ignored, whereas Unity fills its further UV sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> values)
        {
            if (channel == 0) uv = values.ToArray();
        }

        /// <summary>
        /// The submesh argument is ignored, and all triangles form one list.
        /// </summary>
        public void SetTriangles(List<int> values, int submesh)
        {
            foreach (int index in values)
                if (index < 0 || index >= vertices.Length) throw new ArgumentException("Mesh triangle index out of range");
            triangles = values.ToArray();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            bounds = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) bounds.Encapsulate(v);
        }

        // Each triangle's direction of growing u is added to its corners.
        public void RecalculateTangents()
        {
            // These tangents have three components, with no w sign for handedness, unlike Unity's
            // four-component tangents.
            tangents = new Vector3[vertices.Length];
            if (uv.Length != vertices.Length) return;
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
                Vector3 e1 = vertices[b] - vertices[a], e2 = vertices[c] - vertices[a];
                float du1 = uv[b].x - uv[a].x, dv1 = uv[b].y - uv[a].y, du2 = uv[c].x - uv[a].x, dv2 = uv[c].y - uv[a].y;
                float det = du1 * dv2 - du2 * dv1;
                if (Math.Abs(det) < 1e-8f) continue;
                Vector3 tangent = (e1 * dv2 - e2 * dv1) / det;
                tangents[a] += tangent;
                tangents[b] += tangent;
                tangents[c] += tangent;
            }
            for (int i = 0; i < tangents.Length; i++)
                if (tangents[i].magnitude > 0f) tangents[i] = tangents[i] / tangents[i].magnitude;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        // The mesh's box in world space.
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Matrix4x4 matrix = transform.localToWorldMatrix;
                if (filter == null || filter.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = filter.sharedMesh.bounds, world = new Bounds();
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = matrix.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z));
                    if (i == 0) world = new Bounds(corner, Vector3.zero);
                    else world.Encapsulate(corner);
                }
                return world;
            }
        }

        // Under a forced level of an LOD group that holds it, only that level's renderers show.
        public bool isVisible
        {
            // In Unity, isVisible means seen by some camera; no culling happens here, so a
            // renderer outside every view still counts as visible.
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return false;
                foreach (LODGroup group in FindObjectsByType<LODGroup>(FindObjectsSortMode.None))
                {
                    if (group.forcedLevel < 0 || !group.Holds(this)) continue;
                    if (Array.IndexOf(group.lods[Math.Min(group.forcedLevel, group.lods.Length - 1)].renderers, this) < 0) return false;
                }
                return true;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_MainTex", "_BumpMap", "_BumpScale", "_Metallic", "_Glossiness", "_GlossMapScale", "_MetallicGlossMap" } },
        };
        internal string[] properties;

        /// <summary>
        /// Only the Standard shader is known here, so any other name gives null, even names of
        /// shaders that Unity provides.
        /// </summary>
        public static Shader Find(string shaderName)
        {
            string[] properties;
            return Known.TryGetValue(shaderName, out properties) ? new Shader { name = shaderName, properties = properties } : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; private set; }
        public bool HasProperty(string property) { return Array.IndexOf(shader.properties, property) >= 0; }
        public void SetColor(string property, Color value) { values[property] = value; }
        public void SetFloat(string property, float value) { values[property] = value; }
        public void SetTexture(string property, Texture value) { values[property] = value; }
        public void SetTextureScale(string property, Vector2 value) { values[property + "_ST.scale"] = value; }
        public void SetTextureOffset(string property, Vector2 value) { values[property + "_ST.offset"] = value; }

        public Texture GetTexture(string property)
        {
            object value;
            return values.TryGetValue(property, out value) ? value as Texture : null;
        }

        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
    }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        private bool readable = true;

        /// <summary>
        /// The format, mipChain and linear arguments are ignored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
            pixels[y * width + x] = color;
        }

        /// <summary>
        /// Nothing is uploaded and no mipmaps are built; only readability changes.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) readable = false;
        }

        // Takes the size from a PNG or JPEG header; anything else is refused.
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            // No pixels are decoded, so after a successful load every pixel holds the default
            // Color, whereas Unity fills the texture with the image.
            int w = 0, h = 0;
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                w = BigEndian(data, 16, 4);
                h = BigEndian(data, 20, 4);
            }
            else if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                for (int i = 2; i + 8 < data.Length && data[i] == 0xFF; i += 2 + BigEndian(data, i + 2, 2))
                {
                    byte marker = data[i + 1];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        h = BigEndian(data, i + 5, 2);
                        w = BigEndian(data, i + 7, 2);
                        break;
                    }
                }
            }
            if (w <= 0 || h <= 0) return false;
            width = w;
            height = h;
            pixels = new Color[w * h];
            readable = !markNonReadable;
            return true;
        }

        private static int BigEndian(byte[] data, int offset, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++) value = (value << 8) | data[offset + i];
            return value;
        }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// The rect and pivot are ignored, and the sprite holds no texture, only the texture's
        /// name.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { name = texture.name }; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Behaviour
    {
        internal LOD[] lods = new LOD[0];
        internal int forcedLevel = -1;
        public Vector3 localReferencePoint;
        public float size = 1f;

        public void SetLODs(LOD[] value) { lods = (LOD[])value.Clone(); }
        public LOD[] GetLODs() { return (LOD[])lods.Clone(); }
        public void ForceLOD(int index) { forcedLevel = index; }

        internal bool Holds(Renderer renderer)
        {
            foreach (LOD lod in lods)
                if (Array.IndexOf(lod.renderers, renderer) >= 0) return true;
            return false;
        }

        internal override void Remap(Dictionary<Object, Object> map)
        {
            lods = GetLODs();
            for (int i = 0; i < lods.Length; i++)
            {
                Renderer[] copies = new Renderer[lods[i].renderers.Length];
                for (int r = 0; r < copies.Length; r++)
                {
                    Object mapped;
                    copies[r] = map.TryGetValue(lods[i].renderers[r], out mapped) ? (Renderer)mapped : lods[i].renderers[r];
                }
                lods[i].renderers = copies;
            }
            forcedLevel = -1;
        }
    }
}
