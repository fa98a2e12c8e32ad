using System;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// A task over a WWW request: it finishes when the request is done, faulted with a WWWException when the request
    /// failed. Disposing the task disposes the request.
    /// </summary>
    public class WWWTask : Task, IUpdatableTask
    {
        private WWW _www;

        public WWWTask(string url)
        {
            _www = new WWW(url);
            TaskUpdater.Register(this);
        }

        public string Text
        {
            get { return _www != null ? _www.text : null; }
        }

        void IUpdatableTask.Update()
        {
            if (_www == null || !_www.isDone)
            {
                return;
            }
            if (!string.IsNullOrEmpty(_www.error))
            {
                Throw(new WWWException(_www.error));
            }
            else
            {
                Finish(true);
            }
        }

        bool IUpdatableTask.IsDisposed
        {
            get { return IsFinished; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _www != null)
            {
                _www.Dispose();
                _www = null;
            }
            base.Dispose(disposing);
        }
    }
}
