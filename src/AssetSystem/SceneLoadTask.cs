using System;
using Framework;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AssetSystem
{
    /// <summary>
    /// Loads a scene by name, alone or added to the loaded ones.
    /// </summary>
    public class SceneLoadTask : Task
    {
        public SceneLoadTask(string sceneName, LoadSceneMode loadMode)
        {
            AsyncOperation operation = SceneManager.LoadSceneAsync(sceneName, loadMode);
            if (operation == null)
            {
                Throw(new InvalidOperationException("Couldn't load scene " + sceneName));
                return;
            }
            OperationWatch.Start(operation, this, () => Finish(true));
        }
    }
}
