using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Static access to the one instance of a behaviour in the scene: the instance that registered in Awake, or else
    /// the first active one found. As a base class, Awake registers the instance and OnDestroy forgets it.
    /// </summary>
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _instance;

        /// <summary>
        /// The instance, or null when there is none (or it was destroyed).
        /// </summary>
        public static T Instance
        {
            get
            {
                if (!_instance)
                {
                    _instance = FindObjectOfType<T>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// True while an instance exists and isn't destroyed.
        /// </summary>
        public static bool IsValid
        {
            get { return Instance != null; }
        }

        protected static void Register(T instance)
        {
            _instance = instance;
        }

        /// <summary>
        /// The first instance to awake stays the instance; a later one is reported and not registered.
        /// </summary>
        protected virtual void Awake()
        {
            if (_instance && !ReferenceEquals(_instance, this))
            {
                Debug.LogWarning("Another instance of " + typeof(T).Name + " already exists", this);
                return;
            }
            _instance = (T)(object)this;
        }

        protected virtual void OnDestroy()
        {
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }
        }
    }
}
