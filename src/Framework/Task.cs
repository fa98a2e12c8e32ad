using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// An operation that finishes later, either with success or faulted with an exception. Yielding a task from a
    /// coroutine waits until it is finished. A fault that nobody looks at (IsFaulted, Exception, Rethrow) is logged
    /// when the task is disposed or collected, unless ShouldObserveException says it is an expected outcome.
    /// </summary>
    public abstract class Task : CustomYieldInstruction, IDisposable
    {
        private bool _finished;
        private bool _disposed;
        private bool _observed;
        private Exception _exception;
        private List<Action<Task>> _finishedActions;

        ~Task()
        {
            Dispose(false);
        }

        public bool IsFinished
        {
            get { return _finished; }
        }

        public bool IsFaulted
        {
            get
            {
                _observed = true;
                return _exception != null;
            }
        }

        public Exception Exception
        {
            get
            {
                _observed = true;
                return _exception;
            }
        }

        public override bool keepWaiting
        {
            get { return !IsFinished; }
        }

        /// <summary>
        /// Throws the exception of a faulted task, with its original stack trace. Does nothing otherwise.
        /// </summary>
        public void Rethrow()
        {
            _observed = true;
            if (_exception != null)
            {
                ExceptionDispatchInfo.Capture(_exception).Throw();
            }
        }

        /// <summary>
        /// Finishes the task. A task that did not run to completion was cancelled: it faults with an
        /// OperationCanceledException, which is never reported as unobserved.
        /// </summary>
        protected void Finish(bool ranToCompletion)
        {
            if (ranToCompletion)
            {
                SetFinished(null);
            }
            else
            {
                SetFinished(new OperationCanceledException("The task didn't run to completion"));
            }
        }

        protected void Throw(Exception e)
        {
            SetFinished(e ?? new ArgumentNullException("e"));
        }

        /// <summary>
        /// True when an unobserved fault with this exception should be reported. Subclasses return false for
        /// exceptions that are expected outcomes.
        /// </summary>
        protected virtual bool ShouldObserveException(Exception e)
        {
            return !(e is OperationCanceledException);
        }

        /// <summary>
        /// Runs the action once the task is finished; at once if it already is.
        /// </summary>
        internal void AddFinishedAction(Action<Task> action)
        {
            if (_finished)
            {
                action(this);
                return;
            }
            if (_finishedActions == null)
            {
                _finishedActions = new List<Action<Task>>();
            }
            _finishedActions.Add(action);
        }

        /// <summary>
        /// Only the first outcome counts. Called from another thread, the task finishes on the engine loop.
        /// </summary>
        private void SetFinished(Exception e)
        {
            if (!Engine.IsMainThread)
            {
                Engine.Post(() => SetFinished(e));
                return;
            }
            if (_finished)
            {
                return;
            }
            _exception = e;
            _finished = true;

            List<Action<Task>> actions = _finishedActions;
            _finishedActions = null;
            if (actions == null)
            {
                return;
            }
            foreach (Action<Task> action in actions)
            {
                try
                {
                    action(this);
                }
                catch (Exception actionException)
                {
                    Debug.LogException(actionException);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing a running task cancels it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            if (disposing && !_finished)
            {
                Finish(false);
            }

            Exception e = _exception;
            if (e != null && !_observed && ShouldObserveException(e))
            {
                string message = "Unobserved exception in " + GetType().Name + ": " + e;
                if (disposing)
                {
                    Debug.LogError(message);
                }
                else
                {
                    Engine.Post(() => Debug.LogError(message));
                }
            }
            _finishedActions = null;
        }
    }

    /// <summary>
    /// A task that finishes with a result (SetResult). Reading the result of a faulted task throws its exception.
    /// </summary>
    public abstract class Task<T> : Task
    {
        private T _result;

        public T Result
        {
            get
            {
                Rethrow();
                return _result;
            }
        }

        protected void SetResult(T result)
        {
            if (!Engine.IsMainThread)
            {
                Engine.Post(() => SetResult(result));
                return;
            }
            if (!IsFinished)
            {
                _result = result;
            }
            Finish(true);
        }
    }
}

/// <summary>
/// In the global namespace so that code without `using Framework;` can chain OnFinished too.
/// </summary>
public static class TaskExtensions
{
    /// <summary>
    /// Runs the action with the task once it is finished (at once if it already is) and returns the task, so
    /// calls can be chained.
    /// </summary>
    public static TTask OnFinished<TTask>(this TTask task, Action<TTask> action) where TTask : Framework.Task
    {
        task.AddFinishedAction(t => action((TTask)t));
        return task;
    }
}
