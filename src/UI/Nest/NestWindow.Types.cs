/*
 * Holds the helper types behind the nest window, its row model and palette, a file staging store
 * and a folder-target menu builder. During an edge test, EdgeTestFrame eases the cursor toward a
 * target that EdgeTestStep aims, and each step then screenshots the window. EdgeTestRun.Finish
 * restores and saves the window's geometry. RowMenu actions edit recents or favourites and then
 * call ReloadData followed by UpdateLayoutAndSize. TrayStore keeps up to 50 paths in tray.json
 * behind one lock and raises Changed outside it. BoardActionBar fills "move to" / "copy to"
 * submenus and disables folders that already hold every selected item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Services.Promo;
using VelteRix.Prototype.UI.Files;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI.Nest
{
    public sealed partial class NestWindow : Form
    {
        private sealed partial class EdgeTestRun
        {
            /// <summary>
            /// Ends an edge test. When the run is not ok, only the done callback runs and the
            /// window is left where it is. Otherwise the original location and size are put back
            /// before the geometry and config are saved, so the saved values are the restored ones
            /// and not the test positions.
            /// </summary>
            internal void Finish()
            {
                if (!ok)
                {
                    done?.Invoke();
                    return;
                }

                NestWindow.SetWindowPos(inst.Handle, IntPtr.Zero, origLoc.X, origLoc.Y, origSize.Width, origSize.Height, 20u);
                inst.SavePinnedGeometry(Screen.FromControl(inst));
                inst.SaveNestConfig();
                NestWindow.PinLog("2.42b 边缘测试结束（已恢复位置）：" + inst.StateText());
                done?.Invoke();
            }
        }

        private sealed class EdgeTestStep
        {
            /// <summary>
            /// Step description: a label for the log, a kind passed to the screenshot callback, and
            /// a function giving the cursor offset relative to the run's grab point.
            /// </summary>
            public (string Name, string Kind, Func<(int, int)> At) p;

            public NestWindow.EdgeTestRun run;

            public EdgeTestStep()
            {
            }

            /// <summary>
            /// Sets the run's cursor target to the grab point plus this step's offset. With grab
            /// (500,20) and offset (-30,0), the target becomes (470,20).
            /// </summary>
            internal void Aim()
            {
                if (!run.ok)
                    return;
                var (dx, dy) = p.At();
                run.to = new Point(run.grab.X + dx, run.grab.Y + dy);
            }

            /// <summary>
            /// Logs the window state and screenshots the window bounds grown by 8 px on every side.
            /// A 300×200 window gives a 316×216 bitmap.
            /// </summary>
            internal void Capture()
            {
                if (!run.ok)
                    return;
                NestWindow.PinLog("2.42b " + p.Name + "：" + run.inst.StateText());
                try
                {
                    Rectangle rectangle = run.inst.Bounds;
                    rectangle.Inflate(8, 8);
                    using (Bitmap bitmap = new Bitmap(rectangle.Width, rectangle.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        using (Graphics graphics = Graphics.FromImage(bitmap))
                        {
                            // CopyFromScreen reads whatever is on screen, so other windows
                            // overlapping the inflated rectangle appear in the image too.
                            graphics.CopyFromScreen(rectangle.Location, Point.Empty, rectangle.Size);
                        }

                        // The bitmap is disposed when the using block ends, so the callback must
                        // copy or save it before returning.
                        run.shot?.Invoke(p.Kind, bitmap);
                    }
                }
                catch (Exception ex)
                {
                    // A failed capture is only logged. Execution still falls through to the line
                    // below, so the test goes on.
                    NestWindow.PinLog("截图失败：" + ex.Message);
                }

                // The next step's cursor path starts from this step's target.
                run.fromPt = run.to;
            }
        }

        /// <summary>
        /// One frame of the cursor animation between the run's fromPt and to points.
        /// </summary>
        private sealed class EdgeTestFrame
        {
            public int frame;

            public NestWindow.EdgeTestStep step;

            public EdgeTestFrame()
            {
            }

            /// <summary>
            /// Places the cursor frame/8 of the way from fromPt to to, rounding each axis. From
            /// (100,100) to (180,140), frame 4 gives (140,120) and frame 8 lands exactly on the
            /// target. Nothing moves once the run is not ok.
            /// </summary>
            internal void MoveCursor()
            {
                if (step.run.ok)
                    Cursor.Position = new Point(step.run.fromPt.X + (int)Math.Round((step.run.to.X - step.run.fromPt.X) * frame / 8.0), step.run.fromPt.Y + (int)Math.Round((step.run.to.Y - step.run.fromPt.Y) * frame / 8.0));
            }
        }

        /// <summary>
        /// Carries the rest mode and owner for the actions run after a morph animation.
        /// </summary>
        private sealed class MorphLanding
        {
            public PillMode restMode;

            public NestWindow owner;

            public MorphLanding()
            {
            }

            internal void Land()
            {
                NestTopHandle.LandAfterMorph(restMode);
            }

            /// <summary>
            /// Calls the hide timer's tick handler directly, with a null sender and empty event
            /// args.
            /// </summary>
            internal void HideAfterLanding()
            {
                owner.HideTimer_Tick(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Context-menu state for one row. Its methods serve as menu actions and read the captured
        /// menu, owner and row.
        /// </summary>
        private sealed class RowMenu
        {
            public ZenithContextMenuStrip menu;

            public NestWindow owner;

            public NestRow row;

            public Predicate<RecentProgramItem> rowMatch;

            public RowMenu()
            {
            }

            /// <summary>
            /// In 360 light mode the item is added as a custom action with no separator before it.
            /// Otherwise the plain custom-item path is used.
            /// </summary>
            internal void AddItem(string text, Action act)
            {
                if (menu.Is360LightMode)
                    menu.Add360LightItem(text, act, null, addSeparatorBefore: false, customAction: true);
                else
                    menu.AddCustomItem(text, act);
            }

            internal void OpenFolder()
            {
                owner.OpenRecentFolder(row.FullPath, owner.RowIconScreenRect(row));
            }

            internal void ShowFolderInExplorer()
            {
                OpenInExplorer(row.FullPath);
            }

            internal void CopyFolderPath()
            {
                CopyText(row.FullPath);
            }

            /// <summary>
            /// Adds the folder to the owner's active favourites group, then rebuilds data and
            /// layout so the new entry shows.
            /// </summary>
            internal void AddFolderToFavorites()
            {
                FavStore.Add(row.FullPath, null, null, owner._activeGroup);
                owner.ReloadData();
                owner.UpdateLayoutAndSize();
            }

            internal void ShowItemInExplorer()
            {
                OpenInExplorer(row.FullPath);
            }

            internal void CopyItemPath()
            {
                CopyText(row.FullPath);
            }

            /// <summary>
            /// Hides the program from recents and removes it from the cached list right away. The
            /// match predicate is created on first use and reused after that.
            /// </summary>
            internal void HideProgram()
            {
                NestRecentPrograms.Hide(row.FullPath);
                owner._recentProgramsCache?.RemoveAll(rowMatch ?? (rowMatch = MatchesRow));
                owner.ReloadData();
                owner.UpdateLayoutAndSize();
            }

            /// <summary>
            /// Paths are compared without regard to case.
            /// </summary>
            internal bool MatchesRow(RecentProgramItem x)
            {
                return string.Equals(x.Path, row.FullPath, StringComparison.OrdinalIgnoreCase);
            }

            internal void OpenRowFile()
            {
                owner.OpenFile(row.FullPath);
            }

            /// <summary>
            /// Hides the nest first, then opens the file manager at the item's folder with the item
            /// passed along. When GetDirectoryName returns null, the item's own path is used as the
            /// folder.
            /// </summary>
            internal void RevealInFileManager()
            {
                owner.HideNest();
                VelteRix.Prototype.UI.Files.FileManager.Open(Path.GetDirectoryName(row.FullPath) ?? row.FullPath, row.FullPath, owner.RowIconScreenRect(row, pin: false));
            }

            internal void CopyFilePath()
            {
                CopyText(row.FullPath);
            }
        }

        /// <summary>
        /// Pages of the nest window.
        /// </summary>
        internal enum NestPage
        {
            Fav,
            Boxes,
            Todo,
            Recent
        }

        /// <summary>
        /// Plain int rectangle and point pairs. Struct fields lay out in declaration order by
        /// default, so reordering them changes the memory layout.
        /// </summary>
        private struct DbgRect
        {
            public int Left;

            public int Top;

            public int Right;

            public int Bottom;
        }

        private struct DbgPoint
        {
            public int X;

            public int Y;
        }

        internal struct NestRect
        {
            public int left;

            public int top;

            public int right;

            public int bottom;
        }

        internal struct NestPoint
        {
            public int x;

            public int y;
        }

        /// <summary>
        /// Fields are in the same order as the Win32 MINMAXINFO structure: reserved, max size, max
        /// position, min and max track size.
        /// </summary>
        internal struct NestMinMaxInfo
        {
            public NestPoint reserved;

            public NestPoint maxSize;

            public NestPoint maxPosition;

            public NestPoint minTrackSize;

            public NestPoint maxTrackSize;
        }

        /// <summary>
        /// Fields are in the same order as the Win32 WINDOWPOS structure.
        /// </summary>
        internal struct NestWindowPos
        {
            public IntPtr hwnd;

            public IntPtr hwndInsertAfter;

            public int x;

            public int y;

            public int cx;

            public int cy;

            public uint flags;
        }

        /// <summary>
        /// The order is left, right, top, bottom, unlike NestRect, and follows the Win32 MARGINS
        /// structure.
        /// </summary>
        private struct NestMargins
        {
            public int left;

            public int right;

            public int top;

            public int bottom;
        }
    }
}

namespace VelteRix.Prototype.UI.Nest
{
    /// <summary>
    /// One display row in the nest lists. The factory methods fill the title, subtitle and
    /// relative-time text from a path or program entry.
    /// </summary>
    internal sealed class NestRow
    {
        /// <summary>
        /// Decides which factory built the row. A SearchAll row has no path, so FullPath stays
        /// empty.
        /// </summary>
        public RowKind Kind;

        public FavItem? Fav;

        public string FullPath = "";

        public string Title = "";

        public string Sub = "";

        public string Time = "";

        public DateTime Stamp;

        /// <summary>
        /// Trailing separators are trimmed before the name is taken, so "C:\Docs\" gives the title
        /// "Docs". When the name comes out empty, as for a drive root, the whole path becomes the
        /// title. The subtitle is the parent directory, or the path itself when there is none. Demo
        /// paths inside the promo scope get a fixed label instead.
        /// </summary>
        public static NestRow ForFolder(string path, DateTime time)
        {
            string title = System.IO.Path.GetFileName(path.TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(title))
                title = path;
            return new NestRow
            {
                Kind = RowKind.Folder,
                FullPath = path,
                Title = title,
                Sub = (PromoDemo.InScope && PromoData.IsDemoPath(path)) ? "此电脑 › 文档 › 天才猫演示" : (System.IO.Path.GetDirectoryName(path) ?? path),
                Time = NestWindow.FormatTimeAgo(time),
                Stamp = time
            };
        }

        /// <summary>
        /// The title is the file name and the subtitle is only the parent folder's name.
        /// "C:\a\b\c.txt" gives the title "c.txt" and the subtitle "b".
        /// </summary>
        public static NestRow ForFile(string path, DateTime time)
        {
            string text = (System.IO.Path.GetDirectoryName(path) ?? "");
            return new NestRow
            {
                Kind = RowKind.File,
                FullPath = path,
                Title = System.IO.Path.GetFileName(path),
                Sub = (PromoDemo.InScope && PromoData.IsDemoPath(path)) ? "天才猫演示" : System.IO.Path.GetFileName(text.TrimEnd('\\', '/')),
                Time = NestWindow.FormatTimeAgo(time),
                Stamp = time
            };
        }

        /// <summary>
        /// The title comes from the program's own name, not its file name. The subtitle is the name
        /// of the folder holding its executable, and the time text and stamp come from LastRun.
        /// </summary>
        public static NestRow ForProgram(RecentProgramItem p)
        {
            string text = (System.IO.Path.GetDirectoryName(p.Path) ?? "");
            return new NestRow
            {
                Kind = RowKind.Program,
                FullPath = p.Path,
                Title = p.Name,
                Sub = System.IO.Path.GetFileName(text.TrimEnd('\\', '/')),
                Time = NestWindow.FormatTimeAgo(p.LastRun),
                Stamp = p.LastRun
            };
        }

        /// <summary>
        /// A synthetic last row that offers a search for the query. It has no path and no time.
        /// </summary>
        public static NestRow SearchAll(string query)
        {
            return new NestRow
            {
                Kind = RowKind.SearchAll,
                Title = "在天才猫文件中搜索“" + query + "”"
            };
        }
    }
}

namespace VelteRix.Prototype.UI.Nest
{
    /// <summary>
    /// Semi-transparent theme colours, chosen on every access from FinderTheme.Dark, so a theme
    /// switch takes effect on the next paint.
    /// </summary>
    internal static class NestPalette
    {
        /// <summary>
        /// The panel is mostly opaque: alpha 210 in light mode and 215 in dark mode.
        /// </summary>
        public static Color Panel
        {
            get
            {
                if (!FinderTheme.Dark)
                    return Color.FromArgb(210, 246, 247, 250);
                return Color.FromArgb(215, 38, 39, 43);
            }
        }

        public static Color Border
        {
            get
            {
                if (!FinderTheme.Dark)
                    return Color.FromArgb(40, 0, 0, 0);
                return Color.FromArgb(70, 255, 255, 255);
            }
        }

        public static Color Highlight
        {
            get
            {
                if (!FinderTheme.Dark)
                    return Color.FromArgb(120, 255, 255, 255);
                return Color.FromArgb(28, 255, 255, 255);
            }
        }

        public static Color TileHover
        {
            get
            {
                if (!FinderTheme.Dark)
                    return Color.FromArgb(15, 0, 0, 0);
                return Color.FromArgb(18, 255, 255, 255);
            }
        }

        /// <summary>
        /// The accent colour at alpha 51, about 20% opacity.
        /// </summary>
        public static Color DropTint => Color.FromArgb(51, NestTokens.Accent);
    }
}

namespace VelteRix.Prototype.UI.Nest
{
    /// <summary>文件暂存盘 — 一条暂存条目（向后兼容老 tray.json：多出来的字段一律可选）。</summary>
    internal sealed class TrayEntry
    {
        /// <summary>绝对路径（文件或文件夹）。</summary>
        public string Path { get; set; } = "";

        /// <summary>加入暂存盒的时间（UTC）。</summary>
        public DateTime AddedAt { get; set; }

        /// <summary>true = 暂存盒自己生成的文件（截图/OCR）：过期时移入缓存目录的 expired 子目录。</summary>
        public bool Owned { get; set; }

        /// <summary>路径消失的时间（UTC）。null = 路径存在（或尚未发现消失）。</summary>
        public DateTime? MissingSince { get; set; }
    }

    /// <summary>文件暂存盘的数据层：条目清单、24 小时无接触整批过期、路径存在校验。
    /// 所有读写都在锁内；<see cref="Changed"/> 一律在锁外派发。
    /// 条目与上次接触时刻一起持久化进 tray.json。
    /// </summary>
    internal static class TrayStore
    {
        /// <summary>24 小时无接触 → 整批清空（加入 / 移除 / 清空 / 还原都算「有接触」）。</summary>
        private static readonly TimeSpan ExpireAfter = TimeSpan.FromHours(24);

        /// <summary>缺失宽限：路径消失超过这个时长才从清单移除。</summary>
        private static readonly TimeSpan MissingGrace = TimeSpan.FromSeconds(60);

        /// <summary>最多保留条数。</summary>
        private const int MaxItems = 50;

        /// <summary>
        /// Guards _items, _loaded and _lastTouched. Every public member takes it before touching
        /// them.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// UTF-8 without a byte-order mark, used for both reading and writing tray.json.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        /// <summary>写盘用缩进格式。</summary>
        private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };

        /// <summary>tray.json 的文件形状。</summary>
        internal sealed class TrayFile
        {
            /// <summary>
            /// Serialized in list order, so index 0, the newest entry, is written first.
            /// </summary>
            public List<TrayEntry> Items { get; set; } = new List<TrayEntry>();

            /// <summary>上次接触时刻（UTC）；老文件无此字段时为默认值，加载时忽略。</summary>
            public DateTime LastTouched { get; set; }
        }

        /// <summary>
        /// Newest first. Add inserts at index 0 and trims from the end.
        /// </summary>
        private static List<TrayEntry> _items = new List<TrayEntry>();

        /// <summary>
        /// Set before the load attempt, so a failed or empty load is not retried later in the
        /// process.
        /// </summary>
        private static bool _loaded;

        /// <summary>上次接触时刻（UTC）。</summary>
        private static DateTime _lastTouched = DateTime.UtcNow;

        /// <summary>
        /// Raised after the lock is released, so handlers may call back into the store.
        /// </summary>
        public static event Action Changed;

        /// <summary>条目快照（新加入在最上）。线程安全：返回副本。</summary>
        public static IReadOnlyList<TrayEntry> Items
        {
            get
            {
                lock (_lock)
                {
                    EnsureLoaded();
                    // Returns a new list. The entries inside are the same objects the store holds.
                    return _items.ToList();
                }
            }
        }

        public static int Count
        {
            get
            {
                lock (_lock)
                {
                    EnsureLoaded();
                    return _items.Count;
                }
            }
        }

        /// <summary>上次接触时刻（UTC）。只观察，不刷新、不清空；过期判定在 <see cref="Sweep"/>。</summary>
        public static DateTime LastTouched
        {
            get
            {
                lock (_lock)
                {
                    EnsureLoaded();
                    return _lastTouched;
                }
            }
        }

        /// <summary>暂存盒自己生成的材料（截图 / OCR）的缓存目录；过期的 Owned 条目移入其下 expired 子目录。</summary>
        public static string CacheDir
        {
            get
            {
                // The folder is created on every read. A failure to create it is ignored and the
                // path is returned anyway.
                string text = System.IO.Path.Combine(VelteRix.Prototype.Storage.ConfigurationService.ConfigDir, "tray_cache");
                try
                {
                    System.IO.Directory.CreateDirectory(text);
                }
                catch
                {
                }

                return text;
            }
        }

        /// <summary>去重后插最上（已在池中的条目会被顶到最上）。返回是「新加入」的数量。</summary>
        public static int Add(IEnumerable<string> paths, bool owned = false)
        {
            // Returns only the count of entries that are new. Moving an existing path to the top
            // still counts as a change but not as an addition.
            int added = 0;
            bool changed = false;
            lock (_lock)
            {
                EnsureLoaded();
                DateTime utcNow = DateTime.UtcNow;
                foreach (string item in paths ?? Enumerable.Empty<string>())
                {
                    // Blank, unresolvable or missing paths are skipped without error.
                    string text = Normalize(item);
                    if (text == null || !Exists(text))
                        continue;
                    int index = _items.FindIndex(e => string.Equals(e.Path, text, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0)
                    {
                        TrayEntry entry = _items[index];
                        _items.RemoveAt(index);
                        entry.MissingSince = null;
                        // Owned can only be switched on here. Re-adding an owned path with
                        // owned=false keeps it owned.
                        if (owned)
                            entry.Owned = true;
                        _items.Insert(0, entry);
                    }
                    else
                    {
                        _items.Insert(0, new TrayEntry
                        {
                            Path = text,
                            AddedAt = utcNow,
                            Owned = owned
                        });
                        added++;
                    }

                    changed = true;
                }

                // Trimming happens after the whole batch, so the oldest entries fall off the end.
                // With 50 entries and 2 new ones, the last 2 are removed.
                if (_items.Count > MaxItems)
                    _items.RemoveRange(MaxItems, _items.Count - MaxItems);
                if (changed)
                {
                    _lastTouched = utcNow;
                    SaveLocked();
                }
            }

            // Changed fires outside the lock, after the save.
            if (changed)
                Changed?.Invoke();
            return added;
        }

        /// <summary>移除指定路径的条目。</summary>
        public static void Remove(IEnumerable<string> paths)
        {
            bool changed = false;
            lock (_lock)
            {
                EnsureLoaded();
                // The requested paths are normalized and compared without regard to case against
                // the stored paths.
                HashSet<string> wanted = new HashSet<string>((paths ?? Enumerable.Empty<string>()).Select(Normalize).Where(p => p != null), StringComparer.OrdinalIgnoreCase);
                int before = _items.Count;
                _items.RemoveAll(e => wanted.Contains(e.Path));
                if (_items.Count != before)
                {
                    changed = true;
                    _lastTouched = DateTime.UtcNow;
                    SaveLocked();
                }
            }

            if (changed)
                Changed?.Invoke();
        }

        /// <summary>清空，返回被清掉的条目（供撤销时 <see cref="Restore"/>）。</summary>
        public static List<TrayEntry> Clear()
        {
            // Always saves and resets the touch time, even when nothing was in the list. Changed
            // fires only if entries were actually removed.
            List<TrayEntry> list;
            lock (_lock)
            {
                EnsureLoaded();
                list = _items.ToList();
                _items.Clear();
                _lastTouched = DateTime.UtcNow;
                SaveLocked();
            }

            if (list.Count > 0)
                Changed?.Invoke();
            return list;
        }

        /// <summary>撤销「清空」：把条目加回（已在清单中的路径跳过）。</summary>
        public static void Restore(List<TrayEntry> entries)
        {
            // Restored entries are appended at the end, below anything added since the clear.
            // Paths already present are skipped, and each restored entry is marked as present
            // again.
            if (entries == null || entries.Count == 0)
                return;
            bool changed = false;
            lock (_lock)
            {
                EnsureLoaded();
                foreach (TrayEntry entry in entries)
                {
                    if (entry != null && !string.IsNullOrEmpty(entry.Path) && !_items.Any(e => string.Equals(e.Path, entry.Path, StringComparison.OrdinalIgnoreCase)))
                    {
                        entry.MissingSince = null;
                        _items.Add(entry);
                        changed = true;
                    }
                }

                // When the combined list is over 50, the restored entries are the first to be
                // dropped.
                if (_items.Count > MaxItems)
                    _items.RemoveRange(MaxItems, _items.Count - MaxItems);
                if (changed)
                {
                    _lastTouched = DateTime.UtcNow;
                    SaveLocked();
                }
            }

            if (changed)
                Changed?.Invoke();
        }

        /// <summary>身份校验（文件存在 OR 文件夹存在）。</summary>
        public static bool Exists(TrayEntry e)
        {
            // Null entries and empty paths count as missing.
            if (e == null || string.IsNullOrEmpty(e.Path))
                return false;
            try
            {
                return Exists(e.Path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 生命周期：24 小时无接触整批清空（Owned 条目移入 expired 目录）；路径消失先给 60 秒宽限，
        /// 宽限结束仍不存在才从清单移除。有改动时落盘并派发 Changed，返回是否改动。
        /// </summary>
        public static bool Sweep(DateTime now)
        {
            // Runs expiry first, then the missing-path check. After an expiry the list is empty,
            // so the check has nothing to do.
            bool changed = false;
            lock (_lock)
            {
                EnsureLoaded();
                // Kinds other than Utc are treated as local time and converted, so callers may
                // pass either local or UTC time.
                DateTime utcNow = now.ToUniversalTime();
                // Expiry applies only when there are entries and more than 24 hours have passed
                // since the last touch. Sweeping never counts as a touch, except that an expiry
                // resets the clock.
                if (_items.Count > 0 && utcNow - _lastTouched > ExpireAfter)
                {
                    List<TrayEntry> list = _items.ToList();
                    _items.Clear();
                    foreach (TrayEntry item in list)
                    {
                        // Only owned entries that still exist are moved. Entries that are not
                        // owned are simply dropped from the list, and their files stay where they
                        // are.
                        if (item.Owned && Exists(item))
                            MoveToExpired(item);
                    }

                    NoteStore.Log("tray expired: " + list.Count + " 条已过期清空");
                    _lastTouched = utcNow;
                    changed = true;
                }

                // Walks backwards so that RemoveAt does not shift entries that are still to be
                // visited.
                for (int num = _items.Count - 1; num >= 0; num--)
                {
                    TrayEntry trayEntry = _items[num];
                    if (Exists(trayEntry))
                    {
                        if (trayEntry.MissingSince.HasValue)
                        {
                            trayEntry.MissingSince = null;
                            changed = true;
                        }

                        continue;
                    }

                    // The first sweep that finds a path gone records the time. A later sweep
                    // removes the entry once more than 60 seconds have passed. A path seen missing
                    // at 10:00:00 survives a sweep at 10:00:30 and is removed at 10:01:01.
                    if (!trayEntry.MissingSince.HasValue)
                    {
                        trayEntry.MissingSince = utcNow;
                        changed = true;
                    }
                    else if (utcNow - trayEntry.MissingSince.Value > MissingGrace)
                    {
                        _items.RemoveAt(num);
                        changed = true;
                    }
                }

                if (changed)
                    SaveLocked();
            }

            if (changed)
                Changed?.Invoke();
            return changed;
        }

        // ------------------------------ 实现 ------------------------------
        private static void EnsureLoaded()
        {
            if (_loaded)
                return;
            // If the file is unreadable, the store starts empty and the bad file stays on disk
            // until the next save overwrites it.
            _loaded = true;
            try
            {
                string filePath = FilePath;
                if (System.IO.File.Exists(filePath))
                {
                    TrayFile trayFile = System.Text.Json.JsonSerializer.Deserialize<TrayFile>(System.IO.File.ReadAllText(filePath, Utf8));
                    if (trayFile != null)
                    {
                        // Null and blank-path entries are dropped and only the first 50 are kept.
                        _items = (trayFile.Items ?? new List<TrayEntry>()).Where(e => e != null && !string.IsNullOrWhiteSpace(e.Path)).Take(MaxItems).ToList();
                        // Old files without LastTouched keep the in-memory start value, so the
                        // 24-hour clock starts from when the type was first used.
                        if (trayFile.LastTouched != default(DateTime))
                            _lastTouched = trayFile.LastTouched;
                    }
                }
            }
            catch (Exception ex)
            {
                NoteStore.Log("tray load failed: " + ex.Message);
                _items = new List<TrayEntry>();
            }
        }

        /// <summary>
        /// Must be called while holding the lock, because it serializes the live _items list.
        /// </summary>
        private static void SaveLocked()
        {
            try
            {
                System.IO.Directory.CreateDirectory(VelteRix.Prototype.Storage.ConfigurationService.ConfigDir);
                string filePath = FilePath;
                string destFileName = filePath + ".tmp";
                TrayFile value = new TrayFile
                {
                    LastTouched = _lastTouched,
                    Items = _items
                };
                // Writes to a .tmp file and then moves it over tray.json, so the previous file
                // stays intact if the write throws. Save errors are only logged.
                System.IO.File.WriteAllText(destFileName, System.Text.Json.JsonSerializer.Serialize(value, JsonOpts), Utf8);
                System.IO.File.Move(destFileName, filePath, overwrite: true);
            }
            catch (Exception ex)
            {
                NoteStore.Log("tray save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Moves an owned file or folder into expired/&lt;local date yyyyMMdd&gt; under the cache
        /// folder, using a free name. Any failure, including running out of names, is logged and
        /// the entry is still gone from the list.
        /// </summary>
        private static void MoveToExpired(TrayEntry e)
        {
            try
            {
                string path = System.IO.Path.Combine(CacheDir, "expired", DateTime.Now.ToString("yyyyMMdd"));
                System.IO.Directory.CreateDirectory(path);
                string text = e.Path.TrimEnd('\\', '/');
                bool isDir = System.IO.Directory.Exists(text);
                string dest = UniqueDest(path, System.IO.Path.GetFileName(text), isDir);
                if (isDir)
                    System.IO.Directory.Move(text, dest);
                else
                    System.IO.File.Move(text, dest, overwrite: false);
                NoteStore.Log("tray expired moved " + text + " -> " + dest);
            }
            catch (Exception ex)
            {
                NoteStore.Log("tray expired move failed " + e.Path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns folder\name when free, otherwise tries "stem (2)ext" up to "stem (9999)ext".
        /// "shot.png" becomes "shot (2).png". Folders keep their whole name as the stem.
        /// </summary>
        private static string UniqueDest(string folder, string name, bool isDir)
        {
            string text = System.IO.Path.Combine(folder, name);
            if (!Exists(text))
                return text;
            string stem = (isDir ? name : System.IO.Path.GetFileNameWithoutExtension(name));
            string ext = (isDir ? "" : System.IO.Path.GetExtension(name));
            for (int i = 2; i < 10000; i++)
            {
                text = System.IO.Path.Combine(folder, stem + " (" + i + ")" + ext);
                if (!Exists(text))
                    return text;
            }

            throw new System.IO.IOException("无法为 " + name + " 找到可用的名字");
        }

        /// <summary>
        /// Resolves relative paths against the current directory and strips trailing separators.
        /// Paths of 3 characters or fewer keep theirs, so "C:\" stays a root while "C:\Temp\"
        /// becomes "C:\Temp". It returns null on blank or invalid input.
        /// </summary>
        private static string Normalize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            try
            {
                string text = System.IO.Path.GetFullPath(raw.Trim());
                if (text.Length > 3)
                    text = text.TrimEnd('\\', '/');
                return text;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A path counts as existing if it is either a file or a directory. Any exception is
        /// treated as not existing.
        /// </summary>
        private static bool Exists(string p)
        {
            try
            {
                return System.IO.File.Exists(p) || System.IO.Directory.Exists(p);
            }
            catch
            {
                return false;
            }
        }

        private static string FilePath => System.IO.Path.Combine(VelteRix.Prototype.Storage.ConfigurationService.ConfigDir, "tray.json");
    }
}

namespace VelteRix.Prototype.UI.Files
{
    /// <summary>底部动作栏菜单工具 —— 「移动到」/「复制到」的目标文件夹子菜单。</summary>
    internal static class BoardActionBar
    {
        /// <summary>「未分类」行的目标标题。</summary>
        internal const string UncatTitle = "未分类（当前文件夹）";

        /// <summary>目标子菜单共享组装：已选全部已在该文件夹的项禁用，末尾「其它文件夹…」。</summary>
        internal static void AddTargetItems(
            System.Windows.Forms.ToolStripItemCollection items,
            System.Collections.Generic.IReadOnlyList<(string Path, string Title)> cols,
            System.Collections.Generic.IReadOnlyCollection<string> selected,
            System.Action<string> pick,
            System.Action pickOther)
        {
            // For each folder, p is copied into a local so each menu item's lambda picks its own
            // folder. A folder is disabled, with no action, when every selected item is already in
            // it.
            foreach (var col in cols)
            {
                string p = col.Path;
                // An empty selection never counts as visited, so every folder stays enabled.
                bool visited = AllIn(selected, p);
                items.Add(ZenithContextMenuStrip.Create360LightSubMenuItem(
                    col.Title,
                    visited ? (System.Action)null : () => pick(p),
                    ZenithMenuIcons.Folder, false, !visited));
            }
            items.Add(new System.Windows.Forms.ToolStripSeparator());
            items.Add(ZenithContextMenuStrip.Create360LightSubMenuItem("其它文件夹…", pickOther, ZenithMenuIcons.Folder, false, true));
        }

        /// <summary>建一个目标文件夹子菜单项（含「其它文件夹…」拾取）。</summary>
        internal static System.Windows.Forms.ToolStripMenuItem MakeTargetSubMenu(
            string text,
            System.Drawing.Image icon,
            System.Collections.Generic.IReadOnlyList<(string Path, string Title)> cols,
            System.Collections.Generic.IReadOnlyCollection<string> selected,
            System.Action<string> pick,
            System.Windows.Forms.Control owner)
        {
            System.Windows.Forms.ToolStripMenuItem b = new System.Windows.Forms.ToolStripMenuItem(text);
            // AutoSize is turned off so that the fixed 204×29 size takes effect.
            b.Height = 29;
            b.AutoSize = false;
            b.Width = 204;
            b.Image = icon;
            ZenithContextMenuStrip.ApplyDarkThemeToDropDown(b.DropDown);
            // The other-folder choice goes through PickOtherFolder with the given owner, and its
            // result ends up in the same pick callback.
            AddTargetItems(b.DropDownItems, cols, selected, pick, () => PickOtherFolder(owner, pick));
            return b;
        }

        /// <summary>「其它文件夹」拾取 —— 投递到 owner 的消息循环后弹文件夹浏览框（测试环境下不弹）。</summary>
        internal static void PickOtherFolder(System.Windows.Forms.Control owner, System.Action<string> pick)
        {
            // Under test no dialog opens. Without a created handle nothing is queued, so the
            // request is silently dropped.
            if (TestGuard.IsTest(owner))
                return;
            try
            {
                // BeginInvoke runs the dialog later, from the owner's message loop, instead of
                // inside the current menu click. Exceptions both in queuing and in the dialog are
                // swallowed.
                if (owner.IsHandleCreated) owner.BeginInvoke(new System.Action(() => { try
                {
                    using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
                    {
                        dlg.Description = "选择目标文件夹";
                        dlg.UseDescriptionForTitle = true;
                        System.Windows.Forms.Form f = owner.FindForm();
                        // The dialog is parented to the owner's form when it has one. The pick
                        // callback runs only on OK and only if the chosen folder still exists.
                        if ((f != null ? dlg.ShowDialog(f) : dlg.ShowDialog()) == System.Windows.Forms.DialogResult.OK && System.IO.Directory.Exists(dlg.SelectedPath))
                            pick(dlg.SelectedPath);
                    }
                }
                catch
                {
                } }));
            }
            catch
            {
            }
        }

        /// <summary>父文件夹（无父 / 解析失败 = null）。</summary>
        private static string Parent(string p)
        {
            // The trailing separator is trimmed first, so "C:\a\b\" gives "C:\a". A root gives
            // null, and so does a path that fails to parse.
            try
            {
                return System.IO.Path.GetDirectoryName(p.TrimEnd('\\', '/'));
            }
            catch
            {
                return null;
            }
        }

        private static bool Same(string a, string b)
        {
            // Trailing separators and letter case are ignored. Two nulls compare equal.
            return string.Equals(a?.TrimEnd('\\', '/'), b?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>全部已选笔记都已在该文件夹（不区分大小写 · 尾部斜杠无关）。</summary>
        internal static bool AllIn(System.Collections.Generic.IReadOnlyCollection<string> selected, string folder)
        {
            // For the selection {"C:\x\1.txt","C:\x\2.txt"}, AllIn(…, "c:\X\") is true. If one
            // item lives elsewhere it is false, and so is an empty selection.
            return selected.Count > 0 && selected.All(p => Same(Parent(p), folder));
        }
    }
}
