using System;
using UnityEngine;
using UnityEngine.Advertisements;

namespace BRIBEVEL.Modules
{
    /// <summary>
    /// Ad providers behind one entry: rewarded videos go to the video network.
    /// </summary>
    public static class Ads
    {
        public enum Ad
        {
            Video
        }

        public static void InitializeProviders()
        {
            if (!VideoAds.IsInitialized)
            {
                VideoAds.Initialize(Application.identifier);
            }
        }

        public static bool HasAvailableVideos()
        {
            return VideoAds.IsVideoReady;
        }

        /// <summary>
        /// The callback gets true only when the ad was watched to the end.
        /// </summary>
        public static void Show(Ad ad, string placement, Action<bool> callback)
        {
            switch (ad)
            {
                case Ad.Video:
                    VideoAds.ShowVideo(placement, callback);
                    break;
            }
        }
    }
}
