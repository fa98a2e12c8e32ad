// Stand-in for Unity's UnityEngine.AI navigation: with no baked navmesh the whole ground is open, so a path
// is the straight line from start to end.
namespace UnityEngine.AI
{
  public enum NavMeshPathStatus
  {
    PathComplete,
    PathPartial,
    PathInvalid
  }

  public sealed class NavMeshPath
  {
    private Vector3[] _corners = new Vector3[0];

    public Vector3[] corners { get { return (Vector3[])_corners.Clone(); } }
    public NavMeshPathStatus status { get; private set; } = NavMeshPathStatus.PathInvalid;

    public int GetCornersNonAlloc(Vector3[] results)
    {
      int n = System.Math.Min(results.Length, _corners.Length);
      System.Array.Copy(_corners, results, n);
      return n;
    }

    public void ClearCorners()
    {
      _corners = new Vector3[0];
      status = NavMeshPathStatus.PathInvalid;
    }

    internal void Set(Vector3[] corners, NavMeshPathStatus pathStatus)
    {
      _corners = corners;
      status = pathStatus;
    }
  }

  public struct NavMeshHit
  {
    public Vector3 position { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public bool hit { get; set; }
  }

  public static class NavMesh
  {
    public const int AllAreas = -1;

    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
      // Ignores areaMask and always succeeds with a straight two-corner complete path, unlike
      // Unity, which searches the baked navmesh and can fail.
      path.Set(new[] { sourcePosition, targetPosition }, NavMeshPathStatus.PathComplete);
      return true;
    }

    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
      hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, hit = true };
      return true;
    }
  }
}
