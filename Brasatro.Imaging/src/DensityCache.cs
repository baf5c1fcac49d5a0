using System.Security.Cryptography;
using System.Text;
using Brasatro.Core.ColorTransform;
using Brasatro.Imaging.Loading;
using Brasatro.Imaging.Saving;

namespace Brasatro.Imaging;

/// <summary>
/// The conversion loop's memory: the normalised density of a frame worked once, kept past the frame,
/// and given back to it when the same frame is asked for again under the same settings.
///
/// <para>Entries live in one directory, one file per frame and key. The file name is a digest of the
/// frame's path, size and timestamp together with the key, so an edited source or changed settings
/// simply miss. See <see cref="NormalizedFrameSaver"/> for the file format.</para>
///
/// <para>Writers must not compete for one entry: the write lands in a staging file and is renamed into
/// place, and the sweep runs once per finished write, under a single lock that a read's hold also takes,
/// so a file is never deleted out from under the step that is using it. A read that fails for any reason
/// is a miss rather than fatal - a cache entry must never become the reason conversion produced
/// nothing.</para>
///
/// <para>Eviction stays in two pools. The full-size pool is evicted first, down to what
/// <see cref="BudgetFor"/> leaves beside the proxy pool; the proxy pool then keeps
/// min(its own size, <see cref="ProxyFloorBytes"/>) whatever the budget says. Within a pool the oldest
/// timestamp goes first, and a read refreshes its entry's timestamp, so the least recently used entry is
/// the one evicted. Files some reader or writer holds are skipped.</para>
/// </summary>
public sealed partial class DensityCache
{
    /// <summary>The most the budget ever grows to, however much of the volume is free.</summary>
    public const long CeilingBytes = 16L * 1024 * 1024 * 1024;

    /// <summary>The divisor the budget applies to free space plus what the cache already holds.</summary>
    public const int FreeSpaceDivisor = 4;

    /// <summary>
    /// How much of the proxy pool the eviction keeps regardless of its share of the budget.
    /// </summary>
    public const long ProxyFloorBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>Full-size entries: one per frame and settings pair.</summary>
    private const string FullSuffix = ".norm";

    /// <summary>Proxy entries: small, so kept in preference to full-size ones.</summary>
    private const string ProxySuffix = ".proxy.norm";

    /// <summary>The budget at whatever <paramref name="freeBytes"/> the volume has.</summary>
    /// <remarks>
    /// A quarter of the free space plus what the cache already holds, clamped at
    /// <paramref name="ceilingBytes"/> and at zero.
    /// </remarks>
    public static long BudgetFor(long freeBytes, long cacheBytes, long ceilingBytes = CeilingBytes) =>
        Math.Min(ceilingBytes, Math.Max(0L, freeBytes + cacheBytes) / FreeSpaceDivisor);

    /// <summary>
    /// _gate guards _inUse and serialises sweeps. Hold and Held.Dispose take it only long enough to
    /// update the counts.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>Paths some reader or writer is using, with a count for overlapping holds; eviction skips them.</summary>
    private readonly Dictionary<string, int> _inUse = new(StringComparer.Ordinal);

    private readonly string _root;
    private readonly long? _budgetBytes;
    private readonly long _ceilingBytes;
    private readonly long _proxyFloorBytes;

    /// <summary>
    /// Creates a cache under <paramref name="root"/> (default: a directory under the OS temp path;
    /// <see cref="FreeSpace"/> reads the volume <paramref name="root"/> lives on at each sweep).
    ///
    /// <para>The budget is <see cref="BudgetFor"/> of <paramref name="ceilingBytes"/> at that time.
    /// <paramref name="budgetBytes"/> overrides it with a fixed cache size for callers that need one;
    /// <paramref name="proxyFloorBytes"/> overrides the proxy pool's <see cref="ProxyFloorBytes"/>
    /// floor.</para>
    /// </summary>
    public DensityCache(
        string? root = null, long? budgetBytes = null, long? proxyFloorBytes = null,
        long ceilingBytes = CeilingBytes)
    {
        // The root is made absolute so the paths PathFor builds match FileInfo.FullName in Evict;
        // a held entry whose path did not match would not be skipped.
        _root = Path.GetFullPath(root ?? Path.Combine(Path.GetTempPath(), "brasatro-density-cache"));
        _budgetBytes = budgetBytes;
        _ceilingBytes = ceilingBytes;
        _proxyFloorBytes = proxyFloorBytes ?? ProxyFloorBytes;
    }

