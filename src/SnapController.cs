/*
 * Turns off the scroller's snapping while the user drags and turns it back on when the drag ends,
 * so snapping happens only after release.
 */
using UnityEngine;
using UnityEngine.EventSystems;

using EnhancedUI.EnhancedScroller;

public class SnapController : MonoBehaviour, IBeginDragHandler, IEndDragHandler, IEventSystemHandler
{
    [SerializeField]
    private EnhancedScroller scroller;

    public void OnBeginDrag(PointerEventData data)
    {
        this.scroller.snapping = false;
    }

    public void OnEndDrag(PointerEventData data)
    {
        this.scroller.snapping = true;
    }
}
