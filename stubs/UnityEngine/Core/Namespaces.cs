// Stand-in for Unity a namespace that the game imports but takes nothing from (UnityEngine.Assertions).
namespace UnityEngine.Assertions
{
  public static class Assert
  {
  }
}