    /// <summary>
    /// The normalised density stored under this key, or null when there is no entry, the file cannot
    /// be read, or it holds a buffer of another size - every such case is a miss. A hit refreshes the
    /// entry's timestamp so eviction sees it as recently used.
    /// </summary>
    public async Task<float[]?> TryReadAsync(string framePath, Key key)
    {
        var path = PathFor(framePath, key);

        // The entry is held before the load, so a sweep run by a concurrent write cannot delete
        // the file mid-read. The hold is released when the method returns.
        using var held = Hold(path);
        try
        {
            var density = (await new NormalizedFrameLoader().LoadDensityAsync(path)).Density;
            var (width, height) = key.Dimensions;
            // Long arithmetic keeps width*height*3 from overflowing. A 6000x4000 key expects
            // 72,000,000 floats.
            if (density.Length != (long)width * height * 3)
            {
                return null;
            }

            try
            {
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            }
            catch
            {
                // The refresh only orders eviction; the read itself succeeded
            }

            return density;
        }
        catch (Exception)
        {
            // Any failure, including a missing file, is a miss.
            return null;
        }
    }

    /// <summary>
    /// Stores <paramref name="frame"/>'s native-geometry normalised density under this key. Crashes,
    /// full disks and the like are swallowed - the cache is an optimisation - but the staging file
    /// never lingers either, and the sweep that keeps the directory inside its budget runs once per
    /// write while the write's own files are held.
    /// </summary>
    public async Task WriteAsync(
        string framePath, Key key, Brasatro.Core.ColorTransform.IDensitySource frame)
    {
        // These checks sit outside the try, so a mismatched frame throws to the caller instead of
        // being swallowed like an IO failure.
        if (frame.Geometry != Brasatro.Core.ColorTransform.FrameGeometry.Native)
        {
            throw new ArgumentException(
                "only a native frame is cached; every other orientation is a permutation of it",
                nameof(frame));
        }

        if ((frame.Width, frame.Height) != key.Dimensions)
        {
            throw new ArgumentException(
                $"the key names a {key.Dimensions.Width}x{key.Dimensions.Height} buffer, " +
                $"and this one is {frame.Width}x{frame.Height}",
                nameof(frame));
        }

        var path = PathFor(framePath, key);
        // The random suffix gives each concurrent writer of one key its own staging file. It keeps
        // the entry's suffix inside the name, so IsProxyEntry sorts it into the same pool as the
        // entry.
        var staging = $"{path}.{Guid.NewGuid().ToString("N")[..8]}.tmp";

        // The Sweep below runs inside this hold, so the write's own sweep can never evict the
        // entry it just wrote.
        using var held = Hold(path, staging);

        try
        {
            Directory.CreateDirectory(_root);
            await new NormalizedFrameSaver().SaveAsync(frame, staging);

            // Same-directory rename, so racing writers leave whole files and no reader sees half of one.
            File.Move(staging, path, overwrite: true);
        }
        catch (Exception)
        {
            try
            {
                File.Delete(staging);
            }
            catch
            {
                // Nothing more to do for a failed write
            }

            // A failed write added nothing, so it skips the sweep.
            return;
        }

        Sweep();
    }

