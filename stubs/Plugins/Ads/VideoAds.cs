// Stand-in for the rewarded-video ad network SDK: plays no video and reports each one watched after a short delay on the engine loop.
using System;
using System.Collections;

namespace UnityEngine.Advertisements
{
  public static class VideoAds
  {
    /// <summary>Real seconds between showing a video and reporting it watched.</summary>
    public const float VideoSeconds = 1f;

    private static Runner _runner;

    public static bool IsInitialized { get; private set; }
    public static bool IsShowing { get; private set; }
    public static string AppId { get; private set; }

    public static void Initialize(string appId)
    {
      AppId = appId;
      IsInitialized = true;
      Debug.Log("VideoAds: initialized for " + appId);
    }

    /// <summary>A video can be shown once initialized, one at a time.</summary>
    public static bool IsVideoReady
    {
      get { return IsInitialized && !IsShowing; }
    }

    public static void ShowVideo(string placement, Action<bool> watched)
    {
      if (!IsVideoReady)
      {
        Debug.LogWarning("VideoAds: no video ready for " + placement);
        watched?.Invoke(false);
        return;
      }
      if (_runner == null)
      {
        var go = new GameObject("VideoAds");
        Object.DontDestroyOnLoad(go);
        _runner = go.AddComponent<Runner>();
      }
      IsShowing = true;
      Debug.Log("VideoAds: showing video for " + placement);
      _runner.StartCoroutine(Play(placement, watched));
    }

    private static IEnumerator Play(string placement, Action<bool> watched)
    {
      yield return new WaitForSecondsRealtime(VideoSeconds);
      IsShowing = false;
      Debug.Log("VideoAds: video watched for " + placement);
      watched?.Invoke(true);
    }

    private class Runner : MonoBehaviour
    {
    }
  }
}
