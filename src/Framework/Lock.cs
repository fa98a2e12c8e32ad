using System;
using System.Collections.Generic;

namespace Framework
{
    /// <summary>
    /// An asynchronous mutex for coroutines: <c>using (Lock.Task wait = lock.GetWaitTask()) { yield return wait; ... }</c>.
    /// Wait tasks get the lock one at a time, in the order they were asked for; disposing the one that holds it hands
    /// it to the next. Disposing the lock cancels every wait task that doesn't hold it yet.
    /// </summary>
    public class Lock : IDisposable
    {
        public class Task : Framework.Task
        {
            private Lock _owner;

            internal Task(Lock owner)
            {
                _owner = owner;
            }

            internal void Acquire()
            {
                Finish(true);
            }

            internal void Cancel()
            {
                Finish(false);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && _owner != null)
                {
                    _owner.Release(this);
                    _owner = null;
                }
                base.Dispose(disposing);
            }
        }

        private readonly LinkedList<Task> _waiting = new LinkedList<Task>();
        private Task _holder;
        private bool _disposed;

        public Task GetWaitTask()
        {
            var task = new Task(this);
            if (_disposed)
            {
                task.Cancel();
            }
            else if (_holder == null)
            {
                _holder = task;
                task.Acquire();
            }
            else
            {
                _waiting.AddLast(task);
            }
            return task;
        }

        private void Release(Task task)
        {
            if (_holder != task)
            {
                _waiting.Remove(task);
                return;
            }
            _holder = null;
            if (_waiting.Count > 0)
            {
                _holder = _waiting.First.Value;
                _waiting.RemoveFirst();
                _holder.Acquire();
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _holder = null;
            var waiting = new List<Task>(_waiting);
            _waiting.Clear();
            foreach (Task task in waiting)
            {
                task.Cancel();
            }
        }
    }
}
