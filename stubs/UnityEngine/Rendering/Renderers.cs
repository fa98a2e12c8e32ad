// Stand-in for Unity's renderers, materials, shaders, meshes and textures: data holders that keep what is set (a renderer's
// materials may be given in data: m_Materials, Resources paths).
using System.Collections.Generic;

namespace UnityEngine
{
  public enum ShadowCastingMode
  {
    Off,
    On,
    TwoSided,
    ShadowsOnly
  }

  public class Renderer : Component
  {
    private bool _enabled = true;
    [SerializeField] private Material[] m_Materials = new Material[0];
    private bool _instanced;

    public bool enabled { get { return _enabled; } set { _enabled = value; } }
    /// <summary>
    /// In Unity this is true only while some camera renders the object; here it only checks enabled
    /// and the active state, so off-screen objects count as visible.
    /// </summary>
    public bool isVisible { get { return _enabled && gameObject.activeInHierarchy; } }
    public bool receiveShadows { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public int sortingOrder { get; set; }
    public string sortingLayerName { get; set; } = "Default";

    /// <summary>The world bounds of a unit box around the transform (there are no meshes to measure).</summary>
    public Bounds bounds { get { return new Bounds(transform.position, transform.lossyScale); } }

    public Material sharedMaterial
    {
      get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
      set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
    }

    public Material[] sharedMaterials { get { return (Material[])m_Materials.Clone(); } set { m_Materials = value ?? new Material[0]; } }

    /// <summary>The renderer's own copy of its materials, made on first use as Unity does.</summary>
    public Material material
    {
      get { return materials.Length > 0 ? m_Materials[0] : null; }
      set { sharedMaterial = value; _instanced = true; }
    }

    public Material[] materials
    {
      get
      {
        if (!_instanced)
        {
          for (int i = 0; i < m_Materials.Length; i++)
            if (m_Materials[i] != null) m_Materials[i] = new Material(m_Materials[i]);
          _instanced = true;
        }
        return (Material[])m_Materials.Clone();
      }
      set { m_Materials = value ?? new Material[0]; _instanced = true; }
    }

    /// <summary>
    /// Both property block calls do nothing: the block passed to GetPropertyBlock comes back
    /// unchanged and SetPropertyBlock stores nothing, whereas Unity fills the block from, and saves
    /// it on, the renderer.
    /// </summary>
    public void GetPropertyBlock(MaterialPropertyBlock properties) { }
    public void SetPropertyBlock(MaterialPropertyBlock properties) { }
  }

  public class MeshRenderer : Renderer { }

  public class SkinnedMeshRenderer : Renderer
  {
    public Mesh sharedMesh { get; set; }
    public Transform[] bones { get; set; } = new Transform[0];
    public Transform rootBone { get; set; }

    /// <summary>
    /// In Unity this writes the skinned pose into the mesh; here it copies the shared mesh
    /// unchanged, so no bone transforms are applied, and with no sharedMesh the mesh is left as it
    /// was.
    /// </summary>
    public void BakeMesh(Mesh mesh)
    {
      if (sharedMesh != null) mesh.CopyFrom(sharedMesh);
    }
  }

  public class LineRenderer : Renderer
  {
    private Vector3[] _positions = new Vector3[0];

    public int positionCount { get { return _positions.Length; } set { System.Array.Resize(ref _positions, value); } }
    public bool useWorldSpace { get; set; } = true;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public void SetPosition(int index, Vector3 position) { _positions[index] = position; }
    public Vector3 GetPosition(int index) { return _positions[index]; }
    public void SetPositions(Vector3[] positions) { _positions = (Vector3[])positions.Clone(); }
  }

  public class TrailRenderer : Renderer
  {
    public float time { get; set; } = 5f;
    public bool emitting { get; set; } = true;
    public void Clear() { }
  }

  public class SpriteRenderer : Renderer
  {
    public Sprite sprite { get; set; }
    public Color color { get; set; } = Color.white;
    public bool flipX { get; set; }
    public bool flipY { get; set; }
  }

