/*
 * Builds the dock's off-screen tooling: a small non-activating hint window shown under the bar
 * during drags, a self-test runner that exercises loading, saving, ordering and file-pin handling
 * against state files in a temporary directory, and design renders that paint bar states and the
 * picker pages to PNG. Each test method builds its own TopPeekDock instances on a path, saves, and
 * reopens a second instance on that path to check what survived. The file-pin tests share
 * fileJson, so FilePinIsFixedFile only finds a file tab after FileJsonRoundTrip has written it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Promo;

namespace VelteRix.Prototype.UI;

public sealed partial class TopPeekDock : IDisposable
{
    /// <summary>拖拽时贴在顶栏下方的一行提示（不抢焦点、不挡鼠标）。</summary>
    private sealed class DropHintWindow : Form
    {
        string _text = "";
        /// <summary>
        /// Screen scale used by OnPaint to draw in DIP; it must match the k that sized Bounds in
        /// ShowText or the text and border drift from the region.
        /// </summary>
        float _k = 1f;

        public DropHintWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            DoubleBuffered = true;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(30, 35, 48);
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x80 | 0x20 | 0x08000000; // TOOLWINDOW | TRANSPARENT | NOACTIVATE
                return cp;
            }
        }

        /// <summary>在 anchor 水平居中、top 处显示一行字，夹在 area 里；k 是那块屏的缩放。</summary>
        public void ShowText(string text, Rectangle anchor, int top, Rectangle area, float k)
        {
            _text = text;
            _k = k;
            using var font = ZenithFontManager.Create(9f, FontStyle.Regular);
            // Measures the text unscaled, adds 28 DIP of padding, then multiplies by k, so the
            // width matches text that OnPaint draws under ScaleTransform(k).
            int w = (int)Math.Ceiling((TextRenderer.MeasureText(text, font).Width + 28) * k);
            int h = (int)Math.Round(30 * k);
            // Centres on the anchor, then clamps inside area with 4 px margins; for example anchor
            // X 100, width 200, w 120 gives x = 140. When area is narrower than w, Min yields a
            // value below Left + 4 and Max keeps the left margin.
            int x = Math.Max(area.Left + 4, Math.Min(area.Right - w - 4, anchor.X + anchor.Width / 2 - w / 2));
            Bounds = new Rectangle(x, top, w, h);
            // The window region is cut to the rounded shape, so the square corners are not shown
            // at all; its radius is 8·k pixels, matching the 8 DIP path OnPaint strokes after
            // scaling.
            using (var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, w, h), (int)Math.Round(8 * k)))
                Region = new Region(path);
            Invalidate();
            // Only calls Show when hidden, so repeated calls while dragging just move and repaint
            // the window.
            if (!Visible)
                Show();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            GeniusDraw.PrepareHighQuality(g);
            g.Clear(BackColor);
            // Everything after this is in DIP, so r is the client size divided by k.
            g.ScaleTransform(_k, _k);
            var r = new RectangleF(0, 0, Width / _k, Height / _k);
            // The border is inset half a unit so the one-unit pen stays inside the region instead
            // of being clipped on the outer edge.
            using (var path = ZenithGlassRenderer.CreateRoundedPath(Rectangle.Round(new RectangleF(0.5f, 0.5f, r.Width - 1, r.Height - 1)), 8))
            using (var pen = new Pen(Color.FromArgb(60, 255, 255, 255)))
                g.DrawPath(pen, path);
            using var font = ZenithFontManager.Create(9f, FontStyle.Regular);
            using var fmt = GeniusDraw.Center();
            using var brush = new SolidBrush(Color.FromArgb(235, 255, 255, 255));
            g.DrawString(_text, font, brush, r, fmt);
        }
    }

    /// <summary>--peek-selftest 的一轮：逐项记 PASS / FAIL，临时目录里的状态文件互不相干。</summary>
    private sealed class SelfTestRun
    {
        public StringBuilder sb = new();
        public int fail;
        public string dir = "";
        public string fileA = "";
        public string fileJson = "";

        /// <summary>
        /// Runs one named test: a null return is a pass, any string is the failure reason, and a
        /// thrown exception is turned into a failure line with its type name and message, so one
        /// broken test never stops the rest of the run.
        /// </summary>
        public void Check(string name, Func<string?> test)
        {
            string? error;
            try
            {
                error = test();
            }
            catch (Exception ex)
            {
                error = "异常: " + ex.GetType().Name + ": " + ex.Message;
            }
            if (error == null)
            {
                sb.AppendLine("PASS " + name);
            }
            else
            {
                // fail counts failures only; passes are just logged.
                fail++;
                sb.AppendLine("FAIL " + name + " — " + error);
            }
        }

        public string? LegacyJsonReadsAsWindow()
        {
            var path = System.IO.Path.Combine(dir, "legacy.json");
            // Writes an older-format state with no Kind or Path fields, so loading must infer a
            // window tab from the process name and keep AutoHide and Position.
            File.WriteAllText(path, "{\"Pins\":[{\"Title\":\"周报 - 记事本\",\"ProcessName\":\"notepad\",\"Handle\":0,\"OnTop\":false}],\"AutoHide\":false,\"Position\":\"center\"}");
            using var dock = new TopPeekDock(path, true);
            if (dock._pins.Count != 1)
                return "应读出 1 个标签, 实际 " + dock._pins.Count;
            var p = dock._pins[0];
            if (p.Kind != "window" || p.Title != "周报 - 记事本" || p.ProcessName != "notepad" || p.IsFixed)
                return $"读成了 Kind={p.Kind} Title={p.Title} Process={p.ProcessName}";
            if (dock._autoHide || dock._position != "center")
                return "设置没读进来";
            return null;
        }

        public string? NewJsonRoundTrip()
        {
            var path = System.IO.Path.Combine(dir, "state.json");
            using (var a = new TopPeekDock(path, true))
            {
                // These pins are built with the last constructor argument true, and the checks
                // below expect the reloaded pins to report Missing false and the file to contain
                // no "Missing" key, so that flag must not be persisted.
                a._pins.Add(new Pin("项目资料", "", 0L, false, false, false, "folder", @"C:\演示\项目资料", true));
                a._pins.Add(new Pin("微信", "WeChat", 0L, false, false, false, "app", @"C:\演示\微信.exe", true));
                a._pins.Add(new Pin("直播数据", "chrome", 42L, true, false, false, "window", null, false));
                a._folderOpenWith = "explorer";
                a._freeFrac = 0.25;
                a._freeAnchor = "left";
                a._position = "free";
                a.Save();
            }
            var json = File.ReadAllText(path);
            if (json.Contains("\"Missing\""))
                return "Missing 写进了文件";
            using var b = new TopPeekDock(path, true);
            if (b._pins.Count != 3)
                return "读回 " + b._pins.Count + " 个标签";
            // Joining the kinds checks both the count and that the saved order folder, app, window
            // comes back unchanged.
            var kinds = string.Join(",", b._pins.Select(p => p.Kind));
            if (kinds != "folder,app,window")
                return "顺序 / 类型不对: " + kinds;
            if (b._pins.Any(p => p.Missing))
                return "读回来的 Missing 应是 false";
            if (b._pins[0].Path != @"C:\演示\项目资料" || b._pins[1].Path != @"C:\演示\微信.exe" || !b._pins[2].OnTop || b._pins[2].Handle != 42L)
                return "字段没读回来: " + string.Join(" | ", b._pins);
            // The fraction is compared with a tolerance because it round-trips through text.
            if (b._folderOpenWith != "explorer" || b._position != "free" || b._freeAnchor != "left" || Math.Abs(b._freeFrac - 0.25) > 1e-9)
                return "设置没读回来";
            return null;
        }

        public string? MovePinSavesOrder()
        {
            var path = System.IO.Path.Combine(dir, "order.json");
            using (var a = new TopPeekDock(path, true))
            {
                // No Save call follows in this test, so the reopened dock only sees the new order
                // if the pin changes persist it themselves.
                a.InsertPin(new Pin("甲", "", 0L, false, false, false, "folder", @"C:\甲", false));
                a.InsertPin(new Pin("乙", "", 0L, false, false, false, "folder", @"C:\乙", false));
                a.InsertPin(new Pin("丙", "notepad", 0L, false, false, false, "window", null, false));
                a.InsertPin(new Pin("丁", "notepad", 0L, false, false, false, "window", null, false));
                // 固定的拖到临时区里：夹在固定区的末尾。
                a.MovePin(0, 3);
                a.MovePin(3, 2);
            }
            using var b = new TopPeekDock(path, true);
            var order = string.Join("", b._pins.Select(p => p.Title));
            return order == "乙甲丁丙" ? null : "存下的顺序是 " + order + "，应为 乙甲丁丙";
        }

        public string? FileJsonRoundTrip()
        {
            using (var a = new TopPeekDock(fileJson, true))
            {
                if (!a.AddFilePin(fileA))
                    return "AddFilePin 没加上";
                // The second add of the same path must return false, so duplicates are rejected
                // rather than producing two tabs.
                if (a.AddFilePin(fileA))
                    return "同一个文件加了两次";
                a.InsertPin(new Pin("记事本", "notepad", 0L, false, false, false, "window", null, false));
                a.Save();
            }
            if (File.ReadAllText(fileJson).Contains("\"Missing\""))
                return "Missing 写进了文件";
            using var b = new TopPeekDock(fileJson, true);
            var files = b._pins.Where(p => p.Kind == "file").ToList();
            if (files.Count != 1)
                return "读回 " + files.Count + " 个文件标签";
            var f = files[0];
            // Paths are compared with SamePath rather than string equality, and the title must be
            // the bare file name of fileA.
            if (!SamePath(f.Path, fileA) || f.Title != System.IO.Path.GetFileName(fileA) || f.Missing)
                return $"读回 Title={f.Title} Path={f.Path} Missing={f.Missing}";
            return null;
        }

        public string? FilePinIsFixedFile()
        {
            using var d = new TopPeekDock(fileJson, true);
            // Relies on fileJson already holding a file tab from FileJsonRoundTrip; run alone this
            // test reports that no file tab exists.
            int i = d._pins.FindIndex(p => p.Kind == "file");
            if (i < 0)
                return "没有文件标签";
            if (!d._pins[i].IsFixed)
                return "文件标签应是固定的";
            if (i >= d.FixedCount)
                return "文件标签应排在固定区";
            // A file tab must be neither peekable as a window nor treated as a folder card, even
            // though it sits in the fixed group.
            if (d.IsPeekable(i))
                return "文件标签不能当窗口揭开";
            if (d.IsFolderTab(i))
                return "文件标签不是文件夹卡片";
            return null;
        }

        public string? FilePinMissing()
        {
            var gone = System.IO.Path.Combine(dir, "会被删掉.docx");
            File.WriteAllText(gone, "演示");
            using var d = new TopPeekDock(System.IO.Path.Combine(dir, "missing.json"), true);
            d.AddFilePin(gone);
            d.InsertPin(new Pin("已经关了的窗口", "notepad", 0L, false, false, false, "window", null, false));
            if (d._pins[0].Missing)
                return "文件还在就标了 Missing";
            // The file is deleted only after confirming the fresh pin is not Missing, so the later
            // Missing flag can only come from the re-check.
            File.Delete(gone);
            d.CheckFoldersAsync();
            if (!d._pins[0].Missing)
                return "文件删了没标 Missing";
            // The window pin has handle 0, so pruning closed windows is expected to drop it while
            // the missing file pin stays.
            d.PruneClosedWindows();
            if (d._pins.Count != 1 || d._pins[0].Kind != "file")
                return "清理窗口后剩下: " + string.Join(",", d._pins.Select(p => p.Kind));
            return null;
        }
    }

    /// <summary>--peek-dock-design：把栏的各种状态和「添加到速览」两页画成 PNG。</summary>
    internal static void RenderDesignStates(string dir)
    {
        Directory.CreateDirectory(dir);
        var pins = new List<Pin>
        {
            new("下载", "", 0L, false, false, false, "folder", @"C:\演示\下载", false),
            new("报价单.xlsx", "", 0L, false, false, false, "file", @"C:\演示\报价单.xlsx", false),
            new("旧资料", "", 0L, false, false, false, "folder", @"C:\演示\旧资料", true),
            new("直播数据", "chrome", 0L, true, false, false, "window", null, false),
            new("话术草稿", "notepad", 0L, false, false, false, "window", null, false),
            new("库存表格", "excel", 0L, false, false, false, "window", null, false),
        };

        // Each state gets a fresh bar with the shared pin list, so a setup such as HoverIndex
        // never leaks into the next image; the bar and bitmap are disposed right after saving.
        void Bar(string name, int maxWidth, Action<DockBar> setup)
        {
            using var bar = new DockBar { PromoBackdrop = true };
            bar.Configure(2f, maxWidth, true);
            bar.SetPins(pins);
            setup(bar);
            using var bmp = bar.RenderSurfaceBitmap();
            bmp.Save(System.IO.Path.Combine(dir, name + ".png"), ImageFormat.Png);
        }

        // Index 3 is the first window tab, after the folder, file and second folder.
        Bar("bar-normal", 1400, b => b.ActiveIndex = 3);
        Bar("bar-hover", 1400, b => b.HoverIndex = 4);
        Bar("bar-keyboard", 1400, b => b.KeyboardIndex = 1);
        Bar("bar-flash", 1400, b => b.Flash(0, "移入 3 项"));
        Bar("bar-drop-folder", 1400, b => b.DropIndex = 0);
        Bar("bar-drop-pin", 1400, b => b.DropTargetActive = true);
        // Widths 420 and 300 are narrow enough to squeeze the same six pins into compact tabs and
        // into a scrolling viewport respectively.
        Bar("bar-icons", 420, b => b.ActiveIndex = 4);
        Bar("bar-scroll", 300, b => b.ActiveIndex = 4);
        Bar("bar-collapsed", 1400, b => b.Collapsed = true);
        // The empty bar never gets SetPins and uses the darker backdrop, so it shows the bar with
        // only its chrome.
        using (var empty = new DockBar { PromoBackdrop = true, PromoDarkBackdrop = true })
        {
            empty.Configure(2f, 1400, true);
            using var bmp = empty.RenderSurfaceBitmap();
            bmp.Save(System.IO.Path.Combine(dir, "bar-empty.png"), ImageFormat.Png);
        }

        var colors = new[] { Color.FromArgb(66, 133, 244), Color.FromArgb(7, 193, 96), Color.FromArgb(236, 90, 90), Color.FromArgb(160, 110, 230) };
        var icons = new List<Bitmap>();
        using var picker = new WindowPicker(2f)
        {
            // 这里没有真窗口的图标：窗口行画一个彩色圆点，文件夹行交给系统图标。
            DemoIcon = row =>
            {
                if (row.Win == null)
                    return null;
                var icon = new Bitmap(40, 40, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(icon))
                using (var brush = new SolidBrush(colors[Math.Abs(row.Text.GetHashCode()) % colors.Length]))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.FillEllipse(brush, 2, 2, 36, 36);
                }
                // Icons are kept here because the picker may still draw them while rendering both
                // pages; they are disposed only after the loop.
                icons.Add(icon);
                return icon;
            },
        };
        // Mode 0 renders the windows page and mode 1 the folders page, each to its own file.
        for (int mode = 0; mode < 2; mode++)
        {
            using var bmp = picker.RenderDesign(mode, mode == 0 ? 0 : 1, new Point(-1, -1));
            bmp.Save(System.IO.Path.Combine(dir, mode == 0 ? "picker-windows.png" : "picker-folders.png"), ImageFormat.Png);
        }
        icons.ForEach(i => i.Dispose());
    }

    /// <summary>演示图：固定了文件夹和几个文件的栏（文件标签显示不带扩展名的名字）。</summary>
    internal static Bitmap PromoBarFilesShot()
    {
        // The bar is disposed when this method ends, but the returned bitmap is a separate object
        // that the caller must dispose.
        using var bar = new DockBar { PromoBackdrop = true };
        var demo = PromoDemo.DemoFiles;
        var pins = new List<Pin> { new("项目资料", "", 0L, false, false, false, "folder", System.IO.Path.Combine(demo, "项目资料"), false) };
        foreach (var name in new[] { "报价单.xlsx", "海边日落.jpg", "演示说明.txt", "本周销量.csv" })
            pins.Add(new Pin(name, "", 0L, false, false, false, "file", System.IO.Path.Combine(demo, name), false));
        pins.Add(new Pin("直播数据", "demo", 0L, false, false, false, "window", null, false));
        bar.Configure(2f, 1400, true);
        bar.SetPins(pins);
        // Index 2 highlights the third tab, the image file, since the folder occupies index 0.
        bar.ActiveIndex = 2;
        return bar.RenderSurfaceBitmap();
    }
}
