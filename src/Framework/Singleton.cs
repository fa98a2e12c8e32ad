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
                if (!_instance && IsAutoCreated)
                {
                    // Managers and auto-created singletons make their own object on first use, whichever
                    // name the caller reaches them by.
                    var go = new GameObject(typeof(T).Name);
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<T>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// True while an instance exists and isn't destroyed.
        /// </summary>
        public static bool IsValid
        {
            get { return _instance || FindObjectOfType<T>() != null; }
        }

        private static bool IsAutoCreated
        {
            get
            {
                for (System.Type t = typeof(T).BaseType; t != null; t = t.BaseType)
                {
                    if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Manager<>) || t.GetGenericTypeDefinition() == typeof(AutoCreateSingleton<>)))
                    {
                        return true;
                    }
                }
                return false;
            }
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
