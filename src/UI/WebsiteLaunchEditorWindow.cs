/*
 * Shows a borderless, always-on-top dialog for creating or editing one browser website launch
 * entry: browser path, display name, Chrome profile, URL, remote debugging (CDP) port and a bound
 * hot key. Pasted text, dropped files, a picked file or matching clipboard text at open time are
 * passed to PrireNorHotKeyManager.ParseBrowserShortcutOrCommand, and ApplyParsedTarget copies the
 * parsed result into the fields. The test button probes the port, can close running Chrome
 * processes, and starts the browser with generated arguments. Save validates and normalises the
 * fields, hands them to the caller's callback, stores the hot key for the slot, then closes the
 * window.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

public sealed class WebsiteLaunchEditorWindow : Form
{
    /// <summary>
    /// Slot number this editor works on; both Save and BeginHotKeyCapture use it to find or update
    /// the hot key entry in PrireNorHotKeyManager.
    /// </summary>
    private readonly int _position;
    /// <summary>
    /// Caller callback that Save invokes with browser path, display name, profile, URL, a constant
    /// true, the CDP checkbox state, the port and an empty string, in that order.
    /// </summary>
    private readonly Action<string, string, string, string, bool, bool, int, string> _onSaved;

    private readonly TextBox _txtSmartInput;
    private readonly TextBox _txtName;
    private readonly TextBox _txtProfile;
    private readonly TextBox _txtUrl;
    private readonly TextBox _txtBrowser;
    private readonly CheckBox _chkEnableCdp;
    private readonly TextBox _txtCdpPort;
    private readonly Label _lblStatus;
    private readonly Button _btnTestLaunch;
    private readonly Button _btnUpdateLnk;
    private readonly Label _lblError;
    private readonly Button _btnCancel;
    private readonly Button _btnSave;
    private readonly Label _lblHotKeyPill;
    private readonly Button _btnPickHotKey;
    /// <summary>
    /// Hot key modifier flags and virtual key code, kept in step with _keyLabel; Save only
    /// registers a hot key when the label is non-empty and the key code is above zero.
    /// </summary>
    private uint _modifiers;
    private uint _virtualKey;
    private string _keyLabel = "";
    /// <summary>
    /// Path of the shortcut file the last parse came from, or empty; it decides whether the
    /// shortcut update button is shown and which file it rewrites.
    /// </summary>
    private string _sourceLnkPath = "";

    protected override CreateParams CreateParams
    {
        get
        {
            // The base parameters are extended rather than replaced, so the standard window styles
            // are kept and only the shadow class style is added.
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            return cp;
        }
    }

    public WebsiteLaunchEditorWindow(
        QuickKeyItem? existing,
        Action<string, string, string, string, bool, bool, int, string> onSaved,
        bool focusCdp = false,
        int? targetPosition = null)
    {
        _onSaved = onSaved;
        // An explicit target wins, then the existing item's slot; otherwise a new negative slot
        // below all current negative ones is picked, e.g. existing positions -1, -3 and 2 give min
        // -3, so -4; with no negative positions DefaultIfEmpty(0) gives 0 - 1 = -1.
        _position = targetPosition ?? existing?.Position ?? (PrireNorHotKeyManager.Items.Where(x => x.Position < 0).Select(x => x.Position).DefaultIfEmpty(0).Min() - 1);

        // An existing hot key is kept as is; only when there is none do slots 1 to 9 get a default
        // Alt+digit binding.
        if (existing != null && !string.IsNullOrWhiteSpace(existing.KeyLabel))
        {
            _keyLabel = existing.KeyLabel;
            _modifiers = existing.Modifiers;
            _virtualKey = existing.VirtualKey;
        }
        else if (_position >= 1 && _position <= 9)
        {
            _keyLabel = $"Alt+{_position}";
            // Modifier value 1 is the Win32 Alt flag, and 48 + position is the digit key code,
            // e.g. slot 3 gives 51, the code of the '3' key.
            _modifiers = 1u;
            _virtualKey = (uint)(48 + _position);
        }

        Text = existing != null ? "编辑网站快捷启动" : "快捷添加网页启动";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(580, 500);
        BackColor = ZenithUiPalette.Window;
        ForeColor = Color.White;
        Font = ZenithFontManager.Create(9.5f);
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        // Needed for the DragEnter and DragDrop handlers below to be raised at all.
        AllowDrop = true;

        // Paints the whole client area with a vertical gradient and a one pixel frame; Width - 1
        // and Height - 1 keep the right and bottom edges inside the visible area.
        Paint += (s, e) =>
        {
            using var bg = new LinearGradientBrush(ClientRectangle, ZenithUiPalette.WindowTop, ZenithUiPalette.Window, LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(bg, ClientRectangle);
            using var pen = new Pen(ZenithUiPalette.GlassBorder, 1);
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };

        // Header
        var header = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = ZenithUiPalette.Header };
        header.Paint += (a, e) =>
        {
            using var b = new LinearGradientBrush(header.ClientRectangle, ZenithUiPalette.HeaderTop, ZenithUiPalette.Header, LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(b, header.ClientRectangle);
            using var sheen = new Pen(ZenithUiPalette.GlassSheen, 1);
            e.Graphics.DrawLine(sheen, 0, 0, header.Width, 0);
            using var border = new Pen(ZenithUiPalette.GlassBorder, 1);
            e.Graphics.DrawLine(border, 0, header.Height - 1, header.Width, header.Height - 1);
        };
        // With no system title bar, releasing the mouse capture and sending a caption hit to the
        // window lets the system run its normal window drag from this header.
        header.MouseDown += (a, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                _ = Native.Win32.ReleaseCapture();
                _ = Native.Win32.SendMessage(Handle, Native.Win32.WM_NCLBUTTONDOWN, Native.Win32.HTCAPTION, IntPtr.Zero);
            }
        };
        var lblTitle = new Label
        {
            Text = existing != null ? "🌐 编辑网站快捷启动" : "🌐 快捷添加网页启动",
            Font = ZenithFontManager.Create(10f, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(16, 11)
        };
        var btnClose = new Button
        {
            Text = "✕",
            Dock = DockStyle.Right,
            Width = 42,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(180, 200, 220),
            Font = ZenithFontManager.Create(10f),
            Cursor = Cursors.Hand
        };
        btnClose.FlatAppearance.BorderSize = 0;
        btnClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(180, 50, 60);
        btnClose.Click += (s, e) => Close();
        header.Controls.AddRange(new Control[] { lblTitle, btnClose });

        // Body
        var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(16, 10, 16, 10) };
        // Running vertical offset inside the body panel; each row adds its height to it, so
        // inserting a row means shifting every later offset.
        int yPos = 8;

        // Smart Input Area
        var lblSmartInput = new Label
        {
            Text = "快捷填入或拖入快捷方式",
            Font = ZenithFontManager.Create(8.5f, FontStyle.Bold),
            ForeColor = ZenithUiPalette.TextSecondary,
            Location = new Point(16, yPos),
            AutoSize = true
        };
        body.Controls.Add(lblSmartInput);
        yPos += 22;

        _txtSmartInput = new TextBox
        {
            Location = new Point(16, yPos),
            Size = new Size(300, 26),
            BackColor = ZenithUiPalette.Surface,
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Font = ZenithFontManager.Create(8.5f),
            PlaceholderText = "粘贴快捷方式属性、完整命令行或网页 URL..."
        };
        // Parses automatically only when the trimmed text is longer than 15 characters and
        // contains a browser executable, an http(s) URL or a profile switch; a plain .lnk path
        // such as a desktop shortcut passes none of these markers and is parsed only by the
        // explicit calls in the paste, browse and drop handlers.
        _txtSmartInput.TextChanged += (s, e) =>
        {
            string raw = _txtSmartInput.Text.Trim();
            if (raw.Length > 15 && (raw.Contains(".exe") || raw.Contains("http://") || raw.Contains("https://") || raw.Contains("--profile-directory")))
            {
                var parsed = PrireNorHotKeyManager.ParseBrowserShortcutOrCommand(raw);
                ApplyParsedTarget(parsed);
            }
        };

        var btnPasteAnalyze = new Button
        {
            Text = "📋 粘贴分析",
            Location = new Point(324, yPos),
            Size = new Size(116, 26),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(40, 0, 212, 255),
            ForeColor = Color.FromArgb(0, 240, 255),
            Font = ZenithFontManager.Create(8.5f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btnPasteAnalyze.FlatAppearance.BorderSize = 1;
        btnPasteAnalyze.FlatAppearance.BorderColor = Color.FromArgb(0, 212, 255);
        btnPasteAnalyze.Click += (s, e) =>
        {
            if (Clipboard.ContainsText())
            {
                string text = Clipboard.GetText().Trim();
                // Setting the text here also raises TextChanged above, so text that passes its
                // filter is parsed twice with the same result.
                _txtSmartInput.Text = text;
                var parsed = PrireNorHotKeyManager.ParseBrowserShortcutOrCommand(text);
                ApplyParsedTarget(parsed);
            }
            else
            {
                MessageBox.Show("剪贴板中未检测到快捷方式属性或命令行文本。\n请先右键复制快捷方式属性中的目标内容！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };

        var btnBrowseLnk = new Button
        {
            Text = "📂 浏览文件…",
            Location = new Point(446, yPos),
            Size = new Size(112, 26),
            FlatStyle = FlatStyle.Flat,
            BackColor = ZenithUiPalette.GlassCardBg,
            ForeColor = Color.FromArgb(215, 230, 255),
            Font = ZenithFontManager.Create(8.5f),
            Cursor = Cursors.Hand
        };
        btnBrowseLnk.FlatAppearance.BorderSize = 1;
        btnBrowseLnk.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder;
        btnBrowseLnk.MouseEnter += (s, e) => { btnBrowseLnk.BackColor = ZenithUiPalette.GlassCardHover; btnBrowseLnk.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorderHover; };
        btnBrowseLnk.MouseLeave += (s, e) => { btnBrowseLnk.BackColor = ZenithUiPalette.GlassCardBg; btnBrowseLnk.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder; };
        // Lets the user pick a shortcut or program file; the chosen path is parsed at once without
        // depending on the TextChanged filter.
        btnBrowseLnk.Click += (s, e) =>
        {
            using var ofd = new OpenFileDialog
            {
                Filter = "快捷方式与程序 (*.lnk;*.exe)|*.lnk;*.exe|全部文件 (*.*)|*.*",
                Title = "选择桌面快捷方式"
            };
            if (ofd.ShowDialog(this) == DialogResult.OK)
            {
                _txtSmartInput.Text = ofd.FileName;
                var parsed = PrireNorHotKeyManager.ParseBrowserShortcutOrCommand(ofd.FileName);
                ApplyParsedTarget(parsed);
            }
        };

        body.Controls.AddRange(new Control[] { _txtSmartInput, btnPasteAnalyze, btnBrowseLnk });
        yPos += 34;

        // Divider 1
        var divider1 = new Panel { Location = new Point(16, yPos), Size = new Size(542, 1), BackColor = ZenithUiPalette.GlassBorder };
        body.Controls.Add(divider1);
        yPos += 12;

        // Basic Info
        var lblBasicTitle = new Label
        {
            Text = "网站基础信息",
            Font = ZenithFontManager.Create(8.5f, FontStyle.Bold),
            ForeColor = ZenithUiPalette.TextSecondary,
            Location = new Point(16, yPos),
            AutoSize = true
        };
        body.Controls.Add(lblBasicTitle);
        yPos += 22;

        var lblNameTitle = new Label { Text = "网站名称", ForeColor = Color.FromArgb(170, 185, 205), Location = new Point(16, yPos), AutoSize = true, Font = ZenithFontManager.Create(8.5f) };
        var lblProfTitle = new Label { Text = "Chrome 用户 Profile", ForeColor = Color.FromArgb(170, 185, 205), Location = new Point(292, yPos), AutoSize = true, Font = ZenithFontManager.Create(8.5f) };
        body.Controls.AddRange(new Control[] { lblNameTitle, lblProfTitle });
        yPos += 20;

        _txtName = new TextBox
        {
            Location = new Point(16, yPos),
            Size = new Size(260, 24),
            BackColor = ZenithUiPalette.Surface,
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = "例如：示例店铺1 · 抖音电商百应",
            Font = ZenithFontManager.Create(9)
        };
        _txtProfile = new TextBox
        {
            Location = new Point(292, yPos),
            Size = new Size(266, 24),
            BackColor = ZenithUiPalette.Surface,
            ForeColor = Color.FromArgb(160, 210, 240),
            BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = "例如：Profile 17、Default",
            Font = ZenithFontManager.Create(9, FontStyle.Bold)
        };
        body.Controls.AddRange(new Control[] { _txtName, _txtProfile });
        yPos += 32;

        var lblUrlTitle = new Label { Text = "网站网址 (URL)", ForeColor = Color.FromArgb(170, 185, 205), Location = new Point(16, yPos), AutoSize = true, Font = ZenithFontManager.Create(8.5f) };
        body.Controls.Add(lblUrlTitle);
        yPos += 20;

        _txtUrl = new TextBox
        {
            Location = new Point(16, yPos),
            Size = new Size(542, 24),
            BackColor = ZenithUiPalette.Surface,
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = "https://buyin.jinritemai.com/dashboard/live/control",
            Font = ZenithFontManager.Create(9)
        };
        body.Controls.Add(_txtUrl);
        yPos += 32;

        // Hot key replacement row
        var lblKeyLabel = new Label { Text = "绑定快捷键：", ForeColor = Color.FromArgb(170, 185, 205), Location = new Point(16, yPos + 3), AutoSize = true, Font = ZenithFontManager.Create(8.5f) };
        // Shows the current binding, or the unassigned marker text when there is no label.
        _lblHotKeyPill = new Label
        {
            Text = string.IsNullOrWhiteSpace(_keyLabel) ? "未分配" : _keyLabel,
            Font = ZenithFontManager.Create(8.5f, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Size = new Size(84, 24),
            Location = new Point(96, yPos),
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand
        };
        // Draws the label as a capsule: an accent gradient when a real key label exists, a dark
        // placeholder fill otherwise, then draws the label text centred on top.
        _lblHotKeyPill.Paint += (s, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new Rectangle(0, 0, _lblHotKeyPill.Width - 1, _lblHotKeyPill.Height - 1);
            using var path = ZenithGlassRenderer.CreateCapsulePath(r);
            // The comparison with the unassigned marker text covers a label that holds the
            // placeholder text instead of being empty.
            if (!string.IsNullOrWhiteSpace(_keyLabel) && _keyLabel != "未分配")
            {
                using var accentBrush = new LinearGradientBrush(r, Color.FromArgb(235, 75, 60), Color.FromArgb(210, 50, 38), 90);
                g.FillPath(accentBrush, path);
            }
            else
            {
                using var placeholderBrush = new SolidBrush(Color.FromArgb(42, 52, 70));
                g.FillPath(placeholderBrush, path);
            }
            using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using var font = ZenithFontManager.Create(8.5f, FontStyle.Bold);
            g.DrawString(_lblHotKeyPill.Text, font, Brushes.White, r, fmt);
        };
        // Clicking the pill opens the same capture dialog as the button next to it.
        _lblHotKeyPill.Click += (s, e) => BeginHotKeyCapture();

        _btnPickHotKey = new Button
        {
            Text = "⌨ 录入快捷键…",
            Location = new Point(190, yPos),
            Size = new Size(116, 24),
            FlatStyle = FlatStyle.Flat,
            BackColor = ZenithUiPalette.GlassCardBg,
            ForeColor = Color.White,
            Font = ZenithFontManager.Create(8.5f),
            Cursor = Cursors.Hand
        };
        _btnPickHotKey.FlatAppearance.BorderSize = 1;
        _btnPickHotKey.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder;
        _btnPickHotKey.MouseEnter += (s, e) => { _btnPickHotKey.BackColor = ZenithUiPalette.GlassCardHover; _btnPickHotKey.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorderHover; };
        _btnPickHotKey.MouseLeave += (s, e) => { _btnPickHotKey.BackColor = ZenithUiPalette.GlassCardBg; _btnPickHotKey.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder; };
        _btnPickHotKey.Click += (s, e) => BeginHotKeyCapture();

        body.Controls.AddRange(new Control[] { lblKeyLabel, _lblHotKeyPill, _btnPickHotKey });
        yPos += 34;

        // Divider 2
        var divider2 = new Panel { Location = new Point(16, yPos), Size = new Size(542, 1), BackColor = ZenithUiPalette.GlassBorder };
        body.Controls.Add(divider2);
        yPos += 12;

        // CDP section
        _chkEnableCdp = new CheckBox
        {
            Text = "开启 Chrome 远程调试端口 (CDP 直控)",
            Font = ZenithFontManager.Create(9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 220, 160),
            Location = new Point(16, yPos),
            AutoSize = true,
            Checked = focusCdp || (existing?.EnableCdp ?? true)
        };
        body.Controls.Add(_chkEnableCdp);
        yPos += 26;

        var lblPortTitle = new Label { Text = "调试端口：", ForeColor = Color.FromArgb(170, 185, 205), Location = new Point(16, yPos + 3), AutoSize = true, Font = ZenithFontManager.Create(8.5f) };
        _txtCdpPort = new TextBox
        {
            Text = (existing?.CdpPort > 0 ? existing.CdpPort : 9222).ToString(),
            Location = new Point(88, yPos),
            Size = new Size(58, 22),
            BackColor = ZenithUiPalette.Surface,
            ForeColor = Color.FromArgb(160, 210, 240),
            BorderStyle = BorderStyle.FixedSingle,
            Font = ZenithFontManager.Create(9, FontStyle.Bold)
        };
        var btnQuick9222 = new Button
        {
            Text = "9222",
            Size = new Size(46, 22),
            Location = new Point(152, yPos),
            FlatStyle = FlatStyle.Flat,
            BackColor = ZenithUiPalette.GlassCardBg,
            ForeColor = Color.FromArgb(180, 215, 240),
            Font = ZenithFontManager.Create(8f),
            Cursor = Cursors.Hand
        };
        btnQuick9222.FlatAppearance.BorderSize = 1;
        btnQuick9222.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder;
        // One-click reset of the port field to the default debugging port.
        btnQuick9222.Click += (s, e) => _txtCdpPort.Text = "9222";

        _btnTestLaunch = new Button
        {
            Text = "🚀 测试启动",
            Location = new Point(202, yPos),
            Size = new Size(106, 26),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(40, 0, 212, 255),
            ForeColor = Color.FromArgb(0, 240, 255),
            Font = ZenithFontManager.Create(8.5f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        _btnTestLaunch.FlatAppearance.BorderSize = 1;
        _btnTestLaunch.FlatAppearance.BorderColor = Color.FromArgb(0, 212, 255);
        _btnTestLaunch.Click += (s, e) => TestLaunchWithCdp();

        _lblStatus = new Label
        {
            Text = "○ 准备就绪",
            ForeColor = Color.FromArgb(140, 155, 175),
            Location = new Point(316, yPos + 5),
            AutoSize = true,
            Font = ZenithFontManager.Create(8.5f)
        };
        body.Controls.AddRange(new Control[] { lblPortTitle, _txtCdpPort, btnQuick9222, _btnTestLaunch, _lblStatus });
        yPos += 30;

        // Browser Path
        var lblBrowserTitle = new Label { Text = "浏览器：", ForeColor = Color.FromArgb(170, 185, 205), Location = new Point(16, yPos + 3), AutoSize = true, Font = ZenithFontManager.Create(8.5f) };
        _txtBrowser = new TextBox
        {
            Location = new Point(88, yPos),
            Size = new Size(310, 22),
            BackColor = ZenithUiPalette.Surface,
            ForeColor = Color.FromArgb(200, 215, 235),
            BorderStyle = BorderStyle.FixedSingle,
            Font = ZenithFontManager.Create(8)
        };
        var btnPickBrowser = new Button
        {
            Text = "浏览",
            Location = new Point(406, yPos),
            Size = new Size(62, 22),
            FlatStyle = FlatStyle.Flat,
            BackColor = ZenithUiPalette.GlassCardBg,
            ForeColor = Color.White,
            Font = ZenithFontManager.Create(8f),
            Cursor = Cursors.Hand
        };
        btnPickBrowser.FlatAppearance.BorderSize = 1;
        btnPickBrowser.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder;
        btnPickBrowser.Click += (s, e) =>
        {
            using var ofd = new OpenFileDialog { Filter = "浏览器程序 (*.exe)|*.exe|全部文件 (*.*)|*.*" };
            if (ofd.ShowDialog(this) == DialogResult.OK)
            {
                _txtBrowser.Text = ofd.FileName;
            }
        };
        var btnChromeDef = new Button
        {
            Text = "Chrome",
            Location = new Point(476, yPos),
            Size = new Size(82, 22),
            FlatStyle = FlatStyle.Flat,
            BackColor = ZenithUiPalette.GlassCardBg,
            ForeColor = Color.FromArgb(170, 215, 255),
            Font = ZenithFontManager.Create(8f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btnChromeDef.FlatAppearance.BorderSize = 1;
        btnChromeDef.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder;
        // Prefers the standard Chrome install path and asks PrireNorHotKeyManager to locate Chrome
        // only when that file is missing.
        btnChromeDef.Click += (s, e) =>
        {
            string defaultChrome = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
            if (File.Exists(defaultChrome))
            {
                _txtBrowser.Text = defaultChrome;
            }
            else
            {
                _txtBrowser.Text = PrireNorHotKeyManager.FindDefaultChromeExecutable();
            }
        };

        body.Controls.AddRange(new Control[] { lblBrowserTitle, _txtBrowser, btnPickBrowser, btnChromeDef });
        yPos += 36;

        // Divider 3
        var divider3 = new Panel { Location = new Point(16, yPos), Size = new Size(542, 1), BackColor = ZenithUiPalette.GlassBorder };
        body.Controls.Add(divider3);
        yPos += 14;

        // Window Level Error line + Buttons
        _lblError = new Label { ForeColor = Color.FromArgb(255, 130, 130), AutoSize = true, Font = ZenithFontManager.Create(8.5f), Location = new Point(16, yPos + 6) };
        // Hidden until ApplyParsedTarget finds a shortcut path that exists on disk.
        _btnUpdateLnk = new Button
        {
            Text = "⚡ 同步更新原桌面快捷方式",
            Size = new Size(180, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(32, 64, 110),
            ForeColor = Color.FromArgb(180, 225, 255),
            Font = ZenithFontManager.Create(8.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Location = new Point(16, yPos),
            Visible = false
        };
        _btnUpdateLnk.FlatAppearance.BorderSize = 1;
        _btnUpdateLnk.FlatAppearance.BorderColor = Color.FromArgb(60, 120, 180);
        _btnUpdateLnk.Click += (s, e) =>
        {
            // The path is checked again at click time because the file can be removed after
            // parsing.
            if (!string.IsNullOrEmpty(_sourceLnkPath) && File.Exists(_sourceLnkPath))
            {
                int port;
                // A failed parse leaves port at 0, so text like "abc" or "-5" ends up as 9222.
                int.TryParse(_txtCdpPort.Text.Trim(), out port);
                if (port <= 0) port = 9222;
                // The manager rewrites the shortcut with the port; a false result means the write
                // failed and the user gets a warning.
                if (PrireNorHotKeyManager.UpdateShortcutLnkWithCdp(_sourceLnkPath, port))
                {
                    MessageBox.Show($"已成功将 {port} 调试端口与 chrome.exe 注入快捷方式：\n{_sourceLnkPath}\n\n以后直接双击该图标也会开启 {port} 端口！", "更新成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("写入快捷方式失败，请检查文件权限。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        };

        _btnCancel = new Button
        {
            Text = "取消",
            Size = new Size(88, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = ZenithUiPalette.GlassCardBg,
            ForeColor = Color.FromArgb(200, 220, 245),
            Font = ZenithFontManager.Create(9f),
            Cursor = Cursors.Hand,
            Location = new Point(348, yPos)
        };
        _btnCancel.FlatAppearance.BorderSize = 1;
        _btnCancel.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder;
        _btnCancel.MouseEnter += (s, e) => { _btnCancel.BackColor = ZenithUiPalette.GlassCardHover; _btnCancel.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorderHover; };
        _btnCancel.MouseLeave += (s, e) => { _btnCancel.BackColor = ZenithUiPalette.GlassCardBg; _btnCancel.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder; };
        _btnCancel.Click += (s, e) => Close();

        _btnSave = new Button
        {
            Text = "保存并生效",
            Size = new Size(110, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = ZenithUiPalette.Accent,
            ForeColor = ZenithUiPalette.Window,
            Font = ZenithFontManager.Create(9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Location = new Point(448, yPos)
        };
        _btnSave.FlatAppearance.BorderSize = 0;
        _btnSave.Click += (s, e) => Save();

        body.Controls.AddRange(new Control[] { _lblError, _btnUpdateLnk, _btnCancel, _btnSave });

        Controls.AddRange(new Control[] { body, header });

        // Drag and Drop Logic for the window
        DragEnter += (s, e) =>
        {
            // Accepts file lists and plain text as copy operations; anything else leaves the
            // effect at None, so no drop follows.
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true || e.Data?.GetDataPresent(DataFormats.Text) == true)
            {
                e.Effect = DragDropEffects.Copy;
            }
        };
        DragDrop += (s, e) =>
        {
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
            {
                // Only the first dropped file is used; any others are ignored.
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    _txtSmartInput.Text = files[0];
                    var parsed = PrireNorHotKeyManager.ParseBrowserShortcutOrCommand(files[0]);
                    ApplyParsedTarget(parsed);
                }
            }
            else if (e.Data?.GetDataPresent(DataFormats.Text) == true)
            {
                string txt = (string)e.Data.GetData(DataFormats.Text);
                _txtSmartInput.Text = txt;
                var parsed = PrireNorHotKeyManager.ParseBrowserShortcutOrCommand(txt);
                ApplyParsedTarget(parsed);
            }
        };

        // Load Existing values
        _txtBrowser.Text = existing?.TargetPath is string target && target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? target
            : (File.Exists(@"C:\Program Files\Google\Chrome\Application\chrome.exe")
                ? @"C:\Program Files\Google\Chrome\Application\chrome.exe"
                : PrireNorHotKeyManager.FindDefaultChromeExecutable());

        // Fields are filled from the existing entry or, for new ones, from demo values when
        // focusCdp is set; the profile falls back to "Profile 17", while Save falls back to
        // "Default" when the field is left empty.
        _txtName.Text = existing?.DisplayName ?? (focusCdp ? "示例店铺1 · 抖音电商百应" : "");
        _txtProfile.Text = !string.IsNullOrWhiteSpace(existing?.BrowserProfile) ? existing.BrowserProfile : "Profile 17";
        _txtUrl.Text = existing?.WebsiteUrl ?? (focusCdp ? "https://buyin.jinritemai.com/dashboard/live/control" : "");
        if (existing?.CdpPort > 0)
        {
            _txtCdpPort.Text = existing.CdpPort.ToString();
        }

        // Smart Clipboard Detection on Open
        try
        {
            // Runs only for new entries and only when the clipboard text mentions Chrome together
            // with a profile switch or the sample site, so parsed values overwrite the defaults
            // just loaded. Clipboard access can throw when another process holds the clipboard,
            // and the empty catch lets the window open anyway.
            if (existing == null && Clipboard.ContainsText())
            {
                string clip = Clipboard.GetText().Trim();
                if (clip.Contains("chrome", StringComparison.OrdinalIgnoreCase) && (clip.Contains("--profile-directory", StringComparison.OrdinalIgnoreCase) || clip.Contains("buyin.jinritemai.com", StringComparison.OrdinalIgnoreCase)))
                {
                    _txtSmartInput.Text = clip;
                    var parsed = PrireNorHotKeyManager.ParseBrowserShortcutOrCommand(clip);
                    ApplyParsedTarget(parsed);
                }
            }
        }
        catch { }

        _txtUrl.TextChanged += (s, e) =>
        {
            if (string.IsNullOrWhiteSpace(_txtName.Text) && Uri.TryCreate(_txtUrl.Text.Trim(), UriKind.Absolute, out var u))
            {
                _txtName.Text = u.Host;
            }
        };
    }

    /// <summary>
    /// Copies a parse result into the form: browser, profile, URL, CDP flag and port are always
    /// replaced, the name only when the parse yielded one. Because the name is set before the URL,
    /// the URL handler fills the host only when the name is still empty. The error label is reused
    /// as a green success line that shows the shortcut file name or a generic parsed message.
    /// </summary>
    private void ApplyParsedTarget(PrireNorHotKeyManager.ParsedBrowserTarget parsed)
    {
        _txtBrowser.Text = parsed.BrowserPath;
        if (!string.IsNullOrWhiteSpace(parsed.DisplayName))
        {
            _txtName.Text = parsed.DisplayName;
        }
        // An empty parsed profile falls back to "Profile 17", the same default used when loading.
        _txtProfile.Text = !string.IsNullOrWhiteSpace(parsed.Profile) ? parsed.Profile : "Profile 17";
        _txtUrl.Text = parsed.Url;

        _chkEnableCdp.Checked = parsed.EnableCdp;
        _txtCdpPort.Text = parsed.CdpPort.ToString();

        _sourceLnkPath = parsed.SourceLnkPath;
        // The update button depends on the file existing right now, not just on the parse
        // returning a path.
        _btnUpdateLnk.Visible = !string.IsNullOrEmpty(_sourceLnkPath) && File.Exists(_sourceLnkPath);
        _lblError.Text = !string.IsNullOrEmpty(_sourceLnkPath) ? $"已读取快捷方式：{Path.GetFileName(_sourceLnkPath)}" : "已解析命令行与 Profile";
        _lblError.ForeColor = Color.FromArgb(0, 220, 160);
    }

    /// <summary>
    /// Checks the port first and stops with a confirmation when something is already listening on
    /// it. Otherwise, if any process named chrome runs, the user must agree to close them;
    /// declining aborts the launch. The browser is then started with arguments built from the form,
    /// and a background task checks the port again one second later. The probe uses the typed port
    /// whether or not the CDP box is ticked.
    /// </summary>
    private void TestLaunchWithCdp()
    {
        int port;
        int.TryParse(_txtCdpPort.Text.Trim(), out port);
        // An unparsable or non-positive port becomes 9222, the same rule Save and the shortcut
        // update use.
        if (port <= 0) port = 9222;

        if (PrireNorHotKeyManager.IsCdpPortActive(port))
        {
            _lblStatus.Text = $"● {port} 端口就绪";
            _lblStatus.ForeColor = Color.FromArgb(0, 220, 160);
            MessageBox.Show($"检测到 {port} 调试端口当前已处于活跃监听状态！\ndy-语音 直播助手可立即正常通信与联动控制。", "端口已就绪", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var existing = System.Diagnostics.Process.GetProcessesByName("chrome");
        if (existing.Length > 0)
        {
            var confirm = MessageBox.Show(
                $"检测到 Google Chrome 当前已在后台运行，但未开启 {port} 调试端口！\n\n" +
                $"【Chromium 机制说明】：\n" +
                $"若不退出未带端口的后台 Chrome，启动中控只会复用后台进程，导致 {port} 端口无法开启。\n\n" +
                $"是否立即安全关闭后台 Chrome，并带 {port} 端口重新唤起？",
                $"需要重启 Chrome 以启用 {port} 端口",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (confirm == DialogResult.Yes)
            {
                PrireNorHotKeyManager.KillRunningChromeInstances();
                // Brief pause on the UI thread so the closed processes can exit before the new
                // launch.
                System.Threading.Thread.Sleep(300);
            }
            else
            {
                return;
            }
        }

        // The constant true and the empty string match the values Save passes to the callback; the
        // profile is trimmed but the URL is passed as typed.
        string args = PrireNorHotKeyManager.BuildBrowserWebsiteArguments(_txtProfile.Text.Trim(), _txtUrl.Text, true, _chkEnableCdp.Checked, port, "");
        string browser = _txtBrowser.Text.Trim();
        // A blank or missing browser path falls back to the standard Chrome path and then to the
        // manager's lookup.
        if (string.IsNullOrWhiteSpace(browser) || !File.Exists(browser))
        {
            browser = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
            if (!File.Exists(browser)) browser = PrireNorHotKeyManager.FindDefaultChromeExecutable();
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = browser,
                Arguments = args,
                UseShellExecute = true
            });
            // The port check runs off the UI thread after a one second wait, and BeginInvoke hands
            // the status update back to the UI thread, which owns the label.
            Task.Run(async () =>
            {
                await Task.Delay(1000);
                bool activeNow = PrireNorHotKeyManager.IsCdpPortActive(port);
                this.BeginInvoke(new Action(() =>
                {
                    // Green means the port answered within the second; amber means the browser may
                    // still be starting or not listening.
                    if (activeNow)
                    {
                        _lblStatus.Text = $"● {port} 端口就绪";
                        _lblStatus.ForeColor = Color.FromArgb(0, 220, 160);
                    }
                    else
                    {
                        _lblStatus.Text = "○ 端口启动中/未响应";
                        _lblStatus.ForeColor = Color.FromArgb(255, 200, 100);
                    }
                }));
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("启动失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Clips the window to a rounded rectangle with radius 10, built from the size at the time the
    /// handle is created.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (IsHandleCreated)
        {
            Region = new Region(ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, Width, Height), 10));
        }
    }

    private void Save()
    {
        // Clears any earlier message so only this save attempt's error is shown.
        _lblError.Text = "";
        string url = _txtUrl.Text.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            _lblError.Text = "请输入有效的网站网址。";
            return;
        }

        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uriParsed))
        {
            _lblError.Text = "网址格式不合法，请检查输入。";
            return;
        }

        string browser = _txtBrowser.Text.Trim();
        if (string.IsNullOrWhiteSpace(browser) || !File.Exists(browser))
        {
            browser = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
            if (!File.Exists(browser))
                browser = PrireNorHotKeyManager.FindDefaultChromeExecutable();
        }

        string display = string.IsNullOrWhiteSpace(_txtName.Text) ? uriParsed.Host : _txtName.Text.Trim();
        string prof = string.IsNullOrWhiteSpace(_txtProfile.Text) ? "Default" : _txtProfile.Text.Trim();

        int port;
        int.TryParse(_txtCdpPort.Text.Trim(), out port);
        if (port <= 0) port = 9222;

        _onSaved(browser, display, prof, url, true, _chkEnableCdp.Checked, port, "");
        // A label with a zero key code counts as no binding, so nothing is registered.
        if (!string.IsNullOrWhiteSpace(_keyLabel) && _virtualKey > 0)
        {
            PrireNorHotKeyManager.UpdateSlotHotKey(_position, _keyLabel, _modifiers, _virtualKey);
        }
        Close();
    }

    /// <summary>
    /// Opens the capture dialog with the slot, current name and current binding. On OK the new
    /// binding is read back from PrireNorHotKeyManager.Items for this slot rather than from the
    /// dialog; if no item has this position, the local fields and pill stay as they were.
    /// </summary>
    private void BeginHotKeyCapture()
    {
        using var dialog = new QuickKeyCaptureDialog(_position, _txtName.Text, _keyLabel, _modifiers, _virtualKey);
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            var item = PrireNorHotKeyManager.Items.FirstOrDefault(x => x.Position == _position);
            if (item != null)
            {
                _keyLabel = item.KeyLabel;
                _modifiers = item.Modifiers;
                _virtualKey = item.VirtualKey;
                _lblHotKeyPill.Text = string.IsNullOrWhiteSpace(_keyLabel) ? "未分配" : _keyLabel;
                // Invalidate forces the custom pill paint to run again so the fill colour follows
                // the new label.
                _lblHotKeyPill.Invalidate();
            }
        }
    }
}
