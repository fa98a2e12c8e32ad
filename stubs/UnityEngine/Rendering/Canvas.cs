// Stand-in for Unity's Canvas, CanvasGroup, CanvasRenderer and RectTransformUtility.
namespace UnityEngine
{
  public enum RenderMode
  {
    ScreenSpaceOverlay,
    ScreenSpaceCamera,
    WorldSpace
  }

  [RequireComponent(typeof(RectTransform))]
  public sealed class Canvas : Behaviour
  {
    public static event WillRenderCanvases willRenderCanvases;
    public delegate void WillRenderCanvases();

    public RenderMode renderMode { get; set; }
    public Camera worldCamera { get; set; }
    public float scaleFactor { get; set; } = 1f;
    public float referencePixelsPerUnit { get; set; } = 100f;
    public int sortingOrder { get; set; }
    public string sortingLayerName { get; set; } = "Default";
    public bool overrideSorting { get; set; }
    public bool pixelPerfect { get; set; }
    public float planeDistance { get; set; } = 100f;
    public bool isRootCanvas { get { return transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null; } }
    public Canvas rootCanvas
    {
      get
      {
        Canvas root = this;
        for (Transform t = transform.parent; t != null; t = t.parent)
        {
          var c = t.GetComponent<Canvas>();
          if (c != null) root = c;
        }
        return root;
      }
    }

    public static void ForceUpdateCanvases() { willRenderCanvases?.Invoke(); }
  }

  public sealed class CanvasGroup : Behaviour
  {
    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
    public bool blocksRaycasts { get; set; } = true;
    public bool ignoreParentGroups { get; set; }
  }

  public sealed class CanvasRenderer : Component
  {
    private Color _color = Color.white;

    public Material material { get; private set; }
    public Texture texture { get; private set; }
    public Mesh mesh { get; private set; }
    public bool cull { get; set; }

    public void Clear() { material = null; texture = null; mesh = null; }
    public void SetMaterial(Material material, Texture texture) { this.material = material; this.texture = texture; }
    /// <summary>
    /// The index is ignored and only one material is kept here; in Unity each index holds its own
    /// material slot.
    /// </summary>
    public void SetMaterial(Material material, int index) { this.material = material; }
    public void SetMesh(Mesh mesh) { this.mesh = mesh; }
    public void SetColor(Color color) { _color = color; }
    public Color GetColor() { return _color; }
    public void SetAlpha(float alpha) { _color.a = alpha; }
    public float GetAlpha() { return _color.a; }
  }

  public static class RectTransformUtility
  {
    /// <summary>The screen point in the rect's local space (an overlay canvas: screen = world space when cam is null).</summary>
    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
    {
      Vector3 world;
      if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out world))
      {
        localPoint = Vector2.zero;
        return false;
      }
      localPoint = rect.InverseTransformPoint(world);
      return true;
    }

    public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
    {
      if (cam == null)
      {
        worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
        return true;
      }
      Ray ray = cam.ScreenPointToRay(screenPoint);
      Vector3 normal = rect.rotation * Vector3.back;
      float denom = Vector3.Dot(ray.direction, normal);
      if (Mathf.Abs(denom) < 1e-6f)
      {
        worldPoint = Vector3.zero;
        return false;
      }
      // A negative t (plane behind the ray's origin) still counts as a hit here; Unity's version
      // returns false when the ray does not meet the plane ahead of it.
      float t = Vector3.Dot(rect.position - ray.origin, normal) / denom;
      worldPoint = ray.GetPoint(t);
      return true;
    }

    public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
    {
      return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
    }

    public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
    {
      return cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
  }
}
