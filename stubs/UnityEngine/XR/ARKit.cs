// Stand-in for the ARKit plugin types in UnityEngine.XR.iOS that the game uses outside UNITY_IOS: no AR session
// runs, so no plane anchors are ever added or removed.
using System;

namespace UnityEngine.XR.iOS
{
  public enum ARHitTestResultType : long
  {
    ARHitTestResultTypeFeaturePoint = 1,
    ARHitTestResultTypeHorizontalPlane = 2,
    ARHitTestResultTypeVerticalPlane = 4,
    ARHitTestResultTypeExistingPlane = 8,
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

  public class UnityARAnchorManager
  {
    public static event Action<ARPlaneAnchorGameObject> PlaneAddedEvent;
    public static event Action<ARPlaneAnchorGameObject> PlaneRemovedEvent;

    internal static void RaiseAdded(ARPlaneAnchorGameObject anchor) { PlaneAddedEvent?.Invoke(anchor); }
    internal static void RaiseRemoved(ARPlaneAnchorGameObject anchor) { PlaneRemovedEvent?.Invoke(anchor); }
  }
}
