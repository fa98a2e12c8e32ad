/*
 * Starts an asynchronous Resources load as soon as the task is built and gives the request to
 * OperationWatch, which polls it each frame and calls OnLoaded once it is done; the result is then
 * read from the request.
 */
using UnityEngine;

namespace AssetSystem
{
    /// <summary>
    /// Loads an asset that ships in the build through Resources.
    /// </summary>
    public class ResourceLoadTask : AssetLoadTask
    {
        private readonly ResourceRequest _request;

        public ResourceLoadTask(string path)
        {
            _request = Resources.LoadAsync(path);
            OperationWatch.Start(_request, this, OnLoaded);
        }

        protected override Object GetAsset()
        {
            return _request.asset;
        }
    }

    public class ResourceLoadTask<T> : AssetLoadTask<T> where T : Object
    {
        private readonly ResourceRequest _request;

        public ResourceLoadTask(string path)
        {
            _request = Resources.LoadAsync<T>(path);
            OperationWatch.Start(_request, this, OnLoaded);
        }

        public override T Asset
        {
            // The "as" cast gives null when nothing loaded or the object found is not a T.
            get { return _request.asset as T; }
        }
    }
}
