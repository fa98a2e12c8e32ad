using Framework;

namespace AssetSystem
{
    /// <summary>
    /// Loads an asset; the task faults when there is no such asset.
    /// </summary>
    public abstract class AssetLoadTask : Task
    {
        public UnityEngine.Object Asset
        {
            get { return GetAsset(); }
        }

        protected abstract UnityEngine.Object GetAsset();

        /// <summary>
        /// Finishes the task once the load is done.
        /// </summary>
        protected void OnLoaded()
        {
            if (GetAsset() == null)
            {
                Throw(new System.InvalidOperationException("Asset not found"));
            }
            else
            {
                Finish(true);
            }
        }
    }

    /// <summary>
    /// Loads an asset of type T.
    /// </summary>
    public abstract class AssetLoadTask<T> : AssetLoadTask where T : UnityEngine.Object
    {
        public new abstract T Asset { get; }

        protected sealed override UnityEngine.Object GetAsset()
        {
            return Asset;
        }
    }
}
