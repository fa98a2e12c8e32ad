/*
 * Centres a horizontal scroll list on one selected item. SetUp snaps to an item at once, while
 * clicks and drag releases only set a target content position that Update approaches at a fixed
 * speed. When the content comes within the active threshold, Update places it exactly, turns off
 * inertia and raises EventTankSelected one frame later. During a drag, Update clamps the content
 * so it cannot move more than half an item's width past either end. Calls are expected in the
 * order DragStarted, Dragging on each move, then DragReleased, which picks the item nearest the
 * selector.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using TankNetwork;

public partial class ScrollViewSelection : MonoBehaviour
{
    [SerializeField]
    private RectTransform _content;
    [SerializeField]
    private RectTransform _selector;
    [SerializeField]
    private ScrollRect _scrollRect;
    [SerializeField]
    private bool _momentum = false;

    /// <summary>
    /// Click and drag selections use separate arrival thresholds and scroll speeds, copied into
    /// _finishThreshold and _scrollSpeed by SelectedOnClick and SelectedOnDrag.
    /// </summary>
    [SerializeField]
    private float _finishThresholdOnClick = 50f;
    [SerializeField]
    private float _finishThresholdOnDrag = 20f;

    [SerializeField]
    private float _scrollSpeedOnClick = 1500f;
    [SerializeField]
    private float _scrollSpeedOnDrag = 800f;

    private List<RectTransform> _listItemsRects;
    private int _currentItem = 0;
    private Vector2 _targetPosition;
    private bool _dragging = false;
    private float _finishThreshold = 0f;
    private float _scrollSpeed = 0f;

    /// <summary>
    /// _dragSpeed is the signed size of the last drag movement; _timeDrag counts seconds since the
    /// last Dragging call.
    /// </summary>
    private float _dragSpeed = 0f;
    private float _timeDrag = 0f;

    /// <summary>
    /// While true, the next arrival at the target snaps the content and fires the selection event.
    /// </summary>
    private bool _select = true;

    public System.Action<int> EventTankSelected;

    /// <summary>
    /// currentItem must be a valid index into listItemsRects.
    /// </summary>
    public void SetUp(List<RectTransform> listItemsRects, int currentItem)
    {
        _listItemsRects = listItemsRects;
        this._currentItem = currentItem;

        SnapTo(_listItemsRects[currentItem]);
    }

    public void SelectedOnClick(int currentItem)
    {
        this._currentItem = currentItem;
        ScrollTo(_listItemsRects[this._currentItem]);

        _finishThreshold = this._finishThresholdOnClick;
        _scrollSpeed = this._scrollSpeedOnClick;
    }

    public void SelectedOnDrag()
    {
        ScrollTo(_listItemsRects[_currentItem]);

        _finishThreshold = _finishThresholdOnDrag;
        _scrollSpeed = _scrollSpeedOnDrag;
    }

    public void SnapTo(RectTransform target)
    {
        // Forces a layout pass so item positions are current before they are measured.
        Canvas.ForceUpdateCanvases();

        // The offset from the target to the content, measured in the scroll rect's local space,
        // becomes the content's anchored position. _targetPosition is set to match, so Update does
        // not move the content any further.
        _content.anchoredPosition =
         (Vector2)_scrollRect.transform.InverseTransformPoint(_content.position)
         - (Vector2)_scrollRect.transform.InverseTransformPoint(target.position);

        _targetPosition = _content.anchoredPosition;

        StartCoroutine(SelectCurrent());
    }

    /// <summary>
    /// Only sets the target; the movement itself happens in Update.
    /// </summary>
    public void ScrollTo(RectTransform target)
    {
        Canvas.ForceUpdateCanvases();

        _targetPosition =
            (Vector2)_scrollRect.transform.InverseTransformPoint(_content.position)
            - (Vector2)_scrollRect.transform.InverseTransformPoint(target.position);

        _select = true;
    }

    /// <summary>
    /// Moves the content at once without a canvas update or a selection event.
    /// </summary>
    public void InstantScrollTo(RectTransform target)
    {
        var pos = (Vector2)_scrollRect.transform.InverseTransformPoint(_content.position)
                  - (Vector2)_scrollRect.transform.InverseTransformPoint(target.position);
        _content.anchoredPosition = pos;
        _targetPosition = pos;
    }

    public void DragReleased()
    {
        // If the last drag movement is more than 0.2 s old, the release counts as still (type 0).
        // Otherwise, a negative drag speed gives type 1 (toward the next item) and a positive one
        // gives type −1. Mathf.Sign(0) returns 1, so zero speed also counts as −1.
        var type = 0;
        if (_timeDrag > 0.2f)
        {
            type = 0;
        }else{
            if (Mathf.Sign(_dragSpeed) < 0)
            {
                type = 1;
            }else{
                type = -1;
            }
        }
          

        var closest = 0;
        var closestSqr = float.PositiveInfinity;
        // closestSqr holds the signed horizontal distance despite its name, and comparisons use
        // absolute values. With items at −30 and +50 from the selector, index of the −30 item wins
        // and closestSqr becomes −30.
        for (int i = 0; i < _listItemsRects.Count; i++)
        {
            var index = _listItemsRects[i];

            var distanceX = index.position.x - (_selector == null ? 0f : _selector.position.x);
            if (Mathf.Abs(distanceX) < Mathf.Abs(closestSqr))
            {
                closest = i;
                closestSqr = distanceX;
            }
        }

        if (_momentum)
        {
            if (type == 1)
            {
                // With momentum, a flick of type 1 while the nearest item sits left of the
                // selector advances one item; type −1 with the nearest item to the right steps
                // back one. Both steps stay within the list bounds.
                if (closestSqr < 0 && closest < _listItemsRects.Count - 1)
                {
                    closest++;
                }
            }else if (type == -1){
                if (closestSqr > 0 && closest > 0)
                {
                    closest--;
                }
            }
        }

        _currentItem = closest;
        _dragging = false;

        SelectedOnDrag();
    }

    private void Update()
    {
        if (!_dragging)
        {
            // Moves at most _scrollSpeed × deltaTime per frame, for example 1500 at 60 fps gives
            // 25 units. Vector2.Min caps the step at the remaining distance so the content does
            // not overshoot.
            if (Mathf.Abs(_content.anchoredPosition.x - _targetPosition.x) > _finishThreshold)
            {
                var oldPosition = Vector2.right * _scrollSpeed * Time.deltaTime;

                if (_content.anchoredPosition.x > _targetPosition.x)
                {
                    _content.anchoredPosition -= Vector2.Min(oldPosition, _content.anchoredPosition - _targetPosition);
                }
                else if (_content.anchoredPosition.x < _targetPosition.x)
                {
                    _content.anchoredPosition += Vector2.Min(oldPosition, _targetPosition - _content.anchoredPosition);
                }
            }
            else if (_select)
            {
                // Within the threshold, the content is placed exactly on the target and inertia is
                // switched off so it stays there.
                _content.anchoredPosition = _targetPosition;
                _scrollRect.inertia = false;
                StartCoroutine(SelectCurrent());
                _select = false;
            }

        }
        else
        {
            _timeDrag += Time.deltaTime;
            // Uses the first item's width as the margin for the drag limits, so the content stays
            // between −w/2 and −contentWidth + w/2.
            if (_content.anchoredPosition.x > -_listItemsRects[0].rect.width * 0.5f)
            {
                _content.anchoredPosition = new Vector2(-_listItemsRects[0].rect.width * 0.5f, _content.anchoredPosition.y);
            }
            else if (_content.anchoredPosition.x < -_content.rect.width + _listItemsRects[0].rect.width * 0.5f)
            {
                _content.anchoredPosition = new Vector2(-_content.rect.width + _listItemsRects[0].rect.width * 0.5f, _content.anchoredPosition.y);
            }

        }
    }

    private IEnumerator SelectCurrent()
    {
        // Waits one frame before notifying listeners.
        yield return null;
        if (EventTankSelected != null)
        {
            EventTankSelected(_currentItem);
        }
    }

    public void DragStarted()
    {

        // Inertia is enabled for the drag and switched off again by Update once a scroll settles.
        _scrollRect.inertia = true;
        _dragging = true;
    }

    public void Dragging()
    {
        // Measures movement since the previous Dragging call and resets _timeDrag, so DragReleased
        // can tell a flick from a pause.
        var deltaDrag = _content.position - _prevDragPos;

        _dragSpeed = Mathf.Sign(deltaDrag.x) * deltaDrag.magnitude;
        _prevDragPos = _content.position;
        _timeDrag = 0f;
    }
}
