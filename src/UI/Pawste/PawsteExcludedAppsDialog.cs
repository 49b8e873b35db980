/*
 * Shows and edits the list of program names whose clipboard copies are left out of history, held
 * in ClipboardHistoryService.Settings.ExcludedApps. The constructor lays out a borderless rounded
 * form, fills a dropdown with the names of running windowed processes that are not yet excluded,
 * and then draws one row per excluded name. Adding a name from the dropdown, or removing one with
 * a row's button, changes the shared settings list and saves it at once. It then rebuilds both the
 * dropdown and the rows so that neither shows stale entries. Every pixel length passes through _S,
 * so the layout scales with DPI.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Pawste;

namespace VelteRix.Prototype.UI.Pawste
{
    public sealed class PawsteExcludedAppsDialog : Form
    {
        private readonly Panel _listContainer;
        private readonly ComboBox _cboRunning;
        private readonly Button _btnAdd;
        private readonly Button _btnClose;
        /// <summary>
        /// Turns a length given at 96 DPI into pixels for the current display. A caller may supply
        /// its own function; otherwise the instance method S is used.
        /// </summary>
        private readonly Func<int, int> _S;

        public PawsteExcludedAppsDialog(Func<int, int>? s = null)
        {
            _S = s ?? S;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            DoubleBuffered = true;

            BackColor = Color.FromArgb(28, 30, 36);
            // Size must be set before the region and every child position, because all of those
            // are computed from Width and Height.
            Size = new Size(_S(460), _S(520));
            // Clips the form to a rounded rectangle. The ellipse width and height are twice the
            // corner radius, so at 96 DPI they are 24 by 24.
            Region = Region.FromHrgn(CreateRoundRectRgn(0, 0, Width, Height, _S(12) * 2, _S(12) * 2));

            var title = new Panel { Dock = DockStyle.Top, Height = _S(64), BackColor = Color.Transparent };
            // Presses on the header go to OnTitleMouseDown, since the form has no system border.
            title.MouseDown += OnTitleMouseDown;
            var lblT = new Label { Text = "不记录这些程序（黑名单）", Font = ZenithFontManager.Create(12.5f, FontStyle.Bold), ForeColor = Color.White, Location = new Point(_S(20), _S(14)), AutoSize = true };
            var lblD = new Label { Text = "来自这些程序的复制操作不会被记录（常用于密码管理器与私密软件）", Font = ZenithFontManager.Create(8.5f), ForeColor = Color.FromArgb(160, 164, 175), Location = new Point(_S(20), _S(38)), AutoSize = true };
            title.Controls.Add(lblT);
            title.Controls.Add(lblD);
            Controls.Add(title);

            _listContainer = new Panel
            {
                Location = new Point(_S(20), _S(68)),
                Size = new Size(Width - _S(40), _S(340)),
                BackColor = Color.FromArgb(34, 36, 44),
                AutoScroll = true
            };
            Controls.Add(_listContainer);

            // The bottom controls are placed from the form height. At 96 DPI yBottom is 520 - 96 =
            // 424, so the dropdown sits at 448, the add button one pixel higher at 447, and the
            // close button at 482.
            int yBottom = Height - _S(96);
            var lblAdd = new Label { Text = "从正在运行的程序中选择，或直接输入程序名称：", Font = ZenithFontManager.Create(8.5f), ForeColor = Color.FromArgb(170, 175, 185), Location = new Point(_S(20), yBottom), AutoSize = true };
            Controls.Add(lblAdd);

            // The DropDown style lets the user type a name that is not in the list as well as pick
            // one from it.
            _cboRunning = new ComboBox
            {
                Font = ZenithFontManager.Create(9.5f, FontStyle.Regular),
                BackColor = Color.FromArgb(46, 50, 60),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DropDownStyle = ComboBoxStyle.DropDown,
                Location = new Point(_S(20), yBottom + _S(24)),
                Size = new Size(Width - _S(40) - _S(90), _S(28))
            };
            PopulateRunningApps();
            Controls.Add(_cboRunning);

            _btnAdd = new Button
            {
                Text = "添加",
                Font = ZenithFontManager.Create(9.5f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = GeniusSkins.AccentColor,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(Width - _S(20) - _S(80), yBottom + _S(23)),
                Size = new Size(_S(80), _S(29)),
                Cursor = Cursors.Hand
            };
            _btnAdd.FlatAppearance.BorderSize = 0;
            _btnAdd.Click += (_, _) => OnAddClicked();
            Controls.Add(_btnAdd);

            _btnClose = new Button
            {
                Text = "完成",
                Font = ZenithFontManager.Create(9.5f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(50, 54, 66),
                FlatStyle = FlatStyle.Flat,
                Location = new Point(Width - _S(20) - _S(80), Height - _S(38)),
                Size = new Size(_S(80), _S(28)),
                Cursor = Cursors.Hand
            };
            _btnClose.FlatAppearance.BorderSize = 0;
            _btnClose.Click += (_, _) => Close();
            Controls.Add(_btnClose);

            // KeyPreview, set above, lets Escape close the dialog even while the dropdown has
            // focus.
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            ReloadList();
        }

        /// <summary>
        /// Rebuilds the dropdown from scratch. It lists each process name once, ignoring case, and
        /// sorts the names. Only processes with a non-empty main window title are listed, the
        /// current process is left out, and so is any name already in the excluded list.
        /// </summary>
        private void PopulateRunningApps()
        {
            _cboRunning.Items.Clear();
            try
            {
                int currentPid = Environment.ProcessId;
                var apps = Process.GetProcesses()
                    .Where(p =>
                    {
                        // Reading properties of a process that has exited or cannot be queried can
                        // throw, so such a process is skipped instead of ending the whole
                        // enumeration.
                        try
                        {
                            return p.Id != currentPid && !string.IsNullOrEmpty(p.MainWindowTitle);
                        }
                        catch { return false; }
                    })
                    .Select(p => p.ProcessName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList();

                foreach (var app in apps)
                {
                    // Uses the same case-insensitive match as OnAddClicked. A name that is already
                    // excluded is not offered again.
                    if (!ClipboardHistoryService.Settings.ExcludedApps.Any(x => string.Equals(x, app, StringComparison.OrdinalIgnoreCase)))
                    {
                        _cboRunning.Items.Add(app);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Normalizes the typed or picked name, then appends it unless the list already holds it
        /// with any casing. If it is a duplicate, nothing changes and the typed text stays in the
        /// box.
        /// </summary>
        private void OnAddClicked()
        {
            string name = _cboRunning.Text.Trim();
            // The suffix is removed after trimming, so " Notepad.EXE " becomes "Notepad". That
            // matches the bare names the dropdown shows.
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - 4);
            }
            // Empty input returns here, and so does an input that was only ".exe".
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            var list = ClipboardHistoryService.Settings.ExcludedApps;
            if (!list.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
            {
                list.Add(name);
                // The save comes before the UI refresh so the stored settings already hold the new
                // name. Repopulating the dropdown drops the name from it.
                ClipboardHistoryService.SaveSettings();
                _cboRunning.Text = "";
                PopulateRunningApps();
                ReloadList();
            }
        }

        /// <summary>
        /// Throws away the current rows and builds one row per excluded name, or a single
        /// placeholder label when the list is empty.
        /// </summary>
        private void ReloadList()
        {
            // Suspending layout keeps the panel from laying itself out again for every row added.
            _listContainer.SuspendLayout();
            _listContainer.Controls.Clear();

            var list = ClipboardHistoryService.Settings.ExcludedApps;
            int rowH = _S(38);
            int y = _S(4);

            if (list.Count == 0)
            {
                var lblEmpty = new Label { Text = "暂无黑名单程序", Font = ZenithFontManager.Create(9.5f), ForeColor = Color.FromArgb(130, 134, 145), Location = new Point(_S(14), _S(14)), AutoSize = true };
                _listContainer.Controls.Add(lblEmpty);
            }
            else
            {
                for (int i = 0; i < list.Count; i++)
                {
                    string app = list[i];
                    // Rows start at y = _S(4) and move down by rowH + _S(4). At 96 DPI they sit at
                    // 4, 46, 88 and so on. Even and odd indices get two different shades.
                    var row = new Panel { Location = new Point(_S(6), y), Size = new Size(_listContainer.Width - _S(24), rowH), BackColor = i % 2 == 0 ? Color.FromArgb(40, 44, 54) : Color.FromArgb(36, 40, 50) };
                    var pic = new PictureBox
                    {
                        Location = new Point(_S(8), (rowH - _S(20)) / 2),
                        Size = new Size(_S(20), _S(20)),
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Image = AppIconCache.GetIcon(app)
                    };
                    row.Controls.Add(pic);

                    var lblName = new Label { Text = app, Font = ZenithFontManager.Create(9.5f), ForeColor = Color.White, Location = new Point(_S(36), (rowH - _S(18)) / 2), AutoSize = true };
                    row.Controls.Add(lblName);

                    var btn = new Button
                    {
                        Text = "移除",
                        Font = ZenithFontManager.Create(8.5f),
                        ForeColor = Color.FromArgb(240, 100, 100),
                        BackColor = Color.Transparent,
                        FlatStyle = FlatStyle.Flat,
                        Size = new Size(_S(56), _S(24)),
                        Location = new Point(row.Width - _S(62), (rowH - _S(24)) / 2),
                        Cursor = Cursors.Hand
                    };
                    btn.FlatAppearance.BorderSize = 0;
                    // The handler captures this iteration's app string, so each button removes
                    // only its own entry. It then saves, offers the name in the dropdown again,
                    // and rebuilds the rows.
                    btn.Click += (_, _) =>
                    {
                        ClipboardHistoryService.Settings.ExcludedApps.Remove(app);
                        ClipboardHistoryService.SaveSettings();
                        PopulateRunningApps();
                        ReloadList();
                    };
                    row.Controls.Add(btn);

                    _listContainer.Controls.Add(row);
                    y += rowH + _S(4);
                }
            }
            _listContainer.ResumeLayout(true);
        }

        /// <summary>
        /// Scales by the DPI from MonoDpi.Of and rounds. For example, if that value is 144, S(12) =
        /// round(12 * 144 / 96) = 18.
        /// </summary>
        private int S(int v) => (int)Math.Round(v * MonoDpi.Of(this) / 96.0);

        /// <summary>
        /// Acts only on the left button. It releases mouse capture first and then sends the fixed
        /// message to the form's own handle through the native wrappers.
        /// </summary>
        private void OnTitleMouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Win32.ReleaseCapture();
                Win32.SendMessage(Handle, 0x00A1, (IntPtr)0x2, IntPtr.Zero);
            }
        }

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int cx, int cy);
    }
}
