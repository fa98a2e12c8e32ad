using System;
using Framework;
using UnityEngine;

namespace AssetSystem
{
    /// <summary>
    /// Loads an asset bundle from a local file; the task faults when the file isn't a bundle with that CRC.
    /// </summary>
    public class AssetBundleLoadTask : Task
    {
        private readonly string _path;
        private readonly AssetBundleCreateRequest _request;

        public AssetBundleLoadTask(string path, uint crc)
        {
            _path = path;
            _request = AssetBundle.LoadFromFileAsync(path, crc);
            OperationWatch.Start(_request, this, OnLoaded);
        }

        public AssetBundle AssetBundle
        {
            get { return _request.assetBundle; }
        }

        public float Progress
        {
            get { return _request.progress; }
        }

        private void OnLoaded()
        {
            if (_request.assetBundle == null)
            {
                Throw(new InvalidOperationException("Couldn't load asset bundle " + _path));
            }
            else
            {
                Finish(true);
            }
        }
    }
}
