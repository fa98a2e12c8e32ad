/*
 * Additively loads the garage scene on start, with Start running as a coroutine that yields on the
 * load.
 */
using System.Collections;
using UnityEngine;

public class GarageSceneController : MonoBehaviour
{
    [SerializeField]
    private AssetSystem.SceneAssetId _garageScene;

    private IEnumerator Start()
    {
        yield return App.LoadSceneAdditiveAsync(_garageScene);
    }
}
