/*
 * Moves items between icon-box tiles and supports dragging them out to other windows or the
 * desktop. A drag starts with MakeDragData, which packs the tile id and item id into a custom data
 * format and also offers a file drop when the path exists. A drop target turns that payload back
 * into live objects with Resolve and then calls MoveItem, which relocates the backing file, moves
 * the config entry and saves workspace state. HiddenDragGuard reveals hidden items during a drag
 * and puts them back afterwards: construct it before DoDragDrop, call Track from
 * QueryContinueDrag, then call Restore.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI.Nest;

internal static class BoxOps
{
    /// <summary>
    /// Custom data format under which MakeDragData stores the "tileId|itemId" payload that Resolve
    /// parses.
    /// </summary>
    internal const string ItemFormat = "ZenithBoxItem";

    internal static (TileWindow Src, TileCustomItem Item)? CurrentDrag;

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(Point p);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    [DllImport("user32.dll")]
    private static extern IntPtr GetParent(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder sb, int max);

    // 把 item 从 src 收纳盒搬到 dest 收纳盒：文件挪到 dest 的存储文件夹、配置搬数组
    internal static bool MoveItem(TileWindow src, TileCustomItem item, TileWindow dst)
    {
        if (src == null || dst == null || item == null) return false;
        // A box is treated as the same box when either the reference or the id matches, so
        // dropping an item on its own box changes nothing.
        if (ReferenceEquals(src, dst)
            || string.Equals(src.Config.Id, dst.Config.Id, StringComparison.Ordinal)) return false;
        if (dst.Config.Type != TileType.IconBox) return false;

        string srcDir  = WorkspaceManager.GetBoxStorageFolder(src.Config.Id);
        string destDir = WorkspaceManager.GetBoxStorageFolder(dst.Config.Id);
        string old = item.FilePath;

        // Only paths inside the source box's storage folder are physically moved. An item pointing
        // anywhere else keeps its path, and only its config entry changes boxes.
        if (!string.IsNullOrWhiteSpace(old)
            && WorkspaceManager.IsPathInsideDirectory(old, srcDir))
        {
            try
            {
                // 目录名去掉末尾分隔符再判断、再移动
                string p = old.TrimEnd('\\', '/');
                bool isDir = Directory.Exists(p);
                if (isDir || File.Exists(p))
                {
                    // A name clash yields a numbered name, for example "a.txt" becomes "a
                    // (2).txt".
                    string newPath = UniqueDest(destDir, Path.GetFileName(p), isDir);
                    if (isDir) Directory.Move(p, newPath);
                    else       File.Move(p, newPath);
                    // FilePath changes only after a successful move. If the move throws, the item
                    // still changes boxes below and keeps its old path.
                    item.FilePath = newPath;
                }
            }
            catch { }
        }

        src.Config.Items.Remove(item);
        // The Contains check keeps a second copy of the entry out of the destination. Both tiles
        // re-render before the state is saved once.
        if (!dst.Config.Items.Contains(item)) dst.Config.Items.Add(item);
        src.Render();
        dst.Render();
        WorkspaceManager.Current?.SaveState();
        return true;
    }

    internal static (TileWindow Box, TileCustomItem Item)? Resolve(string payload)
    {
        if (string.IsNullOrEmpty(payload)) return null;
        // The payload is split at the first '|', and both sides must be non-empty. For example
        // "box1|it7" gives tileId "box1" and itemId "it7", while "|x" and "x|" return null.
        int sep = payload.IndexOf('|');
        if (sep <= 0 || sep >= payload.Length - 1) return null;
        string tileId = payload[..sep], itemId = payload[(sep + 1)..];

        // Returns null when there is no current workspace, no IconBox tile with that id, or no
        // item with that id.
        var box = WorkspaceManager.Current?.Tiles.FirstOrDefault(t =>
            t.Config.Type == TileType.IconBox
            && string.Equals(t.Config.Id, tileId, StringComparison.Ordinal));
        if (box == null) return null;

        var item = box.Config.Items.FirstOrDefault(i =>
            string.Equals(i.Id, itemId, StringComparison.Ordinal));
        return item == null ? null : (box, item);
    }

    private static bool IsHidden(string path)
    {
        try { return (File.GetAttributes(path) & FileAttributes.Hidden) != 0; }
        catch { return false; }
    }

    internal static DataObject MakeDragData(TileWindow tile, TileCustomItem item)
    {
        var data = new DataObject();
        string path = item.FilePath;
        // FileDrop is offered only for paths that exist, so outside targets receive a real file.
        // The custom format is set in every case, so in-app boxes can still resolve the item.
        if (!string.IsNullOrWhiteSpace(path)
            && (File.Exists(path) || Directory.Exists(path)))
        {
            data.SetData(DataFormats.FileDrop, new[] { path });
        }
        data.SetData(ItemFormat, tile.Config.Id + "|" + item.Id);
        return data;
    }

    private static string UniqueDest(string folder, string name, bool isDir)
    {
        // The plain name is tried first, then "stem (2)ext" up to "stem (9999)ext".
        string dest = Path.Combine(folder, name);
        if (!Exists(dest)) return dest;
        // A directory keeps its whole name as the stem, so a folder "a.b" becomes "a.b (2)" rather
        // than "a (2).b".
        string stem = isDir ? name : Path.GetFileNameWithoutExtension(name);
        string ext  = isDir ? "" : Path.GetExtension(name);
        for (int i = 2; i < 10000; i++)
        {
            dest = Path.Combine(folder, $"{stem} ({i}){ext}");
            if (!Exists(dest)) return dest;
        }
        // MoveItem's catch absorbs this exception, so the item moves in config without a file
        // move.
        throw new IOException("无法为 " + name + " 找到可用的名字");
    }

    private static bool IsOwnWindow(IntPtr h)
    {
        // Because a missing handle counts as our own window, a failed lookup never reports the
        // cursor as over a foreign window.
        if (h == IntPtr.Zero) return true;   // 拿不到窗口一律按"自己的"处理
        GetWindowThreadProcessId(h, out uint pid);
        return pid == (uint)Environment.ProcessId;
    }

    // 拖拽期间、光标下是别的窗口 → 就是"拖到了外面"
    internal static bool CursorOverForeignWindow()
    {
        // Any exception is reported as "not foreign".
        try { return !IsOwnWindow(WindowFromPoint(Cursor.Position)); }
        catch { return false; }
    }

    // 光标下是桌面本体（Progman/WorkerW/图标宿主）→ 丢到桌面，文件要露出来
    internal static bool CursorOverDesktop()
    {
        try
        {
            IntPtr h = WindowFromPoint(Cursor.Position);
            if (IsOwnWindow(h)) return false;
            // 图标在列表控件里，往上找几层父窗口
            var sb = new StringBuilder(64);
            // Walks at most six levels up through GetParent and stops early at a zero handle.
            // Class names are read into a 64-character buffer.
            for (int i = 0; i < 6 && h != IntPtr.Zero; i++, h = GetParent(h))
            {
                sb.Clear(); GetClassName(h, sb, sb.Capacity);
                string cls = sb.ToString();
                if (cls == "SHELLDLL_DefView" || cls == "Progman" || cls == "WorkerW") return true;
            }
        }
        catch { }
        return false;
    }

    // 路径是否直接位于用户桌面或公共桌面文件夹下
    internal static bool IsOnDesktopFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // Trimming the separator first makes "…\Desktop\X\" resolve to the parent Desktop
            // rather than to X itself. Only direct children of either desktop folder match, and
            // the comparison ignores case.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path)
                .TrimEnd('\\', '/')) ?? "";
            foreach (var sf in new[] { Environment.SpecialFolder.DesktopDirectory,
                                       Environment.SpecialFolder.CommonDesktopDirectory })
            {
                string desk = Environment.GetFolderPath(sf);
                if (!string.IsNullOrEmpty(desk)
                    && string.Equals(dir.TrimEnd('\\'), desk.TrimEnd('\\'),
                                     StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch { }
        return false;
    }

    private static bool Exists(string p) => File.Exists(p) || Directory.Exists(p);

    /// <summary>
    /// Records which of the given paths were hidden at construction and can unhide them for the
    /// duration of a drag.
    /// </summary>
    internal sealed class HiddenDragGuard
    {
        public bool Shown { get; private set; }
        /// <summary>
        /// Set by Track when Esc is seen during the drag, for the caller to read afterwards.
        /// </summary>
        public bool Escaped;

        /// <summary>
        /// Holds only paths that existed and carried Hidden when the guard was built, each with its
        /// full original attributes.
        /// </summary>
        private readonly List<(string Path, FileAttributes Orig)> _items = new();

        /// <summary>逐个记录当前仍处于隐藏状态的路径及其原始属性。</summary>
        public HiddenDragGuard(IEnumerable<string> paths)
        {
            foreach (var p in paths)
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                try
                {
                    if (!File.Exists(p) && !Directory.Exists(p)) continue;
                    var orig = File.GetAttributes(p);
                    if ((orig & FileAttributes.Hidden) != 0) _items.Add((p, orig));
                }
                catch { }
            }
        }

        public bool Any => _items.Count > 0;

        /// <summary>去掉隐藏和系统属性，让桌面图标显示出来。</summary>
        public void Show()
        {
            // Runs only once per guard, so later calls from Track do nothing.
            if (Shown || _items.Count == 0) return;
            Shown = true;
            foreach (var (path, orig) in _items)
            {
                try
                {
                    // Clears both Hidden and System. For example Hidden|Archive becomes Archive,
                    // and Hidden alone leaves nothing, so Normal is written instead.
                    var restored = orig & ~(
                        FileAttributes.Hidden | FileAttributes.System);
                    File.SetAttributes(path,
                        restored == 0 ? FileAttributes.Normal : restored);
                }
                catch { }
            }
        }

        /// <summary>
        /// DoDragDrop 阻塞期间持续跟踪：记下 Esc；拖到别的窗口上就显示出来。
        /// </summary>
        public void Track(QueryContinueDragEventArgs e)
        {
            if (e.EscapePressed) Escaped = true;
            // The items are revealed the first time the cursor is over another process's window.
            // They stay visible even if the cursor comes back.
            if (!Shown && Any && CursorOverForeignWindow()) Show();
        }

        /// <summary>
        /// 拖拽结束后调用：把因 Show() 而可见的项恢复为原来的属性。
        /// keepVisible 返回 true 的路径保持可见。
        /// </summary>
        public void Restore(Func<string, bool> keepVisible = null)
        {
            // Nothing changed unless Show ran, so there is nothing to undo.
            if (!Shown) return;
            foreach (var (path, orig) in _items)
            {
                try
                {
                    // Paths that no longer exist, for example because a drop moved them, are
                    // skipped.
                    if (!File.Exists(path) && !Directory.Exists(path)) continue;
                    if (keepVisible != null && keepVisible(path)) continue;
                    // Writes back the full original attributes, including Hidden.
                    File.SetAttributes(path, orig);
                }
                catch { }
            }
        }
    }
}
