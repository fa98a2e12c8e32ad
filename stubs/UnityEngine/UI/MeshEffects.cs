// Stand-in for Unity's UnityEngine.UI mesh effects: VertexHelper holds real vertices, BaseMeshEffect/Shadow/Outline
// modify them as Unity's do (Shadow adds an offset copy, Outline four).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
  public interface IMeshModifier
  {
    void ModifyMesh(VertexHelper verts);
  }

  public class VertexHelper : System.IDisposable
  {
    private readonly List<UIVertex> _vertices = new List<UIVertex>();
    private readonly List<int> _indices = new List<int>();

    public VertexHelper() { }

    public int currentVertCount { get { return _vertices.Count; } }
    public int currentIndexCount { get { return _indices.Count; } }

    public void Clear() { _vertices.Clear(); _indices.Clear(); }

    public void PopulateUIVertex(ref UIVertex vertex, int i) { vertex = _vertices[i]; }
    public void SetUIVertex(UIVertex vertex, int i) { _vertices[i] = vertex; }

    public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
    {
      var v = UIVertex.simpleVert;
      v.position = position;
      v.color = color;
      v.uv0 = uv0;
      _vertices.Add(v);
    }

    public void AddVert(UIVertex v) { _vertices.Add(v); }

    public void AddTriangle(int idx0, int idx1, int idx2) { _indices.Add(idx0); _indices.Add(idx1); _indices.Add(idx2); }

    public void AddUIVertexQuad(UIVertex[] verts)
    {
      int start = currentVertCount;
      foreach (UIVertex v in verts) AddVert(v);
      AddTriangle(start, start + 1, start + 2);
      AddTriangle(start + 2, start + 3, start);
    }

    public void GetUIVertexStream(List<UIVertex> stream)
    {
      stream.Clear();
      foreach (int i in _indices) stream.Add(_vertices[i]);
    }

    public void AddUIVertexTriangleStream(List<UIVertex> verts)
    {
      _vertices.Clear();
      _indices.Clear();
      for (int i = 0; i < verts.Count; i++) { _vertices.Add(verts[i]); _indices.Add(i); }
    }

    public void Dispose() { }
  }

  [ExecuteInEditMode]
  public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
  {
    private Graphic _graphic;

    protected BaseMeshEffect() { }

    protected Graphic graphic
    {
      get
      {
        if (_graphic == null) _graphic = GetComponent<Graphic>();
        return _graphic;
      }
    }

    /// <summary>
    /// Enabling, disabling or changing an effect marks nothing dirty here; Unity's BaseMeshEffect
    /// calls SetVerticesDirty on the graphic.
    /// </summary>
    public abstract void ModifyMesh(VertexHelper vh);
  }

  public class Shadow : BaseMeshEffect
  {
    [SerializeField] private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
    [SerializeField] private Vector2 m_EffectDistance = new Vector2(1f, -1f);
    [SerializeField] private bool m_UseGraphicAlpha = true;

    protected Shadow() { }

    public Color effectColor { get { return m_EffectColor; } set { m_EffectColor = value; } }
    /// <summary>
    /// Stores the value as given; Unity's setter clamps each axis to between -600 and 600 and marks
    /// the graphic's vertices dirty.
    /// </summary>
    public Vector2 effectDistance { get { return m_EffectDistance; } set { m_EffectDistance = value; } }
    public bool useGraphicAlpha { get { return m_UseGraphicAlpha; } set { m_UseGraphicAlpha = value; } }

    protected void ApplyShadow(List<UIVertex> verts, Color32 color, int start, int end, float x, float y)
    {
      for (int i = start; i < end; i++)
      {
        UIVertex vt = verts[i];
        verts.Add(vt);
        Vector3 v = vt.position;
        v.x += x;
        v.y += y;
        vt.position = v;
        Color32 c = color;
        if (m_UseGraphicAlpha) c.a = (byte)(c.a * verts[i].color.a / 255);
        vt.color = c;
        verts[i] = vt;
      }
    }

    public override void ModifyMesh(VertexHelper vh)
    {
      if (!IsActive()) return;
      var verts = new List<UIVertex>();
      vh.GetUIVertexStream(verts);
      ApplyShadow(verts, effectColor, 0, verts.Count, effectDistance.x, effectDistance.y);
      vh.Clear();
      vh.AddUIVertexTriangleStream(verts);
    }
  }

  public class Outline : Shadow
  {
    protected Outline() { }

    public override void ModifyMesh(VertexHelper vh)
    {
      if (!IsActive()) return;
      var verts = new List<UIVertex>();
      vh.GetUIVertexStream(verts);
      int count = verts.Count;
      ApplyShadow(verts, effectColor, 0, count, effectDistance.x, effectDistance.y);
      ApplyShadow(verts, effectColor, count, verts.Count, effectDistance.x, -effectDistance.y);
      ApplyShadow(verts, effectColor, count * 2, verts.Count, -effectDistance.x, effectDistance.y);
      ApplyShadow(verts, effectColor, count * 3, verts.Count, -effectDistance.x, -effectDistance.y);
      vh.Clear();
      vh.AddUIVertexTriangleStream(verts);
    }
  }
}

namespace UnityEngine
{
  public struct UIVertex
  {
    public Vector3 position;
    public Vector3 normal;
    public Vector4 tangent;
    public Color32 color;
    public Vector2 uv0;
    public Vector2 uv1;

    public static UIVertex simpleVert
    {
      get
      {
        return new UIVertex
        {
          position = Vector3.zero,
          normal = Vector3.back,
          tangent = new Vector4(1f, 0f, 0f, -1f),
          color = new Color32(255, 255, 255, 255)
        };
      }
    }
  }
}
