using System;
using System.Collections.Generic;
using UnityEngine;

namespace AssetSystem
{
    /// <summary>
    /// What ships in the build, loaded from Resources/BuildAssetsData: the assets loaded through Resources (and the
    /// build's scenes), by name, and the asset bundles that come with the streaming assets.
    /// </summary>
    public class BuildAssetsData : ScriptableObject
    {
        public const string ResourcesPath = "BuildAssetsData";

        [Serializable]
        public class AssetInfo
        {
            [SerializeField]
            private string _guid;

            [SerializeField]
            private List<long> _fileIds = new List<long>();

            [SerializeField]
            private string _name;

            public string Guid
            {
                get { return _guid; }
            }

            public List<long> FileIds
            {
                get { return _fileIds; }
            }

            /// <summary>
            /// The Resources path of the asset, or the name of a build scene.
            /// </summary>
            public string Name
            {
                get { return _name; }
            }
        }

        [Serializable]
        private class StreamingAssetBundleInfo
        {
            [SerializeField]
            private string _name;

            [SerializeField]
            private string _hash;

            public string Name
            {
                get { return _name; }
            }

            public string Hash
            {
                get { return _hash; }
            }
        }

        [SerializeField]
        private List<AssetInfo> _assetsInfos = new List<AssetInfo>();

        [SerializeField]
        private List<StreamingAssetBundleInfo> _streamingAssetBundles = new List<StreamingAssetBundleInfo>();

        public List<AssetInfo> AssetsInfos
        {
            get { return _assetsInfos; }
        }

        public static BuildAssetsData LoadFromResources()
        {
            return Resources.Load<BuildAssetsData>(ResourcesPath);
        }

        /// <summary>
        /// True when this version of the bundle (name and hash) ships in the streaming assets.
        /// </summary>
        public bool IsStreamingAssetBundle(string name, string hash)
        {
            return _streamingAssetBundles.Exists(b => b.Name == name && b.Hash == hash);
        }
    }
}
