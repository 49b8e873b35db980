/*
 * Keeps the dock's ordered list of tabs, with fixed app, folder and file entries always ahead of
 * transient window entries, and turns hover, click, keyboard and drag input into revealing,
 * tucking, pinning and previewing the windows and paths they stand for. The constructor loads the
 * JSON state and wires the bar's events; unless headless it also starts the UI timer, a 50 ms
 * thread-pool poller for windows dragged to the top edge, and a thread that hosts a low-level
 * keyboard hook. OnTick drives most behaviour on fixed intervals: pruning closed windows,
 * rechecking paths and app windows, hover delays, auto-collapse and leave timeouts. A window
 * revealed for a peek has its earlier minimized, maximized and topmost state kept in _saved so
 * RestorePrevious can put it back. The index fields _active and _peekIndex point into _pins and
 * must be shifted whenever the list changes, and the background threads share only plain fields
 * with the UI, handing real work back through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Nest;
using VelteRix.Prototype.UI.Peek;

namespace VelteRix.Prototype.UI;

public sealed partial class TopPeekDock : IDisposable
{
    /// <summary>
    /// 一个标签。Kind：window（临时窗口，关了就没了）、app（固定的程序，关了也留着）、folder、file。
    /// 固定的（非 window）排在前面。Missing 是运行时算的（文件夹 / 文件不见了、程序没开），不存盘。
    /// WasTopmost：置顶前窗口自己是不是置顶的；Tucked：窗口是速览收起来（最小化）的，移出速览时还给它。
    /// </summary>
    internal sealed record Pin(string Title, string ProcessName, long Handle, bool OnTop, bool WasTopmost, bool Tucked,
        string Kind, string? Path, [property: JsonIgnore] bool Missing)
    {
        /// <summary>
        /// Every kind other than "window" counts as fixed, so an unrecognised Kind is grouped with
        /// apps, folders and files; Load rewrites an empty Kind to "window" before any pin is
        /// sorted by this.
        /// </summary>
        [JsonIgnore]
        public bool IsFixed => Kind != "window";
    }

    private sealed partial class DockState
    {
        public bool Enabled { get; set; } = true;
    }

    static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    internal static readonly string[] BrowserProcesses = { "chrome", "msedge", "firefox", "opera", "brave", "vivaldi", "iexplore", "360se", "360chrome", "qqbrowser", "sogouexplorer", "2345explorer", "liebao", "maxthon", "quark" };

    const int SW_SHOWMAXIMIZED = 3, SW_SHOWNOACTIVATE = 4, SW_SHOWMINNOACTIVE = 7, SW_RESTORE = 9;
    const uint SWP_TOPMOST_FLAGS = 0x0001 | 0x0002 | 0x0010; // NOSIZE | NOMOVE | NOACTIVATE

    /// <summary>
    /// Ordered so that every fixed pin precedes every window pin; InsertPin, MovePin and
    /// RemoveOrUnpin each keep that split, and the grouping in Load restores it after reading from
    /// disk.
    /// </summary>
    List<Pin> _pins = new();
    /// <summary>
    /// Pre-reveal state per window handle; RevealHandle writes an entry only when none exists, so
    /// revealing the same window again never overwrites what it looked like before the first
    /// reveal.
    /// </summary>
    readonly Dictionary<nint, WindowState> _saved = new();
    /// <summary>
    /// _active is the tab whose window is currently revealed and _peekIndex the tab whose folder or
    /// file card is open; -1 means none, and both must be shifted on every insert or removal before
    /// it.
    /// </summary>
    int _active = -1;
    int _peekIndex = -1;
    int _oleTab = -1;
    bool _autoHide = true;
    string _position = "right";
    string _folderOpenWith = "files";
    /// <summary>
    /// A negative value means no free position has been recorded, so PlaceBar falls back to the
    /// right/center layout even when _position is "free".
    /// </summary>
    double _freeFrac = -1;
    string _freeAnchor = "right";
    bool _disposed;

    public TopPeekDock() : this(Path.Combine(ConfigurationService.ConfigDir, "top_peek_dock.json"), false)
    {
    }

    /// <summary>headless：只有状态和排版（自检用），不建窗口句柄、不挂钩子、不开定时器。</summary>
    TopPeekDock(string statePath, bool headless)
    {
        _statePath = statePath;
        _headless = headless;
        // Kept in a field so the delegate stays reachable for as long as the native hook holds a
        // pointer to it; a temporary delegate could be collected while the hook is still
        // installed.
        _keyHookProc = KeyHook;
        // Load must run before SetPins, because it replaces _pins with the persisted list.
        Load();
        _bar.SetPins(_pins);

        _bar.TabClicked += OnTabClicked;
        _bar.TabMenuRequested += ShowTabMenu;
        _bar.TabRemoveRequested += RemoveOrUnpin;
        _bar.PinToggleRequested += TogglePinOnTop;
        _bar.OverflowRequested += ShowOverflowMenu;
        _bar.AddRequested += ShowPicker;
        _bar.LogoClicked += ShowDockMenu;
        _bar.TabDragOutRequested += DragTabOut;
        _bar.TabReordered += MovePin;
        _bar.OleEnter += e =>
        {
            // The dragged file list is read once on enter and cached in _oleFiles, so later hover
            // and drop handling reuse it instead of reading the drag data again.
            _oleOver = true;
            _oleFiles = FileDropRules.GetFiles(e.Data);
            OnOleOver(e);
        };
        _bar.OleOver += OnOleOver;
        _bar.OleDrop += OnOleDrop;
        _bar.OleLeave += OnOleLeave;
        _bar.BarDragStarted += OnBarDragStarted;
        _bar.BarDragging += OnBarDragging;
        _bar.BarDragEnded += OnBarDragEnded;
        // Headless stops here, before the window handle, timers and key thread are created, so the
        // headless instance only holds state and layout.
        if (headless)
            return;

        // Cached as a plain value so the thread-pool drag poller and RevealHandle can compare it
        // with foreground handles without touching the control.
        _barHwnd = _bar.Handle;
        _timer.Tick += (_, _) => OnTick();
        _timer.Start();
        // 每 50 ms 看一眼有没有窗口被拖到屏幕顶边（松手就收进速览）。
        _dragTimer = new System.Threading.Timer(_ => PollWindowDrag(), null, 500, 50);
        StartKeyThread();
        if (_enabled)
            ShowBar();
        // Runs once at start so folder and file pins loaded from disk show their missing state
        // without waiting for the first 5 s check in OnTick.
        CheckFoldersAsync();
    }

    internal bool Enabled => _enabled;
    int FixedCount => _pins.Count(p => p.IsFixed);
    bool AnyOnTop => _pins.Any(p => p.OnTop);
    /// <summary>
    /// Cap shared by every kind of pin; AddFolderPin returns false and PinWindow returns silently
    /// once it is reached.
    /// </summary>
    static int MaxPins() => 30;

    public void Dispose()
    {
        // Dispose can be called more than once; the flag also stops PollWindowDrag and the
        // folder-check continuation from doing further work.
        if (_disposed)
            return;
        _disposed = true;
        _timer.Stop();
        _timer.Dispose();
        _dragTimer?.Dispose();
        _dragTimer = null;
        // Posting WM_QUIT ends the GetMessage loop in KeyThreadMain, whose finally block then
        // removes the hook on its own thread.
        if (_keyThreadId != 0)
            PostThreadMessage(_keyThreadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        if (!_headless)
        {
            // Revealed windows are restored before the bar is disposed, so no window is left
            // topmost or minimized on the dock's behalf.
            RestorePrevious();
            CloseFolderPeek();
        }
        _hint?.Dispose();
        _bar.Dispose();
    }

    // === 状态 ===================================================================

    void Load()
    {
        // Any read or parse failure is swallowed and leaves st null, which falls back to a default
        // DockState below, so a corrupt state file starts an empty dock instead of throwing.
        DockState? st = null;
        try
        {
            if (File.Exists(_statePath))
                st = JsonSerializer.Deserialize<DockState>(File.ReadAllText(_statePath), JsonOpts);
        }
        catch (Exception)
        {
        }
        st ??= new DockState();
        // 老版本只有窗口标签，没有 Kind。
        var pins = (st.Pins ?? new List<Pin>()).Where(p => p != null && !string.IsNullOrEmpty(p.Title))
            .Select(p => string.IsNullOrEmpty(p.Kind) ? p with { Kind = "window" } : p).ToList();
        // A stable regrouping that restores the fixed-first order; for example a file [window A,
        // app B, folder C] loads as [app B, folder C, window A].
        _pins = pins.Where(p => p.IsFixed).Concat(pins.Where(p => !p.IsFixed)).ToList();
        _autoHide = st.AutoHide;
        // Any value other than "center" or "free" becomes "right", and the same closed-set
        // normalising applies to FolderOpenWith and FreeAnchor below.
        _position = st.Position is "center" or "free" ? st.Position : "right";
        _folderOpenWith = st.FolderOpenWith == "explorer" ? "explorer" : "files";
        _freeFrac = st.FreeFrac;
        _freeAnchor = st.FreeAnchor == "left" ? "left" : "right";
        _enabled = st.Enabled;
    }

    /// <summary>
    /// Writes the whole state on every change; the pin list is copied and every write error is
    /// swallowed, so an unwritable config directory leaves the dock working but unsaved.
    /// </summary>
    internal void Save()
    {
        var st = new DockState
        {
            Pins = _pins.ToList(),
            AutoHide = _autoHide,
            Position = _position,
            FolderOpenWith = _folderOpenWith,
            FreeFrac = _freeFrac,
            FreeAnchor = _freeAnchor,
            Enabled = _enabled,
        };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            File.WriteAllText(_statePath, JsonSerializer.Serialize(st, JsonOpts));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Turning the dock off restores revealed windows and closes any card before hiding the bar, so
    /// nothing stays revealed or topmost with no bar left to undo it; the new setting is saved
    /// either way.
    /// </summary>
    internal void ToggleEnabled()
    {
        _enabled = !_enabled;
        if (_enabled)
        {
            ShowBar();
        }
        else
        {
            RestorePrevious();
            CloseFolderPeek();
            _bar.Hide();
            _hint?.Hide();
        }
        Save();
    }

    // === 栏的位置 ===============================================================

    Screen AnchorScreen() =>
        Screen.AllScreens.FirstOrDefault(s => s.DeviceName == _anchorDevice) ?? Screen.PrimaryScreen ?? Screen.AllScreens[0];

    /// <summary>灵动岛开着、而且就在这块屏上。</summary>
    static bool IslandOn(Screen screen) => NestTopHandle.Enabled && NestTopHandle.TargetScreen().DeviceName == screen.DeviceName;

    /// <summary>
    /// Free mode puts the bar's anchored edge at the span edge from PeekLayout.FreeSpan, otherwise
    /// it sits right-aligned or centered; the third Configure argument is 1 when anchored right, 0
    /// when anchored left and 2 when centered.
    /// </summary>
    internal void PlaceBar()
    {
        if (_headless)
            return;
        var scr = AnchorScreen();
        var b = scr.Bounds;
        int dpi = PeekDpi.At(scr);
        float k = dpi / 96f;
        bool island = IslandOn(scr);
        if (_position == "free" && _freeFrac >= 0)
        {
            bool right = _freeAnchor != "left";
            var (edge, max) = PeekLayout.FreeSpan(b, dpi, island, _freeFrac, right);
            // The width cap is converted from pixels to DIPs: at 144 dpi k is 1.5, so a 900 px
            // span becomes a 600 DIP cap.
            _bar.Configure(k, (int)Math.Floor(max / k), right ? 1 : 0);
            // When anchored right, the edge is the bar's right side, so the left edge is edge
            // minus the bar's width.
            _bar.Location = new Point(right ? edge - _bar.Width : edge, b.Top);
        }
        else
        {
            // 岛开着时没有居中，让给岛、靠右。
            bool right = _position != "center" || island;
            _bar.Configure(k, PeekLayout.MaxBarWidthDip(b, dpi, island, right), right ? 1 : 2);
            _bar.Location = new Point(right ? PeekLayout.BarLeft(b, dpi, island, true, _bar.Width)
                : PeekLayout.BarLeft(b, dpi, false, false, _bar.Width), b.Top);
        }
    }

    /// <summary>
    /// Showing the bar resets the auto-collapse countdown and always expands it, even if it was
    /// already visible.
    /// </summary>
    void ShowBar()
    {
        if (_headless || !_enabled || SuspendedForCleanDesktop)
            return;
        _awayFromBarSince = 0;
        if (!_bar.Visible)
        {
            // Location depends on _bar.Width, so placing once before Show keeps the bar from
            // appearing elsewhere and placing again afterwards re-derives it from the width the
            // bar has once shown.
            PlaceBar();
            _bar.Show();
            PlaceBar();
        }
        SetCollapsed(false);
    }

    /// <summary>
    /// Collapsing also clears the hover highlight, so no tab looks hovered while the bar is
    /// collapsed.
    /// </summary>
    void SetCollapsed(bool collapsed)
    {
        _bar.Collapsed = collapsed;
        if (collapsed)
            _bar.HoverIndex = -1;
    }

    /// <summary>
    /// Revealed windows and cards are put away for the drag, and the grab offset is kept so the bar
    /// moves with the cursor instead of jumping its left edge under it.
    /// </summary>
    void OnBarDragStarted()
    {
        _barDragging = true;
        RestorePrevious();
        CloseFolderPeek();
        _barGrab = Cursor.Position.X - _bar.Left;
    }

    void OnBarDragging()
    {
        var cur = Cursor.Position;
        var scr = Screen.FromPoint(cur);
        _anchorDevice = scr.DeviceName;
        var b = scr.Bounds;
        // Keeps the bar fully on the screen under the cursor; for example on a 1920 px screen with
        // a 400 px bar, cursor 1900 and grab offset 100 give 1800, clamped to 1520.
        _bar.Location = new Point(Math.Max(b.Left, Math.Min(b.Right - _bar.Width, cur.X - _barGrab)), b.Top);
    }

    /// <summary>松手：吸到靠右 / 居中，或者停在拖到的地方（记下贴哪条边）。</summary>
    void OnBarDragEnded()
    {
        // PeekLayout.DecideDrop picks "right", "center" or "free"; only "free" records the
        // fraction and which edge the bar hangs from.
        _barDragging = false;
        var scr = AnchorScreen();
        var (kind, frac, anchorRight) = PeekLayout.DecideDrop(scr.Bounds, PeekDpi.At(scr), IslandOn(scr), _bar.Left, _bar.Width);
        _position = kind;
        if (kind == "free")
        {
            _freeFrac = frac;
            _freeAnchor = anchorRight ? "right" : "left";
        }
        PlaceBar();
        Save();
        // Stops the tab under the cursor from peeking straight after the release; OnTick clears
        // the flag once the pointer leaves the bar.
        _suppressPeekUntilLeave = true;
    }

    // === 标签 ===================================================================

    /// <summary>固定的插在固定区末尾，窗口接在最后。返回插入的位置。</summary>
    int InsertPin(Pin pin)
    {
        // Fixed pins go at the end of the fixed group and windows at the very end; with [app,
        // folder, window], a new folder lands at 2 and an _active of 2 moves to 3.
        int at = pin.IsFixed ? FixedCount : _pins.Count;
        _pins.Insert(at, pin);
        if (_active >= at)
            _active++;
        if (_peekIndex >= at)
            _peekIndex++;
        _bar.SetPins(_pins);
        _bar.ActiveIndex = _active;
        if (!_headless && _bar.Visible)
            PlaceBar();
        return at;
    }

    /// <summary>加入一个文件夹标签；已在就定位到它。</summary>
    internal bool AddFolderPin(string path)
    {
        // Trailing separators are trimmed so "C:\a\" and "C:\a" count as the same folder; if
        // trimming leaves nothing, the raw path is used.
        var full = NormalizeFilePath(path).TrimEnd('\\', '/');
        if (full.Length == 0)
            full = path;
        // A duplicate only flashes the existing tab and returns false, as does reaching the pin
        // cap, in which case nothing is shown.
        var existing = _pins.FindIndex(p => p.Kind == "folder" && SamePath(p.Path, full));
        if (existing >= 0)
        {
            ShowBar();
            _bar.Flash(existing, "已经在了");
            return false;
        }
        if (_pins.Count >= MaxPins())
            return false;
        InsertPin(new Pin(FolderName(full), "", 0L, false, false, false, "folder", full, false));
        ShowBar();
        Save();
        CheckFoldersAsync();
        return true;
    }

    /// <summary>把窗口加成临时标签，并收进顶栏（最小化）。</summary>
    void PinWindow(nint handle, string title, string process)
    {
        // Duplicates are checked by handle across both window and app pins, so a window that
        // already belongs to a fixed app is not added again.
        var existing = _pins.FindIndex(p => (p.Kind is "window" or "app") && p.Handle == handle);
        if (existing >= 0)
        {
            ShowBar();
            _bar.Flash(existing, "已经在了");
            return;
        }
        if (_pins.Count >= MaxPins())
            return;
        // Minimized without activation before the pin is added; Tucked true records that the dock
        // minimized it, so RemovePin shows it again on removal.
        Win32.ShowWindow(handle, SW_SHOWMINNOACTIVE);
        int at = InsertPin(new Pin(title, process, handle, false, false, true, "window", null, false));
        ShowBar();
        Save();
        _bar.Flash(at, "已收进速览");
    }

    /// <summary>窗口被拖到屏幕顶边松手：收进速览。速览关着时什么也不做。</summary>
    void PinDraggedWindow(nint handle)
    {
        // Only windows that WindowPicker.IsCandidate accepts are taken, and its out values supply
        // the pin's title and process name.
        if (!_enabled || !WindowPicker.IsCandidate(handle, out var title, out var process))
            return;
        PinWindow(handle, title, process);
    }

    /// <summary>拖动排序：只在同组里换位置，换完存盘。</summary>
    internal void MovePin(int from, int to)
    {
        // The target is first clamped into the list's range, then PeekLayout.ClampToGroup keeps it
        // inside the moved pin's own group, so the fixed-first order holds.
        if (from < 0 || from >= _pins.Count)
            return;
        to = PeekLayout.ClampToGroup(_pins.Select(p => p.IsFixed).ToArray(), from, Math.Max(0, Math.Min(_pins.Count - 1, to)));
        if (to == from)
            return;
        // Indices shift during the move, so the active pin is tracked by reference and looked up
        // again afterwards; an open card is closed instead of tracked.
        var active = _active >= 0 && _active < _pins.Count ? _pins[_active] : null;
        CloseFolderPeek();
        var pin = _pins[from];
        _pins.RemoveAt(from);
        _pins.Insert(to, pin);
        _active = active == null ? -1 : _pins.FindIndex(p => ReferenceEquals(p, active));
        _bar.SetPins(_pins);
        _bar.ActiveIndex = _active;
        Save();
    }

    /// <summary>中键 / 「取消固定」：开着的固定程序变回临时窗口，其它的直接移出。</summary>
    void RemoveOrUnpin(int index)
    {
        if (index < 0 || index >= _pins.Count)
            return;
        var p = _pins[index];
        // An app pin whose window is still open becomes a window pin holding that live handle,
        // appended at the end of the window group; a closed app and every other kind are removed
        // outright.
        if (p.Kind == "app" && !p.Missing && FindWindow(p) is var h && h != IntPtr.Zero)
        {
            var active = _active >= 0 && _active < _pins.Count ? _pins[_active] : null;
            _pins.RemoveAt(index);
            var window = p with { Kind = "window", Path = null, Handle = h };
            _pins.Add(window);
            // If the active pin was the one converted, the active index follows it to the last
            // position, otherwise it is found again by reference.
            _active = active == null ? -1 : ReferenceEquals(active, p) ? _pins.Count - 1 : _pins.FindIndex(q => ReferenceEquals(q, active));
            _bar.SetPins(_pins);
            _bar.ActiveIndex = _active;
            Save();
            _bar.Flash(_pins.Count - 1, "变回临时窗口");
            return;
        }
        RemovePin(index);
    }

    /// <summary>移出速览：速览收起来的窗口还回去，置顶的恢复原样。</summary>
    void RemovePin(int index)
    {
        if (index < 0 || index >= _pins.Count)
            return;
        var p = _pins[index];
        // State from _saved is restored first and then the OnTop setting is undone, so the window
        // ends with the topmost state it had before the dock touched it.
        if (p.Kind is "window" or "app")
        {
            var h = FindWindow(p);
            if (h != IntPtr.Zero)
            {
                if (_saved.TryGetValue(h, out var st))
                {
                    SetTopmost(h, st.WasTopmost);
                    _saved.Remove(h);
                }
                if (p.OnTop)
                    SetTopmost(h, p.WasTopmost);
                // Only a window the dock minimized itself, and that is still minimized, is shown
                // again, without taking focus.
                if (p.Tucked && Native.IsIconic(h))
                    Win32.ShowWindow(h, SW_SHOWNOACTIVATE);
                if (h == _activeHandle)
                    _activeHandle = IntPtr.Zero;
            }
        }
        // The open card and the active index are corrected before the removal so they keep
        // pointing at the same pins afterwards.
        if (_peekIndex == index)
            CloseFolderPeek();
        else if (_peekIndex > index)
            _peekIndex--;
        _active = _active == index ? -1 : _active > index ? _active - 1 : _active;
        _pins.RemoveAt(index);
        _bar.SetPins(_pins);
        _bar.ActiveIndex = _active;
        if (!_headless && _bar.Visible)
            PlaceBar();
        Save();
    }

    /// <summary>窗口标签的窗口关了就移出；有新句柄（重开后按标题认回来）就换上。文件 / 文件夹 / 程序不动。</summary>
    void PruneClosedWindows()
    {
        // Walks backwards so RemoveAt does not skip the pin that moves into the freed index.
        bool changed = false;
        for (int i = _pins.Count - 1; i >= 0; i--)
        {
            var p = _pins[i];
            if (p.Kind != "window")
                continue;
            var h = FindWindow(p);
            if (h == IntPtr.Zero)
            {
                // The old handle's saved state and active marker are dropped, because the window
                // they refer to is gone.
                _saved.Remove((nint)p.Handle);
                if (_activeHandle == (nint)p.Handle)
                    _activeHandle = IntPtr.Zero;
                if (_peekIndex == i)
                    CloseFolderPeek();
                else if (_peekIndex > i)
                    _peekIndex--;
                _active = _active == i ? -1 : _active > i ? _active - 1 : _active;
                _pins.RemoveAt(i);
                changed = true;
            }
            else if (h != (nint)p.Handle)
            {
                // FindWindow matched a reopened window by process and title, so the pin keeps its
                // place with the new handle.
                _pins[i] = p with { Handle = h };
                changed = true;
            }
        }
        if (!changed)
            return;
        _bar.SetPins(_pins);
        _bar.ActiveIndex = _active;
        if (!_headless && _bar.Visible)
            PlaceBar();
        Save();
    }

    /// <summary>固定的程序：找它开着的窗口（刚启动的 15 秒里勤快些），找不到标「没打开」。</summary>
    void RebindApps(long now)
    {
        // Schedules the next check: within the launch-watch window it comes 500 ms later,
        // otherwise 3000 ms later.
        _appRebindAt = now + (now < _launchWatchUntil ? 500 : 3000);
        bool changed = false;
        for (int i = 0; i < _pins.Count; i++)
        {
            var p = _pins[i];
            if (p.Kind != "app")
                continue;
            var h = FindWindow(p);
            // A pin is rewritten only when its handle changed or its Missing flag disagrees with
            // whether a window was found, so an unchanged list causes no bar refresh.
            if (h != (nint)p.Handle || p.Missing != (h == IntPtr.Zero))
            {
                _pins[i] = p with { Handle = h, Missing = h == IntPtr.Zero };
                changed = true;
            }
        }
        if (changed)
            _bar.SetPins(_pins);
    }

    /// <summary>文件夹 / 文件还在不在（后台查，回 UI 线程改 Missing）。headless 时当场查完。</summary>
    void CheckFoldersAsync()
    {
        // The timestamp is set even when a probe is already running, so OnTick waits another 5 s
        // instead of retrying on every tick.
        _lastFolderCheckAt = Environment.TickCount64;
        // The background probe only reads this copy; ApplyMissing matches results back by
        // reference, so pins replaced or removed meanwhile are skipped.
        var snapshot = _pins.ToList();
        if (_headless)
        {
            ApplyMissing(snapshot, ProbeMissing(snapshot));
            return;
        }
        if (_folderCheckBusy)
            return;
        _folderCheckBusy = true;
        // The continuation runs off the UI thread, so it only clears the busy flag and marshals
        // the result back with BeginInvoke; the handle can still be destroyed between the check
        // and the call, which the catch absorbs.
        Task.Run(() => ProbeMissing(snapshot)).ContinueWith(t =>
        {
            _folderCheckBusy = false;
            if (t.Status != TaskStatus.RanToCompletion || _disposed || !_bar.IsHandleCreated)
                return;
            try { _bar.BeginInvoke(new Action(() => ApplyMissing(snapshot, t.Result))); }
            catch (InvalidOperationException) { }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Only folder and file pins are probed on disk; window and app pins keep their current Missing
    /// value.
    /// </summary>
    static bool[] ProbeMissing(List<Pin> pins) => pins.Select(p =>
        p.Kind == "folder" ? !Directory.Exists(p.Path) : p.Kind == "file" ? !File.Exists(p.Path) : p.Missing).ToArray();

    /// <summary>
    /// A pin is updated only if it is still in the list and its flag actually changed.
    /// </summary>
    void ApplyMissing(List<Pin> snapshot, bool[] missing)
    {
        bool changed = false;
        for (int i = 0; i < snapshot.Count; i++)
        {
            int at = _pins.FindIndex(p => ReferenceEquals(p, snapshot[i]));
            if (at < 0 || _pins[at].Missing == missing[i])
                continue;
            _pins[at] = _pins[at] with { Missing = missing[i] };
            changed = true;
        }
        if (changed)
            _bar.SetPins(_pins);
    }

    // === 窗口 ===================================================================

    static bool IsTopmost(nint handle) => (Native.GetWindowLongPtr(handle, -20).ToInt64() & 8L) != 0L;

    static void SetTopmost(nint handle, bool on) =>
        Win32.SetWindowPos(handle, on ? -1 : -2, 0, 0, 0, 0, SWP_TOPMOST_FLAGS); // HWND_TOPMOST / HWND_NOTOPMOST

    bool IsOnTopHandle(nint handle) => _pins.Any(p => p.OnTop && (nint)p.Handle == handle);

    /// <summary>标签对应的窗口：句柄还在就用它；否则按进程名（窗口标签再加标题）在顶层窗口里认回来。</summary>
    nint FindWindow(Pin p)
    {
        // A stored handle that is still a window is used directly; otherwise an app is matched by
        // executable base name and confirmed by its full exe path, and a window pin by process
        // name plus exact title, taking the first match.
        var h = (nint)p.Handle;
        if (h != IntPtr.Zero && Native.IsWindow(h))
            return h;
        if (p.Kind == "app" && !string.IsNullOrEmpty(p.Path))
        {
            var name = Path.GetFileNameWithoutExtension(p.Path);
            foreach (var w in WindowPicker.Enumerate())
                if (string.Equals(w.ProcessName, name, StringComparison.OrdinalIgnoreCase) && SamePath(ExePathOfWindow(w.Handle), p.Path!))
                    return w.Handle;
        }
        else if (p.Kind == "window")
        {
            foreach (var w in WindowPicker.Enumerate())
                if (string.Equals(w.ProcessName, p.ProcessName, StringComparison.OrdinalIgnoreCase) && w.Title == p.Title)
                    return w.Handle;
        }
        return IntPtr.Zero;
    }

    /// <summary>能「偷看」（揭开窗口）的标签：窗口，或者开着的固定程序。</summary>
    bool IsPeekable(int index) =>
        index >= 0 && index < _pins.Count && (_pins[index].Kind == "window" || (_pins[index].Kind == "app" && !_pins[index].Missing));

    /// <summary>
    /// Only a folder that was present at the last check opens a card; file pins are tested
    /// separately in PeekTab.
    /// </summary>
    bool IsFolderTab(int index) => index >= 0 && index < _pins.Count && _pins[index].Kind == "folder" && !_pins[index].Missing;

    /// <summary>
    /// A peekable tab whose window cannot be found only flashes a message; pruning is left to
    /// OnTick.
    /// </summary>
    void RevealWindow(int index)
    {
        if (!IsPeekable(index))
            return;
        var h = FindWindow(_pins[index]);
        if (h == IntPtr.Zero)
        {
            _bar.Flash(index, _pins[index].Kind == "app" ? "没打开" : "窗口已经关了");
            return;
        }
        RevealHandle(index, h);
    }

    /// <summary>
    /// 揭开一个窗口：记下它原来的样子（最小化 / 最大化 / 置顶），还原并置顶到最前。
    /// 之前揭开的那个收回去（最小化），原样留到 RestorePrevious 一起还原。
    /// </summary>
    void RevealHandle(int index, nint handle)
    {
        // Revealing a different window first minimizes the previous one, leaving its saved state
        // in place for RestorePrevious.
        if (_activeHandle != IntPtr.Zero && _activeHandle != handle)
            TuckActive();
        // Recorded only once per window, so a second reveal does not store the already revealed,
        // topmost state as the original.
        if (!_saved.ContainsKey(handle))
            _saved[handle] = new WindowState(Native.IsIconic(handle), Native.IsZoomed(handle), IsTopmost(handle));
        // The window that had focus before the first reveal is remembered once per reveal session,
        // skipping the bar and windows the dock revealed, so RestorePrevious can give focus back
        // to it.
        if (_returnHandle == IntPtr.Zero)
        {
            var fg = Win32.GetForegroundWindow();
            if (fg != _barHwnd && !_saved.ContainsKey(fg))
                _returnHandle = fg;
        }
        if (Native.IsIconic(handle))
            Win32.ShowWindow(handle, SW_RESTORE);
        SetTopmost(handle, true);
        Win32.SetForegroundWindow(handle);
        _active = index;
        _activeHandle = handle;
        _bar.ActiveIndex = index;
        // Resetting the leave timer gives the new window the full LeaveRestoreDelayMs before
        // OnTick puts it away.
        _leaveAt = 0;
    }

    /// <summary>
    /// Pinned-on-top windows and windows without saved state are left alone; _activeHandle is not
    /// cleared here because RevealHandle replaces it right after.
    /// </summary>
    void TuckActive()
    {
        var h = _activeHandle;
        if (h == IntPtr.Zero || IsOnTopHandle(h) || !_saved.TryGetValue(h, out var st))
            return;
        SetTopmost(h, st.WasTopmost);
        Win32.ShowWindow(h, SW_SHOWMINNOACTIVE);
    }

    /// <summary>把揭开过的窗口都还原成揭开前的样子（置顶的标签不动），焦点还给原来的窗口。</summary>
    internal void RestorePrevious()
    {
        // Iterates a copy of _saved; dead windows and on-top pins are skipped, and each other
        // window gets its original topmost state and is re-minimized, or un-minimized back to
        // maximized or normal, according to what was recorded.
        foreach (var kv in _saved.ToList())
        {
            var h = kv.Key;
            var st = kv.Value;
            if (!Native.IsWindow(h) || IsOnTopHandle(h))
                continue;
            SetTopmost(h, st.WasTopmost);
            if (st.WasMinimized)
            {
                if (!Native.IsIconic(h))
                    Win32.ShowWindow(h, SW_SHOWMINNOACTIVE);
            }
            else if (Native.IsIconic(h))
            {
                Win32.ShowWindow(h, st.WasMaximized ? SW_SHOWMAXIMIZED : SW_SHOWNOACTIVATE);
            }
        }
        _saved.Clear();
        // Focus is handed back only if a window was actually revealed, so closing a card alone
        // does not steal focus.
        bool had = _activeHandle != IntPtr.Zero;
        _active = -1;
        _activeHandle = IntPtr.Zero;
        _bar.ActiveIndex = -1;
        _leaveAt = 0;
        if (had && _returnHandle != IntPtr.Zero && Native.IsWindow(_returnHandle))
            Win32.SetForegroundWindow(_returnHandle);
        _returnHandle = IntPtr.Zero;
    }

    /// <summary>点窗口标签：把它真正打开（还原、到前台，不再置顶），其它揭开的收回去。</summary>
    void OpenWindow(int index)
    {
        // Opening a window for real: its saved state is removed before RestorePrevious runs, so
        // that call does not minimize it again, and _returnHandle is cleared so focus is not
        // handed back elsewhere.
        if (index < 0 || index >= _pins.Count)
            return;
        var p = _pins[index];
        var h = FindWindow(p);
        if (h == IntPtr.Zero)
        {
            _bar.Flash(index, "窗口已经关了");
            PruneClosedWindows();
            return;
        }
        bool maximized = false;
        if (_saved.TryGetValue(h, out var st))
        {
            maximized = st.WasMaximized;
            if (!p.OnTop)
                SetTopmost(h, st.WasTopmost);
            _saved.Remove(h);
        }
        if (h == _activeHandle)
            _activeHandle = IntPtr.Zero;
        _returnHandle = IntPtr.Zero;
        RestorePrevious();
        if (Native.IsIconic(h))
            Win32.ShowWindow(h, maximized ? SW_SHOWMAXIMIZED : SW_RESTORE);
        Win32.SetForegroundWindow(h);
        // Once opened, the window is no longer the dock's to minimize or restore, so Tucked is
        // cleared and saved.
        if (p.Tucked)
        {
            _pins[index] = p with { Tucked = false };
            _bar.SetPins(_pins);
            Save();
        }
        _suppressPeekUntilLeave = true;
    }

    /// <summary>
    /// Only window pins and open app pins can be put on top; the flash tells which way it went.
    /// </summary>
    internal void TogglePinOnTop(int index)
    {
        if (!IsPeekable(index))
            return;
        bool on = !_pins[index].OnTop;
        SetOnTop(index, on, false);
        _bar.Flash(index, on ? "已置顶" : "已收回顶栏");
    }

    /// <summary>
    /// 置顶：窗口一直浮在最上面，揭开 / 还原都不碰它。取消置顶：恢复它原来的置顶状态，收回顶栏（最小化）。
    /// batch 为真时由调用方统一刷新栏和存盘。
    /// </summary>
    void SetOnTop(int index, bool on, bool batch)
    {
        // Turning it on records the window's original topmost state, taken from _saved when it is
        // revealed because revealing already made it topmost, then drops the saved entry so later
        // restores ignore it; turning it off restores that state and minimizes the window.
        var p = _pins[index];
        var h = FindWindow(p);
        if (on)
        {
            bool was = false;
            if (h != IntPtr.Zero)
            {
                was = _saved.TryGetValue(h, out var st) ? st.WasTopmost : IsTopmost(h);
                _saved.Remove(h);
                if (h == _activeHandle)
                {
                    _activeHandle = IntPtr.Zero;
                    _active = -1;
                    _bar.ActiveIndex = -1;
                }
                if (Native.IsIconic(h))
                    Win32.ShowWindow(h, SW_SHOWNOACTIVATE);
                SetTopmost(h, true);
            }
            _pins[index] = p with { OnTop = true, WasTopmost = was, Tucked = false };
        }
        else
        {
            if (h != IntPtr.Zero)
            {
                SetTopmost(h, p.WasTopmost);
                Win32.ShowWindow(h, SW_SHOWMINNOACTIVE);
            }
            _pins[index] = p with { OnTop = false, WasTopmost = false, Tucked = true };
        }
        if (batch)
            return;
        _bar.SetPins(_pins);
        _bar.ActiveIndex = _active;
        Save();
    }

    // === 文件夹 / 文件卡片 =========================================================

    /// <summary>在标签下面弹出速览卡片：文件夹列内容，文件显示预览。</summary>
    void ShowFolderPeek(int index)
    {
        // Only one card exists at a time: any open card is closed first, and missing or path-less
        // pins, or kinds other than folder and file, are ignored.
        if (index < 0 || index >= _pins.Count || _headless)
            return;
        var p = _pins[index];
        if (p.Missing || string.IsNullOrEmpty(p.Path) || p.Kind is not ("folder" or "file"))
            return;
        CloseFolderPeek();
        var anchor = _bar.TabScreenRect(index);
        if (p.Kind == "folder")
        {
            var w = new FolderPeekWindow(p.Path!);
            // Closing the card by any route runs OnCardClosed, which clears the card fields unless
            // CloseFolderPeek is already doing so.
            w.FormClosed += (_, _) => OnCardClosed(w);
            _peek = w;
            _card = w;
            w.ShowBelow(anchor);
            RecentFolders.RecordOpen(p.Path!);
        }
        else
        {
            var w = new FilePeekWindow(p.Path!);
            w.FormClosed += (_, _) => OnCardClosed(w);
            _filePeek = w;
            _card = w;
            w.ShowBelow(anchor);
        }
        _peekIndex = index;
        _peekPath = p.Path;
        _peekLeaveAt = 0;
    }

    void OnCardClosed(Form card)
    {
        // Ignores closes that CloseFolderPeek started and closes from a card that has already been
        // replaced.
        if (_closingPeek || (card != _peek && card != _filePeek))
            return;
        _peek = null;
        _filePeek = null;
        _card = null;
        _peekIndex = -1;
        _peekPath = null;
    }

    void CloseFolderPeek()
    {
        // The flag keeps the FormClosed handlers from clearing fields mid-close; the fields are
        // cleared here afterwards in any case.
        _closingPeek = true;
        try
        {
            _peek?.Close();
            _peek?.Dispose();
            _filePeek?.Close();
            _filePeek?.Dispose();
        }
        finally
        {
            _closingPeek = false;
        }
        _peek = null;
        _filePeek = null;
        _card = null;
        _peekIndex = -1;
        _peekPath = null;
    }

    /// <summary>悬停够久：文件夹 / 文件弹卡片，窗口揭开。</summary>
    void PeekTab(int index)
    {
        // A card is opened only for a different tab or when the current card is gone or hidden; a
        // window is revealed only if it is not already active and not on top, since on-top windows
        // are always visible.
        if (index < 0 || index >= _pins.Count)
            return;
        var p = _pins[index];
        if (IsFolderTab(index) || (p.Kind == "file" && !p.Missing))
        {
            if (_peekIndex != index || _card == null || !_card.Visible)
            {
                RestorePrevious();
                ShowFolderPeek(index);
            }
        }
        else if (IsPeekable(index) && _active != index && !p.OnTop)
        {
            CloseFolderPeek();
            RevealWindow(index);
        }
    }

    // === 拖进来 =================================================================

    static bool IsDir(string path) => Directory.Exists(path);

    /// <summary>拖进来的东西里能固定的：还在的文件和文件夹。</summary>
    string[] PinnableDropped() =>
        (_oleFiles ?? Array.Empty<string>()).Where(f => !string.IsNullOrEmpty(f) && (File.Exists(f) || Directory.Exists(f))).ToArray();

    /// <summary>拖到文件夹标签上：按资源管理器的规矩算移动 / 复制，srcs 是真正要搬的（已在里面的、拖进自己的除外）。</summary>
    DragDropEffects FolderDropEffect(DragEventArgs e, string target, out List<string> srcs)
    {
        // Returns None with no sources when nothing was dragged or the target folder no longer
        // exists.
        srcs = new List<string>();
        var files = _oleFiles ?? FileDropRules.GetFiles(e.Data);
        if (files == null || files.Length == 0 || !Directory.Exists(target))
            return DragDropEffects.None;
        var eff = FileDropRules.Decide(e, target);
        // If the effect decided from keys and locations is not allowed by the source, copy is used
        // when allowed, otherwise nothing.
        if ((e.AllowedEffect & eff) == 0)
            eff = (e.AllowedEffect & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy : DragDropEffects.None;
        if (eff == DragDropEffects.None)
            return eff;
        // FolderPeekWindow.EffectiveSources decides which dragged items really need moving or
        // copying; if none remain, the drop is refused.
        srcs = FolderPeekWindow.EffectiveSources(files, target, eff == DragDropEffects.Move);
        return srcs.Count > 0 ? eff : DragDropEffects.None;
    }

    // === 选择框 / 小工具 =========================================================

    void ShowPicker()
    {
        // Guarded against opening twice; handles that are already pinned are passed to the picker.
        if (_pickerOpen || _headless)
            return;
        RestorePrevious();
        CloseFolderPeek();
        _pickerOpen = true;
        try
        {
            var scr = AnchorScreen();
            using var picker = new WindowPicker(PeekDpi.At(scr) / 96f,
                _pins.Where(p => (p.Kind is "window" or "app") && p.Handle != 0).Select(p => (nint)p.Handle));
            var wa = scr.WorkingArea;
            // Centered under the bar, 8 px below it, and clamped into the screen's working area.
            picker.Location = new Point(
                Math.Max(wa.Left, Math.Min(wa.Right - picker.Width, _bar.Left + _bar.Width / 2 - picker.Width / 2)),
                Math.Max(wa.Top, Math.Min(wa.Bottom - picker.Height, _bar.Bottom + 8)));
            if (picker.ShowDialog() != DialogResult.OK)
                return;
            switch (picker.Result)
            {
                case PickResult.Window when picker.SelectedWindow != null:
                    PinWindow(picker.SelectedWindow.Handle, picker.SelectedWindow.Title, picker.SelectedWindow.ProcessName);
                    break;
                case PickResult.Folder when picker.SelectedFolder != null:
                    AddFolderPin(picker.SelectedFolder);
                    break;
                case PickResult.Browse:
                {
                    using var dlg = new FolderBrowserDialog { Description = "选择要固定到速览的文件夹" };
                    if (dlg.ShowDialog() == DialogResult.OK && Directory.Exists(dlg.SelectedPath))
                        AddFolderPin(dlg.SelectedPath);
                    break;
                }
                case PickResult.BrowseFile:
                    foreach (var f in PickFiles("选择要固定到速览的文件", null, multi: true) ?? Array.Empty<string>())
                        AddFilePin(f);
                    break;
            }
        }
        finally
        {
            _pickerOpen = false;
            // Runs however the picker closed, so the tab under the pointer does not peek straight
            // after the dialog.
            _suppressPeekUntilLeave = true;
        }
    }

    /// <summary>长了就从中间省略，两头都留着（标题看开头，路径看结尾）。</summary>
    static string Shorten(string? text, int max)
    {
        // Keeps both ends: for a 10-character text and max 7, head is 3 and tail is 3, giving the
        // first three characters, an ellipsis, and the last three; a max below 3 returns the text
        // unchanged.
        text ??= "";
        if (text.Length <= max || max < 3)
            return text;
        int head = (max - 1) / 2;
        return text.Substring(0, head) + "…" + text.Substring(text.Length - (max - 1 - head));
    }

    /// <summary>
    /// False when a is null or empty; otherwise both paths are normalized, trailing separators are
    /// trimmed, and they are compared ignoring case.
    /// </summary>
    static bool SamePath(string? a, string b) =>
        !string.IsNullOrEmpty(a) && string.Equals(NormalizeFilePath(a!).TrimEnd('\\', '/'), NormalizeFilePath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>菜单没选就关掉时，菜单回调不会清标志：等菜单都关了再清。</summary>
    void ReleaseMenuFlagLater()
    {
        // Polls every 150 ms and only clears the flags once no GeniusMenuWindow is open, then
        // stops and disposes itself.
        var t = new Timer { Interval = 150 };
        t.Tick += (_, _) =>
        {
            if (GeniusMenuWindow.IsAnyMenuOpen)
                return;
            t.Stop();
            t.Dispose();
            _menuOpen = false;
            _suppressPeekUntilLeave = true;
        };
        t.Start();
    }

    // === 定时器：悬停、离开、自动隐藏 ================================================

    void OnTick()
    {
        // Runs on the UI timer; a disabled or suspended dock hides the bar after restoring windows
        // and closing cards, and clears _hookBarUsable so the key hook stops taking keys.
        long now = Environment.TickCount64;
        if (!_enabled || SuspendedForCleanDesktop)
        {
            if (_bar.Visible)
            {
                RestorePrevious();
                CloseFolderPeek();
                _bar.Hide();
            }
            _hookBarUsable = false;
            return;
        }
        if (!_bar.Visible)
            ShowBar();
        UpdateHookState();
        // StartKeyThread pushes the retry time 10 s ahead, so a hook that cannot be installed is
        // retried at most once every 10 s.
        if ((_keyThread == null || !_keyThread.IsAlive) && now >= _keyHookRetryAt)
            StartKeyThread();
        // Closed windows are pruned once a second, paths are rechecked every 5 s, and app windows
        // follow RebindApps' own schedule.
        if (now - _lastPruneAt >= 1000)
        {
            _lastPruneAt = now;
            PruneClosedWindows();
        }
        if (now - _lastFolderCheckAt >= 5000)
            CheckFoldersAsync();
        if (now >= _appRebindAt)
            RebindApps(now);

        // While files are dragged over the bar, only the OLE spring-loading logic runs this tick.
        if (_oleOver)
        {
            TickOleSpring(now);
            return;
        }
        ShowHint(_dragHint ? "松手：把这个窗口收进顶部速览" : null!, _bar.Bounds);
        if (_dragHint)
            SetCollapsed(false);
        // Hover, collapse and leave handling pause while the picker, a menu, a bar drag or a tab
        // reorder is in progress.
        if (_pickerOpen || _menuOpen || _barDragging || _bar.IsReordering)
            return;

        var cur = Cursor.Position;
        bool overBar = _bar.Bounds.Contains(cur);
        if (_keyboardMode)
        {
            // Keyboard mode ends once the pointer moves more than 4 px in Manhattan distance from
            // where the key was pressed; 3 px right and 2 px down adds up to 5, which exits.
            if (Math.Abs(cur.X - _keyboardCursor.X) + Math.Abs(cur.Y - _keyboardCursor.Y) <= 4)
                return;
            ExitKeyboardMode();
        }
        if (_suppressPeekUntilLeave && !overBar)
            _suppressPeekUntilLeave = false;

        if (overBar)
        {
            _awayFromBarSince = 0;
            SetCollapsed(false);
        }
        else if (_autoHide && !_bar.Collapsed && _activeHandle == IntPtr.Zero && (_card == null || !_card.Visible))
        {
            // Auto-collapse counts only while no window is revealed and no card is visible, so the
            // bar does not fold away under an open peek.
            if (_awayFromBarSince == 0)
                _awayFromBarSince = now;
            else if (now - _awayFromBarSince >= CollapseDelayMs)
                SetCollapsed(true);
        }

        // Changing tabs restarts _hoverSince, so HoverPeekDelayMs is always measured from entering
        // the current tab.
        int tab = overBar && !_bar.Collapsed && !_suppressPeekUntilLeave ? _bar.HitTab(cur) : -1;
        if (tab != _bar.HoverIndex)
        {
            _bar.HoverIndex = tab;
            _hoverSince = now;
        }
        if (tab >= 0)
        {
            _leaveAt = 0;
            _peekLeaveAt = 0;
            if (now - _hoverSince >= HoverPeekDelayMs)
                PeekTab(tab);
        }

        // 揭开的窗口：指针在栏上或窗口里就留着，离开一会儿就收回。
        if (_activeHandle != IntPtr.Zero && !overBar)
        {
            // The pointer inside the revealed window's rectangle cancels the leave timer; outside
            // it, the timer starts and restores the window after LeaveRestoreDelayMs.
            bool inside = Win32.GetWindowRect(_activeHandle, out var r) && cur.X >= r.left && cur.X < r.right && cur.Y >= r.top && cur.Y < r.bottom;
            _engaged |= inside;
            if (inside)
                _leaveAt = 0;
            else if (_leaveAt == 0)
                _leaveAt = now;
            else if (now - _leaveAt >= LeaveRestoreDelayMs)
            {
                _engaged = false;
                RestorePrevious();
            }
        }

        // A folder or file card closes after FolderLeaveDelayMs with the pointer outside both the
        // card and the bar.
        Form? card = (Form?)_peek ?? _filePeek;
        if (card != null && card.Visible && !overBar)
        {
            if (card.Bounds.Contains(cur))
                _peekLeaveAt = 0;
            else if (_peekLeaveAt == 0)
                _peekLeaveAt = now;
            else if (now - _peekLeaveAt >= FolderLeaveDelayMs)
                CloseFolderPeek();
        }
    }

    // === 键盘：鼠标停在栏上按 ← → 切换，Enter 打开，Esc 收回 =============================

    void UpdateHookState()
    {
        // The hook runs on its own thread and must not touch controls, so the bar bounds and flags
        // it needs are copied into plain fields on every tick.
        var b = _bar.Bounds;
        _hookL = b.Left;
        _hookT = b.Top;
        _hookR = b.Right;
        _hookB = b.Bottom;
        _hookBarUsable = _bar.Visible && !_bar.Collapsed && _pins.Count > 0;
        _hookMenuOpen = _menuOpen || _pickerOpen || GeniusMenuWindow.IsAnyMenuOpen;
        _hookActive = _keyboardMode ? 1 : 0;
    }

    void StartKeyThread()
    {
        // The retry time is set before the thread starts, so a thread that exits early is not
        // restarted until 10 s later.
        _keyHookRetryAt = Environment.TickCount64 + 10000;
        _keyThread = new Thread(KeyThreadMain) { IsBackground = true, Name = "PeekDockKeys" };
        _keyThread.Start();
    }

    /// <summary>低级键盘钩子要有自己的消息循环：单开一个线程挂钩、抽消息，WM_QUIT 结束。</summary>
    void KeyThreadMain()
    {
        try
        {
            _keyThreadId = GetCurrentThreadId();
            PeekMessage(out _, IntPtr.Zero, 0, 0, 0); // 先建好消息队列，PostThreadMessage 才投得进来
            // Thread id 0 installs the hook for all desktop threads; a zero return leaves the
            // thread through the finally block, which resets _keyThreadId so OnTick can retry.
            _keyHook = Win32.SetWindowsHookEx(WH_KEYBOARD_LL, _keyHookProc, Win32.GetModuleHandle(null), 0);
            if (_keyHook == IntPtr.Zero)
                return;
            // GetMessage returns 0 on WM_QUIT and -1 on error, and either one ends the loop.
            while (GetMessage(out _, IntPtr.Zero, 0, 0) > 0)
            {
            }
        }
        catch (Exception)
        {
            // 钩子装不上（没有键盘钩子的环境）：过一会儿 OnTick 再试。
        }
        finally
        {
            if (_keyHook != IntPtr.Zero)
                Win32.UnhookWindowsHookEx(_keyHook);
            _keyHook = IntPtr.Zero;
            _keyThreadId = 0;
        }
    }

    nint KeyHook(int code, nint wParam, nint lParam)
    {
        // lParam points to the hook's key structure, whose first field is the virtual-key code;
        // arrow keys are taken when the pointer is over the bar or keyboard mode is on, the other
        // two keys only in keyboard mode.
        if (code >= 0 && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN) && _hookBarUsable && !_hookMenuOpen)
        {
            int vk = Marshal.ReadInt32(lParam);
            bool arrow = vk is 0x25 or 0x27;
            bool inBar = Win32.GetCursorPos(out var pt) && pt.x >= _hookL && pt.x < _hookR && pt.y >= _hookT && pt.y < _hookB;
            if ((arrow && (inBar || _hookActive != 0)) || ((vk is 0x0D or 0x1B) && _hookActive != 0))
            {
                try { _bar.BeginInvoke(new Action(() => OnHookKey(vk))); }
                catch (InvalidOperationException) { }
                // Returning nonzero swallows the key so other applications never see it; every
                // other key is passed down the hook chain.
                return 1;
            }
        }
        return Win32.CallNextHookEx(_keyHook, code, wParam, lParam);
    }

    void OnHookKey(int vk)
    {
        if (_pins.Count == 0)
            return;
        // The starting tab is the keyboard selection, else the active tab, else the hovered tab,
        // and may be -1.
        int cur = _bar.KeyboardIndex >= 0 ? _bar.KeyboardIndex : _active >= 0 ? _active : _bar.HoverIndex;
        switch (vk)
        {
            case 0x25:
            case 0x27:
                // Wraps at both ends: with 5 pins, 0x25 from 0 or -1 goes to 4, and 0x27 from 4 or
                // -1 goes to 0.
                int next = vk == 0x25 ? (cur <= 0 ? _pins.Count - 1 : cur - 1) : (cur < 0 || cur >= _pins.Count - 1 ? 0 : cur + 1);
                _keyboardMode = true;
                // The cursor position is stored so OnTick can leave keyboard mode once the mouse
                // really moves.
                _keyboardCursor = Cursor.Position;
                _bar.KeyboardIndex = next;
                PeekTab(next);
                break;
            case 0x0D:
                ExitKeyboardMode();
                if (cur >= 0)
                    OnTabClicked(cur);
                break;
            case 0x1B:
                ExitKeyboardMode();
                RestorePrevious();
                CloseFolderPeek();
                break;
        }
    }

    void ExitKeyboardMode()
    {
        _keyboardMode = false;
        _bar.KeyboardIndex = -1;
    }

    // === 把窗口拖到屏幕顶边 =========================================================

    /// <summary>
    /// 线程池上轮询：左键按下时记下前台窗口和它的位置；窗口动了、指针碰到屏幕顶边就亮提示；
    /// 这时松手，回 UI 线程把它收进速览。
    /// </summary>
    void PollWindowDrag()
    {
        // Detects the press edge of the left button: the window in the foreground at that moment
        // is the drag source and its rectangle is recorded, while the bar itself is never a
        // source.
        if (_disposed)
            return;
        bool down = (Win32.GetAsyncKeyState(0x01) & 0x8000) != 0; // VK_LBUTTON
        if (down && !_dragButtonDown)
        {
            _dragButtonDown = true;
            _dragMoved = false;
            _dragSource = Win32.GetForegroundWindow();
            if (_dragSource == _barHwnd || !Win32.GetWindowRect(_dragSource, out _dragInitialRect))
                _dragSource = IntPtr.Zero;
            return;
        }
        if (down && _dragSource != IntPtr.Zero)
        {
            // Counts as moved when the window's origin changed but its width did not, so a drag
            // that resizes it horizontally is not taken for a move.
            if (Win32.GetWindowRect(_dragSource, out var r) && (r.left != _dragInitialRect.left || r.top != _dragInitialRect.top)
                && r.right - r.left == _dragInitialRect.right - _dragInitialRect.left)
                _dragMoved = true;
            // The hint shows once the pointer is within 6 px of the top of the screen it is on,
            // and only while the dock is enabled.
            bool atTop = Win32.GetCursorPos(out var pt) && pt.y - Screen.FromPoint(new Point(pt.x, pt.y)).Bounds.Top <= 6;
            _dragHint = _enabled && _dragMoved && atTop;
            return;
        }
        if (!down && _dragButtonDown)
        {
            _dragButtonDown = false;
            var h = _dragSource;
            // On release the window is pinned only if the hint was showing at that moment, and the
            // work is handed to the UI thread.
            bool pin = _dragHint && h != IntPtr.Zero;
            _dragHint = false;
            _dragSource = IntPtr.Zero;
            if (pin && _bar.IsHandleCreated)
            {
                try { _bar.BeginInvoke(new Action(() => PinDraggedWindow(h))); }
                catch (InvalidOperationException) { }
            }
        }
    }
}
