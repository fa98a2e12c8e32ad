using System;
using UnityEngine;

namespace AssetSystem
{
    /// <summary>
    /// Identifies an asset by the guid of its file and its file id inside that file, whether it ships in the build
    /// or in an asset bundle. Ids are equal when guid and file id are, whatever their typed subclass.
    /// </summary>
    [Serializable]
    public class AssetId : IEquatable<AssetId>
    {
        [SerializeField]
        private string _guid;

        [SerializeField]
        private long _fileId;

        public AssetId()
        {
        }

        public AssetId(string guid, long fileId)
        {
            _guid = guid;
            _fileId = fileId;
        }

        public bool Equals(AssetId other)
        {
            return !ReferenceEquals(other, null) && _guid == other._guid && _fileId == other._fileId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AssetId);
        }

        public override int GetHashCode()
        {
            return (_guid != null ? _guid.GetHashCode() : 0) * 397 ^ _fileId.GetHashCode();
        }

        public override string ToString()
        {
            return _guid + ":" + _fileId;
        }
    }

    /// <summary>
    /// The id of an asset of type T.
    /// </summary>
    [Serializable]
    public class AssetId<T> : AssetId where T : UnityEngine.Object
    {
        public AssetId()
        {
        }

        public AssetId(string guid, long fileId) : base(guid, fileId)
        {
        }
    }

    /// <summary>
    /// The id of a prefab.
    /// </summary>
    [Serializable]
    public class GameObjectId : AssetId<GameObject>
    {
        public GameObjectId()
        {
        }

        public GameObjectId(string guid, long fileId) : base(guid, fileId)
        {
        }
    }
}
