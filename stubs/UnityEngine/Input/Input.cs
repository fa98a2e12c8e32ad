// Stand-in for Unity's UnityEngine.Input: no device; the state is what a host or test sets
// (Input.SetKey, Input.SetTouches, Input.mousePosition), and "Down"/"Up" hold for the frame they change in.
using System.Collections.Generic;

namespace UnityEngine
{
  /// <summary>
  /// Defines the touch and key types and a static input state that a host fills through setters
  /// instead of reading a device; the key and mouse queries compare the stored press and release
  /// frames with Time.frameCount.
  /// </summary>
  public enum TouchPhase
  {
    Began,
    Moved,
    Stationary,
    Ended,
    Canceled
  }

  public enum TouchType
  {
    Direct,
    Indirect,
    Stylus
  }

  public struct Touch
  {
    public int fingerId { get; set; }
    public Vector2 position { get; set; }
    public Vector2 rawPosition { get; set; }
    public Vector2 deltaPosition { get; set; }
    public float deltaTime { get; set; }
    public int tapCount { get; set; }
    public TouchPhase phase { get; set; }
    public float pressure { get; set; }
    public float maximumPossiblePressure { get; set; }
    public TouchType type { get; set; }
  }

  public enum KeyCode
  {
    None = 0,
    Backspace = 8,
    Tab = 9,
    Return = 13,
    Escape = 27,
    Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2
  }

  public static class Input
  {
    private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
    private static readonly Dictionary<KeyCode, int> _downFrame = new Dictionary<KeyCode, int>();
    private static readonly Dictionary<KeyCode, int> _upFrame = new Dictionary<KeyCode, int>();
    private static Touch[] _touches = new Touch[0];

    public static Vector3 mousePosition { get; set; }
    public static bool touchSupported { get; set; } = true;
    public static bool touchPressureSupported { get; set; }
    public static bool multiTouchEnabled { get; set; } = true;
    public static bool mousePresent { get; set; }
    public static Vector3 acceleration { get; set; }
    public static Touch[] touches { get { return (Touch[])_touches.Clone(); } }
    public static int touchCount { get { return _touches.Length; } }
    public static Touch GetTouch(int index) { return _touches[index]; }

    /// <summary>Sets the touches of the current frame.</summary>
    public static void SetTouches(params Touch[] touches) { _touches = touches ?? new Touch[0]; }

    /// <summary>Presses or releases a key (or mouse button as Mouse0-2) from this frame on.</summary>
    public static void SetKey(KeyCode key, bool down)
    {
      if (down && _held.Add(key)) _downFrame[key] = Time.frameCount;
      else if (!down && _held.Remove(key)) _upFrame[key] = Time.frameCount;
    }

    public static bool GetKey(KeyCode key) { return _held.Contains(key); }
    public static bool GetKeyDown(KeyCode key) { return _downFrame.TryGetValue(key, out int f) && f == Time.frameCount; }
    public static bool GetKeyUp(KeyCode key) { return _upFrame.TryGetValue(key, out int f) && f == Time.frameCount; }
    public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
    public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
    public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }
    public static bool anyKey { get { return _held.Count > 0; } }
    /// <summary>
    /// GetAxis and GetAxisRaw give 0 for any name here, where Unity returns the value of the named
    /// axis from its input settings; the button queries below likewise always give false.
    /// </summary>
    public static float GetAxis(string axisName) { return 0f; }
    public static float GetAxisRaw(string axisName) { return 0f; }
    public static bool GetButton(string buttonName) { return false; }
    public static bool GetButtonDown(string buttonName) { return false; }

    internal static void Reset()
    {
      _held.Clear();
      _downFrame.Clear();
      _upFrame.Clear();
      _touches = new Touch[0];
      mousePosition = Vector3.zero;
    }
  }
}
