using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Files;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI
{
    /// <summary>Dev-only probe for the todo widget.</summary>
    internal static class TodoV2Debug
    {
        /// <summary>
        /// Set by "scale:" and cleared again by "scale:off".
        /// </summary>
        public static double? ScaleOverride;
        /// <summary>
        /// Set by "workh:" and cleared by "workh:off".
        /// </summary>
        public static double? WorkHDip;
        public static bool OffscreenEditor;
        public static bool ForceRenderFail;
        public static bool SegTiming;
        /// <summary>
        /// Defaults to on; RunPerfOff forces it off for its first pass and on for its second, then
        /// restores the old value.
        /// </summary>
        public static bool PlanReuse = true;
        /// <summary>
        /// Millisecond samples per segment name, collected by SegAdd and summarised by SegLog.
        /// </summary>
        internal static readonly Dictionary<string, List<double>> Seg = new();
        /// <summary>Scale read once from a ui_scale.txt file (value = scale ratio, 0.5 to 4).</summary>
        public static double? FileScale
        {
            // Loaded lazily: the first read tries the file once and later reads return the cached
            // result.
            get
            {
                if (_fileLoaded)
                {
                    return _fileScale;
                }
                // The flag is set before the read is tried, so a missing, unreadable or invalid
                // file is not tried again and the result stays null.
                _fileLoaded = true;
                try
                {
                    var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ZenithWorkspace", "ui_scale.txt");
                    // Parsing is culture-invariant and limited to the range 0.5 to 4: "1.25" gives
                    // 1.25, while "5" or "abc" leave the value null.
                    if (File.Exists(path) && double.TryParse(File.ReadAllText(path).Trim(),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                            && v >= 0.5 && v <= 4.0)
                    {
                        _fileScale = v;
                    }
                }
                catch
                {
                }
                return _fileScale;
            }
        }

        private static GeniusDesktopWidget? _perfWidget;
        /// <summary>
        /// Does nothing unless SegTiming is on; the first sample for a name creates that name's
        /// list.
        /// </summary>
        internal static void SegAdd(string name, double ms)
        {
            if (!SegTiming)
            {
                return;
            }
            if (!Seg.TryGetValue(name, out var l))
            {
                l = new List<double>();
                Seg[name] = l;
            }
            l.Add(ms);
        }

        /// <summary>
        /// Writes one line per segment in ordinal name order, with sample count, average and
        /// maximum to three decimals; names with no samples are skipped.
        /// </summary>
        private static void SegLog(string tag)
        {
            foreach (var kv in Seg.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                var l = kv.Value;
                if (l.Count == 0)
                {
                    continue;
                }
                NoteStore.Log("todo2 perfoff " + tag + " " + kv.Key + " n=" + l.Count +
                    " avg=" + l.Average().ToString("0.000", CultureInfo.InvariantCulture) +
                    "ms max=" + l.Max().ToString("0.000", CultureInfo.InvariantCulture) + "ms");
            }
        }

        /// <summary>
        /// Renders one full frame first, then makes two passes: "before" with PlanReuse off and
        /// "after" with it on. Each pass runs n breath frames and n full frames on a widget placed
        /// off screen.
        /// </summary>
        private static void RunPerfOff(int n)
        {
            var mgr = GeniusWidgetManager.Instance;
            if (mgr == null)
            {
                NoteStore.Log("todo2 perfoff: no manager");
                return;
            }
            // At -6000,-6000 the widget is shown and rendered without being visible on the
            // desktop.
            var w = new GeniusDesktopWidget(GeniusWidgetKind.Todo, mgr)
            {
                Location = new Point(-6000, -6000)
            };
            w.Show();
            // Holds the throwaway widget only while the run lasts; it is set back to null in the
            // finally block.
            _perfWidget = w;
            var prevReuse = PlanReuse;
            var prevSeg = SegTiming;
            // Timing is forced on so SegAdd records samples; the caller's setting comes back in
            // the finally block.
            SegTiming = true;
            try
            {
                w.DebugFullFrame();
                for (int rep = 0; rep < 2; rep++)
                {
                    PlanReuse = rep == 1;
                    var tag = rep == 1 ? "after" : "before";
                    // Cleared at the start of each pass, so each logged summary covers only that
                    // pass's frames.
                    Seg.Clear();
                    for (int i = 0; i < n; i++)
                    {
                        w.DebugBreathFrame();
                    }
                    for (int i = 0; i < n; i++)
                    {
                        w.DebugFullFrame();
                    }
                    SegLog(tag);
                }
            }
            finally
            {
                // Flags are restored and the widget is disposed even when a frame throws.
                PlanReuse = prevReuse;
                SegTiming = prevSeg;
                _perfWidget = null;
                w.Dispose();
            }
        }

        private static bool _fileLoaded;
        private static double? _fileScale;

        /// <summary>shot: the next Todo frame is merged with the new-row input box and saved as a
        /// PNG. Cleared after the next Todo frame.</summary>
        private static string? _pendingShot;

        internal static void OnFrame(GeniusWidgetKind kind, Bitmap frame)
        {
            if (_pendingShot == null || kind != GeniusWidgetKind.Todo)
            {
                return;
            }
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZenithWorkspace");
                // For example, the command "shot:a" gives snapshot_todo_a.png in the app folder
                // under LocalApplicationData.
                var outPath = Path.Combine(dir, "snapshot_todo_" + _pendingShot + ".png");
                var merged = ComposeShot(frame);
                try
                {
                    merged.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                }
                finally
                {
                    // ComposeShot returns the caller's frame itself when no input box is
                    // available, so only a separate merged copy is disposed.
                    if (!ReferenceEquals(merged, frame))
                    {
                        merged.Dispose();
                    }
                }
                NoteStore.Log("todo2 shot saved " + _pendingShot + " " + frame.Width + "x" + frame.Height);
            }
            catch (Exception ex)
            {
                NoteStore.Log("todo2 shot failed " + ex.Message);
            }
            // Cleared after both success and failure, so each "shot:" request saves at most one
            // frame.
            _pendingShot = null;
        }

        /// <summary>
        /// Paints the live new-row input box onto a copy of the frame at the box's offset from its
        /// host widget. If the box and host are at 100,200 and 80,150, the box is drawn at 20,50.
        /// </summary>
        private static Bitmap ComposeShot(Bitmap frame)
        {
            var mgr = GeniusWidgetManager.Instance;
            var box = mgr?.NewRowBoxForDebug;
            var host = mgr?.NewRowWidgetForDebug;
            if (box == null || host == null || box.IsDisposed)
            {
                // With no box, or a disposed one, the frame is returned unchanged and nothing new
                // is allocated.
                return frame;
            }
            var merged = (Bitmap)frame.Clone();
            using (var boxShot = new Bitmap(box.Width, box.Height))
            {
                box.DrawToBitmap(boxShot, new Rectangle(0, 0, box.Width, box.Height));
                using (var g = Graphics.FromImage(merged))
                {
                    g.DrawImage(boxShot, box.Left - host.Left, box.Top - host.Top);
                }
            }
            return merged;
        }

        /// <summary>
        /// Also catches parse errors from commands with malformed numbers. The log shows the
        /// untrimmed command text.
        /// </summary>
        public static void Run(string cmd, string dir)
        {
            try
            {
                RunInner(cmd.Trim(), dir);
            }
            catch (Exception ex)
            {
                NoteStore.Log("todo2 failed " + cmd + ": " + ex.Message);
            }
        }

        private static void RunInner(string cmd, string dir)
        {
            NoteStore.Log("todo2 " + cmd);
            var mgr = GeniusWidgetManager.Instance;
            var w = mgr?.TodoWidgetForDebug;
            var tile = NoteStore.HomeTile();
            if (cmd == "baseline" || cmd == "idcheck")
            {
                // Non-test ids across all todo tiles.
                var ids = NoteStore.TodoTiles()
                    .SelectMany(t => t.Config.Items)
                    .Where(i => !(i.Title ?? "").StartsWith("[测试]", StringComparison.Ordinal))
                    .Select(i => i.Id).OrderBy(x => x, StringComparer.Ordinal).ToList();
                // The file goes in the caller-supplied directory. "baseline" writes it and
                // "idcheck" compares against it.
                var path = Path.Combine(dir, "todo_ids_baseline.txt");
                if (cmd == "baseline")
                {
                    File.WriteAllLines(path, ids, Encoding.UTF8);
                    NoteStore.Log("todo2 baseline count=" + ids.Count);
                }
                else
                {
                    // A missing baseline counts as an empty list, so idcheck reports same=False
                    // whenever any non-test ids exist. Both lists are sorted ordinally, so the
                    // comparison does not depend on tile order.
                    var baseline = File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8).ToList() : new List<string>();
                    bool same = baseline.SequenceEqual(ids);
                    NoteStore.Log("todo2 idcheck same=" + same + " baseline=" + baseline.Count + " now=" + ids.Count);
                }
                return;
            }
            if (cmd == "seed")
            {
                if (tile == null)
                {
                    NoteStore.Log("todo2 seed: no home tile");
                    return;
                }
                // Seeded rows mix due times (overdue, soon, later), rows without times, and pinned
                // rows; every title carries the prefix that cleanup and the id checks use to pick
                // out test rows.
                var now = DateTime.Now;
                var rows = new (string title, DateTime? due, bool pinned)[]
                {
                    ("[测试] 下一件 写周报", now.AddMinutes(10), false),
                    ("[测试] 已过期 交水电", now.AddHours(-3), false),
                    ("[测试] 下午 开会", now.AddHours(2), false),
                    ("[测试] 没时间 A", null, false),
                    ("[测试] 没时间 B", null, false),
                    ("[测试] 没时间 C", null, false),
                    ("[测试] 常驻 一条很长的常驻标题用来测试换行和收起效果", null, true),
                    ("[测试] 常驻 B", null, true),
                    ("[测试] 常驻 C", null, true),
                    ("[测试] 常驻 D", null, true),
                };
                foreach (var (title, due, pinned) in rows)
                {
                    // Each row gets a fresh id, and reminders are turned on only for rows that
                    // have a due time.
                    var item = new TileCustomItem
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Title = title,
                        CreatedAt = DateTime.UtcNow,
                        Tag = "今日要事",
                        PriorityColor = "#00DCA0",
                        IsPinned = pinned,
                        ReminderTime = due,
                        ReminderEnabled = due.HasValue,
                    };
                    tile.Config.Items.Add(item);
                    // Each item is persisted as soon as it is added, so a failure part-way through
                    // keeps the rows already seeded.
                    NoteStore.Persist(item);
                    NoteStore.Log("todo2 seeded " + item.Id + " " + title);
                }
                // Seeding works without a widget; the widget is only redrawn when one exists.
                w?.RenderWidget();
                return;
            }
            if (cmd == "cleanup")
            {
                foreach (var t in NoteStore.TodoTiles().ToList())
                {
                    // Matching rows are copied to a list first, so deleting them does not change
                    // the Items sequence being enumerated.
                    foreach (var hit in t.Config.Items.Where(i => (i.Title ?? "").StartsWith("[测试]", StringComparison.Ordinal)).ToList())
                    {
                        t.DeleteTodoItemById(hit.Id);
                        NoteStore.Log("todo2 cleaned " + hit.Id);
                    }
                }
                w?.RenderWidget();
                return;
            }
            if (cmd == "timetable")
            {
                // Logs the quick-time table for a fixed reference time.
                var now = new DateTime(2026, 11, 4, 10, 0, 0);
                // Counts the table lines so the summary line can report how many were logged.
                int rows = 0;
                foreach (var line in TodoQuickTime.Table(now))
                {
                    NoteStore.Log("todo2 time " + line);
                    rows++;
                }
                NoteStore.Log("todo2 timetable rows=" + rows + " now=" + now.ToString("yyyy-MM-dd HH:mm ddd",
                    CultureInfo.InvariantCulture));
                return;
            }
            if (cmd == "posmem")
            {
                foreach (var line in TodoPosMemory.SelfTest())
                {
                    NoteStore.Log("todo2 posmem " + line);
                }
                return;
            }
            if (cmd == "fade")
            {
                // Pure-state fade test: drive 40ms ticks to the targets and log the steps.
                var ins = new List<string>();
                // The value goes up toward 1 for four 40 ms ticks, then back toward 0 for four
                // more, so both directions of the fade are logged.
                double v = 0;
                for (int i = 0; i < 4; i++)
                {
                    v = GeniusDesktopWidget.TodoFadeStep(v, 1, 40);
                    ins.Add(v.ToString("0.00", CultureInfo.InvariantCulture));
                }
                var outs = new List<string>();
                for (int i = 0; i < 4; i++)
                {
                    v = GeniusDesktopWidget.TodoFadeStep(v, 0, 40);
                    outs.Add(v.ToString("0.00", CultureInfo.InvariantCulture));
                }
                NoteStore.Log("todo2 fade 40ms steps in=" + string.Join(" ", ins) +
                    " out=" + string.Join(" ", outs) + " (120 ms = 3 steps)");
                return;
            }
            if (cmd.StartsWith("offscreen:", StringComparison.Ordinal))
            {
                // The substring skips "offscreen:" (10 characters). Only "on" enables the flag;
                // any other text disables it.
                OffscreenEditor = cmd.Substring(10) == "on";
                NoteStore.Log("todo2 offscreen editor=" + OffscreenEditor);
                return;
            }
            if (w == null)
            {
                NoteStore.Log("todo2 no todo widget");
                return;
            }
            if (cmd.StartsWith("failrender:", StringComparison.Ordinal))
            {
                // Same pattern with the 11-character prefix; the render runs at once so the forced
                // failure shows up.
                ForceRenderFail = cmd.Substring(11) == "on";
                w.RenderWidget();
                NoteStore.Log("todo2 failrender=" + ForceRenderFail);
                return;
            }
            if (cmd.StartsWith("drag:", StringComparison.Ordinal))
            {
                // For example, "drag:120:300" gives cy=120 and ty=300. Anything other than exactly
                // two integers is rejected with a log line.
                var parts = cmd.Substring(5).Split(':');
                if (parts.Length != 2 || !int.TryParse(parts[0], out var cy) || !int.TryParse(parts[1], out var ty))
                {
                    NoteStore.Log("todo2 drag: bad args");
                    return;
                }
                NoteStore.Log("todo2 " + w.DebugDragTests(cy, ty));
                return;
            }
            if (cmd == "dpimsg")
            {
                // Sends a DPI-change message to the live window and logs the result.
                w.DebugDpiMessage();
                NoteStore.Log("todo2 dpimsg sent scale=" + w.TodoScale.ToString("0.00", CultureInfo.InvariantCulture) +
                    " at " + w.Left + "," + w.Top);
                return;
            }
            if (cmd.StartsWith("scale:", StringComparison.Ordinal))
            {
                var v = cmd.Substring(6);
                // "off" clears the override; otherwise the value is parsed culture-invariantly,
                // e.g. "1.5". The log shows the scale that takes effect after rendering.
                ScaleOverride = v == "off" ? (double?)null
                    : double.Parse(v, CultureInfo.InvariantCulture);
                w.RenderWidget();
                NoteStore.Log("todo2 scale=" + w.TodoScale.ToString("0.00", CultureInfo.InvariantCulture)
                    + " size=" + w.Width + "x" + w.Height);
                return;
            }
            if (cmd.StartsWith("workh:", StringComparison.Ordinal))
            {
                var v = cmd.Substring(6);
                WorkHDip = v == "off" ? (double?)null
                    : double.Parse(v, CultureInfo.InvariantCulture);
                w.RenderWidget();
                NoteStore.Log("todo2 workh=" + (WorkHDip?.ToString(CultureInfo.InvariantCulture) ?? "off")
                    + " size=" + w.Width + "x" + w.Height);
                return;
            }
            if (cmd.StartsWith("dark:", StringComparison.Ordinal))
            {
                var v = cmd.Substring(5);
                // "off" removes the forced theme, "1" forces dark, and any other value forces
                // light.
                FinderTheme.DebugForceDark(v == "off" ? (bool?)null : v == "1");
                w.RenderWidget();
                NoteStore.Log("todo2 dark forced=" + v);
                return;
            }
            if (cmd.StartsWith("hover:", StringComparison.Ordinal))
            {
                // Parks the mouse over a row (or off) so the snapshot shows the hover state.
                var a = cmd.Substring(6);
                var p = w.DebugPlan;
                // The point -1,-1 lies outside the widget and serves as "no hover"; it is also
                // used when no rows are shown.
                if (a == "off" || p == null || p.Shown.Count == 0)
                {
                    w.DebugSetHover(new Point(-1, -1));
                }
                else
                {
                    var i = int.Parse(a, CultureInfo.InvariantCulture);
                    // Indexes beyond the end are clamped to the last shown row: "hover:7" with
                    // five rows shown hovers row 4.
                    var item = p.Shown[Math.Min(i, p.Shown.Count - 1)];
                    if (w.DebugRowRect(item.Id, out var r))
                    {
                        w.DebugSetHover(new Point(r.Left + r.Width / 2, r.Top + r.Height / 2));
                    }
                }
                w.RenderWidget();
                return;
            }
            if (cmd.StartsWith("complete:", StringComparison.Ordinal))
            {
                // Routes through GeniusWidgetManager.TodoDebugAction, not GeniusDesktopWidget
                // directly.
                var p = w.DebugPlan;
                // The index counts within the plan's Rest list, not within Shown.
                var rest = int.Parse(cmd.Substring(9), CultureInfo.InvariantCulture);
                if (p == null || p.Rest.Count <= rest)
                {
                    NoteStore.Log("todo2 complete: no row " + rest);
                    return;
                }
                mgr!.TodoDebugAction(w, "todo_toggle:" + p.Rest[rest].Id);
                return;
            }
            if (cmd == "undo")
            {
                mgr!.TodoDebugAction(w, "todo_undo");
                return;
            }
            if (cmd.StartsWith("postpone:", StringComparison.Ordinal))
            {
                // For example, "postpone:2:3" postpones Rest[2] by 3 days and redraws.
                var parts = cmd.Substring(9).Split(':');
                var p = w.DebugPlan;
                var r = int.Parse(parts[0], CultureInfo.InvariantCulture);
                var days = int.Parse(parts[1], CultureInfo.InvariantCulture);
                if (p == null || p.Rest.Count <= r)
                {
                    NoteStore.Log("todo2 postpone: no row " + r);
                    return;
                }
                GeniusWidgetManager.TodoPostpone(p.Rest[r], days);
                w.RenderWidget();
                return;
            }
            if (cmd.StartsWith("shot:", StringComparison.Ordinal))
            {
                var suffix = cmd.Substring(5);
                _pendingShot = suffix;
                w.RenderWidget();
                return;
            }
            if (cmd.StartsWith("perf:", StringComparison.Ordinal))
            {
                var n = int.Parse(cmd.Substring(5), CultureInfo.InvariantCulture);
                var sw = Stopwatch.StartNew();
                for (int i = 0; i < n; i++)
                {
                    w.RenderWidget();
                }
                sw.Stop();
                // Math.Max keeps "perf:0" from dividing by zero; it then reports an average of 0.
                NoteStore.Log("todo2 perf renders=" + n + " avg_ms="
                    + (sw.Elapsed.TotalMilliseconds / Math.Max(1, n)).ToString("0.00", CultureInfo.InvariantCulture));
                NoteStore.Log("todo2 timing " + w.DebugTiming(n));
                return;
            }
            if (cmd.StartsWith("perfoff:", StringComparison.Ordinal))
            {
                // N breath frames and N full frames on an offscreen widget, timed per segment.
                RunPerfOff(int.Parse(cmd.Substring(8), CultureInfo.InvariantCulture));
                return;
            }
            if (cmd == "completenext")
            {
                // Completes whatever the current plan points at the moment it is issued.
                var p = w.DebugPlan;
                // Logs and returns when there is no plan or no next item.
                if (p?.Next == null)
                {
                    NoteStore.Log("todo2 completenext: no next");
                    return;
                }
                mgr!.TodoDebugAction(w, "todo_toggle:" + p.Next.Id);
                return;
            }
            if (cmd.StartsWith("setpos:", StringComparison.Ordinal))
            {
                // Moves the widget to a fixed position and stores it.
                var parts = cmd.Substring(7).Split(',');
                // The format is "setpos:x,y". The widget is moved and rendered before the position
                // is saved, and the log shows both the bounds and the stored settings so they can
                // be compared.
                var x = int.Parse(parts[0], CultureInfo.InvariantCulture);
                var y = int.Parse(parts[1], CultureInfo.InvariantCulture);
                w.Location = new Point(x, y);
                w.RenderWidget();
                mgr!.SavePosition(w);
                var s = mgr.Settings;
                NoteStore.Log("todo2 setpos bounds=" + w.Left + "," + w.Top + " " + w.Width + "x" + w.Height
                    + " settings=" + s.TodoX + "," + s.TodoY);
                return;
            }
            if (cmd == "posfn")
            {
                // Exercises GeniusDesktopWidget.TodoClampPoint against fixed work areas.
                Rectangle[] wa = {
                    new Rectangle(0, 0, 1920, 1032),
                    new Rectangle(1920, 0, 1920, 1080),
                };
                // The expected values match a 13-pixel margin inside the work areas: 1032 - 463 -
                // 13 = 556 at the bottom of A, 1920 + 1920 - 340 - 13 = 3487 at the right edge of
                // B, and 13,13 for a far-offscreen point.
                var cases = new (string n, int x, int y, int w, int ih, int ex, int ey)[]
                {
                    ("inside", 1216, 40, 340, 463, 1216, 40),
                    ("far-offscreen", -6000, -6000, 340, 463, 13, 13),
                    ("right-of-B", 4000, 300, 340, 463, 3487, 300),
                    ("bottom-of-A", 1216, 900, 340, 463, 1216, 556),
                };
                foreach (var c in cases)
                {
                    var r = GeniusDesktopWidget.TodoClampPoint(c.x, c.y, c.w, c.ih, wa, 13);
                    NoteStore.Log("todo2 posfn " + c.n + " -> " + r.X + "," + r.Y +
                        " expect " + c.ex + "," + c.ey + " ok=" + (r.X == c.ex && r.Y == c.ey));
                }
                return;
            }
            if (cmd.StartsWith("cpu:", StringComparison.Ordinal))
            {
                // CPU-time sample: compare two of these to get a % over the wall gap.
                var p = Process.GetCurrentProcess();
                // The suffix is only a label. Example: if cpu_ms rises by 50 over a wall_ms gap of
                // 1000, the process used 5% of one core; dividing by cores gives the share of the
                // whole machine.
                NoteStore.Log("todo2 cpu " + cmd.Substring(4) + " cpu_ms="
                    + p.TotalProcessorTime.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture)
                    + " wall_ms=" + (DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond).ToString(CultureInfo.InvariantCulture)
                    + " cores=" + Environment.ProcessorCount);
                return;
            }
            if (cmd.StartsWith("skin:", StringComparison.Ordinal))
            {
                var ov = cmd.Substring(5);
                // "dark" forces the dark breathing skin, "off" removes the override, and any other
                // value forces the light one.
                GeniusSkins.DebugBreatheDark = ov == "off" ? (bool?)null : ov == "dark";
                w.RenderWidget();
                NoteStore.Log("todo2 skin override=" + ov + " BreatheDark=" + GeniusSkins.BreatheDark);
                return;
            }
            if (cmd == "size")
            {
                var p = w.DebugPlan;
                // -1, false and "none" are placeholders logged when the widget has no plan yet.
                NoteStore.Log("todo2 size " + w.Width + "x" + w.Height + " scale=" + w.TodoScale.ToString("0.00", CultureInfo.InvariantCulture)
                    + " rows=" + (p?.Rows ?? -1) + " shown=" + (p?.Shown.Count ?? -1)
                    + " pinnedOpen=" + (p?.PinnedOpen ?? false) + " next=" + (p?.Next?.Title ?? "none")
                    + " done=" + (p?.DoneCount ?? -1) + "/" + (p?.Total ?? -1));
                return;
            }
            // Any command that matched nothing above ends here and is only logged.
            NoteStore.Log("todo2 unknown " + cmd);
        }
    }
}
