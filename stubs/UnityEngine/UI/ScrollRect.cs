// Stand-in for Unity's UnityEngine.UI.ScrollRect: content and viewport references, normalized positions
// that move the content within the viewport, and onValueChanged.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
  public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
  {
    public enum MovementType
    {
      Unrestricted,
      Elastic,
      Clamped
    }

    public enum ScrollbarVisibility
    {
      Permanent,
      AutoHide,
      AutoHideAndExpandViewport
    }

    [Serializable]
    public class ScrollRectEvent : UnityEvent<Vector2> { }

    [SerializeField] private RectTransform m_Content;
    [SerializeField] private RectTransform m_Viewport;
    [SerializeField] private bool m_Horizontal = true;
    [SerializeField] private bool m_Vertical = true;
    [SerializeField] private bool m_Inertia = true;
    [SerializeField] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

    protected ScrollRect() { }

    public RectTransform content { get { return m_Content; } set { m_Content = value; } }
    public RectTransform viewport { get { return m_Viewport; } set { m_Viewport = value; } }
    public bool horizontal { get { return m_Horizontal; } set { m_Horizontal = value; } }
    public bool vertical { get { return m_Vertical; } set { m_Vertical = value; } }
    public bool inertia { get { return m_Inertia; } set { m_Inertia = value; } }
    public MovementType movementType { get; set; } = MovementType.Elastic;
    public float elasticity { get; set; } = 0.1f;
    public float decelerationRate { get; set; } = 0.135f;
    public float scrollSensitivity { get; set; } = 1f;
    /// <summary>
    /// No update runs here, so velocity, inertia, elasticity and decelerationRate never move the
    /// content; only the normalized-position setters do.
    /// </summary>
    public Vector2 velocity { get; set; }
    public Scrollbar horizontalScrollbar { get; set; }
    public Scrollbar verticalScrollbar { get; set; }
    public ScrollRectEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

    private RectTransform ViewRect { get { return m_Viewport != null ? m_Viewport : (RectTransform)transform; } }

    public Vector2 normalizedPosition
    {
      get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
      set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
    }

    public float horizontalNormalizedPosition
    {
      get { return GetNormalizedPosition(0); }
      set { SetNormalizedPosition(value, 0); }
    }

    public float verticalNormalizedPosition
    {
      get { return GetNormalizedPosition(1); }
      set { SetNormalizedPosition(value, 1); }
    }

    // The content's rect in the viewport's space is taken from anchoredPosition and size (no layout runs).
    private float GetNormalizedPosition(int axis)
    {
      if (m_Content == null) return 0f;
      float hidden = m_Content.rect.size[axis] - ViewRect.rect.size[axis];
      // Content that fits gives 0 and the result is clamped; Unity gives 1 when the view's edge
      // lies past the content's and lets elastic overscroll read outside 0 to 1.
      if (hidden <= 0f) return 0f;
      float contentMin = m_Content.anchoredPosition[axis] - m_Content.pivot[axis] * m_Content.rect.size[axis];
      float viewMin = -ViewRect.pivot[axis] * ViewRect.rect.size[axis];
      return Mathf.Clamp01((viewMin - contentMin) / hidden);
    }

    private void SetNormalizedPosition(float value, int axis)
    {
      if (m_Content == null) return;
      float hidden = m_Content.rect.size[axis] - ViewRect.rect.size[axis];
      float viewMin = -ViewRect.pivot[axis] * ViewRect.rect.size[axis];
      float contentMin = viewMin - value * Mathf.Max(hidden, 0f);
      Vector2 pos = m_Content.anchoredPosition;
      float newPos = contentMin + m_Content.pivot[axis] * m_Content.rect.size[axis];
      if (Mathf.Approximately(pos[axis], newPos)) return;
      pos[axis] = newPos;
      m_Content.anchoredPosition = pos;
      // Raised at once in the setter, once per axis that moved; Unity raises onValueChanged from
      // LateUpdate.
      m_OnValueChanged.Invoke(normalizedPosition);
    }

    public void StopMovement() { velocity = Vector2.zero; }

    public virtual void OnBeginDrag(PointerEventData eventData) { }
    public virtual void OnDrag(PointerEventData eventData) { }
    public virtual void OnEndDrag(PointerEventData eventData) { }
  }

  public class Scrollbar : Selectable
  {
    [Serializable]
    public class ScrollEvent : UnityEvent<float> { }

    private float _value;

    public ScrollEvent onValueChanged = new ScrollEvent();
    public float size { get; set; } = 0.2f;

    public float value
    {
      get { return _value; }
      set
      {
        float v = Mathf.Clamp01(value);
        if (_value == v) return;
        _value = v;
        onValueChanged.Invoke(v);
      }
    }
  }
}
