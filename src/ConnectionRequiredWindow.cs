/*
 * Loads the garage scene additively, then after two seconds asks App to resync and goes to the
 * garage menu once the sync finishes. When the path node reports arrival, it clears
 * App.ConnectSilent and raises EventCutsceneEnded.
 */
using System;
using System.Collections;
using UnityEngine;

public class ConnectionRequiredWindow : MonoBehaviour
{
    [SerializeField]
    private AssetSystem.SceneAssetId _garageScene;

    [SerializeField]
    PathNode _pathNode;

    public Action EventCutsceneEnded;

    private IEnumerator Start()
    {
        yield return App.LoadSceneAdditiveAsync(_garageScene);
        _pathNode.EventOnArrive += CutsceneEnded;

        // Subscribes before calling ResyncServer, so a sync that finishes quickly is still caught.
        App.ServerSyncDone += ConnectionSuccess;
        yield return new WaitForSeconds(2);
        App.ResyncServer();
    }

    private void ConnectionSuccess()
    {
        // Unsubscribes first so a later sync does not navigate again.
        App.ServerSyncDone -= ConnectionSuccess;
        App.GotoMenus(App.MenusScreen.Garage, false);
    }

    private void OnDestroy()
    {
        if (_pathNode != null) {
            _pathNode.EventOnArrive -= CutsceneEnded;
        }
    }

    void CutsceneEnded()
    {
        Debug.Log("EventCutsceneEnded");
        App.ConnectSilent = false;
        if (EventCutsceneEnded != null)
        {
            EventCutsceneEnded.Invoke();
        }
    }
}
