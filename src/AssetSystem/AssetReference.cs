using System;
using Framework;
using UnityEngine;

namespace AssetSystem
{
    /// <summary>
    /// An asset that code refers to by name (see Assets): LoadAsync makes its bundles available, and Get then
    /// loads the asset.
    /// </summary>
    public class AssetReference<T> where T : UnityEngine.Object
    {
        /// <summary>
        /// Keeps the bundles of the asset loaded while it is alive. IsSucceed is true once they are.
        /// </summary>
        public class LoadTask : Task, IUpdatableTask
        {
            private AssetManager.BundlesLoadTask _bundlesLoadTask;
            private Component _owner;

            internal LoadTask(AssetManager.BundlesLoadTask bundlesLoadTask)
            {
                _bundlesLoadTask = bundlesLoadTask;
                _bundlesLoadTask.OnFinished(t =>
                {
                    if (t.IsFaulted)
                    {
                        Throw(t.Exception);
                    }
                    else
                    {
                        Finish(true);
                    }
                });
            }

            public bool IsSucceed
            {
                get { return IsFinished && !IsFaulted; }
            }

            /// <summary>
            /// Disposes the task (and lets its bundles go) when the owner is destroyed.
            /// </summary>
            public LoadTask AddTo(Component owner)
            {
                _owner = owner;
                TaskUpdater.Register(this);
                return this;
            }

            void IUpdatableTask.Update()
            {
                if (!_owner)
                {
                    Dispose();
                }
            }

            bool IUpdatableTask.IsDisposed
            {
                get { return _bundlesLoadTask == null; }
            }

            protected override bool ShouldObserveException(Exception e)
            {
                // A missing bundle is an expected outcome, answered by IsSucceed.
                return false;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && _bundlesLoadTask != null)
                {
                    _bundlesLoadTask.Dispose();
                }
                _bundlesLoadTask = null;
                base.Dispose(disposing);
            }
        }

        private readonly AssetId<T> _id;

        public AssetReference(AssetId<T> id)
        {
            _id = id;
        }

        public AssetId<T> Id
        {
            get { return _id; }
        }

        public LoadTask LoadAsync()
        {
            return new LoadTask(AssetManager.LoadBundlesTask(_id));
        }

        /// <summary>
        /// The asset, or null while its bundles aren't loaded.
        /// </summary>
        public T Get()
        {
            using (AssetManager.BundlesLoadTask bundles = AssetManager.LoadBundlesTask(_id))
            {
                if (!bundles.IsFinished || bundles.IsFaulted)
                {
                    return null;
                }
                return bundles.LoadAsset(_id);
            }
        }
    }
}
