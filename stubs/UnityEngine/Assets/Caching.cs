// Stand-in for Unity's UnityEngine.Caching: downloaded asset bundles kept per name and version hash in
// <temporaryCachePath>/Bundles.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
  public static class Caching
  {
    private static string Folder { get { return Path.Combine(Application.temporaryCachePath, "Bundles"); } }

    public static bool ready { get { return true; } }
    /// <summary>
    /// This value is stored but read nowhere in this stub, unlike Unity, where it decides whether
    /// downloaded bundles are recompressed before they go into the cache.
    /// </summary>
    public static bool compressionEnabled { get; set; } = true;
    public static long maximumAvailableDiskSpace { get; set; } = 4L * 1024 * 1024 * 1024;

    public static long spaceOccupied
    {
      get { return Directory.Exists(Folder) ? new DirectoryInfo(Folder).GetFiles().Sum(f => f.Length) : 0L; }
    }

    public static long spaceFree { get { return Math.Max(0L, maximumAvailableDiskSpace - spaceOccupied); } }

    /// <summary>The bundle's name: the last part of the URL or path, without a query.</summary>
    private static string NameOf(string url)
    {
      string s = url ?? "";
      int q = s.IndexOfAny(new[] { '?', '#' });
      if (q >= 0) s = s.Substring(0, q);
      return s.Substring(s.LastIndexOfAny(new[] { '/', '\\' }) + 1);
    }

    private static string FileOf(string url, Hash128 hash) { return Path.Combine(Folder, NameOf(url) + "_" + hash); }

    public static bool IsVersionCached(string url, Hash128 hash) { return File.Exists(FileOf(url, hash)); }
    public static bool IsVersionCached(string url, int version) { return IsVersionCached(url, VersionHash((uint)version)); }

    /// <summary>The hash that stands for a plain version number.</summary>
    internal static Hash128 VersionHash(uint version) { return new Hash128(0, 0, 0, version); }

    public static bool MarkAsUsed(string url, Hash128 hash)
    {
      string file = FileOf(url, hash);
      if (!File.Exists(file)) return false;
      File.SetLastWriteTimeUtc(file, DateTime.UtcNow);
      return true;
    }

    public static bool ClearCache()
    {
      if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
      return true;
    }

    public static bool ClearCachedVersion(string assetBundleName, Hash128 hash)
    {
      string file = FileOf(assetBundleName, hash);
      if (!File.Exists(file)) return false;
      File.Delete(file);
      return true;
    }

    public static bool ClearOtherCachedVersions(string assetBundleName, Hash128 hash)
    {
      if (!Directory.Exists(Folder)) return true;
      string keep = Path.GetFileName(FileOf(assetBundleName, hash));
      foreach (string f in Directory.GetFiles(Folder, NameOf(assetBundleName) + "_*"))
        if (Path.GetFileName(f) != keep) File.Delete(f);
      return true;
    }

    /// <summary>
    /// The data is written whatever the cache already holds, unlike Unity, which evicts the least
    /// recently used bundles to keep the cache within maximumAvailableDiskSpace.
    /// </summary>
    internal static void Store(string url, Hash128 hash, byte[] data)
    {
      Directory.CreateDirectory(Folder);
      File.WriteAllBytes(FileOf(url, hash), data);
    }

    internal static byte[] Read(string url, Hash128 hash)
    {
      string file = FileOf(url, hash);
      return File.Exists(file) ? File.ReadAllBytes(file) : null;
    }
  }
}