  public class MeshFilter : Component
  {
    private Mesh _sharedMesh;
    private bool _instanced;

    public Mesh sharedMesh { get { return _sharedMesh; } set { _sharedMesh = value; _instanced = false; } }

    public Mesh mesh
    {
      get
      {
        if (!_instanced)
        {
          var copy = new Mesh();
          if (_sharedMesh != null) { copy.CopyFrom(_sharedMesh); copy.name = _sharedMesh.name + " Instance"; }
          _sharedMesh = copy;
          _instanced = true;
        }
        return _sharedMesh;
      }
      set { _sharedMesh = value; _instanced = true; }
    }
  }

  public sealed class MaterialPropertyBlock
  {
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    public void SetFloat(string name, float value) { _values[name] = value; }
    public void SetColor(string name, Color value) { _values[name] = value; }
    public float GetFloat(string name) { return _values.TryGetValue(name, out object v) && v is float f ? f : 0f; }
    public void Clear() { _values.Clear(); }
  }

  public class Shader : Object
  {
    private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();

    public static int globalMaximumLOD { get; set; } = int.MaxValue;
    public int maximumLOD { get; set; } = int.MaxValue;
    public bool isSupported { get { return true; } }

    /// <summary>
    /// Any name yields a new shader here, so callers never see null; in Unity, Find returns null
    /// for a shader that does not exist.
    /// </summary>
    public static Shader Find(string name) { return new Shader { name = name }; }

    public static int PropertyToID(string name)
    {
      lock (_ids)
      {
        if (!_ids.TryGetValue(name, out int id)) { id = _ids.Count + 1; _ids[name] = id; }
        return id;
      }
    }

    /// <summary>
    /// These global setters drop the value; in Unity they set a global shader property that every
    /// material can read.
    /// </summary>
    public static void SetGlobalFloat(string name, float value) { }
    public static void SetGlobalColor(string name, Color value) { }
  }

  /// <summary>A material keeps its named properties, as set and read by the game.</summary>
  public class Material : Object
  {
    private readonly Dictionary<string, object> _props = new Dictionary<string, object>();

    public Material(Shader shader) { this.shader = shader; }

    public Material(Material source)
    {
      if (source == null) return;
      shader = source.shader;
      name = source.name;
      renderQueue = source.renderQueue;
      foreach (var p in source._props) _props[p.Key] = p.Value;
    }

    public Shader shader { get; set; }
    public int renderQueue { get; set; } = -1;

    public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
    public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
    public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
    public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }

    private T Get<T>(string key, T fallback) { return _props.TryGetValue(key, out object v) && v is T t ? t : fallback; }

    /// <summary>
    /// In Unity HasProperty asks whether the shader declares the property; here it is true only
    /// once the property, its offset or its scale has been set on this material.
    /// </summary>
    public bool HasProperty(string name) { return _props.ContainsKey(name) || _props.ContainsKey(name + "#offset") || _props.ContainsKey(name + "#scale"); }
    /// <summary>
    /// Always false here, unlike Unity, which looks the ID up among the shader's properties.
    /// </summary>
    public bool HasProperty(int nameID) { return false; }

    public void SetFloat(string name, float value) { _props[name] = value; }
    public float GetFloat(string name) { return Get(name, 0f); }
    public void SetInt(string name, int value) { _props[name] = (float)value; }
    public int GetInt(string name) { return (int)Get(name, 0f); }
    public void SetColor(string name, Color value) { _props[name] = value; }
    public Color GetColor(string name) { return Get(name, Color.white); }
    public void SetVector(string name, Vector4 value) { _props[name] = value; }
    public Vector4 GetVector(string name) { return Get(name, Vector4.zero); }
    public void SetTexture(string name, Texture value) { _props[name] = value; }
    public Texture GetTexture(string name) { return Get<Texture>(name, null); }
    public void SetTextureOffset(string name, Vector2 value) { _props[name + "#offset"] = value; }
    public Vector2 GetTextureOffset(string name) { return Get(name + "#offset", Vector2.zero); }
    public void SetTextureScale(string name, Vector2 value) { _props[name + "#scale"] = value; }
    public Vector2 GetTextureScale(string name) { return Get(name + "#scale", Vector2.one); }

