// Stand-in for Unity namespaces that the game imports but takes nothing from (UnityEngine.Assertions, UnityEngine.Advertisements).
namespace UnityEngine.Assertions
{
  public static class Assert
  {
  }
}

namespace UnityEngine.Advertisements
{
  public static class Advertisement
  {
  }
}
