// Stand-in for the Unity ARKit plugin types (UnityEngine.XR.iOS); there is no AR session here, so no plane is ever found.
using System;

namespace UnityEngine.XR.iOS
{
  public enum ARHitTestResultType : long
  {
    ARHitTestResultTypeFeaturePoint = 1,
    ARHitTestResultTypeExistingPlaneUsingExtent = 16
  }

  public struct ARPoint
  {
    public double x;
    public double y;
  }

  public class ARPlaneAnchorGameObject
  {
    public GameObject gameObject;
  }

  public static class UnityARAnchorManager
  {
    public static event Action<ARPlaneAnchorGameObject> PlaneAddedEvent;
    public static event Action<ARPlaneAnchorGameObject> PlaneRemovedEvent;
  }
}
