// Stand-in for Unity's UnityEngine.UI graphics: Graphic, MaskableGraphic, Text, Image and RawImage keep what is set.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
  [RequireComponent(typeof(RectTransform))]
  public abstract class Graphic : UIBehaviour
  {
    [SerializeField] private Color m_Color = Color.white;
    [SerializeField] protected Material m_Material;
    [SerializeField] private bool m_RaycastTarget = true;

    public virtual Color color { get { return m_Color; } set { m_Color = value; } }
    /// <summary>
    /// Returns m_Material even when it is null; Unity's getter falls back to defaultMaterial.
    /// </summary>
    public virtual Material material { get { return m_Material; } set { m_Material = value; } }
    public virtual Material materialForRendering { get { return material; } }
    /// <summary>
    /// Always null here; Unity returns the canvas default material.
    /// </summary>
    public virtual Material defaultMaterial { get { return null; } }
    public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }
    public virtual Texture mainTexture { get { return null; } }
    public RectTransform rectTransform { get { return transform as RectTransform; } }
    public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }
    public CanvasRenderer canvasRenderer { get { return GetComponent<CanvasRenderer>(); } }
    /// <summary>
    /// Fixed at -1; Unity reports the CanvasRenderer's absolute depth.
    /// </summary>
    public int depth { get { return -1; } }

    public virtual void SetNativeSize() { }
    /// <summary>
    /// The dirty calls and Rebuild do nothing here; Unity queues the graphic for a canvas rebuild.
    /// </summary>
    public virtual void SetAllDirty() { }
    public virtual void SetVerticesDirty() { }
    public virtual void SetMaterialDirty() { }
    public virtual void SetLayoutDirty() { }
    public virtual void Rebuild(CanvasUpdate update) { }

    /// <summary>
    /// Sets color at once and ignores duration, ignoreTimeScale and useAlpha; Unity tweens the
    /// CanvasRenderer's color over time and leaves color as it was.
    /// </summary>
    public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { color = targetColor; }
    public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
    {
      Color c = color;
      c.a = alpha;
      color = c;
    }

    /// <summary>Runs the mesh effects on this object (Shadow, Outline, the game's own) over a quad of the rect.</summary>
    protected virtual void OnPopulateMesh(VertexHelper vh)
    {
      Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
      vh.Clear();
      vh.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector2(0f, 0f));
      vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector2(0f, 1f));
      vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector2(1f, 1f));
      vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector2(1f, 0f));
      vh.AddTriangle(0, 1, 2);
      vh.AddTriangle(2, 3, 0);
    }
  }

  public enum CanvasUpdate
  {
    Prelayout,
    Layout,
    PostLayout,
    PreRender,
    LatePreRender,
    MaxUpdateValue
  }

  public abstract class MaskableGraphic : Graphic
  {
    public bool maskable { get; set; } = true;
  }

  public class Text : MaskableGraphic
  {
    [SerializeField] private string m_Text = "";
    [SerializeField] private Font m_Font;
    [SerializeField] private int m_FontSize = 14;
    [SerializeField] private FontStyle m_FontStyle;
    [SerializeField] private bool m_RichText = true;
    [SerializeField] private TextAnchor m_Alignment;

    protected Text() { }

    public virtual string text { get { return m_Text; } set { m_Text = value ?? ""; } }
    public Font font { get { return m_Font; } set { m_Font = value; } }
    public int fontSize { get { return m_FontSize; } set { m_FontSize = value; } }
    public FontStyle fontStyle { get { return m_FontStyle; } set { m_FontStyle = value; } }
    public bool supportRichText { get { return m_RichText; } set { m_RichText = value; } }
    public TextAnchor alignment { get { return m_Alignment; } set { m_Alignment = value; } }
    public bool resizeTextForBestFit { get; set; }
    public float lineSpacing { get; set; } = 1f;
    public HorizontalWrapMode horizontalOverflow { get; set; }
    public VerticalWrapMode verticalOverflow { get; set; }

    /// <summary>An estimate (half the font size per character, one line per text line), as nothing is laid out.</summary>
    public virtual float preferredWidth
    {
      get
      {
        int longest = 0;
        foreach (string line in m_Text.Split('\n')) if (line.Length > longest) longest = line.Length;
        return longest * m_FontSize * 0.5f;
      }
    }

    public virtual float preferredHeight { get { return m_Text.Split('\n').Length * m_FontSize * lineSpacing; } }

    public override Texture mainTexture { get { return m_Font != null ? m_Font.material?.mainTexture : null; } }
  }

  public class Image : MaskableGraphic
  {
    public enum Type
    {
      Simple,
      Sliced,
      Tiled,
      Filled
    }

    public enum FillMethod
    {
      Horizontal,
      Vertical,
      Radial90,
      Radial180,
      Radial360
    }

    [SerializeField] private Sprite m_Sprite;
    [SerializeField] private Type m_Type;
    [SerializeField] private float m_FillAmount = 1f;

    protected Image() { }

    public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; } }
    public Sprite overrideSprite { get; set; }
    public Type type { get { return m_Type; } set { m_Type = value; } }
    public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }
    public FillMethod fillMethod { get; set; }
    public int fillOrigin { get; set; }
    public bool fillClockwise { get; set; } = true;
    public bool fillCenter { get; set; } = true;
    public bool preserveAspect { get; set; }

    /// <summary>
    /// Ignores overrideSprite; Unity takes the texture of overrideSprite when one is set.
    /// </summary>
    public override Texture mainTexture { get { return m_Sprite != null ? m_Sprite.texture : null; } }

    public override void SetNativeSize()
    {
      if (m_Sprite != null && rectTransform != null) rectTransform.sizeDelta = m_Sprite.rect.size;
    }
  }

  public class RawImage : MaskableGraphic
  {
    [SerializeField] private Texture m_Texture;
    [SerializeField] private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

    protected RawImage() { }

    public Texture texture { get { return m_Texture; } set { m_Texture = value; } }
    public Rect uvRect { get { return m_UVRect; } set { m_UVRect = value; } }
    public override Texture mainTexture { get { return m_Texture; } }

    public override void SetNativeSize()
    {
      // Uses the full texture size; Unity scales it by the uvRect width and height.
      if (m_Texture != null && rectTransform != null) rectTransform.sizeDelta = new Vector2(m_Texture.width, m_Texture.height);
    }
  }
}
