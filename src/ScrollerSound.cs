/*
 * Plays the garage scroll sound each time the content has moved, summed from frame to frame, by
 * one item's size plus the layout group's padding along the chosen axis. The layout group is
 * looked up at Start and again every frame until one is found.
 */
using UnityEngine;
using UnityEngine.UI;

public class ScrollerSound : MonoBehaviour
{
    [SerializeField]
    private bool _horizontal;
    [SerializeField]
    private GarageAudio _garageAudio;
    [SerializeField]
    private RectTransform _content;
    [SerializeField]
    private RectTransform _item;
    private LayoutGroup _layoutGroup;
    private float _totalScrolled;

    private Vector2 _oldPosition = Vector2.zero;

    private void Start()
    {
        _layoutGroup = this._content.GetComponent<LayoutGroup>();
    }

    private void Update()
    {
        if (_layoutGroup == null)
        {
            _layoutGroup = this._content.GetComponent<LayoutGroup>();
            if (_layoutGroup == null)
            {
                return;
            }
        }

        var position = _content.anchoredPosition;
        // Movement is summed over both axes, and the sum is reset to 0 after each sound. With an
        // item width of 200 and horizontal padding of 20, a sound plays every 220 units.
        _totalScrolled += (position - _oldPosition).magnitude;

        if (_totalScrolled >= (_horizontal ? _item.rect.width + _layoutGroup.padding.horizontal : _item.rect.height + _layoutGroup.padding.vertical))
        {
            _garageAudio.PlayScrollLists();
            _totalScrolled = 0;
        }

        _oldPosition = position;
    }
}
