using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Unity object manager that parents every instantiated object to a given game object. Destruction is forwarded
    /// to the default UnityEngine.Object class.
    /// </summary>
    public struct AutoParentObjectManager : IUnityObjectManager
    {
        /// <summary>
        /// The defined parent of any objects that are instantiated.
        /// </summary>
        GameObject _parent;

        /// <summary>
        /// The parent must be a live object, because every instantiate call reads its transform.
        /// </summary>
        public AutoParentObjectManager( GameObject parent ) {
            _parent = parent;
        }

        /// <summary>
        /// Clones the object original and returns the clone.
        /// </summary>
        /// <param name="original">An existing object that you want to make a copy of.</param>
        public Object Instantiate(Object original) {
            var result = Object.Instantiate( original );
            var go = GetGameObject(result);
            if ( go != null ) {
                // Setting transform.parent keeps the clone's world position, rotation and scale
                // rather than its local values.
                go.transform.parent = _parent.transform;
            }
            return result;
        }

        /// <summary>
        /// Clones the object original and returns the clone.
        /// </summary>
        /// <param name="original">An existing object that you want to make a copy of.</param>
        /// <param name="position">Position for the new object.</param>
        /// <param name="rotation">Orientation of the new object.</param>
        public Object Instantiate(Object original, Vector3 position, Quaternion rotation) {
            var result = Object.Instantiate(original, position, rotation);
            var go = GetGameObject(result);
            if ( go != null ) {
                // The clone is created at the given position and rotation first, and reparenting
                // afterwards keeps that world pose.
                go.transform.parent = _parent.transform;
            }
            return result;
        }

        /// <summary>
        /// Destroys the object obj after the given delay.
        /// </summary>
        /// <param name="obj">The object to destroy.</param>
        /// <param name="t">Amount time to delay destruction.</param>
        public void Destroy(Object obj, float t) {
            Object.Destroy(obj, t);
        }

        /// <summary>
        /// Destroys the object obj immediately. You are strongly recommended to use Destroy instead.
        /// </summary>
        /// <param name="obj">Object to be destroyed.</param>
        /// <param name="allowDestroyingAssets">Set to true to allow assets to be destroyed.</param>
        public void DestroyImmediate(Object obj, bool allowDestroyingAssets) {
            Object.DestroyImmediate(obj, allowDestroyingAssets);
        }

        // Get the GameObject of the passed parameter, or null if it has none.
        GameObject GetGameObject( Object obj ) {
            // Components are resolved to their game object so clones of either kind are parented;
            // other assets are left as they are.
            var go = obj as GameObject;
            if ( go != null ) {
                return go;
            }
            var comp = obj as Component;
            return comp != null ? comp.gameObject : null;
        }
    }
}
