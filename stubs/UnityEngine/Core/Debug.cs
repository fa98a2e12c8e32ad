// Stand-in for Unity's UnityEngine.Debug: logs go to standard output (and to Application.logMessageReceived).
using System;

namespace UnityEngine
{
  public enum LogType
  {
    Error,
    Assert,
    Warning,
    Log,
    Exception
  }

  public static class Debug
  {
    /// <summary>Messages below this level are not written to the console (they still reach listeners).</summary>
    public static LogType ConsoleLevel = LogType.Log;

    /// <summary>
    /// Always true in this stub, whereas Unity gives false in a non-development player build.
    /// </summary>
    public static bool isDebugBuild { get { return true; } }

    public static void Log(object message) { Write(LogType.Log, message, null); }
    public static void Log(object message, Object context) { Write(LogType.Log, message, context); }
    public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args), null); }
    public static void LogWarning(object message) { Write(LogType.Warning, message, null); }
    public static void LogWarning(object message, Object context) { Write(LogType.Warning, message, context); }
    public static void LogWarningFormat(string format, params object[] args) { Write(LogType.Warning, string.Format(format, args), null); }
    public static void LogError(object message) { Write(LogType.Error, message, null); }
    public static void LogError(object message, Object context) { Write(LogType.Error, message, context); }
    public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, string.Format(format, args), null); }
    public static void LogException(Exception exception) { Write(LogType.Exception, exception, null); }
    public static void LogException(Exception exception, Object context) { Write(LogType.Exception, exception, context); }
    public static void LogAssertion(object message) { Write(LogType.Assert, message, null); }

    public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
    public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message, null); }

    /// <summary>
    /// The draw calls and Break do nothing in this stub; in Unity they draw lines in the Scene view
    /// and Break pauses the Editor.
    /// </summary>
    public static void DrawLine(Vector3 start, Vector3 end) { }
    public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
    public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
    public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
    public static void DrawRay(Vector3 start, Vector3 dir) { }
    public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
    public static void Break() { }

    private static int Rank(LogType t)
    {
      switch (t)
      {
        case LogType.Log: return 0;
        case LogType.Warning: return 1;
        default: return 2;
      }
    }

    /// <summary>
    /// The context object is ignored here, whereas Unity links the log entry to that object in the
    /// Editor.
    /// </summary>
    private static void Write(LogType type, object message, Object context)
    {
      string text = message == null ? "Null" : message.ToString();
      if (Rank(type) >= Rank(ConsoleLevel))
      {
        string prefix = type == LogType.Log ? "" : "[" + type + "] ";
        lock (typeof(Debug)) Console.WriteLine(prefix + text);
      }
      Application.RaiseLog(text, type == LogType.Exception && message is Exception e ? e.StackTrace : "", type);
    }
  }
}
