/*
 * Shows one clipboard item in a borderless, topmost window that is sized and centered on the
 * screen under the cursor. InitLayout builds a header strip that paints the item's source, time
 * and use count, plus a content panel. One of four builders fills that panel, chosen by the item's
 * kind: image, color, file list, or text for every other kind. UpdateItem swaps in another item by
 * disposing the current control tree and running InitLayout again. This lets the owner reuse one
 * window while stepping through items with the arrow-key callback. OpenFileFullPreview, also
 * reached from the file list, hands a path to an external viewer when one is found, and otherwise
 * to the shell.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Pawste;

namespace VelteRix.Prototype.UI.Pawste
{
    public sealed class PawstePreviewWindow : Form
    {
        /// <summary>
        /// Replaced by UpdateItem. The header's Paint handler reads it each time it draws.
        /// </summary>
        private ClipItem _item;
        /// <summary>
        /// Called with false for Left and true for Right. When it is null, the arrow keys are still
        /// marked handled but do nothing.
        /// </summary>
        private readonly Action<bool>? _onNavigate;
        private readonly Func<int, int> _S;

        public PawstePreviewWindow(ClipItem item, Func<int, int> S, Action<bool>? onNavigate = null)
        {
            _item = item;
            _S = S;
            _onNavigate = onNavigate;

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            KeyPreview = true;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(32, 34, 40);

            InitLayout();
        }

        /// <summary>
        /// Sets the new item before rebuilding, since InitLayout and every builder read _item. The
        /// window is also resized and moved again for the new content.
        /// </summary>
        public void UpdateItem(ClipItem item)
        {
            _item = item;
            // The controls are copied into an array first, so the collection is not changed while
            // it is being walked during disposal.
            var old = new Control[Controls.Count];
            Controls.CopyTo(old, 0);
            Controls.Clear();
            foreach (var c in old) DisposeTree(c);
            InitLayout();
            Invalidate();
        }

        /// <summary>
        /// Disposes children first, depth first. For each control, it reads the font and the image
        /// before calling Dispose and then releases them afterwards.
        /// </summary>
        private static void DisposeTree(Control c)
        {
            var children = new Control[c.Controls.Count];
            c.Controls.CopyTo(children, 0);
            foreach (var child in children) DisposeTree(child);
            // Only the control types that the builders here give their own Font are included.
            // Panels and picture boxes keep their font.
            var font = c is TextBoxBase || c is Label || c is ButtonBase || c is ListView ? c.Font : null;
            var image = (c as PictureBox)?.Image;
            c.Dispose();
            font?.Dispose();
            image?.Dispose();
        }

        private void InitLayout()
        {
            // Uses the working area of the screen under the cursor, which excludes the taskbar.
            // The window is capped at 70% of its width and 60% of its height.
            var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
            int maxW = (int)(screen.Width * 0.70);
            int maxH = (int)(screen.Height * 0.60);

            int w = _S(580);
            int h = _S(420);

            // Sizes image previews by aspect ratio. At 96 DPI on a 1920x1040 working area (caps
            // 1344x624), a 1600x900 image has ratio 1.78, so w = max(480, 675) = 675 and h = 379 +
            // 80 = 459. A 600x1200 image has ratio 0.5, so h = min(624, 800) = 624 and w = 312.
            if (_item.Kind == ClipKind.Image && _item.ImageWidth > 0 && _item.ImageHeight > 0)
            {
                var ratio = (double)_item.ImageWidth / _item.ImageHeight;
                if (ratio > 1.0)
                {
                    w = Math.Min(maxW, Math.Max(_S(480), _S((int)(380 * ratio))));
                    h = Math.Min(maxH, (int)(w / ratio) + _S(80));
                }
                else
                {
                    h = Math.Min(maxH, Math.Max(_S(400), _S((int)(400 / ratio))));
                    w = Math.Min(maxW, (int)(h * ratio));
                }
            }

            // Clamps again so the default text size also fits on small screens.
            w = Math.Min(w, maxW);
            h = Math.Min(h, maxH);
            Size = new Size(w, h);

            int x = screen.Left + (screen.Width - w) / 2;
            // Centered on the working area, then raised by _S(60) above center.
            int y = screen.Top + (screen.Height - h) / 2 - _S(60);
            Location = new Point(x, y);

            Region = Region.FromHrgn(CreateRoundRectRgn(0, 0, Width, Height, _S(14) * 2, _S(14) * 2));

            var topBar = new Panel { Dock = DockStyle.Top, Height = _S(42), BackColor = Color.FromArgb(24, 26, 32) };
            // Painted on every repaint, with short-lived fonts and brushes. A missing source shows
            // a fixed placeholder string.
            topBar.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                string src = string.IsNullOrEmpty(_item.Source) ? "未知来源" : _item.Source;
                string timeStr = _item.Time.ToString("yyyy-MM-dd HH:mm");
                string meta = $"{src} · {timeStr} · 使用 {_item.UseCount} 次";

                using (var fMeta = ZenithFontManager.Create(10.5f))
                using (var bMeta = new SolidBrush(Color.FromArgb(170, 180, 195)))
                {
                    g.DrawString(meta, fMeta, bMeta, _S(14), _S(12));

                    string hint = "Esc 或空格关闭 · ← → 切换";
                    using (var fHint = ZenithFontManager.Create(9.5f))
                    using (var bHint = new SolidBrush(Color.FromArgb(110, 120, 135)))
                    {
                        // The hint is measured so it can be right-aligned with a _S(14) margin
                        // from the strip's edge.
                        var sz = TextRenderer.MeasureText(hint, fHint);
                        g.DrawString(hint, fHint, bHint, topBar.Width - sz.Width - _S(14), _S(13));
                    }
                }
            };
            Controls.Add(topBar);

            var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(245, 247, 250), Padding = new Padding(_S(16)) };
            Controls.Add(content);

            // Any kind that is not Image, Color or Files, including Code, falls through to the
            // text preview.
            switch (_item.Kind)
            {
                case ClipKind.Image:
                    InitImagePreview(content);
                    break;
                case ClipKind.Color:
                    InitColorPreview(content);
                    break;
                case ClipKind.Files:
                    InitFilesPreview(content);
                    break;
                default:
                    InitTextPreview(content);
                    break;
            }
        }

        private void InitTextPreview(Panel parent)
        {
            var txt = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                ForeColor = ColorTranslator.FromHtml("#1D1F24"),
                ScrollBars = ScrollBars.Vertical,
                Text = _item.Text
            };
            // For code, if creating the first font family throws, a second family is used. The box
            // also gets a lighter gray background.
            if (_item.Kind == ClipKind.Code)
            {
                try { txt.Font = new Font("Cascadia Mono", 10.5f); }
                catch { txt.Font = new Font("Consolas", 10.5f); }
                txt.BackColor = ColorTranslator.FromHtml("#F6F8FA");
            }
            else
            {
                txt.Font = ZenithFontManager.Create(12f);
            }
            parent.Controls.Add(txt);
        }

        private void InitImagePreview(Panel parent)
        {
            // A null ImageFile combines to the folder path itself, which File.Exists rejects. In
            // that case, and whenever the file is missing, the content panel stays empty.
            string fullPath = Path.Combine(ClipStore.ImageFolder, _item.ImageFile ?? "");
            if (File.Exists(fullPath))
            {
                var pb = new PictureBox
                {
                    Dock = DockStyle.Fill,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.Transparent
                };
                try
                {
                    // The bitmap is copied from one read from a stream closed right after; if the
                    // file fails to decode, the picture box stays empty.
                    using (var fs = File.OpenRead(fullPath))
                    using (var tmp = new Bitmap(fs))
                    {
                        pb.Image = new Bitmap(tmp);
                    }
                }
                catch { }
                parent.Controls.Add(pb);

                // Recognized text, when present, is shown below the image in a 90-pixel read-only
                // box.
                if (!string.IsNullOrEmpty(_item.OcrText))
                {
                    var ocrBox = new TextBox
                    {
                        Dock = DockStyle.Bottom,
                        Height = _S(90),
                        Multiline = true,
                        ReadOnly = true,
                        ScrollBars = ScrollBars.Vertical,
                        Font = ZenithFontManager.Create(10f),
                        Text = "【识别文字】\r\n" + _item.OcrText,
                        BackColor = Color.FromArgb(240, 243, 246)
                    };
                    parent.Controls.Add(ocrBox);
                }
            }
        }

        private void InitColorPreview(Panel parent)
        {
            Color c = Color.Gray;
            // Text that does not parse as an HTML color leaves the swatch gray, and the values
            // below then describe gray.
            try { c = ColorTranslator.FromHtml(_item.Text.Trim()); } catch { }
            
            var sw = new Panel { Dock = DockStyle.Top, Height = _S(180), BackColor = c };
            parent.Controls.Add(sw);

            var info = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(_S(16)) };
            string hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            string rgb = $"rgb({c.R}, {c.G}, {c.B})";
            // Hue is truncated to whole degrees, and saturation and lightness to whole percents.
            // For #FF8000 the lines read rgb(255, 128, 0) and hsl(30, 100%, 50%).
            string hsl = $"hsl({(int)c.GetHue()}, {(int)(c.GetSaturation() * 100)}%, {(int)(c.GetBrightness() * 100)}%)";

            int y = _S(16);
            foreach (var item in new[] { ("HEX", hex), ("RGB", rgb), ("HSL", hsl) })
            {
                var l = new Label { Text = item.Item1 + ": " + item.Item2, Font = ZenithFontManager.Create(11f, FontStyle.Bold), ForeColor = ColorTranslator.FromHtml("#1D1F24"), Location = new Point(_S(16), y), AutoSize = true };
                info.Controls.Add(l);
                var val = item.Item2;
                // val is taken fresh on each loop pass, so every copy button copies its own line.
                // The button's label then changes to confirm the copy.
                var copyBtn = new Button { Text = "复制", Font = ZenithFontManager.Create(9.5f), Size = new Size(_S(60), _S(26)), Location = new Point(_S(260), y - _S(2)), FlatStyle = FlatStyle.Flat };
                copyBtn.Click += (_, _) => { Clipboard.SetText(val); copyBtn.Text = "已复制"; };
                info.Controls.Add(copyBtn);
                y += _S(36);
            }
            parent.Controls.Add(info);
        }

        private void InitFilesPreview(Panel parent)
        {
            var lv = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                Font = ZenithFontManager.Create(10.5f),
                BackColor = Color.White
            };
            lv.Columns.Add("名称", _S(220));
            lv.Columns.Add("大小", _S(90));
            lv.Columns.Add("完整路径", _S(260));

            // Paths that no longer exist stay listed, with "-" as their size.
            foreach (string f in _item.Files)
            {
                var lvItem = new ListViewItem(Path.GetFileName(f));
                string size = "-";
                if (File.Exists(f))
                {
                    long bytes = new FileInfo(f).Length;
                    // Sizes below 1048576 bytes are shown in KB and larger ones in MB, each with
                    // one decimal place. For example, 500 bytes shows as 0.5 KB and 2,500,000
                    // bytes as 2.4 MB.
                    size = bytes < 1048576 ? $"{bytes / 1024.0:F1} KB" : $"{bytes / 1048576.0:F1} MB";
                }
                lvItem.SubItems.Add(size);
                lvItem.SubItems.Add(f);
                lv.Items.Add(lvItem);
            }
            // Opens the full path from the third column of the first selected row, but only if it
            // still exists as a file or a folder.
            lv.DoubleClick += (_, _) =>
            {
                if (lv.SelectedItems.Count > 0)
                {
                    var path = lv.SelectedItems[0].SubItems[2].Text;
                    if (File.Exists(path) || Directory.Exists(path))
                    {
                        OpenFileFullPreview(path);
                    }
                }
            };
            parent.Controls.Add(lv);
        }

        /// <summary>
        /// Receives keys from child controls too, because KeyPreview is on. Space therefore closes
        /// the window even while a text box has focus.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Space)
            {
                Close();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Left)
            {
                _onNavigate?.Invoke(false);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Right)
            {
                _onNavigate?.Invoke(true);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Any exception while looking up or starting a process is swallowed, so a failed open does
        /// nothing visible.
        /// </summary>
        public static void OpenFileFullPreview(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            
            try
            {
                IntPtr hwndMiao = Win32.FindWindow(null, "MiaoYiXia.MsgWnd");
                string? miaoExe = GetMiaoYiXiaExePath();

                // The external viewer is used only when a window with that exact title exists and
                // an executable path resolves to a file. It is started directly with the path in
                // quotes.
                if (hwndMiao != IntPtr.Zero && !string.IsNullOrEmpty(miaoExe) && File.Exists(miaoExe))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = miaoExe,
                        Arguments = $"--preview \"{path}\"",
                        UseShellExecute = false
                    });
                    return;
                }

                // Fallback: open file using default shell
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Checks the InstallPath value under a current-user registry key first and returns the
        /// executable there if it exists. Registry errors fall through to the relative path below.
        /// </summary>
        private static string? GetMiaoYiXiaExePath()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\MiaoYiXia"))
                {
                    if (key?.GetValue("InstallPath") is string p && !string.IsNullOrEmpty(p))
                    {
                        string exe = Path.Combine(p, "MiaoYiXia.exe");
                        if (File.Exists(exe)) return exe;
                    }
                }
            }
            catch { }
            
            // The relative path is resolved against the application's base directory and
            // normalized with GetFullPath before it is returned. If nothing is found, the method
            // returns null.
            string devPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\..\..\release\miao_v1.0.0\MiaoYiXia.exe");
            if (File.Exists(devPath)) return Path.GetFullPath(devPath);
            return null;
        }

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int cx, int cy);
    }
}
