/*
 * Resolves asset ids to assets stored either in the build's Resources or in asset bundles, and
 * drives the loading, downloading and unloading of those bundles. Build assets are mapped in
 * Awake; loading an assets-data bundle in DoLoadAssetsData merges its bundle list into
 * _assetBundlesStates and its assets into _assetIdToPathMap. Callers ask for a BundlesLoadTask
 * covering a set of ids, which the manager tracks through weak references. Each Update frame
 * starts bundle loads for live tasks (at most MaxConnections network downloads at once), finishes
 * or faults those tasks, runs queued background downloads on a local network, and unloads unneeded
 * bundles after a scene change. Once a task has finished, its LoadAsset and LoadScene methods call
 * back into the manager to pull assets out of the loaded bundles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Framework;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace AssetSystem
{
    /// <summary>
    /// Singleton manager. Most public static members forward to
    /// Singleton&lt;AssetManager&gt;.Instance and return a neutral value (false, null, a faulted
    /// task or nothing) when no instance exists.
    /// </summary>
    public class AssetManager : Manager<AssetManager>
    {
        /// <summary>
        /// Handle given to callers for a set of asset ids. It finishes once every bundle those ids
        /// need, dependencies included, is loaded. Before then its bundle-backed load methods give
        /// null or do nothing, while Resources-backed assets load at any time.
        /// </summary>
        public abstract class BundlesLoadTask : Task
        {
            public abstract long DownloadedBytes { get; }

            public abstract long DownloadSize { get; }

            public abstract float Progress { get; }

            public abstract UnityEngine.Object LoadAsset(AssetId id);

            public abstract TAsset LoadAsset<TAsset>(AssetId<TAsset> id) where TAsset : UnityEngine.Object;

            public abstract AssetLoadTask LoadAssetTask(AssetId id);

            public abstract AssetLoadTask<TAsset> LoadAssetTask<TAsset>(AssetId<TAsset> id)
                where TAsset : UnityEngine.Object;

            public abstract void LoadScene(SceneAssetId id, LoadSceneMode mode = LoadSceneMode.Single);

            public abstract SceneLoadTask LoadSceneTask(SceneAssetId id, LoadSceneMode mode = LoadSceneMode.Single);

            protected BundlesLoadTask()
            {
            }
        }

        /// <summary>
        /// The manager's _loadTasks list refers to this only weakly, so it stays alive only while
        /// callers, or asset and scene tasks holding it as _owner, reference it.
        /// InitializeLoadBundleTask fills the size fields, and Update refreshes AvailableSize each
        /// frame.
        /// </summary>
        private class BundlesLoadTaskInternal : BundlesLoadTask
        {
            /// <summary>
            /// Set by Dispose. Update skips disposed tasks and RemoveDisposedBundlesLoadTasks drops
            /// them, even while the weak reference is still alive.
            /// </summary>
            private bool _disposed;

            private long _availableSize;

            private AssetId[] _assetIds;

            public BundlesLoadTaskInternal(AssetId[] assetIds)
            {
                _assetIds = assetIds;
            }

            public override long DownloadedBytes
            {
                // InitialAvailableSize is the snapshot taken when the task was initialized and
                // AvailableSize is the sum Update recomputes, so this counts bytes gained since
                // then.
                get { return AvailableSize - InitialAvailableSize; }
            }

            public override long DownloadSize
            {
                get { return TotalSize - InitialAvailableSize; }
            }

            /// <summary>
            /// Example: TotalSize 100, InitialAvailableSize 40 and AvailableSize 70 give
            /// DownloadedBytes 30 of a DownloadSize of 60, so Progress is 0.5. If everything was
            /// available at creation, DownloadSize is 0 and 1 is returned instead of dividing by
            /// zero.
            /// </summary>
            public override float Progress
            {
                get { return DownloadSize > 0L ? (float) DownloadedBytes / DownloadSize : 1f; }
            }

            public override UnityEngine.Object LoadAsset(AssetId id)
            {
                // Loading goes through the singleton and passes this task along, so the manager
                // can attach it to the results and keep it reachable for the length of the call.
                return Singleton<AssetManager>.Instance.LoadAsset<UnityEngine.Object>(this, id);
            }

            public override TAsset LoadAsset<TAsset>(AssetId<TAsset> id)
            {
                return Singleton<AssetManager>.Instance.LoadAsset<TAsset>(this, id);
            }

            public override AssetLoadTask LoadAssetTask(AssetId id)
            {
                return Singleton<AssetManager>.Instance.LoadAssetTask<UnityEngine.Object>(this, id);
            }

            public override AssetLoadTask<TAsset> LoadAssetTask<TAsset>(AssetId<TAsset> id)
            {
                // The cast through object relies on the manager's LoadAssetTask returning
                // AssetLoadTaskInternal<TAsset> or ResourceLoadTask<TAsset> whenever TAsset is not
                // UnityEngine.Object.
                return (AssetLoadTask<TAsset>) (object) Singleton<AssetManager>.Instance.LoadAssetTask<TAsset>(this, id);
            }

            public override void LoadScene(SceneAssetId id, LoadSceneMode mode = LoadSceneMode.Single)
            {
                Singleton<AssetManager>.Instance.LoadScene(this, id, mode);
            }

            public override SceneLoadTask LoadSceneTask(SceneAssetId id, LoadSceneMode mode = LoadSceneMode.Single)
            {
                return Singleton<AssetManager>.Instance.LoadSceneTask(this, id, mode);
            }

            public IEnumerable<AssetId> AssetIds
            {
                get { return _assetIds; }
            }

            /// <summary>
            /// Distinct bundle states needed by AssetIds, with dependencies before the bundles that
            /// need them. It is left unset on tasks created not ready and on tasks whose ids could
            /// not all be mapped at creation.
            /// </summary>
            public List<AssetBundleState> Bundles { get; set; }

            public long AvailableSize
            {
                get { return _availableSize; }
                set { _availableSize = value; }
            }

            public long InitialAvailableSize { get; set; }

            public long TotalSize { get; set; }

            /// <summary>
            /// Exposes the protected Finish of the Task base so the manager can complete the task
            /// from outside; ThrowInternal does the same for faulting.
            /// </summary>
            public void FinishInternal(bool ranToCompletion)
            {
                Finish(ranToCompletion);
            }

            public void ThrowInternal(Exception e)
            {
                Throw(e);
            }

            public bool IsDisposed
            {
                get { return _disposed; }
            }

            /// <summary>
            /// The flag turns repeated Dispose calls into no-ops, so base disposal runs once.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (_disposed)
                    return;

                _disposed = true;

                base.Dispose(disposing);
            }

            public override string ToString()
            {
                return string.Format("{0} [AssetIds=[{1}], Bundles=[{2}]]", typeof (BundlesLoadTaskInternal),
                    string.Join(", ", _assetIds.Select(id => id.ToString()).ToArray()),
                    string.Join(", ", Bundles.Select(b => b.Name).ToArray()));
            }
        }

        /// <summary>
        /// Runtime state for one bundle named in an AssetsData: its description from
        /// AssetBundleInfo plus the loaded AssetBundle and any load in progress.
        /// _assetBundlesStates holds one instance per bundle name, and a new hash for that name
        /// replaces the instance rather than changing it.
        /// </summary>
        private class AssetBundleState
        {
            private AssetsData.AssetBundleInfo _info;
            private Hash128 _hash128;
            private string _baseName;
            private string _variantName;
            private string _fileName;

            private AssetBundle _assetBundle;

            private AssetBundleAutoLoadTask _assetBundleLoadTask;

            public AssetBundleState(AssetsData.AssetBundleInfo info, bool isStreaming)
            {
                _info = info;
                IsStreaming = isStreaming;
                // The hash string is parsed once here, because IsCached, the web requests and the
                // comparisons in DoLoadAssetsData all use the parsed Hash128.
                _hash128 = Hash128.Parse(_info.Hash);
                _baseName = _info.BaseName;
                _variantName = _info.VariantName;
                _fileName = _info.FileName;
            }

            public string Name
            {
                get { return _info.Name; }
            }

            public Hash128 Hash
            {
                get { return _hash128; }
            }

            /// <summary>
            /// The raw string form, compared with the hashes in a newly loaded AssetsData to spot
            /// bundles whose content changed.
            /// </summary>
            public string OriginalHash
            {
                get { return _info.Hash; }
            }

            public uint Crc
            {
                get { return _info.Crc; }
            }

            public long Size
            {
                get { return _info.Size; }
            }

            public bool HasVariant
            {
                get { return _info.HasVariant; }
            }

            public bool IsScene
            {
                get { return _info.IsScene; }
            }

            public string BaseName
            {
                get { return _baseName; }
            }

            public string VariantName
            {
                get { return _variantName; }
            }

            public string FileName
            {
                get { return _fileName; }
            }

            /// <summary>
            /// Indexes into the manager's _assetBundlesStates. DoLoadAssetsData translates them
            /// from OriginalDependenciesIndexes, which index the AssetsData's own bundle list.
            /// </summary>
            public List<int> DependenciesIndexes { get; set; }

            public List<int> OriginalDependenciesIndexes
            {
                get { return _info.DependenciesIndexes; }
            }

            /// <summary>
            /// True when the build ships this exact name and hash under StreamingAssets, so
            /// GetAssetBundlePath reads it from there instead of from BaseUrl.
            /// </summary>
            public bool IsStreaming { get; private set; }

            public bool IsLocked { get; private set; }

            /// <summary>
            /// Realtime of the last failed background download, where 0 means no pending error.
            /// Update waits BackgroundDownloadErrorRetryWait seconds after a failure before it
            /// tries that bundle again in the background.
            /// </summary>
            public float LastBackgroundErrorTime { get; set; }

            /// <summary>
            /// Asks Unity's cache about this file name at this exact hash, so an older cached hash
            /// of the same file counts as not cached.
            /// </summary>
            public bool IsCached
            {
                get { return Caching.IsVersionCached(FileName, Hash); }
            }

            public bool IsLoaded
            {
                get { return _assetBundle != null; }
            }

            public bool IsDownloading
            {
                // Only network transfers count here, and UpdateNumberOfConnections counts these
                // states against MaxConnections.
                get { return _assetBundleLoadTask != null && _assetBundleLoadTask.IsDownloading; }
            }

            public AssetBundle AssetBundle
            {
                get { return _assetBundle; }
                set { _assetBundle = value; }
            }

            public AssetBundleAutoLoadTask AssetBundleLoadTask
            {
                get { return _assetBundleLoadTask; }
                set { _assetBundleLoadTask = value; }
            }

            /// <summary>
            /// Disposing the auto load task also disposes its web request or file load. Afterwards
            /// the state reports neither a load in progress nor a download.
            /// </summary>
            public void CancelDownload()
            {
                if (_assetBundleLoadTask != null)
                {
                    _assetBundleLoadTask.Dispose();
                    _assetBundleLoadTask = null;
                }
            }

            /// <summary>
            /// With the default false, AssetBundle.Unload releases the bundle but leaves objects
            /// already loaded from it in memory.
            /// </summary>
            public void Unload(bool unloadAllLoadedObjects = false)
            {
                CancelDownload();
                // Unity's overloaded bool conversion also treats an already destroyed bundle as
                // absent.
                if (_assetBundle) _assetBundle.Unload(unloadAllLoadedObjects);
                _assetBundle = null;
            }

            public bool IsAvailable
            {
                // Available means usable without a network transfer: already loaded, shipped in
                // StreamingAssets, or present in Unity's cache.
                get { return IsLoaded || IsStreaming || IsCached; }
            }

            /// <summary>
            /// Byte count used for progress: the full Size once available, a proportional share
            /// while a load is running, else 0. A 2,000,000-byte bundle at load progress 0.25 gives
            /// 500,000.
            /// </summary>
            public long AvailableSize
            {
                get
                {
                    if (IsAvailable)
                        return Size;

                    if (_assetBundleLoadTask != null)
                        return (long) (_assetBundleLoadTask.Progress * Size);

                    return 0;
                }
            }
        }

        /// <summary>
        /// Loads one bundle by the route its path needs: a UnityWebRequest with hash and CRC for
        /// URLs, or a direct file load otherwise. It finishes or faults when that inner operation
        /// does.
        /// </summary>
        private class AssetBundleAutoLoadTask : Task
        {
            private UnityWebRequestTask _webRequestTask;
            private AssetBundleLoadTask _loadTask;

            private string _path;

            public AssetBundleAutoLoadTask(string path, Hash128 hash, uint crc)
            {
                _path = path;

                if (IsPathDownloadable(_path))
                {
                    _webRequestTask = UnityWebRequestTask.GetAssetBundle(_path, hash, crc);

                    _webRequestTask.OnFinished<UnityWebRequestTask>(t =>
                    {
                        if (!t.IsFaulted)
                        {
                            Finish(true);
                        }
                        else
                        {
                            Throw(t.Exception);
                        }
                    });
                    // The completion callback is attached before the request is sent, so the
                    // finish is not missed.
                    _webRequestTask.Send();
                }
                else
                {
                    _loadTask = new AssetBundleLoadTask(_path, crc);
                    _loadTask.OnFinished<AssetBundleLoadTask>(t =>
                    {
                        if (!t.IsFaulted)
                        {
                            Finish(true);
                        }
                        else
                        {
                            Throw(t.Exception);
                        }
                    });
                }
            }

            /// <summary>
            /// Null while faulted. On the web route the bundle comes from the
            /// DownloadHandlerAssetBundle attached to the request.
            /// </summary>
            public AssetBundle AssetBundle
            {
                get
                {
                    if (_webRequestTask != null)
                    {
                        if (_webRequestTask.IsFaulted)
                            return null;

                        return ((DownloadHandlerAssetBundle) _webRequestTask.DownloadHandler).assetBundle;
                    }

                    if (_loadTask != null)
                    {
                        if (_loadTask.IsFaulted)
                            return null;

                        return _loadTask.AssetBundle;
                    }

                    return null;
                }
            }

            public float Progress
            {
                get
                {
                    if (_webRequestTask != null)
                    {
                        if (_webRequestTask.IsFaulted)
                            return 0f;

                        return _webRequestTask.Progress;
                    }

                    if (_loadTask != null)
                    {
                        if (_loadTask.IsFaulted)
                            return 0f;

                        return _loadTask.Progress;
                    }

                    return 0f;
                }
            }

            /// <summary>
            /// File loads never count. A web request counts only when its content was not already
            /// cached, so cache hits take no connection slot.
            /// </summary>
            public bool IsDownloading
            {
                get
                {
                    if (_loadTask != null) return false;

                    return _webRequestTask != null && !_webRequestTask.IsCached;
                }
            }

            /// <summary>
            /// Predicts whether loading this path would use the network: only URL paths that are
            /// not cached at the given version or hash do.
            /// </summary>
            public static bool WillNeedDownload(string path, int version)
            {
                if (IsPathDownloadable(path))
                    return !Caching.IsVersionCached(path, version);
                return false;
            }

            public static bool WillNeedDownload(string path, Hash128 hash)
            {
                if (IsPathDownloadable(path))
                    return !Caching.IsVersionCached(path, hash);
                return false;
            }

            /// <summary>
            /// Web request and Unity load errors are excluded from observation; other exception
            /// types defer to the base class rule.
            /// </summary>
            protected override bool ShouldObserveException(Exception e)
            {
                if (e is WWWException || e is UnityWebRequestException || e is UnityException)
                {
                    return false;
                }

                return base.ShouldObserveException(e);
            }

            /// <summary>
            /// Inner tasks are released only on explicit disposal. Nulling the fields makes
            /// AssetBundle, Progress and IsDownloading fall back to null, 0 and false.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    if (_webRequestTask != null)
                    {
                        _webRequestTask.Dispose();
                        _webRequestTask = null;
                    }

                    if (_loadTask != null)
                    {
                        _loadTask.Dispose();
                        _loadTask = null;
                    }
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Where an asset id resolves to: the owning bundle state, or null for an asset loaded from
        /// Resources, plus the asset name and the position of the requested object among its
        /// sub-assets.
        /// </summary>
        private class AssetPath
        {
            public readonly AssetBundleState AssetBundleState;
            public readonly string AssetName;
            /// <summary>
            /// Position of the id's file id in the asset's FileIds list. Index 0 selects the main
            /// asset, and higher values are matched by position in EnumSubAssets order.
            /// </summary>
            public readonly int FileIdIndex;

            public AssetPath(AssetBundleState assetBundleState, string assetName, int fileIdIndex)
            {
                AssetBundleState = assetBundleState;
                AssetName = assetName;
                FileIdIndex = fileIdIndex;
            }

            public override string ToString()
            {
                return string.Format("{0} [AssetBundleState={1}, AssetName={2}, FileIdIndex={3}]", typeof (AssetPath),
                    AssetBundleState.Name, AssetName, FileIdIndex);
            }
        }

        /// <summary>
        /// Asynchronous bundle asset load that picks its result from all loaded objects by
        /// _fileIdIndex, so index 0 takes the first object. Holding _owner keeps the bundles task
        /// reachable while this task is, so Update keeps counting its bundles as in use.
        /// </summary>
        private class AssetLoadTaskInternal : AssetBundleLoadAssetTask
        {
            private BundlesLoadTaskInternal _owner;
            private int _fileIdIndex;

            public AssetLoadTaskInternal(BundlesLoadTaskInternal owner, AssetBundleRequest request, int fileIdIndex) : base(
                request)
            {
                _owner = owner;
                _fileIdIndex = fileIdIndex;
            }

            protected override UnityEngine.Object GetAsset()
            {
                return GetSubAssetByFileIdIndex(AllAssets, _fileIdIndex);
            }
        }

        /// <summary>
        /// Typed variant. Asset is null when the object at _fileIdIndex is not a TAsset.
        /// </summary>
        private class AssetLoadTaskInternal<TAsset> : AssetBundleLoadAssetTask<TAsset> where TAsset : UnityEngine.Object
        {
            private BundlesLoadTaskInternal _owner;
            private int _fileIdIndex;

            public AssetLoadTaskInternal(BundlesLoadTaskInternal owner, AssetBundleRequest request, int fileIdIndex) : base(
                request)
            {
                _owner = owner;
                _fileIdIndex = fileIdIndex;
            }

            public override TAsset Asset
            {
                get { return GetSubAssetByFileIdIndex(AllAssets, _fileIdIndex) as TAsset; }
            }
        }

        /// <summary>
        /// Scene load from a bundle. Holding _owner keeps the bundles task, and through it its
        /// bundles, counted as in use while the scene loads.
        /// </summary>
        private class SceneLoadTaskInternal : SceneLoadTask
        {
            private BundlesLoadTaskInternal _owner;

            public SceneLoadTaskInternal(BundlesLoadTaskInternal owner, string sceneName, LoadSceneMode loadMode) : base(
                sceneName, loadMode)
            {
                _owner = owner;
            }
        }

        /// <summary>
        /// Limit on simultaneous network bundle downloads counted in _numberOfConnections. When it
        /// is reached, foreground loads that need the network wait and may cancel background
        /// downloads.
        /// </summary>
        private const int MaxConnections = 2;
        /// <summary>
        /// Seconds between reachability queries.
        /// </summary>
        private const float InternetReachabilityCheckTime = 5f;
        /// <summary>
        /// A path that contains this is treated as a URL.
        /// </summary>
        private const string UrlSchemePart = "://";
        /// <summary>
        /// 4 MiB (4 × 1024 × 1024) added on top of the scaled cacheable size when Unity's cache
        /// limit is set.
        /// </summary>
        private const long MinimumCacheSize = 4194304L;
        /// <summary>
        /// Cache limit = cacheable bytes × 1.5 + MinimumCacheSize; for example 10,000,000 cacheable
        /// bytes give 19,194,304.
        /// </summary>
        private const double CacheSizeFactor = 1.5;
        /// <summary>
        /// Seconds a failed background download waits before it is retried.
        /// </summary>
        private const float BackgroundDownloadErrorRetryWait = 60f;

        /// <summary>
        /// Serialized URL that non-streaming bundles are fetched from, joined with each bundle's
        /// file name.
        /// </summary>
        [SerializeField] private string _productionBaseUrl;

        /// <summary>
        /// Ids of merged assets data, most recent on top. While it is empty, Update does only
        /// cleanup.
        /// </summary>
        private Stack<AssetsDataId> _assetsDataIds;
        private Dictionary<AssetsDataId, AssetsData> _assetsDataIdMap;

        private BuildAssetsData _buildAssetsData;

        /// <summary>
        /// Every known bundle. DependenciesIndexes point into this list, so entries are only
        /// appended or replaced in place, and the list is cleared only in OnDestroy.
        /// </summary>
        private List<AssetBundleState> _assetBundlesStates;
        /// <summary>
        /// Scratch set reused by Distinct.
        /// </summary>
        private HashSet<AssetBundleState> _assetBundleStatesCollector;

        /// <summary>
        /// Bundles needed by live load tasks. It is rebuilt each Update and keeps those bundles
        /// from being cancelled or unloaded.
        /// </summary>
        private HashSet<AssetBundleState> _loadTasksAssetBundlesStates;
        /// <summary>
        /// Maps each known asset id to its location. Build assets are mapped first, and assets from
        /// each loaded AssetsData overwrite entries with the same id.
        /// </summary>
        private Dictionary<AssetId, AssetPath> _assetIdToPathMap;

        /// <summary>
        /// Weak references, so a request the caller drops can be collected; Update prunes dead and
        /// disposed entries.
        /// </summary>
        private List<WeakReference> _loadTasks;

        /// <summary>
        /// Ids queued for background download and, below, the bundles they need that are
        /// unavailable or loading, in queue order. Earlier entries start first and later ones are
        /// cancelled first.
        /// </summary>
        private OrderedSet<AssetId> _backgroundDownloadAssetIds;
        private OrderedSet<AssetBundleState> _backgroundDownloadAssetBundlesStates;

        private bool _allowBackgroundDownloads = true;
        /// <summary>
        /// Set by a scene change. The next Update unloads every bundle not needed by a live task or
        /// by the background queue.
        /// </summary>
        private bool _unloadUnusedAssetBundlesPending;

        /// <summary>
        /// Cached result of Application.internetReachability. The initial -9999 for the check time
        /// forces a query on the first read.
        /// </summary>
        private NetworkReachability _internetReachability;
        private float _lastInternetReachabilityCheckTime = -9999f;

        private int _numberOfConnections;

        /// <summary>
        /// Total size of bundles that pass through Unity's cache, used to size
        /// Caching.maximumAvailableDiskSpace.
        /// </summary>
        private long _totalCacheableSize;

        /// <summary>
        /// Set on application quit so OnDestroy skips its teardown.
        /// </summary>
        private bool _quitting;

        /// <summary>
        /// Coroutine task of the assets data load that is running or last ran.
        /// </summary>
        private Task _assetsDataLoadTask;

        public AssetManager()
        {
        }

        public static IEnumerable<AssetsDataId> AssetsDataIds
        {
            get { return Singleton<AssetManager>.Instance.AssetsDataIdsInternal; }
        }

        public static Task LoadAssetsDataTask(AssetsDataId id)
        {
            return Singleton<AssetManager>.Instance.LoadAssetsDataTaskInternal(id);
        }

        /// <summary>
        /// Without a manager the returned task is already faulted with "Not ready". Otherwise the
        /// task is tracked and loaded over the following Update calls, or already finished if every
        /// needed bundle is loaded.
        /// </summary>
        public static BundlesLoadTask LoadBundlesTask(params AssetId[] assetIds)
        {
            if (!Singleton<AssetManager>.Instance)
            {
                return CreateNotReadyTask(assetIds);
            }
            return Singleton<AssetManager>.Instance.AddBundlesLoadTask(assetIds);
        }

        public static BundlesLoadTask LoadBundlesTask(IEnumerable<AssetId> assetIds)
        {
            if (!Singleton<AssetManager>.Instance)
            {
                return CreateNotReadyTask(assetIds.ToArray());
            }
            return Singleton<AssetManager>.Instance.AddBundlesLoadTask(assetIds.ToArray());
        }

        public static bool AreAssetIdsLoaded(IEnumerable<AssetId> assetIds)
        {
            if (!Singleton<AssetManager>.Instance)
            {
                return false;
            }
            return Singleton<AssetManager>.Instance.AreAssetIdsLoadedInternal(assetIds);
        }

        public static bool AreAssetIdsLoaded(params AssetId[] assetIds)
        {
            if (!Singleton<AssetManager>.Instance)
            {
                return false;
            }
            return Singleton<AssetManager>.Instance.AreAssetIdsLoadedInternal(assetIds);
        }

        public static bool AreAssetIdsAvailable(IEnumerable<AssetId> assetIds)
        {
            if (!Singleton<AssetManager>.Instance)
            {
                return false;
            }
            return Singleton<AssetManager>.Instance.AreAssetIdsAvailableInternal(assetIds);
        }

        public static bool AreAssetIdsAvailable(params AssetId[] assetIds)
        {
            if (!Singleton<AssetManager>.Instance)
            {
                return false;
            }
            return Singleton<AssetManager>.Instance.AreAssetIdsAvailableInternal(assetIds);
        }

        /// <summary>
        /// Reads false and ignores writes while no manager exists.
        /// </summary>
        public static bool AllowBackgroundDownloads
        {
            get
            {
                if (!Singleton<AssetManager>.Instance)
                {
                    return false;
                }
                return Singleton<AssetManager>.Instance.AllowBackgroundDownloadsInternal;
            }
            set
            {
                if (!Singleton<AssetManager>.Instance)
                {
                    return;
                }
                Singleton<AssetManager>.Instance.AllowBackgroundDownloadsInternal = value;
            }
        }

        /// <summary>
        /// Queued ids stay queued; only OnDestroy clears them.
        /// </summary>
        public static void QueueBackgroundDownload(IEnumerable<AssetId> assetIds)
        {
            if (!Singleton<AssetManager>.Instance)
            {
                return;
            }
            Singleton<AssetManager>.Instance.QueueBackgroundDownloadInternal(assetIds);
        }

        public static void QueueBackgroundDownload(params AssetId[] assetIds)
        {
            if (!Singleton<AssetManager>.Instance)
            {
                return;
            }
            Singleton<AssetManager>.Instance.QueueBackgroundDownloadInternal(assetIds);
        }

        /// <summary>
        ///   <para>Returns the asset's path within the project</para>
        /// </summary>
        /// <param name="id">Asset object whose name refers.</param>
        public static string GetAssetName(AssetId id)
        {
            // Null when there is no manager or the id is not mapped.
            if (!Singleton<AssetManager>.Instance)
            {
                return null;
            }
            return Singleton<AssetManager>.Instance.GetAssetNameInternal(id);
        }

        public static bool IsLoadingAssetsData
        {
            get { return Singleton<AssetManager>.Instance.IsLoadingAssetsDataInternal; }
        }

        /// <summary>
        /// Removing a handler checks IsValid, so listeners can unsubscribe while the singleton is
        /// going away, but adding one needs a live instance.
        /// </summary>
        public static event Action<AssetsDataId> AssetsDataLoaded
        {
            add { Singleton<AssetManager>.Instance.AssetsDataLoadedInternal += value; }
            remove
            {
                if (Singleton<AssetManager>.IsValid)
                    Singleton<AssetManager>.Instance.AssetsDataLoadedInternal -= value;
            }
        }

        public static event Action<AssetsDataId, string> AssetsDataLoadError
        {
            add { Singleton<AssetManager>.Instance.AssetsDataLoadErrorInternal += value; }
            remove
            {
                if (Singleton<AssetManager>.IsValid)
                    Singleton<AssetManager>.Instance.AssetsDataLoadErrorInternal -= value;
            }
        }

        /// <summary>
        /// Arguments are the bundle name and whether the bundle came over the network rather than
        /// from the cache or a file.
        /// </summary>
        public static event Action<string, bool> AssetBundleLoaded
        {
            add { Singleton<AssetManager>.Instance.AssetBundleLoadInternal += value; }
            remove
            {
                if (Singleton<AssetManager>.IsValid)
                    Singleton<AssetManager>.Instance.AssetBundleLoadInternal -= value;
            }
        }

        /// <summary>
        /// Arguments are the bundle name, the error message and the same network flag.
        /// </summary>
        public static event Action<string, string, bool> AssetBundleDownloadError
        {
            add { Singleton<AssetManager>.Instance.AssetBundleLoadErrorInternal += value; }
            remove
            {
                if (Singleton<AssetManager>.IsValid)
                    Singleton<AssetManager>.Instance.AssetBundleLoadErrorInternal -= value;
            }
        }

        private string BaseUrl
        {
            get { return _productionBaseUrl; }
        }

        private bool AllowBackgroundDownloadsInternal
        {
            get { return _allowBackgroundDownloads; }
            set { _allowBackgroundDownloads = value; }
        }

        /// <summary>
        /// Re-queries Unity at most once every 5 realtime seconds and otherwise returns the cached
        /// value.
        /// </summary>
        private NetworkReachability InternetReachability
        {
            get
            {
                float realtimeSinceStartup = Time.realtimeSinceStartup;
                if (realtimeSinceStartup - _lastInternetReachabilityCheckTime > 5f)
                {
                    _lastInternetReachabilityCheckTime = realtimeSinceStartup;
                    _internetReachability = Application.internetReachability;
                }

                return _internetReachability;
            }
        }

        private IEnumerable<AssetsDataId> AssetsDataIdsInternal
        {
            get { return _assetsDataIds; }
        }

        private bool IsLoadingAssetsDataInternal
        {
            get { return _assetsDataLoadTask != null && !_assetsDataLoadTask.IsFinished; }
        }

        private event Action<AssetsDataId> AssetsDataLoadedInternal;

        private event Action<AssetsDataId, string> AssetsDataLoadErrorInternal;

        private event Action<string, bool> AssetBundleLoadInternal;

        private event Action<string, string, bool> AssetBundleLoadErrorInternal;

        /// <summary>
        /// Must run before the bundle's load task is disposed and cleared, because it reads
        /// IsDownloading from that task.
        /// </summary>
        private void ReportBundleLoaded(AssetBundleState bundleState)
        {
            if (AssetBundleLoadInternal != null)
                AssetBundleLoadInternal(bundleState.Name, bundleState.AssetBundleLoadTask.IsDownloading);
        }

        private void ReportBundleLoadError(AssetBundleState bundleState, Exception err)
        {
            if (AssetBundleLoadErrorInternal != null)
                AssetBundleLoadErrorInternal(bundleState.Name, err.Message, bundleState.AssetBundleLoadTask.IsDownloading);
        }

        /// <summary>
        /// Only one assets data load may run at a time. A second call gets an already faulted task
        /// instead of starting another coroutine.
        /// </summary>
        private Task LoadAssetsDataTaskInternal(AssetsDataId id)
        {
            if (IsLoadingAssetsDataInternal)
            {
                ActionTask task = new ActionTask();
                task.Throw(new InvalidOperationException("Another loading still in progress"));
                return task;
            }
            _assetsDataLoadTask = this.StartTask(DoLoadAssetsData(id));
            return _assetsDataLoadTask;
        }

        /// <summary>
        /// The collections must exist before MapAssetsFromBuild fills the id map. The scene hook
        /// feeds _unloadUnusedAssetBundlesPending.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            _assetBundleStatesCollector = new HashSet<AssetBundleState>();
            _backgroundDownloadAssetIds = new OrderedSet<AssetId>();
            _backgroundDownloadAssetBundlesStates = new OrderedSet<AssetBundleState>();
            _loadTasks = new List<WeakReference>();
            _loadTasksAssetBundlesStates = new HashSet<AssetBundleState>();
            _assetIdToPathMap = new Dictionary<AssetId, AssetPath>();
            _buildAssetsData = BuildAssetsData.LoadFromResources();

            _assetsDataIds = new Stack<AssetsDataId>();
            _assetsDataIdMap = new Dictionary<AssetsDataId, AssetsData>();

            _assetBundlesStates = new List<AssetBundleState>();

            _numberOfConnections = 0;
            _totalCacheableSize = 0L;

            MapAssetsFromBuild();

            SceneManager.activeSceneChanged += SceneChanged;
        }

        /// <summary>
        /// Maps build assets with a null bundle state, so later lookups load them through
        /// Resources. An asset with FileIds [a, b] maps (guid, a) to index 0 and (guid, b) to index
        /// 1.
        /// </summary>
        private void MapAssetsFromBuild()
        {
            if (_buildAssetsData == null)
            {
                return;
            }
            foreach (BuildAssetsData.AssetInfo assetInfo in _buildAssetsData.AssetsInfos)
            {
                for (int i = 0; i < assetInfo.FileIds.Count; i++)
                {
                    _assetIdToPathMap[new AssetId(assetInfo.Guid, assetInfo.FileIds[i])] = new AssetPath(null,
                        assetInfo.Name, i);
                }
            }
        }

        /// <summary>
        /// Any unmapped id makes the answer false. Resources assets contribute no bundles, so a set
        /// made only of them counts as loaded.
        /// </summary>
        private bool AreAssetIdsLoadedInternal(IEnumerable<AssetId> assetIds)
        {
            IEnumerable<AssetPath> assetPaths = GetAssetPathsFromAssetIds(assetIds);
            if (assetPaths.Any(p => p == null))
            {
                return false;
            }
            IEnumerable<AssetBundleState> assetBundlesStates = Distinct(GetAssetBundlesStatesFromAssetPaths(assetPaths));
            return assetBundlesStates.All(b => b.IsLoaded);
        }

        /// <summary>
        /// Same check as above but against IsAvailable, so cached or streaming bundles count even
        /// when they are not loaded.
        /// </summary>
        private bool AreAssetIdsAvailableInternal(IEnumerable<AssetId> assetIds)
        {
            IEnumerable<AssetPath> assetPaths = GetAssetPathsFromAssetIds(assetIds);
            if (assetPaths.Any(p => p == null))
            {
                return false;
            }
            IEnumerable<AssetBundleState> assetBundlesStates = Distinct(GetAssetBundlesStatesFromAssetPaths(assetPaths));
            return assetBundlesStates.All(b => b.IsAvailable);
        }

        private BundlesLoadTaskInternal CreateBundlesLoadTask(AssetId[] assetIds)
        {
            return InitializeLoadBundleTask(new BundlesLoadTaskInternal(assetIds));
        }

        /// <summary>
        /// Also rerun on unfinished tasks when a new AssetsData replaces one of their bundles, so
        /// bundles and sizes are recomputed from the current states.
        /// </summary>
        private BundlesLoadTaskInternal InitializeLoadBundleTask(BundlesLoadTaskInternal loadTask)
        {
            IEnumerable<AssetPath> assetPaths = GetAssetPathsFromAssetIds(loadTask.AssetIds);
            if (assetPaths.Any(p => p == null))
            {
                loadTask.ThrowInternal(new ArgumentException("Invalid Assets Ids"));
                return loadTask;
            }

            // ToList consumes the shared-collector Distinct before another Distinct can reset it,
            // and the list then serves the sums below.
            List<AssetBundleState> bundles = Distinct(GetAssetBundlesStatesFromAssetPaths(assetPaths)).ToList();

            // The InitialAvailableSize snapshot makes this task's progress start at 0 even when
            // some bundles were already cached.
            loadTask.AvailableSize = bundles.Sum(b => b.AvailableSize);
            loadTask.InitialAvailableSize = loadTask.AvailableSize;
            loadTask.TotalSize = bundles.Sum(b => b.Size);

            // A set whose bundles are all loaded finishes at once, and Update still visits the
            // task afterwards.
            if (bundles.All(b => b.IsLoaded))
            {
                loadTask.FinishInternal(true);
            }

            loadTask.Bundles = bundles;
            return loadTask;
        }

        private BundlesLoadTaskInternal AddBundlesLoadTask(AssetId[] assetIds)
        {
            BundlesLoadTaskInternal loadTask = CreateBundlesLoadTask(assetIds);
            // Only a weak reference is kept, so the caller's reference decides how long the task
            // lives.
            _loadTasks.Add(new WeakReference(loadTask));
            return loadTask;
        }

        private void QueueBackgroundDownloadInternal(IEnumerable<AssetId> assetIds)
        {
            _backgroundDownloadAssetIds.AddRange(assetIds);
            UpdateBackgroundDownloadAssetBundlesStates();
        }

        /// <summary>
        /// Rebuilds the bundle queue from every queued id, keeping bundles that are still
        /// unavailable or have a load running. Their retry timers are reset, so bundles that failed
        /// earlier may retry at once.
        /// </summary>
        private void UpdateBackgroundDownloadAssetBundlesStates()
        {
            _backgroundDownloadAssetBundlesStates.Clear();
            _backgroundDownloadAssetBundlesStates.AddRange(
                GetAssetBundlesStatesFromAssetIds(_backgroundDownloadAssetIds)
                    .Where(s => s.AssetBundleLoadTask != null || !s.IsAvailable));
            foreach (AssetBundleState state in _backgroundDownloadAssetBundlesStates)
            {
                state.LastBackgroundErrorTime = 0f;
            }
        }

        private static BundlesLoadTaskInternal CreateNotReadyTask(AssetId[] assetIds)
        {
            BundlesLoadTaskInternal task = new BundlesLoadTaskInternal(assetIds);
            task.ThrowInternal(new InvalidOperationException("Not ready"));
            return task;
        }

        /// <summary>
        /// Expects a mapped id. Resources assets load synchronously by name. Bundle assets come
        /// from the loaded bundle, through LoadAssetWithSubAssets when a sub-asset is asked for.
        /// The result is null while the bundle is not loaded.
        /// </summary>
        private TAsset LoadAsset<TAsset>(BundlesLoadTaskInternal task, AssetId id) where TAsset : UnityEngine.Object
        {
            AssetPath assetPath = GetAssetPath(id);
            if (assetPath.AssetBundleState == null)
            {
                // Resources.Load returns only the main asset, so a sub-asset request faults the
                // owning bundles task, and the main asset is still returned.
                if (assetPath.FileIdIndex != 0) task.ThrowInternal(new NotSupportedException("Resources doesn't support sub assets"));
                return Resources.Load<TAsset>(assetPath.AssetName);
            }
            AssetBundle assetBundle = assetPath.AssetBundleState.AssetBundle;
            if (assetBundle != null)
            {
                if (assetPath.FileIdIndex == 0)
                {
                    TAsset result = assetBundle.LoadAsset<TAsset>(assetPath.AssetName);
                    // Keeps the bundles task reachable until the synchronous load has returned.
                    GC.KeepAlive(task);
                    return result;
                }
                UnityEngine.Object[] assets = assetBundle.LoadAssetWithSubAssets(assetPath.AssetName);
                TAsset resultSubAsset = GetSubAssetByFileIdIndex(assets, assetPath.FileIdIndex) as TAsset;
                GC.KeepAlive(task);
                return resultSubAsset;
            }
            return default(TAsset);
        }

        /// <summary>
        /// Same routing as LoadAsset, but it returns asynchronous tasks: the untyped task types
        /// when TAsset is UnityEngine.Object and the typed ones otherwise. It returns null while
        /// the bundle is not loaded.
        /// </summary>
        private AssetLoadTask LoadAssetTask<TAsset>(BundlesLoadTaskInternal task, AssetId id) where TAsset : UnityEngine.Object
        {
            AssetPath assetPath = GetAssetPath(id);
            if (assetPath.AssetBundleState == null)
            {
                if (assetPath.FileIdIndex != 0) task.ThrowInternal(new NotSupportedException("Resources doesn't support sub assets"));
                if (typeof(TAsset) == typeof(UnityEngine.Object)) return new ResourceLoadTask(assetPath.AssetName);
                return new ResourceLoadTask<TAsset>(assetPath.AssetName);
            }
            AssetBundle assetBundle = assetPath.AssetBundleState.AssetBundle;
            if (assetBundle != null)
            {
                if (assetPath.FileIdIndex == 0)
                {
                    if (typeof(TAsset) == typeof(UnityEngine.Object))
                    {
                        AssetLoadTaskInternal result = new AssetLoadTaskInternal(task,
                            assetBundle.LoadAssetAsync(assetPath.AssetName), assetPath.FileIdIndex);
                        GC.KeepAlive(task);
                        return result;
                    }
                    AssetLoadTaskInternal<TAsset> resultOfT = new AssetLoadTaskInternal<TAsset>(task,
                        assetBundle.LoadAssetAsync<TAsset>(assetPath.AssetName), assetPath.FileIdIndex);
                    GC.KeepAlive(task);
                    return resultOfT;
                }
                // A sub-asset request loads the whole asset with its sub-assets, and the task then
                // picks the object at FileIdIndex.
                if (typeof(TAsset) == typeof(UnityEngine.Object))
                {
                    AssetLoadTaskInternal result2 = new AssetLoadTaskInternal(task,
                        assetBundle.LoadAssetWithSubAssetsAsync(assetPath.AssetName), assetPath.FileIdIndex);
                    GC.KeepAlive(task);
                    return result2;
                }
                AssetLoadTaskInternal<TAsset> resultOfT2 = new AssetLoadTaskInternal<TAsset>(task,
                    assetBundle.LoadAssetWithSubAssetsAsync(assetPath.AssetName), assetPath.FileIdIndex);
                GC.KeepAlive(task);
                return resultOfT2;
            }
            return null;
        }

        /// <summary>
        /// Build scenes load by their stored name, and bundle scenes by file name without
        /// extension. Nothing happens while the bundle is not loaded.
        /// </summary>
        private void LoadScene(BundlesLoadTaskInternal task, SceneAssetId id, LoadSceneMode mode)
        {
            AssetPath assetPath = GetAssetPath(id);
            if (assetPath.AssetBundleState == null)
            {
                SceneManager.LoadScene(assetPath.AssetName, mode);
                return;
            }
            if (assetPath.AssetBundleState.AssetBundle != null)
            {
                // For example an AssetName ending in "Levels/Forest.unity" loads the scene
                // "Forest".
                SceneManager.LoadScene(Path.GetFileNameWithoutExtension(assetPath.AssetName), mode);
                GC.KeepAlive(task);
            }
        }

        /// <summary>
        /// Same routing as LoadScene, returning null while the scene's bundle is not loaded.
        /// </summary>
        private SceneLoadTask LoadSceneTask(BundlesLoadTaskInternal task, SceneAssetId id, LoadSceneMode mode)
        {
            AssetPath assetPath = GetAssetPath(id);
            if (assetPath.AssetBundleState == null)
            {
                return new SceneLoadTask(assetPath.AssetName, mode);
            }
            if (assetPath.AssetBundleState.AssetBundle != null)
            {
                SceneLoadTaskInternal result = new SceneLoadTaskInternal(task,
                    Path.GetFileNameWithoutExtension(assetPath.AssetName), mode);
                GC.KeepAlive(task);
                return result;
            }
            return null;
        }

        /// <summary>
        /// Recounts from scratch after every start, finish or cancel, so the count follows the
        /// states' IsDownloading.
        /// </summary>
        private void UpdateNumberOfConnections()
        {
            _numberOfConnections = 0;
            for (int i = 0; i < _assetBundlesStates.Count; i++)
            {
                if (_assetBundlesStates[i].IsDownloading)
                {
                    _numberOfConnections++;
                }
            }
        }

        /// <summary>
        /// Loads an assets-data bundle, checks the new data against bundles in use, merges its
        /// bundle states and id mappings, refreshes affected tasks and cache sizing, then records
        /// the id and raises the loaded event.
        /// </summary>
        private IEnumerator DoLoadAssetsData(AssetsDataId id)
        {
            // Loading the id already on top of the stack does nothing.
            if (_assetsDataIds.Count > 0 && _assetsDataIds.Peek() == id)
            {
                yield break;
            }
            // The cache queries and Caching.MarkAsUsed below need Unity's cache to be ready.
            while (!Caching.ready)
            {
                yield return null;
            }
            string path = GetAssetBundlePath(IsStreamingAssetBundle(id.AssetBundleName, id.Hash), id.AssetBundleFileName);
            Debug.Log("Start Load Assets Data: " + path);
            // The using block disposes the auto task, and with it its request or file load, on
            // every exit path.
            using (AssetBundleAutoLoadTask assetBundleLoadTask = new AssetBundleAutoLoadTask(path, id.Hash128, id.Crc))
            {
                yield return assetBundleLoadTask;
                if (!assetBundleLoadTask.IsFaulted)
                {
                    AssetBundle assetBundle = assetBundleLoadTask.AssetBundle;
                    try
                    {
                        AssetsData newData = assetBundle.LoadAsset<AssetsData>(AssetsData.DefaultName);
                        if (!newData)
                        {
                            throw new InvalidOperationException("Assets Data Bundle invalid");
                        }

                        // Check if unloading any asset bundle that's being used by any another asset data
                        HashSet<AssetBundleState> inUsedStates = new HashSet<AssetBundleState>(BundlesLoadTasks
                            .Where(t => !t.IsDisposed && t.Bundles != null)
                            .SelectMany(t => t.Bundles)
                            .Where(b => b.IsLoaded));
                        // Bundles that the new data lists under an existing name with a different
                        // hash will be replaced. If any of them is loaded for a live task, the
                        // whole load aborts before any state changes.
                        HashSet<AssetBundleState> matchedStates = new HashSet<AssetBundleState>(_assetBundlesStates
                            .Where(b => newData.AssetBundlesInfos.Any(i => b.Name == i.Name && b.OriginalHash != i.Hash)));
                        if (inUsedStates.Count > 0 && matchedStates.Overlaps(inUsedStates))
                        {
                            throw new InvalidOperationException("Load failed, can't unload some in-use bundles");
                        }

                        // Load
                        List<AssetBundleState> unloadedStates = new List<AssetBundleState>();
                        List<AssetBundleState> loadedStates = new List<AssetBundleState>();
                        // Streaming bundles count as cacheable only when StreamingAssets is itself
                        // a downloadable URL; non-streaming bundles always come from BaseUrl.
                        bool pathIsDownloadable = IsPathDownloadable(Application.streamingAssetsPath);
                        foreach (AssetsData.AssetBundleInfo bundleInfo in newData.AssetBundlesInfos)
                        {
                            AssetBundleState newState = new AssetBundleState(bundleInfo,
                                IsStreamingAssetBundle(bundleInfo.Name, bundleInfo.Hash));
                            bool stateAddedOrUpdated = false;

                            // A bundle with the same name and the same hash keeps its existing
                            // state, loaded bundle and id mappings.
                            int existingStateIndex = _assetBundlesStates.FindIndex(s => s.Name == bundleInfo.Name);
                            if (existingStateIndex != -1)
                            {
                                if (_assetBundlesStates[existingStateIndex].Hash != newState.Hash)
                                {
                                    AssetBundleState oldState = _assetBundlesStates[existingStateIndex];
                                    // Ids mapped to the old state are removed first. Ids still
                                    // present in the new bundle are added back below, and ids the
                                    // new version dropped stay unmapped.
                                    List<KeyValuePair<AssetId, AssetPath>> assetIdsToRemove = _assetIdToPathMap
                                        .Where(pair => pair.Value.AssetBundleState == oldState).ToList();
                                    foreach (KeyValuePair<AssetId, AssetPath> pair in assetIdsToRemove)
                                    {
                                        _assetIdToPathMap.Remove(pair.Key);
                                    }

                                    oldState.Unload();
                                    unloadedStates.Add(oldState);

                                    if (pathIsDownloadable || !oldState.IsStreaming)
                                    {
                                        _totalCacheableSize -= oldState.Size;
                                    }

                                    // Replacing in place keeps this index valid for other bundles'
                                    // DependenciesIndexes.
                                    _assetBundlesStates[existingStateIndex] = newState;
                                    stateAddedOrUpdated = true;
                                }
                            }
                            else
                            {
                                _assetBundlesStates.Add(newState);
                                stateAddedOrUpdated = true;
                            }

                            if (stateAddedOrUpdated)
                            { 
                                loadedStates.Add(newState);
                                if (pathIsDownloadable || !newState.IsStreaming)
                                {
                                    // Caching.MarkAsUsed refreshes the entry's last-used time for
                                    // cache eviction, and the size joins the cacheable total.
                                    Caching.MarkAsUsed(newState.FileName, newState.Hash);
                                    _totalCacheableSize += newState.Size;
                                }
                                foreach (AssetsData.AssetBundleInfo.AssetInfo assetInfo in bundleInfo.Assets)
                                {
                                    for (int i = 0; i < assetInfo.FileIds.Count; i++)
                                    {
                                        _assetIdToPathMap[new AssetId(assetInfo.Guid, assetInfo.FileIds[i])] =
                                            new AssetPath(newState, assetInfo.Name, i);
                                    }
                                }
                            }
                        }

                        // Dependencies are resolved only after every state is in place, because an
                        // index may name a bundle listed later. Index 3, for example, names the
                        // fourth bundle of newData, and that name is then looked up in
                        // _assetBundlesStates.
                        foreach (AssetBundleState state in loadedStates)
                        {
                            state.DependenciesIndexes = state.OriginalDependenciesIndexes
                                .Select(i =>
                                    _assetBundlesStates.FindIndex(s => s.Name == newData.AssetBundlesInfos[i].Name))
                                .ToList();
                        }

                        // Update load tasks
                        if (unloadedStates.Count > 0)
                        {
                            // Unfinished tasks that pointed at a replaced state get their Bundles
                            // and sizes rebuilt from the new states.
                            foreach (BundlesLoadTaskInternal loadTask in BundlesLoadTasks
                                .Where(t => !t.IsFinished && unloadedStates.Any(s => t.Bundles.Contains(s))))
                            {
                                InitializeLoadBundleTask(loadTask);
                            }
                        }

                        UpdateNumberOfConnections();
                        UpdateBackgroundDownloadAssetBundlesStates();

                        // With every change applied, the cache limit is resized to the new
                        // cacheable total.
                        Caching.maximumAvailableDiskSpace = (long) (_totalCacheableSize * CacheSizeFactor) +
                                                            MinimumCacheSize;

                        // The id is recorded only after the merge steps above have run.
                        _assetsDataIds.Push(id);
                        _assetsDataIdMap[id] = newData;
                        Debug.Log("Loaded Assets Data: " + id);
                        if (AssetsDataLoadedInternal != null)
                        {
                            AssetsDataLoadedInternal(id);
                        }
                    }
                    finally
                    {
                        // Unloading with false frees the data bundle but keeps the loaded
                        // AssetsData, which stays referenced in _assetsDataIdMap.
                        assetBundle.Unload(false);
                    }
                }
                else
                {
                    if (AssetsDataLoadErrorInternal != null)
                        AssetsDataLoadErrorInternal(id, assetBundleLoadTask.Exception.Message);
                    // Rethrows the load task's exception out of the coroutine after listeners have
                    // been told.
                    assetBundleLoadTask.Rethrow();
                }
            }
        }

        /// <summary>
        /// Runs every frame in four phases: drive foreground load tasks, manage background
        /// downloads, prune dead tasks, then cancel or unload bundles nothing needs.
        /// </summary>
        private void Update()
        {
            // Before any AssetsData is merged there are no bundle states to drive, so only cleanup
            // runs.
            if (_assetsDataIds.Count == 0)
            {
                RemoveDisposedBundlesLoadTasks();
                RemoveFinishedBackgroundBundles();
                return;
            }

            _loadTasksAssetBundlesStates.Clear();

            int toStartCount = 0;

            for (int i = 0; i < _loadTasks.Count; i++)
            {
                BundlesLoadTaskInternal task = _loadTasks[i].Target as BundlesLoadTaskInternal;
                // Faulted tasks are skipped entirely, so their bundles no longer count as in use.
                if (task == null || task.IsDisposed || task.IsFaulted)
                    continue;

                long totalSize = 0;

                bool anyLoading = false;
                for (int j = 0; j < task.Bundles.Count; j++)
                {
                    AssetBundleState bundleState = task.Bundles[j];

                    // The sum over every bundle, loaded or not, becomes the task's AvailableSize
                    // for progress.
                    totalSize += bundleState.AvailableSize;

                    _loadTasksAssetBundlesStates.Add(bundleState);

                    if (bundleState.IsLoaded)
                        continue;

                    anyLoading = true;

                    if (bundleState.AssetBundleLoadTask == null)
                    {
                        string path = GetAssetBundlePath(bundleState.IsStreaming, bundleState.FileName);
                        Hash128 version = bundleState.Hash;

                        // When a load would need the network and the connection slots are full,
                        // the bundle waits, and toStartCount records the demand so that background
                        // downloads can be cancelled below. Cached, streaming and file loads start
                        // regardless of the limit.
                        if (AssetBundleAutoLoadTask.WillNeedDownload(path, version) &&
                            _numberOfConnections >= MaxConnections)
                        {
                            toStartCount++;
                        }
                        else
                        {
                            bundleState.AssetBundleLoadTask = new AssetBundleAutoLoadTask(path, version, bundleState.Crc);
                            UpdateNumberOfConnections();
                        }
                    }
                    else if (bundleState.AssetBundleLoadTask.IsFinished)
                    {
                        // On success the bundle is adopted. On failure the error is reported and
                        // this task faults; other tasks sharing the bundle find no load task next
                        // frame and start a new one.
                        if (!bundleState.AssetBundleLoadTask.IsFaulted)
                        {
                            bundleState.AssetBundle = bundleState.AssetBundleLoadTask.AssetBundle;
                            ReportBundleLoaded(bundleState);
                        }
                        else
                        {
                            ReportBundleLoadError(bundleState, bundleState.AssetBundleLoadTask.Exception);
                            task.ThrowInternal(bundleState.AssetBundleLoadTask.Exception);
                        }

                        bundleState.AssetBundleLoadTask.Dispose();
                        bundleState.AssetBundleLoadTask = null;
                        UpdateNumberOfConnections();
                    }
                }

                task.AvailableSize = totalSize;

                // The task finishes once no bundle in its list is still unloaded.
                if (!anyLoading)
                {
                    task.FinishInternal(true);
                }
            }

            // Background downloads run only when allowed and when the device is on a local area
            // network connection such as Wi-Fi or cable.
            bool allowBackgroundDownloads = _allowBackgroundDownloads &&
                                            InternetReachability == NetworkReachability.ReachableViaLocalAreaNetwork;
            float now = Time.realtimeSinceStartup;

            // If there's not allow to start background downloads, or we need to stop some downloading to load queued bundles...
            if (!allowBackgroundDownloads || toStartCount > 0)
            {
                // Cancel background downloads
                for (int i = _backgroundDownloadAssetBundlesStates.Count - 1;
                    i >= 0 && (!allowBackgroundDownloads || toStartCount > 0);
                    i--)
                {
                    AssetBundleState bundleState = _backgroundDownloadAssetBundlesStates[i];
                    // Walks the queue from the end, so the lowest-priority downloads are cancelled
                    // first, and keeps any bundle a foreground task needs. With toStartCount 1 and
                    // background downloads allowed, only the last downloading bundle is cancelled;
                    // with them disallowed, every eligible one is.
                    if (bundleState.IsDownloading && !_loadTasksAssetBundlesStates.Contains(bundleState))
                    {
                        toStartCount--;
                        bundleState.CancelDownload();
                        UpdateNumberOfConnections();
                    }
                }
            }
            else 
            {
                for (int i = 0; i < _backgroundDownloadAssetBundlesStates.Count; i++)
                {
                    AssetBundleState bundleState = _backgroundDownloadAssetBundlesStates[i];

                    if (bundleState.AssetBundleLoadTask == null)
                    {
                        // Holds back while the connections are full or within 60 seconds of this
                        // bundle's last failure; a failure at 100 s blocks retries until 160 s.
                        if (_numberOfConnections >= MaxConnections ||
                            bundleState.LastBackgroundErrorTime > 0f &&
                            now - bundleState.LastBackgroundErrorTime <
                            BackgroundDownloadErrorRetryWait)
                            continue;

                        // A bundle that became available in the meantime needs no download, and
                        // RemoveFinishedBackgroundBundles drops it.
                        if (!bundleState.IsAvailable)
                        {
                            string path = GetAssetBundlePath(bundleState.IsStreaming, bundleState.FileName);
                            bundleState.AssetBundleLoadTask = new AssetBundleAutoLoadTask(path, bundleState.Hash,
                                bundleState.Crc);
                            UpdateNumberOfConnections();
                        }
                    }
                    else if (bundleState.AssetBundleLoadTask.IsFinished)
                    {
                        if (bundleState.AssetBundleLoadTask.IsFaulted)
                        {
                            ReportBundleLoadError(bundleState, bundleState.AssetBundleLoadTask.Exception);
                            bundleState.LastBackgroundErrorTime = now;
                            Debug.LogWarning("Error downloading background bundle: " + bundleState.Name + " " +
                                             bundleState.AssetBundleLoadTask.Exception);
                        }
                        else
                        {
                            // Only the event is raised. The state's AssetBundle is not set here,
                            // and the disposal below releases the finished task.
                            ReportBundleLoaded(bundleState);
                        }

                        bundleState.AssetBundleLoadTask.Dispose();
                        bundleState.AssetBundleLoadTask = null;
                        UpdateNumberOfConnections();
                    }
                }
                
                RemoveFinishedBackgroundBundles();
            }

            // Runs on every path so dead and disposed tasks leave the list.
            RemoveDisposedBundlesLoadTasks();

            for (int i = 0; i < _assetBundlesStates.Count; i++)
            {
                AssetBundleState bundleState = _assetBundlesStates[i];
                // Downloads that neither a live task nor the background queue wants are cancelled
                // every frame. After a scene change, every bundle outside both sets is also
                // unloaded.
                if (_unloadUnusedAssetBundlesPending || bundleState.IsDownloading)
                {
                    if (!_loadTasksAssetBundlesStates.Contains(bundleState) &&
                        !_backgroundDownloadAssetBundlesStates.Contains(bundleState))
                    {
                        if (bundleState.IsDownloading)
                        {
                            bundleState.CancelDownload();
                            UpdateNumberOfConnections();
                        }
                        if (_unloadUnusedAssetBundlesPending)
                        {
                            // Default false keeps objects already loaded from the bundle in
                            // memory.
                            bundleState.Unload();
                        }
                    }
                }
            }
            
            if (_unloadUnusedAssetBundlesPending)
            {
                // Cleared only after the full pass, so one scene change unloads in a single frame.
                _unloadUnusedAssetBundlesPending = false;
            }
        }

        /// <summary>
        /// Live targets only. Disposed tasks are still included, so some callers filter on
        /// IsDisposed.
        /// </summary>
        private IEnumerable<BundlesLoadTaskInternal> BundlesLoadTasks
        {
            get { return _loadTasks.Select(wr => (BundlesLoadTaskInternal) wr.Target).Where(t => t != null); }
        }

        /// <summary>
        /// Example: for [Root, Mesh], where Root has children A and B, the sequence is Root, A, B,
        /// Mesh, so index 2 gives B. An index past the end gives null.
        /// </summary>
        private static UnityEngine.Object GetSubAssetByFileIdIndex(UnityEngine.Object[] objects, int index)
        {
            return EnumSubAssets(objects).Skip(index).FirstOrDefault();
        }

        /// <summary>
        /// Only direct children of each GameObject are added, not deeper descendants.
        /// </summary>
        private static IEnumerable<UnityEngine.Object> EnumSubAssets(UnityEngine.Object[] objects)
        {
            foreach (UnityEngine.Object obj in objects)
            {
                yield return obj;
                if (obj is GameObject)
                {
                    foreach (Transform children in ((GameObject) obj).transform)
                    {
                        yield return children.gameObject;
                    }
                }
            }
        }

        /// <summary>
        /// Only sets the flag; the unloading happens in the next Update.
        /// </summary>
        private void SceneChanged(Scene from, Scene to)
        {
            _unloadUnusedAssetBundlesPending = true;
        }

        /// <summary>
        /// Null for unknown ids.
        /// </summary>
        private AssetPath GetAssetPath(AssetId id)
        {
            AssetPath assetPath = null;
            _assetIdToPathMap.TryGetValue(id, out assetPath);
            return assetPath;
        }

        private string GetAssetNameInternal(AssetId id)
        {
            AssetPath assetPath = GetAssetPath(id);
            return assetPath != null ? assetPath.AssetName : null;
        }

        /// <summary>
        /// Dependencies come before the bundle itself, and Distinct keeps that order. A null state,
        /// meaning a Resources asset, yields nothing.
        /// </summary>
        private IEnumerable<AssetBundleState> GetAssetBundleAndDependencies(AssetBundleState assetBundleState)
        {
            if (assetBundleState == null)
            {
                yield break;
            }
            foreach (int index in assetBundleState.DependenciesIndexes)
            {
                yield return _assetBundlesStates[index];
            }
            yield return assetBundleState;
        }

        /// <summary>
        /// Lazily drops repeats using the shared _assetBundleStatesCollector, which is cleared when
        /// enumeration starts. Two of these enumerations must not be interleaved, and each should
        /// be consumed fully before the next begins.
        /// </summary>
        private IEnumerable<AssetBundleState> Distinct(IEnumerable<AssetBundleState> assetBundleStates)
        {
            _assetBundleStatesCollector.Clear();
            foreach (AssetBundleState state in assetBundleStates)
            {
                if (!_assetBundleStatesCollector.Contains(state))
                {
                    _assetBundleStatesCollector.Add(state);
                    yield return state;
                }
            }
        }

        private IEnumerable<AssetPath> GetAssetPathsFromAssetIds(IEnumerable<AssetId> assetIds)
        {
            return assetIds.Select(id => GetAssetPath(id));
        }

        private IEnumerable<AssetBundleState> GetAssetBundlesStatesFromAssetIds(IEnumerable<AssetId> assetIds)
        {
            return GetAssetBundlesStatesFromAssetPaths(GetAssetPathsFromAssetIds(assetIds));
        }

        /// <summary>
        /// Unknown ids, which map to null paths, contribute no bundles here.
        /// </summary>
        private IEnumerable<AssetBundleState> GetAssetBundlesStatesFromAssetPaths(IEnumerable<AssetPath> assetPaths)
        {
            return assetPaths
                .Where(p => p != null)
                .SelectMany(p => GetAssetBundleAndDependencies(p.AssetBundleState));
        }

        private static bool IsPathDownloadable(string path)
        {
            return !path.StartsWith("jar:") && path.Contains(UrlSchemePart);
        }

        /// <summary>
        /// A streaming bundle resolves to StreamingAssets/AssetBundles/fileName, joined as a URL
        /// when StreamingAssets is one and with Path.Combine otherwise. Any other bundle resolves
        /// to BaseUrl/fileName.
        /// </summary>
        private string GetAssetBundlePath(bool isStreaming, string fileName)
        {
            if (isStreaming)
            {
                string path = Application.streamingAssetsPath;
                if (path.Contains(UrlSchemePart))
                {
                    return CombineUrls(CombineUrls(path, "AssetBundles"), fileName);
                }
                return Path.Combine(Path.Combine(path, "AssetBundles"), fileName);
            }
            return CombineUrls(BaseUrl, fileName);
        }

        /// <summary>
        /// "a/" + "b" and "a" + "b" both give "a/b"; a leading slash on url2 is kept as is.
        /// </summary>
        private static string CombineUrls(string url1, string url2)
        {
            return url1 + (url1.EndsWith("/") ? string.Empty : "/") + url2;
        }

        /// <summary>
        /// Without build data no bundle counts as streaming, so every bundle is fetched from
        /// BaseUrl.
        /// </summary>
        private bool IsStreamingAssetBundle(string name, string hash)
        {
            if (_buildAssetsData == null)
            {
                return false;
            }
            return _buildAssetsData.IsStreamingAssetBundle(name, hash);
        }

        private void RemoveDisposedBundlesLoadTasks()
        {
            // Drops collected tasks and tasks disposed by their owners.
            _loadTasks.RemoveAll(t => !t.IsAlive || ((BundlesLoadTaskInternal) t.Target).IsDisposed);
        }
        
        private void RemoveFinishedBackgroundBundles()
        {
            // A background bundle is done once it has no load running and is available.
            _backgroundDownloadAssetBundlesStates.RemoveAll(b => b.AssetBundleLoadTask == null && b.IsAvailable);
        }

        /// <summary>
        /// Without a quit in progress, pending tasks end without completion, every bundle is
        /// unloaded and all state is cleared. On quit the teardown is skipped.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_quitting)
            {
                base.OnDestroy();
                return;
            }

            SceneManager.activeSceneChanged -= SceneChanged;
            // Pending tasks are finished with ranToCompletion false before their bundles are
            // unloaded.
            foreach (BundlesLoadTaskInternal bundlesLoadTask in BundlesLoadTasks)
            {
                bundlesLoadTask.FinishInternal(false);
            }
            foreach (AssetBundleState assetBundleState in _assetBundlesStates)
            {
                assetBundleState.Unload();
            }
            _loadTasks.Clear();
            _assetIdToPathMap.Clear();
            _assetBundlesStates.Clear();
            _backgroundDownloadAssetBundlesStates.Clear();
            _backgroundDownloadAssetIds.Clear();
            _numberOfConnections = 0;
            _assetsDataIds.Clear();
            _assetsDataIdMap.Clear();
            base.OnDestroy();
        }

        /// <summary>
        /// Unity calls this before objects are destroyed at exit, so the flag is set in time for
        /// OnDestroy.
        /// </summary>
        protected void OnApplicationQuit()
        {
            _quitting = true;
        }
    }
}
