/*
 * Additively loads the map, HUD and base scenes in turn, each waiting for the previous one to
 * finish. It then sets IsScenesLoaded and raises EventFinishedLoadingScenes.
 */
using System;
using System.Collections;
using UnityEngine;

public class MapLoader : MonoBehaviour {

    [SerializeField]
    private MapSceneData _mapSceneData;

    private bool _scenesLoaded;

    /// <summary>
    /// Raised once at the end of Start and not replayed, so subscribers must attach before loading
    /// finishes.
    /// </summary>
    public Action EventFinishedLoadingScenes;

    public MapLoader() {
    }

    private IEnumerator Start() {
        yield return Framework.AppBase<App>.LoadSceneAdditiveAsync(_mapSceneData.MapScene);
        yield return Framework.AppBase<App>.LoadSceneAdditiveAsync(_mapSceneData.HudScene);
        yield return Framework.AppBase<App>.LoadSceneAdditiveAsync(_mapSceneData.BaseScene);
        _scenesLoaded = true;
        if (EventFinishedLoadingScenes != null) {
            EventFinishedLoadingScenes();
        }
    }

    public bool IsScenesLoaded {
        get {
            return _scenesLoaded;
        }
    }
}
