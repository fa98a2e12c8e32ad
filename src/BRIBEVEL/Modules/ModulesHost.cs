/*
 * Provides one lazily created object that survives scene loads, for module coroutines, and turns
 * the engine's pause and quit messages into static events that static modules subscribe to.
 */
using System;
using UnityEngine;

namespace BRIBEVEL.Modules
{
    /// <summary>
    /// Hidden object that runs the modules' coroutines and passes on the app's pause and quit.
    /// </summary>
    public class ModulesHost : MonoBehaviour
    {
        private static ModulesHost _instance;

        public static event Action<bool> ApplicationPaused;
        public static event Action ApplicationQuitting;

        public static ModulesHost Instance
        {
            get
            {
                // Unity's == also treats a destroyed object as null, so a destroyed host is
                // replaced by a new one.
                if (_instance == null)
                {
                    var go = new GameObject("BRIBEVEL.Modules");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<ModulesHost>();
                }
                return _instance;
            }
        }

        private void OnApplicationPause(bool paused)
        {
            if (ApplicationPaused != null)
            {
                ApplicationPaused(paused);
            }
        }

        private void OnApplicationQuit()
        {
            if (ApplicationQuitting != null)
            {
                ApplicationQuitting();
            }
        }
    }
}
