using UnityEngine;

namespace AssetSystem
{
    /// <summary>
    /// Loads an asset out of a loaded asset bundle. The asset is the request's main asset unless a subclass picks
    /// another one of AllAssets (the asset with its sub-assets).
    /// </summary>
    public abstract class AssetBundleLoadAssetTask : AssetLoadTask
    {
        private readonly AssetBundleRequest _request;

        protected AssetBundleLoadAssetTask(AssetBundleRequest request)
        {
            _request = request;
            OperationWatch.Start(_request, this, OnLoaded);
        }

        protected Object[] AllAssets
        {
            get { return _request.allAssets; }
        }

        protected override Object GetAsset()
        {
            return _request.asset;
        }
    }

    public abstract class AssetBundleLoadAssetTask<T> : AssetLoadTask<T> where T : Object
    {
        private readonly AssetBundleRequest _request;

        protected AssetBundleLoadAssetTask(AssetBundleRequest request)
        {
            _request = request;
            OperationWatch.Start(_request, this, OnLoaded);
        }

        protected Object[] AllAssets
        {
            get { return _request.allAssets; }
        }

        public override T Asset
        {
            get { return _request.asset as T; }
        }
    }
}
