using System;
using System.Collections.Generic;
using UnityEngine;

namespace AssetSystem
{
    /// <summary>
    /// The catalogue of the asset bundles, stored as an asset named DefaultName in its own bundle: for each bundle
    /// its name, file, hash, CRC, size, the bundles it depends on (indexes into AssetBundlesInfos) and the assets it
    /// holds.
    /// </summary>
    public class AssetsData : ScriptableObject
    {
        public const string DefaultName = "AssetsData";

        [Serializable]
        public class AssetBundleInfo
        {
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

                /// <summary>
                /// The file ids of the asset and its sub-assets, in sub-asset order.
                /// </summary>
                public List<long> FileIds
                {
                    get { return _fileIds; }
                }

                /// <summary>
                /// The asset's path inside the bundle.
                /// </summary>
                public string Name
                {
                    get { return _name; }
                }
            }

            [SerializeField]
            private string _baseName;

            [SerializeField]
            private string _variantName;

            [SerializeField]
            private string _fileName;

            [SerializeField]
            private string _hash;

            [SerializeField]
            private uint _crc;

            [SerializeField]
            private long _size;

            [SerializeField]
            private bool _isScene;

            [SerializeField]
            private List<int> _dependenciesIndexes = new List<int>();

            [SerializeField]
            private List<AssetInfo> _assets = new List<AssetInfo>();

            /// <summary>
            /// The bundle's name, with its variant after a dot when it has one.
            /// </summary>
            public string Name
            {
                get { return HasVariant ? _baseName + "." + _variantName : _baseName; }
            }

            public string BaseName
            {
                get { return _baseName; }
            }

            public string VariantName
            {
                get { return _variantName; }
            }

            public bool HasVariant
            {
                get { return !string.IsNullOrEmpty(_variantName); }
            }

            public string FileName
            {
                get { return _fileName; }
            }

            public string Hash
            {
                get { return _hash; }
            }

            public uint Crc
            {
                get { return _crc; }
            }

            public long Size
            {
                get { return _size; }
            }

            public bool IsScene
            {
                get { return _isScene; }
            }

            public List<int> DependenciesIndexes
            {
                get { return _dependenciesIndexes; }
            }

            public List<AssetInfo> Assets
            {
                get { return _assets; }
            }
        }

        [SerializeField]
        private List<AssetBundleInfo> _assetBundlesInfos = new List<AssetBundleInfo>();

        public List<AssetBundleInfo> AssetBundlesInfos
        {
            get { return _assetBundlesInfos; }
        }
    }
}
