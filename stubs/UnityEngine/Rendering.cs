// Stand-in for the Unity engine (UnityEngine.dll): renderers, materials, shaders, meshes, textures and lights that keep the values set on them (nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Draws nothing; holds its materials (Unity's shared / per-renderer instance semantics) and shadow settings.</summary>
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; } = UnityEngine.Rendering.ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        /// <summary>The material slots. Never changed in place (a copied renderer may share the array).</summary>
        public Material[] m_materials = new Material[0];

        public Material sharedMaterial
        {
            get
            {
                return m_materials.Length > 0 ? m_materials[0] : null;
            }
            set
            {
                Material[] slots = m_materials.Length > 0 ? (Material[])m_materials.Clone() : new Material[1];
                slots[0] = value;
                m_materials = slots;
            }
        }

        public Material[] sharedMaterials
        {
            get
            {
                return (Material[])m_materials.Clone();
            }
            set
            {
                m_materials = value != null ? (Material[])value.Clone() : new Material[0];
            }
        }

        /// <summary>The first slot's material; on first access it becomes a copy owned by this renderer.</summary>
        public Material material
        {
            get
            {
                Material[] own = materials;
                return own.Length > 0 ? own[0] : null;
            }
            set
            {
                sharedMaterial = value;
            }
        }

        /// <summary>All slots; each material not yet owned by this renderer is replaced by its own copy first.</summary>
        public Material[] materials
        {
            get
            {
                Material[] slots = null;
                for (int i = 0; i < m_materials.Length; i++)
                {
                    Material shared = m_materials[i];
                    if (shared == null || shared.m_ownerRenderer == this)
                    {
                        continue;
                    }
                    slots = slots ?? (Material[])m_materials.Clone();
                    slots[i] = new Material(shared) { name = shared.name + " (Instance)", m_ownerRenderer = this };
                }
                if (slots != null)
                {
                    m_materials = slots;
                }
                return (Material[])m_materials.Clone();
            }
            set
            {
                sharedMaterials = value;
            }
        }

        /// <summary>The drawn shape's box in the renderer's own space.</summary>
        public virtual Bounds LocalBounds()
        {
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>World-space box: the local box's corners carried through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                Vector3 min = local.min;
                Vector3 max = local.max;
                Bounds world = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (int corner = 1; corner < 8; corner++)
                {
                    Vector3 point = new Vector3((corner & 1) != 0 ? max.x : min.x, (corner & 2) != 0 ? max.y : min.y, (corner & 4) != 0 ? max.z : min.z);
                    world.Encapsulate(transform.TransformPoint(point));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds LocalBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : base.LocalBounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        public Transform rootBone { get; set; }

        public Bounds localBounds { get; set; }

        public Transform[] m_bones = new Transform[0];

        public Transform[] bones
        {
            get
            {
                return (Transform[])m_bones.Clone();
            }
            set
            {
                m_bones = value != null ? (Transform[])value.Clone() : new Transform[0];
            }
        }

        public override Bounds LocalBounds()
        {
            return localBounds;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    /// <summary>
    /// Levels of detail: each level's screen height and renderers. Kept flat (heights, renderer counts, all renderers)
    /// so that a copied hierarchy's group points at the copied renderers.
    /// </summary>
    public class LODGroup : Component
    {
        public float[] m_heights = new float[0];
        public int[] m_counts = new int[0];
        public Renderer[] m_renderers = new Renderer[0];

        public LOD[] GetLODs()
        {
            var lods = new LOD[m_heights.Length];
            int next = 0;
            for (int i = 0; i < lods.Length; i++)
            {
                var renderers = new Renderer[m_counts[i]];
                Array.Copy(m_renderers, next, renderers, 0, renderers.Length);
                next += renderers.Length;
                lods[i] = new LOD(m_heights[i], renderers);
            }
            return lods;
        }

        public void SetLODs(LOD[] lods)
        {
            var all = new List<Renderer>();
            m_heights = new float[lods.Length];
            m_counts = new int[lods.Length];
            for (int i = 0; i < lods.Length; i++)
            {
                m_heights[i] = lods[i].screenRelativeTransitionHeight;
                Renderer[] renderers = lods[i].renderers ?? new Renderer[0];
                m_counts[i] = renderers.Length;
                all.AddRange(renderers);
            }
            m_renderers = all.ToArray();
        }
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

    /// <summary>Keeps its points, widths and colours.</summary>
    public class LineRenderer : Renderer
    {
        public Vector3[] m_positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;

        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);

        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public float widthMultiplier { get; set; } = 1f;

        public AnimationCurve widthCurve { get; set; }

        public int numCapVertices { get; set; }

        public LineTextureMode textureMode { get; set; }

        public int positionCount
        {
            get
            {
                return m_positions.Length;
            }
            set
            {
                Vector3[] resized = (Vector3[])m_positions.Clone();
                Array.Resize(ref resized, Math.Max(0, value));
                m_positions = resized;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            Vector3[] changed = (Vector3[])m_positions.Clone();
            changed[index] = position;
            m_positions = changed;
        }

        public Vector3 GetPosition(int index)
        {
            return m_positions[index];
        }

        /// <summary>Sets the first points from the array (as many as both hold, like Unity).</summary>
        public void SetPositions(Vector3[] positions)
        {
            Vector3[] changed = (Vector3[])m_positions.Clone();
            Array.Copy(positions, changed, Math.Min(positions.Length, changed.Length));
            m_positions = changed;
        }

        public override Bounds LocalBounds()
        {
            if (m_positions.Length == 0)
            {
                return base.LocalBounds();
            }
            Bounds box = new Bounds(ToLocal(m_positions[0]), Vector3.zero);
            for (int i = 1; i < m_positions.Length; i++)
            {
                box.Encapsulate(ToLocal(m_positions[i]));
            }
            return box;
        }

        private Vector3 ToLocal(Vector3 point)
        {
            return useWorldSpace ? transform.InverseTransformPoint(point) : point;
        }
    }

    /// <summary>A shader by name, with the properties it declares and their defaults.</summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();

        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        private static readonly List<string> Names = new List<string>();

        private static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();

        /// <summary>Declared property names and their default values (what a material reads before anything is set).</summary>
        public Dictionary<string, object> m_properties = new Dictionary<string, object>();

        /// <summary>
        /// The game's shaders exist in the game, so any name gives a shader (the same one each time). It declares
        /// Unity's Standard-shader properties; a stand-in prefab may declare more in m_properties.
        /// </summary>
        public static Shader Find(string name)
        {
            lock (Found)
            {
                if (!Found.TryGetValue(name ?? "", out Shader shader))
                {
                    shader = new Shader { name = name ?? "" };
                    shader.m_properties["_Color"] = new Color(1f, 1f, 1f, 1f);
                    shader.m_properties["_MainTex"] = null;
                    shader.m_properties["_Cutoff"] = 0.5f;
                    shader.m_properties["_Glossiness"] = 0.5f;
                    shader.m_properties["_Metallic"] = 0f;
                    shader.m_properties["_BumpMap"] = null;
                    shader.m_properties["_EmissionColor"] = new Color(0f, 0f, 0f, 1f);
                    shader.m_properties["_EmissionMap"] = null;
                    Found[name ?? ""] = shader;
                }
                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id))
                {
                    id = Names.Count;
                    Names.Add(name);
                    Ids[name] = id;
                }
                return id;
            }
        }

        /// <summary>The name an id was made from.</summary>
        public static string IdToName(int id)
        {
            lock (Ids)
            {
                return id >= 0 && id < Names.Count ? Names[id] : "";
            }
        }

        public static void SetGlobalColor(int nameID, Color value)
        {
            lock (Globals)
            {
                Globals[nameID] = value;
            }
        }

        public static void SetGlobalFloat(int nameID, float value)
        {
            lock (Globals)
            {
                Globals[nameID] = value;
            }
        }

        public static float GetGlobalFloat(int nameID)
        {
            lock (Globals)
            {
                return Globals.TryGetValue(nameID, out object value) && value is float f ? f : 0f;
            }
        }

        public static Color GetGlobalColor(int nameID)
        {
            lock (Globals)
            {
                return Globals.TryGetValue(nameID, out object value) && value is Color c ? c : default(Color);
            }
        }
    }

    /// <summary>Holds its shader, property values and keywords. Values are never changed in place, so a copy never shares a change.</summary>
    public class Material : Object
    {
        public Shader m_shader;

        public Dictionary<string, object> m_values = new Dictionary<string, object>();

        public HashSet<string> m_keywords = new HashSet<string>();

        public int m_renderQueue = -1;

        /// <summary>The renderer this material is the per-renderer copy of (Renderer.material), if any.</summary>
        public Renderer m_ownerRenderer;

        public Material(Shader shader)
        {
            m_shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            m_shader = source.m_shader;
            m_values = new Dictionary<string, object>(source.m_values);
            m_keywords = new HashSet<string>(source.m_keywords);
            m_renderQueue = source.m_renderQueue;
            name = source.name;
        }

        public Shader shader
        {
            get
            {
                return m_shader;
            }
            set
            {
                m_shader = value;
            }
        }

        /// <summary>-1 (the default) means the shader's own queue, Geometry.</summary>
        public int renderQueue
        {
            get
            {
                return m_renderQueue >= 0 ? m_renderQueue : (int)UnityEngine.Rendering.RenderQueue.Geometry;
            }
            set
            {
                m_renderQueue = value;
            }
        }

        public Color color
        {
            get
            {
                return GetColor("_Color");
            }
            set
            {
                SetColor("_Color", value);
            }
        }

        public Texture mainTexture
        {
            get
            {
                return GetTexture("_MainTex");
            }
            set
            {
                SetTexture("_MainTex", value);
            }
        }

        public bool HasProperty(string name)
        {
            // A name that was only set on the material through SetColor, SetFloat, SetTexture or
            // SetInt also counts here, unlike Unity, where HasProperty tells only whether the
            // material's shader declares that property.
            return m_values.ContainsKey(name) || (m_shader != null && m_shader.m_properties.ContainsKey(name));
        }

        public bool HasProperty(int nameID)
        {
            return HasProperty(Shader.IdToName(nameID));
        }

        private void Set(string name, object value)
        {
            var values = new Dictionary<string, object>(m_values);
            values[name] = value;
            m_values = values;
        }

        private object Get(string name)
        {
            if (m_values.TryGetValue(name, out object value))
            {
                return value;
            }
            return m_shader != null && m_shader.m_properties.TryGetValue(name, out value) ? value : null;
        }

        public void SetColor(string name, Color value)
        {
            Set(name, value);
        }

        public void SetColor(int nameID, Color value)
        {
            Set(Shader.IdToName(nameID), value);
        }

        public Color GetColor(string name)
        {
            return Get(name) is Color c ? c : default(Color);
        }

        public Color GetColor(int nameID)
        {
            return GetColor(Shader.IdToName(nameID));
        }

        public void SetFloat(string name, float value)
        {
            Set(name, value);
        }

        public void SetFloat(int nameID, float value)
        {
            Set(Shader.IdToName(nameID), value);
        }

        public float GetFloat(string name)
        {
            return Get(name) is float f ? f : 0f;
        }

        public float GetFloat(int nameID)
        {
            return GetFloat(Shader.IdToName(nameID));
        }

        /// <summary>Stored as a float, as Unity does.</summary>
        public void SetInt(string name, int value)
        {
            Set(name, (float)value);
        }

        public int GetInt(string name)
        {
            return (int)GetFloat(name);
        }

        public void SetTexture(string name, Texture value)
        {
            Set(name, value);
        }

        public void SetTexture(int nameID, Texture value)
        {
            Set(Shader.IdToName(nameID), value);
        }

        public Texture GetTexture(string name)
        {
            return Get(name) as Texture;
        }

        public Texture GetTexture(int nameID)
        {
            return GetTexture(Shader.IdToName(nameID));
        }

        public void EnableKeyword(string keyword)
        {
            m_keywords = new HashSet<string>(m_keywords) { keyword };
        }

        public void DisableKeyword(string keyword)
        {
            var keywords = new HashSet<string>(m_keywords);
            keywords.Remove(keyword);
            m_keywords = keywords;
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return m_keywords.Contains(keyword);
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
    }

    /// <summary>Holds its arrays. Getters hand out copies and setters take copies (as Unity does), so a copied mesh never shares a change.</summary>
    public class Mesh : Object
    {
        public Vector3[] m_vertices = new Vector3[0];
        public Vector3[] m_normals = new Vector3[0];
        public Vector4[] m_tangents = new Vector4[0];
        public Vector2[] m_uv = new Vector2[0];
        public Vector2[] m_uv2 = new Vector2[0];
        public Color[] m_colors = new Color[0];
        public BoneWeight[] m_boneWeights = new BoneWeight[0];
        public Matrix4x4[] m_bindposes = new Matrix4x4[0];
        public int[][] m_subMeshes = { new int[0] };
        public Bounds m_bounds;

        /// <summary>Meshes made in code can be read; a stand-in game asset may say otherwise.</summary>
        public bool m_isReadable = true;

        public Mesh()
        {
            name = "";
        }

        public bool isReadable => m_isReadable;

        public UnityEngine.Rendering.IndexFormat indexFormat { get; set; }

        public int vertexCount => m_vertices.Length;

        public Vector3[] vertices
        {
            get { return (Vector3[])m_vertices.Clone(); }
            set { m_vertices = Copy(value); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_normals.Clone(); }
            set { m_normals = Copy(value); }
        }

        public Vector4[] tangents
        {
            get { return (Vector4[])m_tangents.Clone(); }
            set { m_tangents = Copy(value); }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])m_uv.Clone(); }
            set { m_uv = Copy(value); }
        }

        public Vector2[] uv2
        {
            get { return (Vector2[])m_uv2.Clone(); }
            set { m_uv2 = Copy(value); }
        }

        public Color[] colors
        {
            get { return (Color[])m_colors.Clone(); }
            set { m_colors = Copy(value); }
        }

        public Color32[] colors32
        {
            get
            {
                var result = new Color32[m_colors.Length];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = m_colors[i];
                }
                return result;
            }
            set
            {
                var result = new Color[value != null ? value.Length : 0];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = value[i];
                }
                m_colors = result;
            }
        }

        public BoneWeight[] boneWeights
        {
            get { return (BoneWeight[])m_boneWeights.Clone(); }
            set { m_boneWeights = Copy(value); }
        }

        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])m_bindposes.Clone(); }
            set { m_bindposes = Copy(value); }
        }

        public Bounds bounds
        {
            get { return m_bounds; }
            set { m_bounds = value; }
        }

        public int subMeshCount
        {
            get
            {
                return m_subMeshes.Length;
            }
            set
            {
                var resized = (int[][])m_subMeshes.Clone();
                Array.Resize(ref resized, Math.Max(0, value));
                for (int i = 0; i < resized.Length; i++)
                {
                    resized[i] = resized[i] ?? new int[0];
                }
                m_subMeshes = resized;
            }
        }

        /// <summary>Every submesh's triangles; setting makes it one submesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sub in m_subMeshes)
                {
                    all.AddRange(sub);
                }
                return all.ToArray();
            }
            set
            {
                m_subMeshes = new[] { Copy(value) };
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh)
        {
            return (int[])m_subMeshes[submesh].Clone();
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= m_subMeshes.Length)
            {
                throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            }
            var subs = (int[][])m_subMeshes.Clone();
            subs[submesh] = Copy(triangles);
            m_subMeshes = subs;
            RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            SetTriangles(triangles.ToArray(), submesh);
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            m_vertices = inVertices.ToArray();
        }

        public void SetVertices(Vector3[] inVertices)
        {
            m_vertices = Copy(inVertices);
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                m_bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var box = new Bounds(m_vertices[0], Vector3.zero);
            for (int i = 1; i < m_vertices.Length; i++)
            {
                box.Encapsulate(m_vertices[i]);
            }
            m_bounds = box;
        }

        /// <summary>Each vertex's normal is the normalised sum of its triangles' face normals.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_vertices.Length];
            foreach (int[] sub in m_subMeshes)
            {
                for (int t = 0; t + 2 < sub.Length; t += 3)
                {
                    int a = sub[t], b = sub[t + 1], c = sub[t + 2];
                    Vector3 face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++)
            {
                sums[i] = sums[i].normalized;
            }
            m_normals = sums;
        }

        /// <summary>Tangents along the direction the first UV coordinate grows, made orthogonal to the normal.</summary>
        public void RecalculateTangents()
        {
            var tangents = new Vector4[m_vertices.Length];
            if (m_uv.Length != m_vertices.Length || m_normals.Length != m_vertices.Length)
            {
                m_tangents = tangents;
                return;
            }
            var sums = new Vector3[m_vertices.Length];
            var bitangents = new Vector3[m_vertices.Length];
            foreach (int[] sub in m_subMeshes)
            {
                for (int t = 0; t + 2 < sub.Length; t += 3)
                {
                    int a = sub[t], b = sub[t + 1], c = sub[t + 2];
                    Vector3 e1 = m_vertices[b] - m_vertices[a];
                    Vector3 e2 = m_vertices[c] - m_vertices[a];
                    Vector2 d1 = m_uv[b] - m_uv[a];
                    Vector2 d2 = m_uv[c] - m_uv[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(det) < 1e-12f)
                    {
                        continue;
                    }
                    float r = 1f / det;
                    Vector3 tangent = (e1 * d2.y - e2 * d1.y) * r;
                    Vector3 bitangent = (e2 * d1.x - e1 * d2.x) * r;
                    sums[a] += tangent; sums[b] += tangent; sums[c] += tangent;
                    bitangents[a] += bitangent; bitangents[b] += bitangent; bitangents[c] += bitangent;
                }
            }
            for (int i = 0; i < tangents.Length; i++)
            {
                Vector3 n = m_normals[i];
                Vector3 t = (sums[i] - n * Vector3.Dot(n, sums[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bitangents[i]) < 0f ? -1f : 1f;
                tangents[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_tangents = tangents;
        }

        /// <summary>A hint for the GPU upload; nothing to do here.</summary>
        public void MarkDynamic()
        {
        }

        private static T[] Copy<T>(T[] source)
        {
            return source != null ? (T[])source.Clone() : new T[0];
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        public bool m_meshInstanced;

        /// <summary>Like Unity: reading gives this filter its own copy of the shared mesh (once).</summary>
        public Mesh mesh
        {
            get
            {
                if (!m_meshInstanced && sharedMesh != null)
                {
                    Mesh copy = Object.Instantiate(sharedMesh);
                    copy.name = sharedMesh.name + " Instance";
                    sharedMesh = copy;
                    m_meshInstanced = true;
                }
                return sharedMesh;
            }
            set
            {
                sharedMesh = value;
                m_meshInstanced = true;
            }
        }
    }

    /// <summary>Size, sampling settings and (for the stand-in) the pixels, bottom row first.</summary>
    public class Texture : Object
    {
        public int m_width;
        public int m_height;
        public Color[] m_pixels = new Color[0];

        public virtual int width
        {
            get { return m_width; }
            set { m_width = value; }
        }

        public virtual int height
        {
            get { return m_height; }
            set { m_height = value; }
        }

        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public int anisoLevel { get; set; } = 1;

        /// <summary>The pixel nearest to (u, v) in 0..1, clamped; clear where there are no pixels.</summary>
        public Color Sample(float u, float v)
        {
            if (m_width <= 0 || m_height <= 0 || m_pixels.Length < m_width * m_height)
            {
                return new Color(0f, 0f, 0f, 0f);
            }
            int x = Math.Min(m_width - 1, Math.Max(0, (int)(u * m_width)));
            int y = Math.Min(m_height - 1, Math.Max(0, (int)(v * m_height)));
            return m_pixels[y * m_width + x];
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat m_format;

        public bool m_mipChain;

        public bool m_linear;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = width;
            m_height = height;
            m_format = textureFormat;
            m_mipChain = mipChain;
            m_linear = linear;
            m_pixels = new Color[Math.Max(0, width) * Math.Max(0, height)];
            name = "";
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_width && y < m_height)
            {
                m_pixels[y * m_width + x] = color;
            }
        }

        public Color GetPixel(int x, int y)
        {
            // Out-of-range coordinates are always clamped in this stub, whatever wrapMode holds,
            // unlike Unity, which clamps or repeats them according to the texture's wrap mode.
            x = Math.Min(m_width - 1, Math.Max(0, x));
            y = Math.Min(m_height - 1, Math.Max(0, y));
            return m_pixels[y * m_width + x];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < m_pixels.Length)
            {
                throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data in the texture.");
            }
            Array.Copy(colors, m_pixels, m_pixels.Length);
        }

        public Color[] GetPixels()
        {
            return (Color[])m_pixels.Clone();
        }

        /// <summary>Nothing to upload: the pixels are already where they are read from.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        /// <summary>Copies the block of RenderTexture.active at <paramref name="source"/> to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            // With no active render texture this stub leaves the texture unchanged, unlike Unity,
            // which then reads from the screen.
            if (from == null)
            {
                return;
            }
            int x0 = (int)source.x, y0 = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = x0 + x, sy = y0 + y;
                    if (sx < 0 || sy < 0 || sx >= from.m_width || sy >= from.m_height)
                    {
                        continue;
                    }
                    SetPixel(destX + x, destY + y, from.m_pixels[sy * from.m_width + sx]);
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public int m_depth;

        public RenderTexture(int width, int height, int depth)
        {
            m_width = width;
            m_height = height;
            m_depth = depth;
            m_pixels = new Color[Math.Max(0, width) * Math.Max(0, height)];
            name = "";
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // The format and readWrite arguments are ignored, and each call makes a new texture,
            // unlike Unity, which may hand back one from its pool of temporary textures.
            return new RenderTexture(width, height, depthBuffer);
        }

        /// <summary>Nothing pooled, nothing to give back.</summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
        }
    }

    public class Graphics
    {
        /// <summary>Copies <paramref name="source"/>'s pixels into <paramref name="dest"/>, scaled to its size (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null)
            {
                return;
            }
            // This stub takes the nearest pixel whatever the source's filterMode is, and it leaves
            // RenderTexture.active as it was, unlike Unity, where Blit makes dest the active
            // render target.
            var pixels = new Color[dest.m_width * dest.m_height];
            for (int y = 0; y < dest.m_height; y++)
            {
                for (int x = 0; x < dest.m_width; x++)
                {
                    pixels[y * dest.m_width + x] = source.Sample((x + 0.5f) / dest.m_width, (y + 0.5f) / dest.m_height);
                }
            }
            dest.m_pixels = pixels;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        public float intensity { get; set; } = 1f;

        public float range { get; set; } = 10f;

        public float spotAngle { get; set; } = 30f;

        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);

        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);

        public static float fogDensity { get; set; } = 0.01f;
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }

    public enum RenderQueue
    {
        Geometry = 2000,
        Transparent = 3000,
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10,
    }

    public enum CullMode
    {
        Off = 0,
    }

    public enum CompareFunction
    {
        Always = 8,
    }
}
