using UnityEngine;

namespace Framework
{
    /// <summary>
    /// A singleton that creates itself on first use: with no instance, Instance makes a game object of the type's
    /// name that lives across scenes and adds the behaviour to it.
    /// </summary>
    public class AutoCreateSingleton<T> : Singleton<T> where T : MonoBehaviour
    {
        public static new T Instance
        {
            get
            {
                T instance = Singleton<T>.Instance;
                if (!instance)
                {
                    var go = new GameObject(typeof(T).Name);
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<T>();
                    Register(instance);
                }
                return instance;
            }
        }
    }
}
