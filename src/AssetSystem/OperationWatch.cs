using System;
using Framework;
using UnityEngine;

namespace AssetSystem
{
    /// <summary>
    /// Calls back once an engine operation is done, polled once a frame; it stops polling when its task is finished
    /// (e.g. cancelled) first.
    /// </summary>
    internal class OperationWatch : IUpdatableTask
    {
        private readonly AsyncOperation _operation;
        private readonly Task _task;
        private readonly Action _done;

        private OperationWatch(AsyncOperation operation, Task task, Action done)
        {
            _operation = operation;
            _task = task;
            _done = done;
        }

        public static void Start(AsyncOperation operation, Task task, Action done)
        {
            TaskUpdater.Register(new OperationWatch(operation, task, done));
        }

        public void Update()
        {
            if (_operation.isDone)
            {
                _done();
            }
        }

        public bool IsDisposed
        {
            get { return _task.IsFinished; }
        }
    }
}
