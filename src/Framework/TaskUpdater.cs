using System;
using System.Collections.Generic;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Calls Update on registered tasks once a frame, from a hidden object that lives across scenes, and drops each
    /// task once it is disposed. For objects that can't run coroutines of their own.
    /// </summary>
    public static class TaskUpdater
    {
        private static Updater _updater;

        public static void Register(IUpdatableTask task)
        {
            if (!_updater)
            {
                var go = new GameObject("TaskUpdater");
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                _updater = go.AddComponent<Updater>();
            }
            _updater.Tasks.Add(task);
        }

        private class Updater : MonoBehaviour
        {
            public readonly List<IUpdatableTask> Tasks = new List<IUpdatableTask>();

            private void Update()
            {
                // Tasks registered during this pass wait for the next frame.
                foreach (IUpdatableTask task in Tasks.ToArray())
                {
                    if (task.IsDisposed)
                    {
                        continue;
                    }
                    try
                    {
                        task.Update();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        Tasks.Remove(task);
                    }
                }
                Tasks.RemoveAll(t => t.IsDisposed);
            }
        }
    }
}
