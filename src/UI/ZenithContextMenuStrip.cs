using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI
{
    /// <summary>
    /// 天才猫统一右键菜单：两种外观——
    /// 360 原生极简浅色（白底、浅绿悬停、绿色勾选，Zenith360LightMenuRenderer），
    /// 与深色玻璃（ZenithDarkColorTable 配色）。
    /// 危险项 Tag 为 "danger"，标题行 Tag 为 "header"，GeniusMenuWindow.ConvertStrip 据此转换。
    /// </summary>
    public class ZenithContextMenuStrip : ContextMenuStrip
    {
        internal const int LightItemWidth = 204, LightItemHeight = 29;
        internal const int DarkItemWidth = 250, DarkItemHeight = 32;
        private static Font? _itemFont, _headerFont;
        internal static Font ItemFont => _itemFont ??= ZenithFontManager.Create(9f);
        private static Font HeaderFont => _headerFont ??= ZenithFontManager.Create(8.5f, FontStyle.Bold);

        private readonly bool _geniusChrome;

        /// <summary>最近一次弹出的菜单（调试 / 自检用来确认真实右键弹出了哪一份）。</summary>
        public static ZenithContextMenuStrip? LastOpened { get; private set; }

        /// <summary>是否为 360 浅色外观。</summary>
        public bool Is360LightMode { get; }

        /// <param name="use360Light">true = 360 浅色；false = 深色玻璃。</param>
        /// <param name="useGeniusChrome">true = 这份菜单用天才猫玻璃菜单窗（GeniusMenuWindow）呈现，直接 Show 时也转过去。</param>
        public ZenithContextMenuStrip(bool use360Light = true, bool useGeniusChrome = false)
        {
            Is360LightMode = use360Light;
            _geniusChrome = useGeniusChrome;
            Font = ItemFont;
            ShowImageMargin = true;
            ShowCheckMargin = false;
            Padding = new Padding(2, 4, 2, 4);
            ApplyTheme(this, use360Light);
        }

        private static void ApplyTheme(ToolStripDropDown dd, bool light)
        {
            dd.Renderer = light ? new Zenith360LightMenuRenderer() : new ZenithDarkMenuRenderer();
            dd.BackColor = light ? Zenith360LightMenuRenderer.Back : ZenithUiPalette.Surface;
            dd.ForeColor = light ? Zenith360LightMenuRenderer.Ink : ZenithUiPalette.TextPrimary;
            dd.Font = ItemFont;
            if (dd is ToolStripDropDownMenu m)
            {
                m.ShowImageMargin = true;
                m.ShowCheckMargin = false;
            }
        }

        /// <summary>把一个子菜单下拉套成 360 浅色外观。</summary>
        public static void Apply360LightThemeToDropDown(ToolStripDropDown dropDown) => ApplyTheme(dropDown, true);

        /// <summary>把一个子菜单下拉套成深色外观。</summary>
        public static void ApplyDarkThemeToDropDown(ToolStripDropDown dropDown) => ApplyTheme(dropDown, false);

        protected override void OnOpening(CancelEventArgs e)
        {
            if (_geniusChrome)
            {
                // 天才猫外观的菜单不以原生下拉出现：在光标处换成玻璃菜单窗。
                e.Cancel = true;
                var p = Cursor.Position;
                GeniusMenuWindow.ShowStrip(this, p.X, p.Y);
                return;
            }
            base.OnOpening(e);
        }

        protected override void OnOpened(EventArgs e)
        {
            LastOpened = this;
            base.OnOpened(e);
        }

        private ToolStripMenuItem NewItem(string text, Image? icon, string? shortcutText)
        {
            var item = new ToolStripMenuItem(text, icon)
            {
                Padding = new Padding(0, 5, 0, 5),
                ImageScaling = ToolStripItemImageScaling.SizeToFit,
            };
            if (!string.IsNullOrEmpty(shortcutText))
            {
                item.ShortcutKeyDisplayString = shortcutText;
                item.ShowShortcutKeys = true;
            }
            return item;
        }

        /// <summary>菜单关闭后再执行动作（投递到消息循环），弹窗 / 换焦点的动作不会和正在收起的菜单抢。</summary>
        private void RunAfterClose(Action? action)
        {
            if (action == null) return;
            if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
            else action();
        }

        /// <summary>
        /// 常规菜单项。color 指定文字色；isChecked 打勾；shortcutText 显示在右侧；
        /// variant 为 "danger" 时标成危险项（珊瑚红字）。动作在菜单关闭后执行。
        /// </summary>
        public ToolStripMenuItem AddCustomItem(string text, Action onClick, Image? icon = null, Color? color = null,
            bool isChecked = false, string? shortcutText = null, string? variant = null)
        {
            var item = NewItem(text, icon, shortcutText);
            item.Checked = isChecked;
            if (color is { } c && c != Color.Empty) item.ForeColor = c;
            if (variant == "danger") item.Tag = "danger";
            item.Click += (_, _) => RunAfterClose(onClick);
            Items.Add(item);
            return item;
        }

        /// <summary>
        /// 360 浅色菜单项。with360Accent：以绿色强调（勾选态）；showArrow：可点（false 时置灰，
        /// 悬停不再高亮）；addSeparatorBefore：先加一条分隔线；customAction：动作在菜单关闭后执行，
        /// 与 AddCustomItem 相同，否则在点击时立即执行。
        /// </summary>
        public ToolStripMenuItem Add360LightItem(string text, Action onClick, Image? icon = null, bool with360Accent = false,
            bool showArrow = true, string? shortcutText = null, bool addSeparatorBefore = false, bool customAction = false)
        {
            if (addSeparatorBefore) Items.Add(new ToolStripSeparator());
            var item = NewItem(text, icon, shortcutText);
            item.Checked = with360Accent;
            item.Enabled = showArrow;
            item.Click += (_, _) =>
            {
                if (customAction) RunAfterClose(onClick);
                else onClick?.Invoke();
            };
            Items.Add(item);
            return item;
        }

        /// <summary>纯文字项：按本菜单的外观走浅色项或常规项。</summary>
        public ToolStripMenuItem AddText(string text, Action onClick) =>
            Is360LightMode ? Add360LightItem(text, onClick) : AddCustomItem(text, onClick);

        /// <summary>不可点的小标题行（灰色粗体），标 Tag = "header"。</summary>
        public ToolStripMenuItem AddHeaderItem(string text)
        {
            var item = new ToolStripMenuItem(text)
            {
                Enabled = false,
                Tag = "header",
                Font = HeaderFont,
                Padding = new Padding(0, 3, 0, 3),
            };
            Items.Add(item);
            return item;
        }

        /// <summary>子菜单项（深色或浅色下拉都可用，外观由所在下拉的渲染器决定）。</summary>
        public static ToolStripMenuItem CreateSubMenuItem(string text, Action onClick, Image? icon = null, Color? color = null, bool isChecked = false)
        {
            var item = new ToolStripMenuItem(text, icon)
            {
                Checked = isChecked,
                Padding = new Padding(0, 5, 0, 5),
            };
            if (color is { } c && c != Color.Empty) item.ForeColor = c;
            item.Click += (_, _) => onClick?.Invoke();
            return item;
        }

        /// <summary>360 浅色子菜单项；onClick 为 null 时项只作展示。enabled 为 false 时置灰。</summary>
        public static ToolStripMenuItem Create360LightSubMenuItem(string text, Action? onClick, Image? icon = null, bool isChecked = false, bool enabled = true)
        {
            var item = new ToolStripMenuItem(text, icon)
            {
                Checked = isChecked,
                Enabled = enabled,
                Padding = new Padding(0, 5, 0, 5),
            };
            item.Click += (_, _) => onClick?.Invoke();
            return item;
        }

        /// <summary>16px 圆形色点（标题颜色等选项的图标），调用方持有。</summary>
        public static Bitmap CreateColorDotBitmap(Color color)
        {
            var bmp = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(color)) g.FillEllipse(b, 2.5f, 2.5f, 11, 11);
            using (var p = new Pen(Color.FromArgb(70, 0, 0, 0), 1f)) g.DrawEllipse(p, 2.5f, 2.5f, 11, 11);
            return bmp;
        }
    }

    /// <summary>天才猫菜单渲染的共用部分：背景、圆角悬停、分隔线、勾、文字色，只是配色不同。</summary>
    public abstract class ZenithMenuRendererBase : ToolStripProfessionalRenderer
    {
        protected abstract Color BackColor { get; }
        protected abstract Color BorderColor { get; }
        protected abstract Color HoverColor { get; }
        protected abstract Color SeparatorColor { get; }
        protected abstract Color AccentColor { get; }
        protected abstract Color DangerColor { get; }
        protected abstract Color MutedColor { get; }
        protected abstract Color DisabledColor { get; }

        protected ZenithMenuRendererBase(ProfessionalColorTable table) : base(table) { RoundedEdges = false; }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var b = new SolidBrush(BackColor);
            e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            using var b = new SolidBrush(BackColor);
            e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using var pen = new Pen(BorderColor, 1f);
            var r = e.AffectedBounds;
            e.Graphics.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            var item = e.Item;
            if (!item.Selected || !item.Enabled || item.Tag as string == "header") return;
            var r = new Rectangle(4, 1, item.Width - 8, item.Height - 2);
            var g = e.Graphics;
            var sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = GeniusIcons.RoundPath(r, 5))
            using (var b = new SolidBrush(item.Tag as string == "danger" ? Color.FromArgb(36, DangerColor) : HoverColor))
                g.FillPath(b, path);
            g.SmoothingMode = sm;
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            int y = e.Item.Height / 2;
            using var pen = new Pen(SeparatorColor, 1f);
            e.Graphics.DrawLine(pen, 10, y, e.Item.Width - 10, y);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            var g = e.Graphics;
            var r = e.ImageRectangle;
            if (e.Item is ToolStripMenuItem { Image: not null })
            {
                // 有图标的勾选项：图标后面垫一块强调色圆角底。
                var sm = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var path = GeniusIcons.RoundPath(Rectangle.Inflate(r, 2, 2), 4);
                using var b = new SolidBrush(Color.FromArgb(46, AccentColor));
                g.FillPath(b, path);
                g.SmoothingMode = sm;
            }
            else
            {
                GeniusIcons.Draw(g, "check", r, AccentColor, 1.8f);
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            var item = e.Item;
            string? tag = item.Tag as string;
            if (tag == "header") e.TextColor = MutedColor;
            else if (!item.Enabled) e.TextColor = DisabledColor;
            else if (e.Text == (item as ToolStripMenuItem)?.ShortcutKeyDisplayString) e.TextColor = MutedColor;
            else if (tag == "danger") e.TextColor = DangerColor;
            else if (item is ToolStripMenuItem { Checked: true }) e.TextColor = AccentColor;
            else e.TextColor = item.ForeColor;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = e.Item?.Enabled == false ? DisabledColor : MutedColor;
            base.OnRenderArrow(e);
        }
    }

    /// <summary>360 原生极简浅色菜单渲染器：白底、浅绿圆角悬停、绿色勾选与强调。</summary>
    public class Zenith360LightMenuRenderer : ZenithMenuRendererBase
    {
        internal static readonly Color Back = Color.White;
        internal static readonly Color Ink = Color.FromArgb(31, 41, 55);

        public Zenith360LightMenuRenderer() : base(new ProfessionalColorTable()) { }

        protected override Color BackColor => Back;
        protected override Color BorderColor => Color.FromArgb(222, 226, 232);
        protected override Color HoverColor => Color.FromArgb(232, 248, 241);
        protected override Color SeparatorColor => Color.FromArgb(236, 238, 242);
        protected override Color AccentColor => Color.FromArgb(0, 178, 122);
        protected override Color DangerColor => Color.FromArgb(229, 72, 77);
        protected override Color MutedColor => Color.FromArgb(140, 148, 160);
        protected override Color DisabledColor => Color.FromArgb(180, 186, 196);
    }

    /// <summary>深色玻璃菜单渲染器：ZenithUiPalette 深色底、极光青强调。</summary>
    public class ZenithDarkMenuRenderer : ZenithMenuRendererBase
    {
        public ZenithDarkMenuRenderer() : base(new ZenithDarkColorTable()) { }

        protected override Color BackColor => ZenithUiPalette.Surface;
        protected override Color BorderColor => ZenithUiPalette.Border;
        protected override Color HoverColor => ZenithUiPalette.SurfaceHover;
        protected override Color SeparatorColor => ZenithUiPalette.Divider;
        protected override Color AccentColor => ZenithUiPalette.Accent;
        protected override Color DangerColor => Color.FromArgb(248, 113, 113);
        protected override Color MutedColor => ZenithUiPalette.TextSecondary;
        protected override Color DisabledColor => ZenithUiPalette.TextMuted;
    }
}
