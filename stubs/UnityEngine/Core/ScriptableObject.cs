// Stand-in for Unity's UnityEngine.ScriptableObject: a data asset, created with CreateInstance (Awake
// and OnEnable run, as in Unity) and filled from JSON data files by JsonUtility.
using System;

namespace UnityEngine
{
  public class ScriptableObject : Object
  {
    public ScriptableObject()
    {
      Engine.RegisterLoose(this);
    }

    public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

    public static ScriptableObject CreateInstance(Type type)
    {
      var so = (ScriptableObject)Activator.CreateInstance(type, true);
      so.name = "";
      SerializedFields.FillNulls(so);
      so.RunAwake();
      return so;
    }

    public static ScriptableObject CreateInstance(string className)
    {
      foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
      {
        Type t = asm.GetType(className);
        if (t != null) return CreateInstance(t);
      }
      return null;
    }

    internal void RunAwake()
    {
      foreach (string message in new[] { "Awake", "OnEnable" })
      {
        var m = Engine.FindMethod(GetType(), message, 0);
        if (m == null) continue;
        try { m.Invoke(this, null); }
        catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
      }
    }
  }
}
