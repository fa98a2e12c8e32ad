// Stand-in for the EnhancedScroller UI asset (EnhancedUI.EnhancedScroller): a vertical list that asks its delegate for cells and recycles their views.
using System.Collections.Generic;
using UnityEngine;

namespace EnhancedUI.EnhancedScroller
{
  public delegate void CellViewVisibilityChangedDelegate(EnhancedScrollerCellView cellView);

  public delegate void ScrollerScrolledDelegate(EnhancedScroller scroller, Vector2 val, float scrollPosition);

  public interface IEnhancedScrollerDelegate
  {
    int GetNumberOfCells(EnhancedScroller scroller);
    float GetCellViewSize(EnhancedScroller scroller, int dataIndex);
    EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex);
  }

  public class EnhancedScrollerCellView : MonoBehaviour
  {
    public string cellIdentifier;

    [System.NonSerialized]
    public int cellIndex;

    [System.NonSerialized]
    public int dataIndex;

    /// <summary>True while the view shows a cell; false once it has been recycled.</summary>
    [System.NonSerialized]
    public bool active;

    internal EnhancedScrollerCellView _prefab;
  }

  public class EnhancedScroller : MonoBehaviour
  {
    public float spacing;
    /// <summary>
    /// Snapping is never read in this stub, so cells do not snap into place as they do in the
    /// EnhancedScroller asset when this is set.
    /// </summary>
    public bool snapping;

    public CellViewVisibilityChangedDelegate cellViewVisibilityChanged;
    public ScrollerScrolledDelegate scrollerScrolled;

    private readonly List<EnhancedScrollerCellView> _activeViews = new List<EnhancedScrollerCellView>();
    private readonly List<EnhancedScrollerCellView> _recycledViews = new List<EnhancedScrollerCellView>();
    private readonly List<float> _offsets = new List<float>();
    private readonly List<float> _sizes = new List<float>();
    private float _scrollPosition;

    public IEnhancedScrollerDelegate Delegate { get; set; }

    /// <summary>Height of the visible area (the scroller's RectTransform); 0 when it has none, which shows every cell.</summary>
    public float ScrollRectSize
    {
      get
      {
        var rectTransform = transform as RectTransform;
        return rectTransform != null ? rectTransform.rect.height : 0f;
      }
    }

    public float ScrollSize
    {
      get { return Mathf.Max(0f, ContentSize - ScrollRectSize); }
    }

    private float ContentSize
    {
      get { return _sizes.Count == 0 ? 0f : _offsets[_sizes.Count - 1] + _sizes[_sizes.Count - 1]; }
    }

    /// <summary>Distance scrolled from the top; setting it (as the scroll rect does) shows the cells now in view.</summary>
    public float ScrollPosition
    {
      get { return _scrollPosition; }
      set
      {
        _scrollPosition = Mathf.Clamp(value, 0f, ScrollSize);
        RefreshVisibleCells();
        if (scrollerScrolled != null)
        {
          float normalized = ScrollSize > 0f ? 1f - _scrollPosition / ScrollSize : 1f;
          scrollerScrolled(this, new Vector2(0f, normalized), _scrollPosition);
        }
      }
    }

    public void ReloadData()
    {
      ReloadData(0f);
    }

    /// <summary>Recycles every view, asks the delegate for the cells again and scrolls to the given fraction (0 = top, 1 = bottom).</summary>
    public void ReloadData(float scrollPositionFactor)
    {
      for (int i = _activeViews.Count - 1; i >= 0; i--)
        Recycle(_activeViews[i]);
      _activeViews.Clear();

      _offsets.Clear();
      _sizes.Clear();
      if (Delegate != null)
      {
        int count = Delegate.GetNumberOfCells(this);
        float offset = 0f;
        for (int i = 0; i < count; i++)
        {
          float size = Delegate.GetCellViewSize(this, i);
          _offsets.Add(offset);
          _sizes.Add(size);
          offset += size + spacing;
        }
      }
      ScrollPosition = float.IsNaN(scrollPositionFactor) ? 0f : scrollPositionFactor * ScrollSize;
    }

    /// <summary>Gives a recycled view made from this prefab, or a new copy of it under the scroller.</summary>
    public EnhancedScrollerCellView GetCellView(EnhancedScrollerCellView cellPrefab)
    {
      for (int i = 0; i < _recycledViews.Count; i++)
      {
        EnhancedScrollerCellView recycled = _recycledViews[i];
        if (recycled == null)
        {
          _recycledViews.RemoveAt(i--);
          continue;
        }
        // Recycled views are matched here by the prefab they were copied from, while the
        // EnhancedScroller asset matches them by cellIdentifier.
        if (recycled._prefab == cellPrefab)
        {
          _recycledViews.RemoveAt(i);
          return recycled;
        }
      }
      EnhancedScrollerCellView view = Instantiate(cellPrefab, transform);
      view._prefab = cellPrefab;
      return view;
    }

    private void RefreshVisibleCells()
    {
      int first = 0;
      int last = _sizes.Count - 1;
      float viewSize = ScrollRectSize;
      if (viewSize > 0f)
      {
        while (first <= last && _offsets[first] + _sizes[first] < _scrollPosition)
          first++;
        while (last >= first && _offsets[last] > _scrollPosition + viewSize)
          last--;
      }

      for (int i = _activeViews.Count - 1; i >= 0; i--)
      {
        EnhancedScrollerCellView view = _activeViews[i];
        if (view == null || view.dataIndex < first || view.dataIndex > last)
        {
          _activeViews.RemoveAt(i);
          if (view != null)
            Recycle(view);
        }
      }

      for (int dataIndex = first; dataIndex <= last; dataIndex++)
      {
        if (_activeViews.Exists(v => v.dataIndex == dataIndex))
          continue;
        // The cell index passed is always equal to the data index because this stub has no
        // looping, whereas the asset passes a different cell index when it loops the data.
        EnhancedScrollerCellView view = Delegate.GetCellView(this, dataIndex, dataIndex);
        view.dataIndex = dataIndex;
        view.cellIndex = dataIndex;
        view.active = true;
        view.gameObject.SetActive(true);
        var rectTransform = view.transform as RectTransform;
        if (rectTransform != null)
          rectTransform.anchoredPosition = new Vector2(rectTransform.anchoredPosition.x, -_offsets[dataIndex]);
        _activeViews.Add(view);
        if (cellViewVisibilityChanged != null)
          cellViewVisibilityChanged(view);
      }
    }

    private void Recycle(EnhancedScrollerCellView view)
    {
      if (view == null)
        return;
      view.active = false;
      view.gameObject.SetActive(false);
      _recycledViews.Add(view);
      if (cellViewVisibilityChanged != null)
        cellViewVisibilityChanged(view);
    }
  }
}