    public void EnableKeyword(string keyword) { _props["#kw:" + keyword] = true; }
    public void DisableKeyword(string keyword) { _props.Remove("#kw:" + keyword); }
    public bool IsKeywordEnabled(string keyword) { return _props.ContainsKey("#kw:" + keyword); }
  }

  /// <summary>A mesh keeps its vertex data.</summary>
  public sealed class Mesh : Object
  {
    public Vector3[] vertices { get; set; } = new Vector3[0];
    public Vector3[] normals { get; set; } = new Vector3[0];
    public Vector4[] tangents { get; set; } = new Vector4[0];
    public Color[] colors { get; set; } = new Color[0];
    public Color32[] colors32 { get; set; } = new Color32[0];
    public Vector2[] uv { get; set; } = new Vector2[0];
    public Vector2[] uv2 { get; set; } = new Vector2[0];
    public int[] triangles { get; set; } = new int[0];
    public int vertexCount { get { return vertices.Length; } }
    public int subMeshCount { get; set; } = 1;

    public Bounds bounds
    {
      get
      {
        if (vertices.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
        var b = new Bounds(vertices[0], Vector3.zero);
        foreach (Vector3 v in vertices) b.Encapsulate(v);
        return b;
      }
      // Assigned bounds are discarded and RecalculateBounds does nothing, because the getter
      // always measures the current vertices; in Unity a set value is kept until it is
      // recalculated.
      set { }
    }

    public void Clear() { Clear(true); }

    public void Clear(bool keepVertexLayout)
    {
      vertices = new Vector3[0]; normals = new Vector3[0]; tangents = new Vector4[0]; colors = new Color[0];
      colors32 = new Color32[0]; uv = new Vector2[0]; uv2 = new Vector2[0]; triangles = new int[0];
    }

    public void RecalculateNormals()
    {
      var n = new Vector3[vertices.Length];
      int[] t = triangles;
      for (int i = 0; i + 2 < t.Length; i += 3)
      {
        Vector3 face = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
        n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
      }
      for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
      normals = n;
    }

    public void RecalculateBounds() { }
    public void MarkDynamic() { }
    public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
    /// <summary>
    /// The submesh index is ignored and the whole triangle list is replaced; in Unity only that
    /// submesh's triangles change.
    /// </summary>
    public void SetTriangles(int[] inTriangles, int submesh) { triangles = (int[])inTriangles.Clone(); }
    public void SetColors(List<Color> inColors) { colors = inColors.ToArray(); }

    internal void CopyFrom(Mesh other)
    {
      vertices = (Vector3[])other.vertices.Clone(); normals = (Vector3[])other.normals.Clone();
      tangents = (Vector4[])other.tangents.Clone(); colors = (Color[])other.colors.Clone();
      colors32 = (Color32[])other.colors32.Clone(); uv = (Vector2[])other.uv.Clone(); uv2 = (Vector2[])other.uv2.Clone();
      triangles = (int[])other.triangles.Clone(); subMeshCount = other.subMeshCount;
    }
  }

  public sealed class Projector : Behaviour
  {
    public Material material { get; set; }
    public float nearClipPlane { get; set; } = 0.1f;
    public float farClipPlane { get; set; } = 100f;
    public float fieldOfView { get; set; } = 60f;
    public float aspectRatio { get; set; } = 1f;
    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 10f;
    public int ignoreLayers { get; set; }
  }

  public enum LightType
  {
    Spot,
    Directional,
    Point,
    Area
  }

  public sealed class Light : Behaviour
  {
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
  }
}
