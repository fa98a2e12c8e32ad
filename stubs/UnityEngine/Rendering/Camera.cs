// Stand-in for Unity's UnityEngine.Camera: nothing is drawn, but the projection maths between world,
// viewport and screen space is real (perspective or orthographic, over Screen.width/height).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
  public enum CameraClearFlags
  {
    Skybox = 1,
    Color = 2,
    SolidColor = 2,
    Depth = 3,
    Nothing = 4
  }

  public sealed class Camera : Behaviour
  {
    private static readonly List<Camera> _cameras = new List<Camera>();
    private Matrix4x4? _worldToCamera;

    public float fieldOfView = 60f;
    public float nearClipPlane = 0.3f;
    public float farClipPlane = 1000f;
    public bool orthographic;
    public float orthographicSize = 5f;
    public float depth;
    public int cullingMask = -1;
    public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
    public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
    public RenderTexture targetTexture;
    public Rect rect = new Rect(0f, 0f, 1f, 1f);
    /// <summary>
    /// This is a plain field that none of the conversions below read, and ResetProjectionMatrix
    /// leaves it alone; in Unity the getter gives the matrix built from fieldOfView, the clip
    /// planes and aspect.
    /// </summary>
    public Matrix4x4 projectionMatrix;

    /// <summary>
    /// In Unity, Camera.current is the camera that is rendering at that moment and is null outside
    /// rendering; this stub always returns main.
    /// </summary>
    public static Camera main
    {
      get
      {
        foreach (Camera c in _cameras)
          if (c && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
        return null;
      }
    }

    public static Camera current { get { return main; } }
    public static Camera[] allCameras { get { return _cameras.Where(c => c && c.isActiveAndEnabled).ToArray(); } }
    public static int allCamerasCount { get { return allCameras.Length; } }

    private void OnEnable() { if (!_cameras.Contains(this)) _cameras.Add(this); }
    private void OnDisable() { _cameras.Remove(this); }

    public float aspect { get { return pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight; } }
    /// <summary>
    /// This always scales rect by Screen.width and Screen.height and ignores targetTexture; in
    /// Unity a camera with a target texture measures its pixels against the texture's size.
    /// </summary>
    public Rect pixelRect { get { return new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height); } }
    public int pixelWidth { get { return (int)pixelRect.width; } }
    public int pixelHeight { get { return (int)pixelRect.height; } }

    /// <summary>World to camera space (camera space looks down -z, as in Unity).</summary>
    public Matrix4x4 worldToCameraMatrix
    {
      get
      {
        if (_worldToCamera.HasValue) return _worldToCamera.Value;
        Matrix4x4 rigid = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
        return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * rigid;
      }
      set { _worldToCamera = value; }
    }

    public Matrix4x4 cameraToWorldMatrix { get { return worldToCameraMatrix.inverse; } }

    public void ResetWorldToCameraMatrix() { _worldToCamera = null; }
    public void ResetProjectionMatrix() { }
    public void Render() { }

    private float HalfHeightAt(float distance)
    {
      return orthographic ? orthographicSize : distance * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
    }

    public Vector3 WorldToViewportPoint(Vector3 position)
    {
      Vector3 v = worldToCameraMatrix.MultiplyPoint3x4(position);
      float distance = -v.z;
      float halfH = HalfHeightAt(Mathf.Abs(distance) < 1e-6f ? 1e-6f : distance);
      float halfW = halfH * aspect;
      return new Vector3(v.x / halfW * 0.5f + 0.5f, v.y / halfH * 0.5f + 0.5f, distance);
    }

    public Vector3 ViewportToWorldPoint(Vector3 position)
    {
      float distance = position.z;
      float halfH = HalfHeightAt(distance);
      float halfW = halfH * aspect;
      var v = new Vector3((position.x - 0.5f) * 2f * halfW, (position.y - 0.5f) * 2f * halfH, -distance);
      return cameraToWorldMatrix.MultiplyPoint3x4(v);
    }

    public Vector3 ViewportToScreenPoint(Vector3 position)
    {
      Rect r = pixelRect;
      return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
    }

    public Vector3 ScreenToViewportPoint(Vector3 position)
    {
      Rect r = pixelRect;
      return new Vector3(r.width == 0f ? 0f : (position.x - r.x) / r.width, r.height == 0f ? 0f : (position.y - r.y) / r.height, position.z);
    }

    public Vector3 WorldToScreenPoint(Vector3 position) { return ViewportToScreenPoint(WorldToViewportPoint(position)); }
    public Vector3 ScreenToWorldPoint(Vector3 position) { return ViewportToWorldPoint(ScreenToViewportPoint(position)); }

    public Ray ViewportPointToRay(Vector3 position)
    {
      Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
      Vector3 far = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane + 1f));
      return new Ray(near, far - near);
    }

    public Ray ScreenPointToRay(Vector3 position) { return ViewportPointToRay(ScreenToViewportPoint(position)); }
  }
}