    /// <summary>Takes <see cref="_gate"/>. Failures end the sweep (the next write runs another) but never break a write.</summary>
    private void Sweep()
    {
        lock (_gate)
        {
            try
            {
                SweepUnderGate();
            }
            catch (Exception)
            {
                // A scan that failed deleted nothing: the next write runs its own
            }
        }
    }

    /// <summary>Under <see cref="_gate"/>: the two-pool eviction this type's remarks describe.</summary>
    private void SweepUnderGate()
    {
        var directory = new DirectoryInfo(_root);
        if (!directory.Exists)
        {
            return;
        }

        // Both pools come from one snapshot of the directory.
        var entries = directory.GetFiles();
        var proxies = entries.Where(IsProxyEntry).ToArray();
        var full = entries.Where(entry => !IsProxyEntry(entry)).ToArray();
        var proxyTotal = proxies.Sum(entry => entry.Length);
        var fullTotal = full.Sum(entry => entry.Length);

        // The cache's own bytes count as reclaimable, so the budget does not shrink as the cache
        // fills the disk. With 40 GiB free and 4 GiB cached, the budget is (40 + 4) / 4 = 11 GiB.
        var budget = _budgetBytes
            ?? BudgetFor(FreeSpace(), proxyTotal + fullTotal, _ceilingBytes);

        // Example: budget 10 GiB, proxies 3 GiB, full 9 GiB. Full entries are evicted down to 7
        // GiB, then the proxies keep max(2, 10 - 7) = 3 GiB. If held entries leave the full pool
        // at 9 GiB, the proxies drop to max(2, 1) = 2 GiB.
        var proxyKept = Math.Min(proxyTotal, _proxyFloorBytes);
        // budget - proxyTotal can be negative; Evict then deletes every unheld full entry.
        fullTotal = Evict(full, fullTotal, budget - proxyTotal);
        Evict(proxies, proxyTotal, Math.Max(proxyKept, budget - fullTotal));
    }

    /// <summary>
    /// Under <see cref="_gate"/>, one pool: deletes oldest-first until <paramref name="total"/>
    /// fits <paramref name="budget"/>, skipping entries some reader or writer holds.
    /// </summary>
    private long Evict(FileInfo[] pool, long total, long budget)
    {
        if (total <= budget)
        {
            return total;
        }

        // Oldest write time goes first, and TryReadAsync refreshes that time on every hit.
        foreach (var entry in pool.OrderBy(file => file.LastWriteTimeUtc))
        {
            if (total <= budget)
            {
                break;
            }

            // Held entries stay even when that leaves the returned total above the budget.
            if (_inUse.ContainsKey(entry.FullName))
            {
                continue;
            }

            var size = entry.Length;
            try
            {
                entry.Delete();
                total -= size;
            }
            catch (Exception)
            {
                // An entry that cannot be deleted stays; the next sweep tries again
            }
        }

        return total;
    }

    /// <summary>
    /// Contains rather than EndsWith, so a proxy's staging file (".proxy.norm.&lt;hex&gt;.tmp")
    /// falls in the proxy pool. Every other file in the directory, full staging files included,
    /// falls in the full pool.
    /// </summary>
    private static bool IsProxyEntry(FileInfo entry) =>
        entry.Name.Contains(ProxySuffix, StringComparison.Ordinal);

    /// <summary>Free space on the cache's volume, or the ceiling when the volume cannot be read.</summary>
    private long FreeSpace()
    {
        try
        {
            return new DriveInfo(_root).AvailableFreeSpace;
        }
        catch (Exception)
        {
            // With the default 16 GiB ceiling and an empty cache, this gives a budget of 16 / 4 =
            // 4 GiB.
            return _ceilingBytes;
        }
    }

    /// <summary>Keeps the entry for this frame and key from being evicted until the result is disposed.</summary>
    public IDisposable Hold(string framePath, Key key) => Hold(PathFor(framePath, key));

