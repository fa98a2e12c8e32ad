using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// A task that runs a routine as a coroutine of its MonoBehaviour and finishes when the routine ends. An
    /// exception inside the routine, or inside a routine it yields, faults the task. Disposing the task, or
    /// deactivating or destroying the MonoBehaviour, stops the routine and cancels the task.
    /// </summary>
    public class CoroutineTask : Task, CoroutineTaskRunner.ITask
    {
        private readonly CoroutineTaskRunner _runner;

        public CoroutineTask(MonoBehaviour owner, IEnumerator routine)
        {
            _runner = new CoroutineTaskRunner(this, owner, routine);
        }

        internal void Start()
        {
            _runner.Start();
        }

        public override bool keepWaiting
        {
            get
            {
                _runner.CheckOwner();
                return base.keepWaiting;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !IsFinished)
            {
                _runner.Stop();
            }
            base.Dispose(disposing);
        }

        bool CoroutineTaskRunner.ITask.IsResult(object value)
        {
            return false;
        }

        void CoroutineTaskRunner.ITask.FinishWith(object value)
        {
        }

        void CoroutineTaskRunner.ITask.Finish(bool ranToCompletion)
        {
            Finish(ranToCompletion);
        }

        void CoroutineTaskRunner.ITask.Throw(Exception e)
        {
            Throw(e);
        }
    }

    /// <summary>
    /// A coroutine task with a result: the routine hands it back by yielding a value of type T, which ends the
    /// routine (e.g. <c>yield return NetWorkState.Success;</c>). A routine that ends without yielding one finishes
    /// with the default value.
    /// </summary>
    public class CoroutineTask<T> : Task<T>, CoroutineTaskRunner.ITask
    {
        private readonly CoroutineTaskRunner _runner;

        public CoroutineTask(MonoBehaviour owner, IEnumerator routine)
        {
            _runner = new CoroutineTaskRunner(this, owner, routine);
        }

        internal void Start()
        {
            _runner.Start();
        }

        public override bool keepWaiting
        {
            get
            {
                _runner.CheckOwner();
                return base.keepWaiting;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !IsFinished)
            {
                _runner.Stop();
            }
            base.Dispose(disposing);
        }

        bool CoroutineTaskRunner.ITask.IsResult(object value)
        {
            return value is T;
        }

        void CoroutineTaskRunner.ITask.FinishWith(object value)
        {
            SetResult((T)value);
        }

        void CoroutineTaskRunner.ITask.Finish(bool ranToCompletion)
        {
            if (ranToCompletion)
            {
                SetResult(default(T));
            }
            else
            {
                Finish(false);
            }
        }

        void CoroutineTaskRunner.ITask.Throw(Exception e)
        {
            Throw(e);
        }
    }

    /// <summary>
    /// Runs the routine of a coroutine task. Nested routines are run here rather than by the engine, so their
    /// exceptions reach the task; only values yielded by the outermost routine can be results.
    /// </summary>
    internal class CoroutineTaskRunner
    {
        internal interface ITask
        {
            bool IsFinished { get; }
            bool IsResult(object value);
            void FinishWith(object value);
            void Finish(bool ranToCompletion);
            void Throw(Exception e);
        }

        private readonly ITask _task;
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _routines = new Stack<IEnumerator>();
        private Coroutine _coroutine;
        private bool _started;

        public CoroutineTaskRunner(ITask task, MonoBehaviour owner, IEnumerator routine)
        {
            _task = task;
            _owner = owner;
            _routines.Push(routine);
        }

        public void Start()
        {
            if (!_owner || !_owner.gameObject.activeInHierarchy)
            {
                DisposeRoutines();
                _task.Throw(new InvalidOperationException("Can't start a task on an inactive or destroyed object"));
                return;
            }
            _started = true;
            _coroutine = _owner.StartCoroutine(Run());
        }

        /// <summary>
        /// The engine drops the coroutines of an inactive or destroyed object; the task is cancelled then.
        /// </summary>
        public void CheckOwner()
        {
            if (_started && !_task.IsFinished && (!_owner || !_owner.gameObject.activeInHierarchy))
            {
                Stop();
                _task.Finish(false);
            }
        }

        public void Stop()
        {
            if (_coroutine != null && _owner)
            {
                _owner.StopCoroutine(_coroutine);
            }
            _coroutine = null;
            DisposeRoutines();
        }

        private IEnumerator Run()
        {
            while (!_task.IsFinished)
            {
                object current;
                if (!Step(out current))
                {
                    yield break;
                }
                yield return current;
            }
        }

        /// <summary>
        /// Advances the routines until one yields something to wait for (true), or the task finishes (false). The
        /// routines are disposed before the task finishes, so their finally blocks (a released lock, a disposed
        /// request) have run when the waiters go on.
        /// </summary>
        private bool Step(out object current)
        {
            current = null;
            while (_routines.Count > 0)
            {
                IEnumerator top = _routines.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    DisposeRoutines();
                    _task.Throw(e);
                    return false;
                }
                if (_task.IsFinished)
                {
                    return false;
                }
                if (!moved)
                {
                    _routines.Pop();
                    DisposeRoutine(top);
                    continue;
                }

                object value = top.Current;
                if (_routines.Count == 1 && value != null && _task.IsResult(value))
                {
                    DisposeRoutines();
                    _task.FinishWith(value);
                    return false;
                }
                var nested = value as IEnumerator;
                if (nested != null && !(value is CustomYieldInstruction))
                {
                    _routines.Push(nested);
                    continue;
                }
                current = value;
                return true;
            }
            _task.Finish(true);
            return false;
        }

        private void DisposeRoutines()
        {
            while (_routines.Count > 0)
            {
                DisposeRoutine(_routines.Pop());
            }
        }

        private static void DisposeRoutine(IEnumerator routine)
        {
            var disposable = routine as IDisposable;
            if (disposable == null)
            {
                return;
            }
            try
            {
                disposable.Dispose();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
