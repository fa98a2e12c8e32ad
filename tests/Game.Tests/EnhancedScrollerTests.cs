/*
 * Checks that EnhancedScroller shows only the cells that fall inside its 100-unit view and reuses
 * cell views as it scrolls. Cells are 40 units with 10 of spacing, so cell i starts at 50·i. The
 * view from 0 to 100 reaches cells 0–2, and after scrolling to 100 it reaches cells 2–4.
 */
using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  public class EnhancedScrollerTests
  {
    private class Rows : IEnhancedScrollerDelegate
    {
      public EnhancedScrollerCellView Prefab;
      public readonly HashSet<EnhancedScrollerCellView> Made = new HashSet<EnhancedScrollerCellView>();

      public int GetNumberOfCells(EnhancedScroller scroller) { return 5; }
      public float GetCellViewSize(EnhancedScroller scroller, int dataIndex) { return 40f; }

      public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
      {
        // Cell views come from the scroller's pool. Each one handed out is collected in a set, so
        // reused views are counted only once.
        EnhancedScrollerCellView view = scroller.GetCellView(Prefab);
        Made.Add(view);
        return view;
      }
    }

    [Fact]
    public void ShowsVisibleCellsAndRecyclesThemOnScroll()
    {
      var scrollerObject = new GameObject("scroller", typeof(RectTransform));
      scrollerObject.GetComponent<RectTransform>().sizeDelta = new Vector2(200f, 100f);
      var scroller = scrollerObject.AddComponent<EnhancedScroller>();
      scroller.spacing = 10f;
      var rows = new Rows { Prefab = new GameObject("cell").AddComponent<EnhancedScrollerCellView>() };
      var visible = new HashSet<int>();
      // Tracks which data indexes are on screen from the scroller's visibility events.
      scroller.cellViewVisibilityChanged += view => { if (view.active) visible.Add(view.dataIndex); else visible.Remove(view.dataIndex); };
      scroller.Delegate = rows;

      scroller.ReloadData();
      Assert.Equal(new HashSet<int> { 0, 1, 2 }, visible);

      scroller.ScrollPosition = 100f;
      Assert.Equal(new HashSet<int> { 2, 3, 4 }, visible);
      // Only three views are ever created for five cells across both positions, so views scrolled
      // off are reused.
      Assert.Equal(3, rows.Made.Count);
    }
  }
}
