using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VelteRix.Prototype.FileSystem
{
    /// <summary>
    /// FolderPortal - Local folder browsing utility class
    /// Supports sandboxed browsing within the specified root directory, auto-refreshing file status, sorting, and filtering
    /// </summary>
    public class FolderPortal : IDisposable
    {
        /// <summary>
        /// FolderPortal - Local folder browsing utility class
        /// </summary>
        public FolderPortal(string targetDir)
        {
            var root = string.IsNullOrWhiteSpace(targetDir)
                ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                : targetDir;

            RootPath = SafeFull(root);
            CurrentPath = RootPath;
            RebindWatcher();

            // Watchdog: detect watcher "destruction" silence and mounting/unmounting state
            _healthTimer = new System.Threading.Timer(_ => HealthCheck(), null, 10_000, 10_000);
        }

        /// <summary>
        /// Root path (absolute path of sandbox, cannot go above this, and does not display the hard drive above it at all)
        /// </summary>
        public string RootPath { get; private set; }

        /// <summary>
        /// Current browsing directory
        /// </summary>
        public string CurrentPath { get; private set; }

        /// <summary>
        /// Whether the root directory exists/accessible
        /// </summary>
        public bool IsAvailable { get; private set; } = true;

        /// <summary>
        /// Whether the last scan was forbidden to access
        /// </summary>
        public bool AccessDenied { get; private set; }

        /// <summary>
        /// Whether an async enumeration is in progress
        /// </summary>
        public bool IsLoading { get; private set; }

        /// <summary>
        /// Content changed callback (triggered by monitoring/navigation/async refresh completion)
        /// </summary>
        public event Action? OnContentChanged;

        public bool CanGoBack => _historyBack.Count > 0;
        public bool CanGoForward => _historyForward.Count > 0;

        /// <summary>
        /// Can go up (but not beyond root)
        /// </summary>
        public bool CanGoUp
            => !SamePath(CurrentPath, RootPath)
               && IsInsideRoot(Path.GetDirectoryName(CurrentPath) ?? "");

        public bool IsAtRoot => SamePath(CurrentPath, RootPath);

        /// <summary>
        /// Change root directory at any time
        /// Navigation stack, cache, and Watcher will all be reset, break free from initial root directory limitations
        /// </summary>
        public bool ChangeRoot(string newRootPath)
        {
            if (string.IsNullOrWhiteSpace(newRootPath) || !Directory.Exists(newRootPath)) return false;
            try
            {
                RootPath = SafeFull(newRootPath);
                CurrentPath = RootPath;
                _historyBack.Clear();
                _historyForward.Clear();
                Invalidate();
                RebindWatcher();
                Notify();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Navigate to any absolute path, out-of-sandbox paths are refused (returns false)
        /// </summary>
        public bool NavigateTo(string targetPath)
        {
            if (string.IsNullOrWhiteSpace(targetPath)) return false;
            try
            {
                var full = SafeFull(targetPath);
                if (!IsInsideRoot(full)) return false;          // Sandbox: prevent peeking at other directories
                if (!Directory.Exists(full)) return false;

                if (SamePath(full, CurrentPath)) return true;    // Already there, return to success directly
                _historyBack.Push(CurrentPath);
                _historyForward.Clear();
                CurrentPath = full;
                Invalidate();
                RebindWatcher();
                Notify();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Navigate back
        /// </summary>
        public bool GoBack()
        {
            while (_historyBack.Count > 0)
            {
                var prev = _historyBack.Pop();
                if (IsInsideRoot(prev) && Directory.Exists(prev))
                {
                    _historyForward.Push(CurrentPath);
                    CurrentPath = prev;
                    Invalidate(); RebindWatcher(); Notify();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Navigate forward
        /// </summary>
        public bool GoForward()
        {
            while (_historyForward.Count > 0)
            {
                var next = _historyForward.Pop();
                if (IsInsideRoot(next) && Directory.Exists(next))
                {
                    _historyBack.Push(CurrentPath);
                    CurrentPath = next;
                    Invalidate(); RebindWatcher(); Notify();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Go to parent directory (not exceeding root)
        /// </summary>
        public bool GoUp()
        {
            if (!CanGoUp) return false;
            var parent = Path.GetDirectoryName(CurrentPath);
            return parent != null && NavigateTo(parent);
        }

        /// <summary>
        /// Return to root directory
        /// </summary>
        public bool GoToRoot()
        {
            if (IsAtRoot) return false;
            return NavigateTo(RootPath);
        }

        /// <summary>
        /// Active refresh (does not depend on Watcher)
        /// </summary>
        public void Refresh()
        {
            Invalidate();
            if (!IsAvailable) RebindWatcher(); // May have been replaced by parent folder renaming but path remains
            Notify();
        }

        /// <summary>
        /// Invalidate cache (will re-enumerate on next GetItems)
        /// </summary>
        public void Invalidate() => _dirty = true;

        /// <summary>
        /// Returns breadcrumb path (only current segment within root, no drive letters exposed)
        /// </summary>
        public List<BreadcrumbSegment> GetBreadcrumbs()
        {
            var segs = new List<BreadcrumbSegment>();
            try
            {
                // For a drive root such as "C:\", GetFileName of "C:" is empty, so the next line
                // falls back to the trimmed root text.
                var rootName = Path.GetFileName(RootPath.TrimEnd('\\', '/'));
                if (string.IsNullOrEmpty(rootName)) rootName = RootPath.TrimEnd('\\');
                segs.Add(new BreadcrumbSegment(rootName, RootPath, IsAtRoot));

                if (!IsAtRoot && IsInsideRoot(CurrentPath))
                {
                    var rel = Path.GetRelativePath(RootPath, CurrentPath);
                    var cur = RootPath;
                    // Example: root D:\Work and current D:\Work\a\b give parts a, b, and segments
                    // Work, a, b with b marked current.
                    var parts = rel.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < parts.Length; i++)
                    {
                        cur = Path.Combine(cur, parts[i]);
                        segs.Add(new BreadcrumbSegment(parts[i], cur, i == parts.Length - 1));
                    }
                }
            }
            catch
            {
                segs.Clear();
                segs.Add(new BreadcrumbSegment(Path.GetFileName(CurrentPath) ?? CurrentPath, CurrentPath, true));
            }
            return segs;
        }

        /// <summary>
        /// Set default sorting rule: name_asc | name_desc | time_desc | time_asc | size_desc | size_asc | type
        /// ("name"→name_asc, "time"→time_desc, "size"→size_desc)
        /// </summary>
        public void SetSort(string sortBy)
        {
            // Short names map to a default direction: "name" ascending, "time" and "size"
            // descending; unknown keys are kept and fall through to name order in Enumerate.
            var k = string.IsNullOrWhiteSpace(sortBy) || sortBy == "default" ? "name_asc" : sortBy.Trim().ToLowerInvariant();
            if (k == "name") k = "name_asc";
            if (k == "time") k = "time_desc";
            if (k == "size") k = "size_desc";
            if (k == SortKey) return; // No effective change, don't invalidate the whole directory
            SortKey = k;
            Invalidate();
        }

        /// <summary>
        /// Set sorting by column header click ("name"/"time"/"size" + direction, or "type")
        /// </summary>
        public void SetSort(string sortBy, bool ascending)
        {
            // Only the part before '_' is used, so "time_asc" with ascending false becomes
            // "time_desc".
            var basekey = (sortBy ?? "name").Split('_')[0];
            SetSort(basekey == "type" ? "type" : basekey + "_" + (ascending ? "asc" : "desc"));
        }

        /// <summary>
        /// Get list of files/folders in current directory (file exists judgment forced, permissions/fault tolerance fully protected)
        /// </summary>
        /// <returns>Child item list, empty list when directory doesn't exist or access denied</returns>
        public List<PortalItem> GetItems()
        {
            if (!_dirty && _cache != null) return _cache; // Cache still valid
            var path = CurrentPath;
            var sort = SortKey;
            if (IsNetworkPath(path))
            {
                // Network path: never synchronously enumerate — return stale cache right away,
                // enumerate in background, notify when done
                int gen = System.Threading.Interlocked.Increment(ref _loadGeneration);
                // Cleared before the task starts so repeated GetItems calls during the load return
                // the stale cache instead of launching more enumerations.
                _dirty = false;
                IsLoading = true;
                System.Threading.Tasks.Task.Run(() =>
                {
                    var items = Enumerate(path, sort, out bool avail, out bool denied);
                    // The check runs after the slow enumeration, because navigation or Dispose may
                    // have happened while it ran.
                    if (_disposed || gen != System.Threading.Volatile.Read(ref _loadGeneration)) return;
                    _cache = items;
                    IsAvailable = avail;
                    AccessDenied = denied;
                    IsLoading = false;
                    Notify(true);
                });
                // Returns the previous folder's items (or an empty list on first load) right away;
                // the real list arrives through OnContentChanged.
                return _cache ?? new List<PortalItem>();
            }
            System.Threading.Interlocked.Increment(ref _loadGeneration);
            _dirty = false;
            var result = Enumerate(path, sort, out bool avail2, out bool denied2);
            // A local folder that vanished falls back to the root and wipes history, so the view
            // never stays on a missing directory; this happens only if the root itself still
            // exists.
            if (!avail2 && !SamePath(path, RootPath) && Directory.Exists(RootPath))
            {
                CurrentPath = RootPath; _historyBack.Clear(); _historyForward.Clear();
                RebindWatcher();
                result = Enumerate(RootPath, sort, out avail2, out denied2);
            }
            IsAvailable = avail2; AccessDenied = denied2;
            IsLoading = false;
            _cache = result;
            return result;
        }

        /// <summary>
        /// Get last cached list (for no-delay paint before async enumeration completes; null if no cache)
        /// </summary>
        public List<PortalItem>? PeekCachedItems() => _cache;

        /// <summary>
        /// (Old API compatible) Scan by given string rule and direction, *directories always on top*.
        /// sortBy: "name" | "time" | "size" | "type"
        /// </summary>
        public List<PortalItem> GetItems(string sortBy, bool ascending = true)
        {
            var basekey = (sortBy ?? "name").Split('_')[0];
            var key = basekey == "type" ? "type" : basekey + "_" + (ascending ? "asc" : "desc");
            // Bypasses the cache and the Available/AccessDenied flags; the result is not stored.
            return Enumerate(CurrentPath, key, out _, out _);
        }

        private static List<PortalItem> Enumerate(string path, string sortKey,
            out bool available, out bool accessDenied)
        {
            var result = new List<PortalItem>();
            available = true;
            accessDenied = false;
            try
            {
                if (!Directory.Exists(path)) { available = false; return result; }

                var di = new DirectoryInfo(path);
                var dirs = new List<PortalItem>();
                var files = new List<PortalItem>();
                foreach (var entry in di.EnumerateFileSystemInfos())
                {
                    try
                    {
                        var attrs = entry.Attributes;
                        // Hidden entries, system files (system folders are kept), desktop.ini,
                        // Office "~$" lock files and dot-folders are never listed.
                        if ((attrs & FileAttributes.Hidden) != 0) continue;
                        if ((attrs & FileAttributes.System) != 0 && (attrs & FileAttributes.Directory) == 0)
                            continue;
                        if (entry.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
                            || entry.Name.StartsWith("~$")) continue;

                        if (entry is DirectoryInfo d)
                        {
                            if (d.Name.StartsWith(".")) continue;
                            dirs.Add(new PortalItem(d.FullName, d.Name, true, "<DIR>", 0,
                                d.LastWriteTime, "文件夹", d.LastWriteTime.ToString("yyyy/MM/dd HH:mm")));
                        }
                        else if (entry is FileInfo f)
                        {
                            long sizeBytes = 0;
                            // Length can throw if the file disappears after enumeration; the size
                            // is then shown as 0.
                            try { sizeBytes = f.Length; } catch { }
                            files.Add(new PortalItem(f.FullName, f.Name, false,
                                f.Extension.ToUpperInvariant(), sizeBytes,
                                f.LastWriteTime, FormatFileSize(sizeBytes),
                                f.LastWriteTime.ToString("yyyy/MM/dd HH:mm")));
                        }
                    }
                    catch
                    {
                        // Current entry disappeared/access denied concurrently - skip this one
                    }
                }
                // Natural sort comparer (cached)
                var nat = NaturalComparer.Instance;
                // Always put directory entries on top
                var dirSorted  = dirs.OrderBy(x => x.Name, nat);
                var fileSorted = files.OrderBy(x => x.Name, nat);
                // Folders stay ahead of files in every order; size and type sorting apply to files
                // only, and folders keep name order there.
                switch (sortKey)
                {
                    case "time_desc":
                        dirSorted  = dirs.OrderByDescending(x => x.LastModified);
                        fileSorted = files.OrderByDescending(x => x.LastModified);
                        break;
                    case "time_asc":
                        dirSorted  = dirs.OrderBy(x => x.LastModified);
                        fileSorted = files.OrderBy(x => x.LastModified);
                        break;
                    case "size_desc":
                        fileSorted = files.OrderByDescending(x => x.SizeBytes).ThenBy(x => x.Name, nat);
                        break;
                    case "size_asc":
                        fileSorted = files.OrderBy(x => x.SizeBytes).ThenBy(x => x.Name, nat);
                        break;
                    case "type":
                        fileSorted = files.OrderBy(x => x.Extension, StringComparer.OrdinalIgnoreCase)
                                          .ThenBy(x => x.Name, nat);
                        break;
                    // default "name_asc"
                }
                result.AddRange(dirSorted);
                result.AddRange(fileSorted);
            }
            catch (UnauthorizedAccessException) { accessDenied = true; }
            catch (IOException) { available = Directory.Exists(path); }
            catch { }

            return result;
        }

        // ==================== Watchdog (watcher + health check dual guarantee) ====================

        // NTFS's ChangeBuffer overflow/USN wrap-around, junction redirects etc. will silently drop events, so "refresh on event arrival" alone can get stuck.
        // Solution: Both watcher and timed health check keep viewing up-to-date, UI doesn't depend on events.
        // Rebind strictly follows "only replace after new one is successfully bound" order.

        /// Bind Watcher to current directory; fail → mark unavailable, wait for health check to rebind.
        private void RebindWatcher()
        {
            FileSystemWatcher? old;
            // The old watcher is detached under the lock before disposal so event handlers and
            // HealthCheck never see a half-disposed instance.
            lock (_gate) { old = _watcher; _watcher = null; }
            try { old?.Dispose(); } catch { }
            if (_disposed) return;
            var target = CurrentPath;
            if (IsNetworkPath(target))
            {
                // Network paths (UNC/remote mapped drives) will freeze Directory.Exists for 10-30s during disconnection/ghost mapping.
                // Hang this on the thread pool, caller returns immediately.
                System.Threading.Tasks.Task.Run(() => BindWatcher(target));
                return;
            }
            BindWatcher(target);
        }

        private void BindWatcher(string target)
        {
            try
            {
                // Binding may run on the thread pool for network paths; if the user navigated
                // meanwhile, binding the stale target would watch the wrong folder.
                if (_disposed || !SamePath(target, CurrentPath)) return; // Directory already switched by the time it's bound, abandon
                if (!Directory.Exists(target))
                {
                    // Only a missing root marks the portal unavailable; a missing subfolder is
                    // left for GetItems to fall back from.
                    if (SamePath(target, RootPath))
                    { var was = IsAvailable; IsAvailable = false; if (was) Notify(true); }
                    return;
                }
                var w = new FileSystemWatcher(target)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                                 | NotifyFilters.Attributes | NotifyFilters.LastWrite,
                    InternalBufferSize = 65536,
                    IncludeSubdirectories = false
                };
                w.Created += (_, __) => QueueNotify();
                w.Deleted += (_, __) => QueueNotify();
                w.Renamed += (_, __) => QueueNotify();
                w.Changed += (_, __) => QueueNotify();
                w.Error += (_, __) =>
                {
                    Invalidate(); QueueNotify();
                    // Buffer overflow etc.: rebind after a short delay (everything else is handled by the health check)
                    System.Threading.Tasks.Task.Delay(1500).ContinueWith(_ => { if (!_disposed) RebindWatcher(); });
                };
                w.EnableRaisingEvents = true;
                lock (_gate)
                {
                    // Checked again under the lock because CurrentPath can change between the
                    // first check and here; a late watcher is disposed instead of published.
                    if (_disposed || !SamePath(target, CurrentPath)) { w.Dispose(); return; }
                    _watcher = w; // Only replace on success
                }
                if (!IsAvailable) { IsAvailable = true; Invalidate(); Notify(true); }
            }
            catch { /* Unable to watch immediately (e.g., device not ready); health check will fill it 10s later */ }
        }

        /// <summary>
        /// Health check (executed every 10s) — fallback guarantee for Watcher no-event/disaster levels.
        /// Covers disk re-mount, directory recreation, drive letter change, watcher silent logout.
        /// </summary>
        private void HealthCheck()
        {
            if (_disposed) return;
            // Network path Directory.Exists may freeze for 10-30s; skip while the previous check is still running.
            if (System.Threading.Interlocked.Exchange(ref _healthBusy, 1) == 1) return;
            try
            {
                bool nowExists = Directory.Exists(CurrentPath);
                if (!nowExists && IsAvailable)
                {
                    Invalidate();
                    Notify(true);                      // From available → unavailable
                }
                else if (nowExists && (!IsAvailable || _watcher == null))
                {
                    Invalidate();
                    RebindWatcher();
                    Notify(true);                      // From unavailable/missing monitoring → restore
                }
            }
            catch { }
            finally { System.Threading.Interlocked.Exchange(ref _healthBusy, 0); }
        }

        /// <summary>Event notification: drop cache + throttled callback (leading + trailing, last change always delivered)</summary>
        private void QueueNotify()
        {
            _dirty = true;
            bool fire = false;
            lock (_gate)
            {
                if (_disposed) return;
                long now = Environment.TickCount64;
                // Leading edge: the first event after more than 400 ms of quiet notifies at once.
                // Later events within the window only re-arm the 300 ms trailing timer, so a burst
                // ends with exactly one final notify.
                if (!_trailingPending && now - _lastNotify > NotifyThrottleMs)
                { _lastNotify = now; fire = true; }
                else
                {
                    _trailingPending = true;
                    _trailing ??= new System.Threading.Timer(_ => TrailingFire());
                    // Re-arming on every event pushes the trailing fire back until events stop for
                    // 300 ms.
                    _trailing.Change(300, System.Threading.Timeout.Infinite);
                }
            }
            if (fire) Notify(true);
        }

        private void TrailingFire()
        {
            // Stamping _lastNotify here keeps an event right after the trailing fire inside the
            // throttle window.
            lock (_gate) { _trailingPending = false; _lastNotify = Environment.TickCount64; }
            _dirty = true;
            Notify(true);
        }

        private void Notify(bool force = false)
        {
            if (_disposed) return;
            try { OnContentChanged?.Invoke(); } catch { }
        }


        // Event throttling + status
        private const int NotifyThrottleMs = 400;
        private readonly object _gate = new object();
        private volatile bool _dirty = true;
        private bool _disposed;
        private int _healthBusy;

        // Read-only views
        public string SortKey { get; private set; } = "name_asc";

        // Cache
        private List<PortalItem>? _cache;
        private int _loadGeneration;
        private readonly Stack<string> _historyBack = new Stack<string>();
        private readonly Stack<string> _historyForward = new Stack<string>();

        // Monitoring state (protected by _gate)
        private FileSystemWatcher? _watcher;
        private System.Threading.Timer? _healthTimer;

        // Debouncing
        private System.Threading.Timer? _trailing;
        private bool _trailingPending;
        private long _lastNotify;

        /// <summary>
        /// Path safety judgment (cannot go beyond root directory)
        /// </summary>
        public bool IsInsideRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            var full = SafeFull(path).TrimEnd('\\', '/');
            var r = RootPath.TrimEnd('\\', '/');
            // Comparing with a trailing separator keeps a sibling such as D:\Work2 from passing as
            // inside root D:\Work.
            return full.Equals(r, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static bool SamePath(string? a, string? b)
            => string.Equals(a?.TrimEnd('\\', '/'), b?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

        private static string SafeFull(string path)
        {
            // Invalid path text is returned unchanged instead of throwing, so callers then fail on
            // the Exists or prefix checks.
            try { return Path.GetFullPath(path); } catch { return path; }
        }

        /// <summary>
        /// Whether path is a network path (UNC \\server\share, or actual network drive mapped to letter).
        /// Both can freeze for 10-30s during network flicker: directly calling Directory.Exists/
        /// GetDirectories would hang the UI thread. Network paths must take the async path.
        /// </summary>
        public static bool IsNetworkPath(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return false;
                // UNC paths are decided without DriveInfo, which does not accept a share root.
                if (path.StartsWith(@"\\")) return true; // UNC form is always network
                var root = Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(root)) return false;
                var di = new DriveInfo(root); // Only check drive type

                return di.DriveType == DriveType.Network;
            }
            catch { return false; }
        }

        /// <summary>File size friendly display</summary>
                    public static string FormatFileSize(long bytes)
        {
            if (bytes < 1024L) return $"{bytes} B";
            // Example: 1536 bytes gives "1.5 KB"; 1073741824 bytes gives "1.00 GB".
            if (bytes < 1048576L) return $"{bytes / 1024.0:F1} KB";
            if (bytes < 1048576L * 1024) return $"{bytes / 1048576.0:F1} MB";
            return $"{bytes / (1048576.0 * 1024):F2} GB";
        }

        public void Dispose()
        {
            // Set first so background loads, timers and handlers already running stop before the
            // objects they use are disposed.
            _disposed = true;
            FileSystemWatcher? w;
            lock (_gate) { w = _watcher; _watcher = null; }
            try { w?.Dispose(); } catch { }
            try { _trailing?.Dispose(); } catch { }
            try { _healthTimer?.Dispose(); } catch { }
            _trailing = null; _healthTimer = null;
        }

        /// <summary>Windows Explorer natural sort (StrCmpLogicalW)</summary>
        private sealed class NaturalComparer : IComparer<string>
        {
            [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            private static extern int StrCmpLogicalW(string x, string y);

            public static readonly NaturalComparer Instance = new NaturalComparer();

            public int Compare(string? x, string? y)
            {
                // Null names compare as empty text; if the native call fails, the culture-aware
                // comparison ignoring case is used instead.
                try { return StrCmpLogicalW(x ?? "", y ?? ""); }
                catch { return string.Compare(x, y, StringComparison.CurrentCultureIgnoreCase); }
            }
        }
    }
}
