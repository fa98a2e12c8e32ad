using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Creates and destroys Unity objects on behalf of its users, so that a manager can decide where clones go.
    /// </summary>
    public interface IUnityObjectManager
    {
        Object Instantiate(Object original);

        Object Instantiate(Object original, Vector3 position, Quaternion rotation);

        void Destroy(Object obj, float t);

        void DestroyImmediate(Object obj, bool allowDestroyingAssets);
    }
}
