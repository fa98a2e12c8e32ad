/*
 * Places the snapshot tank on the first usable AR plane. Awake finds the scene's
 * SnapshotController and VSSHAREController, subscribes to their events and to the iOS AR plane
 * added and removed events, and shows the plane-finding UI. Added planes are kept in a list, and
 * the first one on which SpawnTank succeeds hides that UI.
 */
using UnityEngine;

namespace Snapshot {
public class ARSnapshotController : MonoBehaviour {
    [SerializeField] GameObject _findinPlaneUI;

    VSSHAREController _vsshareController;
    SnapshotController _snapshotController;

    System.Collections.Generic.List<UnityEngine.XR.iOS.ARPlaneAnchorGameObject>  _planes;

    
    bool _addingFirstPlane = true;


    void Awake() {
        _planes = new System.Collections.Generic.List<UnityEngine.XR.iOS.ARPlaneAnchorGameObject>();
        _snapshotController = FindObjectOfType<SnapshotController>();
        _vsshareController = FindObjectOfType<VSSHAREController>();
        _snapshotController.OnDestroying += Destroy;
        _vsshareController.BeforeScreenshot += BeforeScreenshot;
        _vsshareController.ScreenshotTaken += OnScreenshotTaken;

        UnityEngine.XR.iOS.UnityARAnchorManager.PlaneAddedEvent += OnPlaneAdded;
        UnityEngine.XR.iOS.UnityARAnchorManager.PlaneRemovedEvent += OnPlaneRemoved;

        _findinPlaneUI.SetActive(true);
    }

    /// <summary>
    /// Unsubscribing runs here only while SnapshotController still exists; once that controller is
    /// destroyed, its OnDestroying event has already run Destroy.
    /// </summary>
    void OnDestroy() {
        if (_snapshotController) {
            Destroy();
        }
    }

    /// <summary>
    /// Removes every subscription made in Awake; it does not destroy any object.
    /// </summary>
    void Destroy() {
        _snapshotController.OnDestroying -= Destroy;
        _vsshareController.BeforeScreenshot -= BeforeScreenshot;
        _vsshareController.ScreenshotTaken -= OnScreenshotTaken;
        UnityEngine.XR.iOS.UnityARAnchorManager.PlaneAddedEvent -= OnPlaneAdded;
        UnityEngine.XR.iOS.UnityARAnchorManager.PlaneRemovedEvent -= OnPlaneRemoved;
    }

    void BeforeScreenshot() {
    }

    void OnScreenshotTaken() {
    }

    void OnPlaneAdded(UnityEngine.XR.iOS.ARPlaneAnchorGameObject arpag) {
        _planes.Add(arpag);
        // The tank is spawned at one tenth scale on the plane; a plane seen before the tank has
        // loaded is not used up.
        if (_addingFirstPlane && _snapshotController.SpawnTank(arpag.gameObject.transform.position, 0.1f)) {
            _addingFirstPlane = false;
            _findinPlaneUI.SetActive(false);
        }
    }

    void OnPlaneRemoved(UnityEngine.XR.iOS.ARPlaneAnchorGameObject arpag) {
        _planes.Remove(arpag);
    }

}
}
