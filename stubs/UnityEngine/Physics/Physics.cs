// Stand-in for Unity's UnityEngine.Physics: no solver; a data holder the engine loop steps.
namespace UnityEngine
{
  public static class Physics
  {
    public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

    /// <summary>Called by the engine loop once per fixed step.</summary>
    internal static void Simulate(float step) { }
  }
}
