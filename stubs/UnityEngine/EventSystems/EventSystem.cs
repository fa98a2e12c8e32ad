// Stand-in for Unity's UnityEngine.EventSystems: EventSystem, event data, handler interfaces and ExecuteEvents
// (which really calls the handler interface on the target's components). No input device: raycasts find nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
  public interface IEventSystemHandler { }
  public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
  public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
  public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
  public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
  public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
  public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
  public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
  public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
  public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

  public class BaseEventData
  {
    protected readonly EventSystem m_EventSystem;
    private bool _used;

    public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }

    public GameObject selectedObject { get; set; }
    public bool used { get { return _used; } }
    public void Use() { _used = true; }
    public void Reset() { _used = false; }
  }

  public class PointerEventData : BaseEventData
  {
    public enum InputButton
    {
      Left,
      Right,
      Middle
    }

    public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

    public int pointerId { get; set; }
    public Vector2 position { get; set; }
    public Vector2 delta { get; set; }
    public Vector2 pressPosition { get; set; }
    public float clickTime { get; set; }
    public int clickCount { get; set; }
    public bool dragging { get; set; }
    public InputButton button { get; set; }
    public GameObject pointerEnter { get; set; }
    public GameObject pointerPress { get; set; }
    public GameObject pointerDrag { get; set; }
    public RaycastResult pointerCurrentRaycast { get; set; }
    public RaycastResult pointerPressRaycast { get; set; }
  }

  public struct RaycastResult
  {
    public GameObject gameObject;
    public float distance;
    public int depth;
    public int sortingLayer;
    public int sortingOrder;
    public Vector3 worldPosition;
    public Vector3 worldNormal;
    public Vector2 screenPosition;
    public bool isValid { get { return gameObject != null; } }
  }

  public class EventSystem : UIBehaviour
  {
    private static readonly List<EventSystem> _systems = new List<EventSystem>();

    public static EventSystem current
    {
      get { return _systems.Count > 0 ? _systems[0] : null; }
      // Any non-null system is put first, even one that was never enabled. Unity only reorders
      // systems that are already registered.
      set { if (value != null) { _systems.Remove(value); _systems.Insert(0, value); } }
    }

    public bool sendNavigationEvents = true;
    public int pixelDragThreshold = 10;
    public GameObject firstSelectedGameObject;
    public GameObject currentSelectedGameObject { get; private set; }

    /// <summary>
    /// Neither overload sends deselect or select events to the old or new object as Unity does, and
    /// the second overload ignores its pointer argument.
    /// </summary>
    public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
    public void SetSelectedGameObject(GameObject selected, BaseEventData pointer) { currentSelectedGameObject = selected; }

    /// <summary>
    /// Both overloads always return false. Unity answers from what is under the pointer.
    /// </summary>
    public bool IsPointerOverGameObject() { return false; }
    public bool IsPointerOverGameObject(int pointerId) { return false; }

    /// <summary>With nothing drawn there is nothing under the pointer: the list comes back empty.</summary>
    public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) { raycastResults.Clear(); }

    protected override void OnEnable()
    {
      base.OnEnable();
      _systems.Add(this);
    }

    protected override void OnDisable()
    {
      _systems.Remove(this);
      base.OnDisable();
    }
  }

  public abstract class BaseInputModule : UIBehaviour
  {
    /// <summary>
    /// Process does nothing here, so no input module ever sends pointer events. Unity's modules
    /// read input and dispatch those events.
    /// </summary>
    public virtual void Process() { }
  }

  public abstract class PointerInputModule : BaseInputModule
  {
  }

  public class StandaloneInputModule : PointerInputModule
  {
  }

  public abstract class BaseRaycaster : UIBehaviour
  {
  }

  public static class ExecuteEvents
  {
    public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

    public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, e) => h.OnPointerClick((PointerEventData)e);
    public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, e) => h.OnPointerDown((PointerEventData)e);
    public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, e) => h.OnPointerUp((PointerEventData)e);
    public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, e) => h.OnPointerEnter((PointerEventData)e);
    public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, e) => h.OnPointerExit((PointerEventData)e);
    public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, e) => h.OnBeginDrag((PointerEventData)e);
    public static EventFunction<IDragHandler> dragHandler { get; } = (h, e) => h.OnDrag((PointerEventData)e);
    public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, e) => h.OnEndDrag((PointerEventData)e);
    public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, e) => h.OnSubmit(e);

    /// <summary>Calls the handler on every active component of the target that implements T; true if any did.</summary>
    public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
    {
      if (target == null || !target.activeInHierarchy) return false;
      var handlers = new List<T>();
      foreach (Component c in target.GetComponents<Component>())
        if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) handlers.Add(h);
      foreach (T h in handlers)
      {
        try { functor(h, eventData); }
        catch (Exception e) { Debug.LogException(e); }
      }
      return handlers.Count > 0;
    }

    public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
    {
      for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
        if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
      return null;
    }

    public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler
    {
      // Any component that implements T counts here, even a disabled one. Unity only counts
      // active, enabled handlers.
      return go != null && go.GetComponent<T>() != null;
    }
  }
}
