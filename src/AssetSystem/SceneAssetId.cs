using System;
using System.IO;

namespace AssetSystem
{
    /// <summary>
    /// The id of a scene, in the build or in an asset bundle.
    /// </summary>
    [Serializable]
    public class SceneAssetId : AssetId
    {
        public SceneAssetId()
        {
        }

        public SceneAssetId(string guid, long fileId) : base(guid, fileId)
        {
        }

        /// <summary>
        /// The name of a scene from its path: "Assets/Scenes/Menus.unity" gives "Menus".
        /// </summary>
        public static string GetSceneNameFromFullPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            return Path.GetFileNameWithoutExtension(path);
        }
    }
}
