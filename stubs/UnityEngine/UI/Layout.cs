// Stand-in for Unity's UnityEngine.UI layout components: layout groups, ContentSizeFitter, LayoutElement and
// CanvasScaler keep their settings; no layout pass runs (nothing is drawn).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
  public interface ILayoutElement
  {
    void CalculateLayoutInputHorizontal();
    void CalculateLayoutInputVertical();
  }

  [RequireComponent(typeof(RectTransform))]
  public abstract class LayoutGroup : UIBehaviour, ILayoutElement
  {
    [SerializeField] protected RectOffset m_Padding = new RectOffset();
    [SerializeField] protected TextAnchor m_ChildAlignment;

    public RectOffset padding { get { return m_Padding; } set { m_Padding = value; } }
    public TextAnchor childAlignment { get { return m_ChildAlignment; } set { m_ChildAlignment = value; } }
    protected RectTransform rectTransform { get { return transform as RectTransform; } }

    /// <summary>
    /// These layout calls do nothing here, so children keep their positions; Unity's groups compute
    /// and apply child sizes and positions.
    /// </summary>
    public virtual void CalculateLayoutInputHorizontal() { }
    public virtual void CalculateLayoutInputVertical() { }
    public virtual void SetLayoutHorizontal() { }
    public virtual void SetLayoutVertical() { }
  }

  public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
  {
    [SerializeField] protected float m_Spacing;

    public float spacing { get { return m_Spacing; } set { m_Spacing = value; } }
    public bool childForceExpandWidth { get; set; } = true;
    public bool childForceExpandHeight { get; set; } = true;
    public bool childControlWidth { get; set; } = true;
    public bool childControlHeight { get; set; } = true;
  }

  public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
  {
    protected HorizontalLayoutGroup() { }
  }

  public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
  {
    protected VerticalLayoutGroup() { }
  }

  public class GridLayoutGroup : LayoutGroup
  {
    public enum Corner
    {
      UpperLeft,
      UpperRight,
      LowerLeft,
      LowerRight
    }

    public enum Axis
    {
      Horizontal,
      Vertical
    }

    public enum Constraint
    {
      Flexible,
      FixedColumnCount,
      FixedRowCount
    }

    [SerializeField] protected Vector2 m_CellSize = new Vector2(100f, 100f);
    [SerializeField] protected Vector2 m_Spacing = Vector2.zero;
    [SerializeField] protected Constraint m_Constraint;
    [SerializeField] protected int m_ConstraintCount = 2;

    protected GridLayoutGroup() { }

    public Vector2 cellSize { get { return m_CellSize; } set { m_CellSize = value; } }
    public Vector2 spacing { get { return m_Spacing; } set { m_Spacing = value; } }
    public Constraint constraint { get { return m_Constraint; } set { m_Constraint = value; } }
    public int constraintCount { get { return m_ConstraintCount; } set { m_ConstraintCount = Mathf.Max(1, value); } }
    public Corner startCorner { get; set; }
    public Axis startAxis { get; set; }
  }

  public class ContentSizeFitter : UIBehaviour
  {
    public enum FitMode
    {
      Unconstrained,
      MinSize,
      PreferredSize
    }

    [SerializeField] protected FitMode m_HorizontalFit;
    [SerializeField] protected FitMode m_VerticalFit;

    protected ContentSizeFitter() { }

    public FitMode horizontalFit { get { return m_HorizontalFit; } set { m_HorizontalFit = value; } }
    public FitMode verticalFit { get { return m_VerticalFit; } set { m_VerticalFit = value; } }
    /// <summary>
    /// Empty here, so the rect is never resized to fit; Unity sets its size from the min or
    /// preferred size.
    /// </summary>
    public virtual void SetLayoutHorizontal() { }
    public virtual void SetLayoutVertical() { }
  }

  public class LayoutElement : UIBehaviour
  {
    public bool ignoreLayout { get; set; }
    public float minWidth { get; set; } = -1f;
    public float minHeight { get; set; } = -1f;
    public float preferredWidth { get; set; } = -1f;
    public float preferredHeight { get; set; } = -1f;
    public float flexibleWidth { get; set; } = -1f;
    public float flexibleHeight { get; set; } = -1f;
  }

  public static class LayoutRebuilder
  {
    /// <summary>
    /// Both do nothing here; Unity rebuilds or queues a rebuild of the layout under the given rect.
    /// </summary>
    public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    public static void MarkLayoutForRebuild(RectTransform rect) { }
  }

  [RequireComponent(typeof(Canvas))]
  public class CanvasScaler : UIBehaviour
  {
    public enum ScaleMode
    {
      ConstantPixelSize,
      ScaleWithScreenSize,
      ConstantPhysicalSize
    }

    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    public float matchWidthOrHeight { get; set; }
    /// <summary>
    /// Only stored; Unity's scaler writes its computed factor to the Canvas each update.
    /// </summary>
    public float scaleFactor { get; set; } = 1f;
  }

  [RequireComponent(typeof(Canvas))]
  public class GraphicRaycaster : BaseRaycaster
  {
  }

  public class Mask : UIBehaviour
  {
    public bool showMaskGraphic { get; set; } = true;
  }

  public class RectMask2D : UIBehaviour
  {
  }
}
