using System;
using UnityEngine;
using UnityEngine.Networking;

namespace Framework
{
    /// <summary>
    /// A task over a UnityWebRequest: Send starts the request, and the task finishes when it is done, faulted with a
    /// UnityWebRequestException on a network or HTTP error. Disposing the task disposes the request.
    /// </summary>
    public class UnityWebRequestTask : Task, IUpdatableTask
    {
        private UnityWebRequest _request;
        private bool _isCached;

        public UnityWebRequestTask(UnityWebRequest request)
        {
            _request = request;
        }

        /// <summary>
        /// A request for an asset bundle through the engine's cache, keyed by the hash: a version already cached is
        /// not downloaded again.
        /// </summary>
        public static UnityWebRequestTask GetAssetBundle(string url, Hash128 hash, uint crc)
        {
            var task = new UnityWebRequestTask(UnityWebRequest.GetAssetBundle(url, hash, crc));
            task._isCached = Caching.IsVersionCached(url, hash);
            return task;
        }

        /// <summary>
        /// True when the request is answered from the cache rather than downloaded.
        /// </summary>
        public bool IsCached
        {
            get { return _isCached; }
        }

        public float Progress
        {
            get { return _request != null ? _request.downloadProgress : 0f; }
        }

        public DownloadHandler DownloadHandler
        {
            get { return _request != null ? _request.downloadHandler : null; }
        }

        public void Send()
        {
            _request.SendWebRequest();
            TaskUpdater.Register(this);
        }

        void IUpdatableTask.Update()
        {
            if (_request == null || !_request.isDone)
            {
                return;
            }
            if (_request.isNetworkError || _request.isHttpError)
            {
                Throw(new UnityWebRequestException(_request.error, _request.responseCode));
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
            if (disposing && _request != null)
            {
                _request.Dispose();
                _request = null;
            }
            base.Dispose(disposing);
        }
    }
}