    /// <summary>
    /// The entry's path, held against eviction, when it exists; otherwise null and nothing is held.
    /// </summary>
    public HeldFile? TryHoldFile(string framePath, Key key)
    {
        var path = PathFor(framePath, key);
        // The hold is taken before the existence check, so no sweep can delete the file between
        // the check and the caller's use.
        var held = Hold(path);
        if (File.Exists(path))
        {
            return new HeldFile(path, held);
        }

        held.Dispose();
        return null;
    }

    private Held Hold(params string[] paths)
    {
        lock (_gate)
        {
            foreach (var path in paths)
            {
                // Holds are counted, so overlapping holds on one path release independently and
                // the path stays held until the last one is disposed.
                _inUse[path] = _inUse.GetValueOrDefault(path) + 1;
            }
        }

        return new Held(this, paths);
    }

    private string PathFor(string framePath, Key key)
    {
        var info = new FileInfo(framePath);
        // The source's size and timestamp make an edited file miss. A missing source contributes
        // "0" for both.
        var identity = string.Join('\n',
            Path.GetFullPath(framePath),
            info.Exists ? info.Length.ToString() : "0",
            info.Exists ? info.LastWriteTimeUtc.Ticks.ToString() : "0",
            key.DecodeSettingsHash,
            key.CalibrationTag,
            $"{key.Crop.X},{key.Crop.Y},{key.Crop.Width},{key.Crop.Height}",
            key.ProxySize is { } proxy ? $"proxy:{proxy.Width}x{proxy.Height}" : "full",
            // Entry layout version
            "2");
        var digest = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
        return Path.Combine(_root, digest + (key.IsProxy ? ProxySuffix : FullSuffix));
    }

    /// <summary>
    /// The calibration part of a key: "none" without both calibration frames, otherwise each frame's
    /// full path with its size and timestamp when it exists.
    /// </summary>
    public static string CalibrationTagFor(string? flatFieldPath, string? darkFramePath)
    {
        // Both calibration frames are required; either one alone gives "none".
        if (flatFieldPath is null || darkFramePath is null)
        {
            return "none";
        }

        return string.Join(';', new[] { flatFieldPath, darkFramePath }.Select(path =>
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                // A missing calibration file contributes only its path, so the tag changes once
                // the file appears.
                return Path.GetFullPath(path);
            }

            return $"{Path.GetFullPath(path)}@{info.Length}@{info.LastWriteTimeUtc.Ticks}";
        }));
    }

    /// <summary>What a cached buffer was produced under: decode settings, calibration, crop and proxy size.</summary>
    public readonly partial record struct Key(
        string DecodeSettingsHash, string CalibrationTag, PixelRect Crop, (int Width, int Height)? ProxySize = null)
    {
        /// <summary>The buffer's size: the proxy size when there is one, the crop's otherwise.</summary>
        public (int Width, int Height) Dimensions => ProxySize ?? (Crop.Width, Crop.Height);
    }

    /// <summary>A cache file's path, held against eviction until disposed.</summary>
    public sealed class HeldFile : IDisposable
    {
        private readonly IDisposable _hold;

        public HeldFile(string path, IDisposable hold)
        {
            _hold = hold;
            Path = path;
        }

        public string Path { get; }

        public void Dispose() => _hold.Dispose();
    }

    private sealed class Held : IDisposable
    {
        private readonly DensityCache _cache;
        private readonly string[] _paths;
        private bool _released;

        public Held(DensityCache cache, string[] paths)
        {
            _cache = cache;
            _paths = paths;
        }

        public void Dispose()
        {
            lock (_cache._gate)
            {
                // Dispose is idempotent: a second call must not decrement a count that belongs to
                // another hold.
                if (_released)
                {
                    return;
                }

                _released = true;
                foreach (var path in _paths)
                {
                    if (_cache._inUse.TryGetValue(path, out var count))
                    {
                        if (count <= 1)
                        {
                            _cache._inUse.Remove(path);
                        }
                        else
                        {
                            _cache._inUse[path] = count - 1;
                        }
                    }
                }
            }
        }
    }
}
