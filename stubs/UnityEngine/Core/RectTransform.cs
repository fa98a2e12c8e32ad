// Stand-in for Unity's UnityEngine.RectTransform: anchors, pivot and size are kept and give rect back.
namespace UnityEngine
{
  public class RectTransform : Transform
  {
    public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
    public Vector2 pivot = new Vector2(0.5f, 0.5f);
    public Vector2 sizeDelta = new Vector2(100f, 100f);

    public Vector2 anchoredPosition
    {
      get { return new Vector2(localPosition.x, localPosition.y); }
      set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
    }

    public Vector3 anchoredPosition3D
    {
      get { return localPosition; }
      set { localPosition = value; }
    }

    public Rect rect
    {
      // rect ignores anchors and the parent's size, unlike Unity, where stretched anchors add the
      // parent's span. For example, sizeDelta 100x50 with a centred pivot gives (-50,-25,100,50).
      get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); }
    }

    public Vector2 offsetMin
    {
      get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
      set
      {
        Vector2 offset = value - offsetMin;
        sizeDelta -= offset;
        anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
      }
    }

    public Vector2 offsetMax
    {
      get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
      set
      {
        Vector2 offset = value - offsetMax;
        sizeDelta += offset;
        anchoredPosition += Vector2.Scale(offset, pivot);
      }
    }

    public enum Axis
    {
      Horizontal,
      Vertical
    }

    public enum Edge
    {
      Left,
      Right,
      Top,
      Bottom
    }

    public void SetSizeWithCurrentAnchors(Axis axis, float size)
    {
      if (axis == Axis.Horizontal) sizeDelta = new Vector2(size, sizeDelta.y); else sizeDelta = new Vector2(sizeDelta.x, size);
    }

    public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
    {
      // inset is ignored and the anchors are not moved to the edge as Unity does; only the size is
      // set.
      SetSizeWithCurrentAnchors(edge == Edge.Left || edge == Edge.Right ? Axis.Horizontal : Axis.Vertical, size);
    }

    public void GetLocalCorners(Vector3[] fourCornersArray)
    {
      Rect r = rect;
      fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
      fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
      fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
      fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
    }

    public void GetWorldCorners(Vector3[] fourCornersArray)
    {
      GetLocalCorners(fourCornersArray);
      for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
    }

    public void ForceUpdateRectTransforms() { }

    internal override void CopyLocalFrom(Transform other)
    {
      base.CopyLocalFrom(other);
      if (other is RectTransform r)
      {
        anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; sizeDelta = r.sizeDelta;
      }
    }
  }
}
