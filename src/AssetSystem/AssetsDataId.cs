using System;
using UnityEngine;

namespace AssetSystem
{
    /// <summary>
    /// The version of an assets data (the catalogue of the asset bundles): the hash and CRC of the asset bundle that
    /// holds it. The version the build expects ships in Resources/AssetsDataId.
    /// </summary>
    [Serializable]
    public struct AssetsDataId : IEquatable<AssetsDataId>
    {
        public const string ResourcesPath = "AssetsDataId";

        private const string BundleName = "assetsdata";

        public static readonly AssetsDataId Invalid = new AssetsDataId();

        [SerializeField]
        private string _hash;

        [SerializeField]
        private uint _crc;

        public AssetsDataId(string hash, uint crc)
        {
            _hash = hash;
            _crc = crc;
        }

        public string Hash
        {
            get { return _hash; }
        }

        public uint Crc
        {
            get { return _crc; }
        }

        public Hash128 Hash128
        {
            get { return Hash128.Parse(_hash); }
        }

        /// <summary>
        /// The name of the asset bundle holding the assets data.
        /// </summary>
        public string AssetBundleName
        {
            get { return BundleName; }
        }

        /// <summary>
        /// The file of that asset bundle; each version has its own.
        /// </summary>
        public string AssetBundleFileName
        {
            get { return BundleName + "_" + _hash; }
        }

        /// <summary>
        /// The id shipped in the build, or Invalid when there is none.
        /// </summary>
        public static AssetsDataId LoadFromResources()
        {
            var text = Resources.Load<TextAsset>(ResourcesPath);
            if (text == null || string.IsNullOrEmpty(text.text))
            {
                return Invalid;
            }
            AssetsDataId id = JsonUtility.FromJson<AssetsDataId>(text.text);
            return string.IsNullOrEmpty(id._hash) ? Invalid : id;
        }

        public bool Equals(AssetsDataId other)
        {
            return _hash == other._hash && _crc == other._crc;
        }

        public override bool Equals(object obj)
        {
            return obj is AssetsDataId && Equals((AssetsDataId)obj);
        }

        public override int GetHashCode()
        {
            return (_hash != null ? _hash.GetHashCode() : 0) * 397 ^ (int)_crc;
        }

        public static bool operator ==(AssetsDataId a, AssetsDataId b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(AssetsDataId a, AssetsDataId b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return _hash + "/" + _crc;
        }
    }
}
