// Stand-in for Unity's UnityEngine.EventSystems.UIBehaviour: the base of the UI components, with Unity's virtual messages.
namespace UnityEngine.EventSystems
{
  public abstract class UIBehaviour : MonoBehaviour
  {
    protected virtual void Awake() { }
    protected virtual void OnEnable() { }
    protected virtual void Start() { }
    protected virtual void OnDisable() { }
    protected virtual void OnDestroy() { }
    protected virtual void OnRectTransformDimensionsChange() { }
    protected virtual void OnTransformParentChanged() { }
    protected virtual void OnCanvasGroupChanged() { }

    public virtual bool IsActive() { return isActiveAndEnabled; }
    public bool IsDestroyed() { return this == null; }
  }
}
