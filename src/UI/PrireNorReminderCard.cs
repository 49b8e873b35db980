/*
 * Shows a borderless, always-on-top reminder card near the bottom-right corner of the primary
 * screen for one stored item. The constructor sets up the window, starts a timer that keeps moving
 * an animated border, and plays a system sound. Painting goes through the static
 * RenderCardContent, which draws the whole card from the values passed in. The mouse and key
 * handlers keep the hover and pressed flags up to date, run the complete or snooze callback, and
 * then close the card. The fixed button rectangles are shared by drawing and hit-testing, so the
 * layout stays tied to the fixed 430x224 size.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;
using System.Media;

namespace VelteRix.Prototype.UI
{
    /// <summary>
    /// The card has no child controls: each button is a painted rectangle, and the mouse overrides
    /// hit-test it against the same static rectangles the renderer uses.
    /// </summary>
    public class PrireNorReminderCard : Form
    {
        /// <summary>
        /// The item is only read when painting, so changes made to it elsewhere show up on the next
        /// repaint.
        /// </summary>
        private readonly Storage.TileCustomItem _item;
        /// <summary>
        /// Each callback is invoked at most once per card, because every path that invokes one also
        /// calls Close straight after.
        /// </summary>
        private readonly Action _onCompleted;
        private readonly Action<int> _onSnooze;

        /// <summary>
        /// The logo is built at 40 px to match the 40x40 rectangle it is drawn into, and Dispose
        /// releases it.
        /// </summary>
        private readonly Bitmap _catLogo;
        /// <summary>
        /// The rotation angle in degrees, kept in the range [0, 360) by the modulo in the timer
        /// tick.
        /// </summary>
        private float _marqueeAngle = 0.0f;
        private readonly System.Windows.Forms.Timer _marqueeTimer;

        /// <summary>
        /// Hover flags are set by OnMouseMove and pressed flags by OnMouseDown; OnMouseUp and
        /// OnMouseLeave clear them, and only OnPaint reads them.
        /// </summary>
        private bool _closeHovered, _closePressed;
        private bool _completeHovered, _completePressed;
        private bool _snooze5Hovered, _snooze5Pressed;
        private bool _snooze30Hovered, _snooze30Pressed;

        /// <summary>
        /// These rectangles are in client coordinates and fit inside the 430x224 size set in the
        /// constructor: the close button spans x 392 to 418, and the action row spans y 162 to 204,
        /// below the details box that ends at y 148.
        /// </summary>
        public static readonly Rectangle CloseButtonRect = new Rectangle(392, 12, 26, 26);
        public static readonly Rectangle CompleteButtonRect = new Rectangle(18, 162, 124, 42);
        public static readonly Rectangle Snooze5ButtonRect = new Rectangle(152, 162, 130, 42);
        public static readonly Rectangle Snooze30ButtonRect = new Rectangle(292, 162, 120, 42);

        /// <summary>
        /// Any of the callbacks may be null, since every call site uses the null-conditional
        /// operator.
        /// </summary>
        public PrireNorReminderCard(Storage.TileCustomItem item, Action onComplete, Action<int> onSnooze)
        {
            _item = item;
            _onCompleted = onComplete;
            _onSnooze = onSnooze;
            _catLogo = Assets.PrireNorIconBuilder.BuildCatBitmap(40);

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            // The button rectangles and the details box assume this exact size; changing it means
            // moving them as well.
            Size = new Size(430, 224);
            BackColor = ZenithUiPalette.Window;
            ForeColor = ZenithUiPalette.TextPrimary;
            DoubleBuffered = true;
            Font = Services.ZenithFontManager.Create(9.5f, FontStyle.Regular);
            // Turning on KeyPreview lets Escape and Enter reach OnKeyDown on this control-less
            // form.
            KeyPreview = true;

            // 精准锚定右下角底下区域
            Rectangle area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
            Location = new Point(
                area.Right - Width - 24,
                area.Bottom - Height - 24);

            // The region is applied here because Size is already set, and again in OnHandleCreated
            // once a window handle exists.
            ApplyRoundedRegion();
            // Each 30 ms tick adds 3.2 degrees, so a full turn takes 112.5 ticks, about 3.4
            // seconds; every tick also forces a full repaint.
            _marqueeTimer = new System.Windows.Forms.Timer { Interval = 30 };
            _marqueeTimer.Tick += (_, _) =>
            {
                _marqueeAngle = (_marqueeAngle + 3.2f) % 360.0f;
                Invalidate();
            };
            _marqueeTimer.Start();

            // Any exception from playing the sound is swallowed so that a missing audio device
            // cannot stop the card from showing.
            try { SystemSounds.Asterisk.Play(); } catch { }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyRoundedRegion();
            // The acrylic call needs a real window handle, which only exists once this override
            // runs.
            Native.GlassEffectHelper.EnableAcrylic(Handle, 40, ZenithUiPalette.Window);
        }

        /// <summary>
        /// Clips the window to a rounded rectangle with radius 16. The old region is disposed
        /// before it is replaced, and a zero-size form is skipped so no empty path is built.
        /// </summary>
        private void ApplyRoundedRegion()
        {
            if (Width > 0 && Height > 0)
            {
                using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, Width, Height), 16);
                Region?.Dispose();
                Region = new Region(path);
            }
        }

        /// <summary>
        /// The instance state is passed through unchanged, so the static renderer itself never
        /// touches the form.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            RenderCardContent(e.Graphics, Width, Height, _item, _catLogo, _marqueeAngle,
                _closeHovered, _completeHovered, _snooze5Hovered, _snooze30Hovered,
                _closePressed, _completePressed, _snooze5Pressed, _snooze30Pressed);
        }

        /// <summary>
        /// Static and driven only by its arguments, so it can draw the card onto any Graphics at
        /// any size; the default arguments give the idle look with no hover or press. Layers are
        /// drawn in order, each over the ones before it: base, halo, border, icon, text, close
        /// button, details box, action buttons.
        /// </summary>
        public static void RenderCardContent(
            Graphics g,
            int width,
            int height,
            Storage.TileCustomItem item,
            Bitmap catLogo,
            float marqueeAngle = 0f,
            bool closeHovered = false,
            bool completeHovered = false,
            bool snooze5Hovered = false,
            bool snooze30Hovered = false,
            bool closePressed = false,
            bool completePressed = false,
            bool snooze5Pressed = false,
            bool snooze30Pressed = false)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Width and height are reduced by one so that the border stroke drawn on this path
            // stays inside the bitmap or window.
            Rectangle outer = new Rectangle(0, 0, width - 1, height - 1);
            using var outerPath = ZenithGlassRenderer.CreateRoundedPath(outer, 16);

            // 1. 绘制极深色半透明基底
            using (var darkGlass = new LinearGradientBrush(
                outer,
                Color.FromArgb(228, 10, 36, 65),
                Color.FromArgb(242, 6, 22, 42),
                90f))
            {
                g.FillPath(darkGlass, outerPath);
            }

            // 2. 绘制上部的磨砂高光柔光晕
            int haloHeight = Math.Min(60, height / 3);
            Rectangle haloRect = new Rectangle(0, 0, width - 1, haloHeight);
            using (var haloPath = ZenithGlassRenderer.CreateRoundedPath(haloRect, 16))
            using (var haloBrush = new LinearGradientBrush(
                haloRect,
                Color.FromArgb(48, 255, 255, 255),
                Color.FromArgb(0, 255, 255, 255),
                90f))
            {
                g.FillPath(haloBrush, haloPath);
            }

            // 3. 狼烟极光流光连线系统
            using (var marqueeBrush = new LinearGradientBrush(outer, Color.Empty, Color.Empty, marqueeAngle))
            {
                // ColorBlend needs as many positions as colors (six here), starting at 0.0 and
                // ending at 1.0, or setting InterpolationColors throws.
                var blend = new ColorBlend(6);
                blend.Positions = new[] { 0.0f, 0.32f, 0.50f, 0.65f, 0.85f, 1.0f };
                blend.Colors = new[]
                {
                    Color.FromArgb(40, ZenithUiPalette.Accent),
                    Color.FromArgb(90, ZenithUiPalette.Accent),
                    Color.FromArgb(240, 255, 255, 255),
                    Color.FromArgb(210, ZenithUiPalette.AccentStrong),
                    Color.FromArgb(60, ZenithUiPalette.Accent),
                    Color.FromArgb(40, ZenithUiPalette.Accent)
                };
                marqueeBrush.InterpolationColors = blend;

                // A wide, faint pen is drawn first as a glow, and the thin gradient pen is drawn
                // over it.
                using var glowPen = new Pen(Color.FromArgb(35, ZenithUiPalette.Accent), 3.0f);
                g.DrawPath(glowPen, outerPath);

                using var marqueePen = new Pen(marqueeBrush, 1.4f);
                g.DrawPath(marqueePen, outerPath);
            }

            // 4. 绘制图标与排版标题文字
            using (var iconGlow = new SolidBrush(Color.FromArgb(45, ZenithUiPalette.Accent)))
            {
                g.FillEllipse(iconGlow, 14, 12, 44, 44);
            }
            g.DrawImage(catLogo, 16, 14, 40, 40);

            // The countdown's IsDueToday turns the title and meta text gold and, for events,
            // replaces the detail text; Badge is only used in the event meta line.
            bool isEvent = item.IsEvent();
            (int Days, string Badge, bool IsDueToday, bool IsPast) countdown = item.GetCountdownInfo();
            string badgeText = countdown.Badge;
            bool isDueToday = countdown.IsDueToday;

            // One of three header labels is chosen: anniversary events, other events, and
            // non-event items.
            string sourceAppLabel = isEvent
                ? (item.ItemType == Storage.TodoItemType.Anniversary ? "天才猫 · 纪念日提醒" : "天才猫 · 目标倒数日")
                : "天才猫 · 灵动事项提醒";

            Color titleColor = isDueToday ? Color.FromArgb(255, 215, 0) : ZenithUiPalette.TextPrimary;
            // When the item has no reminder time, the current clock time is shown instead.
            string currentTime = item.ReminderTime?.ToString("HH:mm") ?? DateTime.Now.ToString("HH:mm");
            string moduleLabel = !string.IsNullOrEmpty(item.Tag) ? item.Tag : "今日要事";

            // Non-events show the tag (or a default) and the time, while events show the target
            // date and badge; a null TargetDate leaves the date part empty.
            string metaLine = !isEvent
                ? $"{moduleLabel} · 预定提醒 {currentTime}"
                : $"目标日 {item.TargetDate?.ToString("yyyy/MM/dd")} · {badgeText}";

            // Step progress is appended, so an item with 2 of 5 steps completed ends its meta line
            // with 2/5.
            if (item.Steps.Count > 0)
            {
                int done = item.Steps.Count(s => s.IsCompleted);
                metaLine += $" · 步骤 {done}/{item.Steps.Count}";
            }

            using (var titleFont = Services.ZenithFontManager.Create(10.5f, FontStyle.Bold))
            using (var metaFont = Services.ZenithFontManager.Create(8.5f, FontStyle.Regular))
            {
                TextRenderer.DrawText(g, sourceAppLabel, titleFont, new Point(66, 15), titleColor,
                    TextFormatFlags.NoPadding);

                Color metaColor = isDueToday ? Color.FromArgb(255, 225, 120) : ZenithUiPalette.TextSecondary;
                TextRenderer.DrawText(g, metaLine, metaFont, new Point(68, 39), metaColor,
                    TextFormatFlags.NoPadding);

                // 绘制 iOS 风格圆环关闭按钮
                DrawIosCircleCloseButton(g, CloseButtonRect, closeHovered, closePressed);

                // 5. 绘制精致毛玻璃胶囊任务详情框
                Rectangle detailsRect = new Rectangle(18, 68, width - 36, 80);
                using (var detailsPath = ZenithGlassRenderer.CreateRoundedPath(detailsRect, 10))
                using (var detailsGlass = new SolidBrush(Color.FromArgb(40, 16, 51, 86)))
                using (var detailsBorder = new Pen(Color.FromArgb(45, 255, 255, 255)))
                {
                    g.FillPath(detailsGlass, detailsPath);
                    g.DrawPath(detailsBorder, detailsPath);
                }

                // A due-today event's message takes priority over steps. Otherwise up to two
                // pending step titles are appended, and if every step is completed, the title is
                // shown alone.
                string detailResult = item.Title;
                if (isEvent && isDueToday)
                {
                    detailResult = "🎉 今天就是【" + item.Title + "】！祝您生活愉快！";
                }
                else if (item.Steps.Count > 0)
                {
                    var pending = item.Steps.Where(s => !s.IsCompleted).Take(2).Select(s => s.Title);
                    if (pending.Any())
                    {
                        detailResult += "  (待办: " + string.Join("; ", pending) + ")";
                    }
                }

                using (var resultFont = Services.ZenithFontManager.Create(11.0f, FontStyle.Bold))
                {
                    Rectangle detailTextRect = new Rectangle(detailsRect.X + 12, detailsRect.Y + 10,
                        detailsRect.Width - 24, detailsRect.Height - 20);
                    // WordBreak wraps the text inside the 12/10 px inset, and EndEllipsis cuts off
                    // whatever does not fit.
                    TextRenderer.DrawText(g, detailResult, resultFont, detailTextRect, Color.White,
                        TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
                }

                // 6. 绘制核心磨砂玻璃操作胶囊按钮
                DrawIosGlassCapsule(g, CompleteButtonRect, "✓ 标记完成", CapsuleStyle.EmeraldAccent,
                    completeHovered, completePressed);
                DrawIosGlassCapsule(g, Snooze5ButtonRect, "⏰ 稍后 5 分钟", CapsuleStyle.SapphireFrosted,
                    snooze5Hovered, snooze5Pressed);
                DrawIosGlassCapsule(g, Snooze30ButtonRect, "稍后 30 分钟", CapsuleStyle.SmokyFrosted,
                    snooze30Hovered, snooze30Pressed);
            }
        }

        private enum CapsuleStyle { EmeraldAccent, SapphireFrosted, SmokyFrosted }

        /// <summary>
        /// Draws one pill-shaped button. The radius is half the height (21 for these 42 px
        /// buttons), which makes the ends fully round. A shadow copy drawn 2 px lower goes first so
        /// it peeks out below the fill.
        /// </summary>
        private static void DrawIosGlassCapsule(Graphics g, Rectangle rect, string text, CapsuleStyle style, bool isHovered, bool isPressed)
        {
            int radius = rect.Height / 2;
            using var capsulePath = ZenithGlassRenderer.CreateRoundedPath(rect, radius);
            
            // 下防线温和投影
            using (var shadowBrush = new SolidBrush(Color.FromArgb(20, 0, 0, 0)))
            using (var shadowPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(rect.X, rect.Y + 2, rect.Width, rect.Height), radius))
            {
                g.FillPath(shadowBrush, shadowPath);
            }

            // 渐变深度
            switch (style)
            {
                case CapsuleStyle.EmeraldAccent:
                    // Pressed takes priority over hovered, which is why the press state dims the
                    // fill below even the idle alpha.
                    int alpha = isPressed ? 170 : (isHovered ? 230 : 190);
                    int alpha2 = isPressed ? 140 : (isHovered ? 200 : 155);
                    using (var gradientBrush = new LinearGradientBrush(
                        rect,
                        Color.FromArgb(alpha, 16, 185, 129),
                        Color.FromArgb(alpha2, 5, 145, 100),
                        90f))
                    {
                        g.FillPath(gradientBrush, capsulePath);
                        using (var borderPen = new Pen(Color.FromArgb(isHovered ? 240 : 180, 78, 225, 175), 1.2f))
                        {
                            g.DrawPath(borderPen, capsulePath);
                        }
                    }
                    break;
                case CapsuleStyle.SapphireFrosted:
                    using (var frostBrush = new SolidBrush(Color.FromArgb(isPressed ? 32 : (isHovered ? 72 : 44), 255, 255, 255)))
                    {
                        g.FillPath(frostBrush, capsulePath);
                        using (var tintBrush = new SolidBrush(Color.FromArgb(isHovered ? 45 : 25, ZenithUiPalette.Accent)))
                        {
                            g.FillPath(tintBrush, capsulePath);
                            using (var borderPen = new Pen(Color.FromArgb(isHovered ? 140 : 70, 255, 255, 255), 1.0f))
                            {
                                g.DrawPath(borderPen, capsulePath);
                            }
                        }
                    }
                    break;
                case CapsuleStyle.SmokyFrosted:
                    using (var frostBrush = new SolidBrush(Color.FromArgb(isPressed ? 20 : (isHovered ? 55 : 30), 255, 255, 255)))
                    {
                        g.FillPath(frostBrush, capsulePath);
                        using (var borderPen = new Pen(Color.FromArgb(isHovered ? 110 : 50, 255, 255, 255), 1.0f))
                        {
                            g.DrawPath(borderPen, capsulePath);
                        }
                    }
                    break;
            }

            // 绘制 iOS 风内置玻璃顶部高光投射
            int innerRadius = rect.Height / 2;
            // The highlight covers the top half of the capsule and fades from semi-opaque white to
            // transparent downwards; it is stronger on the accent style.
            Rectangle highlightRect = new Rectangle(rect.X, rect.Y, rect.Width, innerRadius);
            using (var innerPath = ZenithGlassRenderer.CreateRoundedPath(highlightRect, radius))
            using (var innerGlow = new LinearGradientBrush(
                highlightRect,
                Color.FromArgb(style == CapsuleStyle.EmeraldAccent ? 80 : 45, 255, 255, 255),
                Color.FromArgb(0, 255, 255, 255),
                90f))
            {
                g.FillPath(innerGlow, innerPath);
            }

            // 绘制加粗阴影排版文字
            Color btnTextColor = style == CapsuleStyle.EmeraldAccent ? Color.White :
                               (style == CapsuleStyle.SapphireFrosted ? Color.FromArgb(238, 246, 255) :
                                                                        Color.FromArgb(215, 228, 245));
            using (var btnTextFont = Services.ZenithFontManager.Create(style == CapsuleStyle.EmeraldAccent ? 9.5f : 9.0f, FontStyle.Bold))
            using (var stringFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // The dark copy of the label is drawn 1 px lower before the real text, giving it a
                // drop shadow.
                using (var shadowBrush = new SolidBrush(Color.FromArgb(80, 0, 0, 0)))
                {
                    Rectangle shadowRect = new Rectangle(rect.X, rect.Y + 1, rect.Width, rect.Height);
                    g.DrawString(text, btnTextFont, shadowBrush, shadowRect, stringFormat);
                }

                using (var textBrush = new SolidBrush(btnTextColor))
                {
                    g.DrawString(text, btnTextFont, textBrush, rect, stringFormat);
                }
            }
        }

        /// <summary>
        /// Draws a circular glass close button. With a margin of 8 on the 26 px rectangle at x 392,
        /// each stroke of the X runs from 400 to 410, so the cross is 10 px across.
        /// </summary>
        private static void DrawIosCircleCloseButton(Graphics g, Rectangle rect, bool isHovered, bool isPressed)
        {
            using (var glassBrush = new SolidBrush(Color.FromArgb(isPressed ? 80 : (isHovered ? 55 : 25), 255, 255, 255)))
            {
                g.FillEllipse(glassBrush, rect);
                using (var glassBorder = new Pen(Color.FromArgb(isHovered ? 120 : 55, 255, 255, 255), 1.0f))
                {
                    g.DrawEllipse(glassBorder, rect);
                    using (var xPen = new Pen(isHovered ? Color.White : Color.FromArgb(200, 215, 235), 1.4f)
                    {
                        StartCap = LineCap.Round,
                        EndCap = LineCap.Round
                    })
                    {
                        int margin = 8;
                        g.DrawLine(xPen, rect.Left + margin, rect.Top + margin, rect.Right - margin, rect.Bottom - margin);
                        g.DrawLine(xPen, rect.Right - margin, rect.Top + margin, rect.Left + margin, rect.Bottom - margin);
                    }
                }
            }
        }

        /// <summary>
        /// Hover is recomputed for all four buttons on every move, and the card repaints only when
        /// at least one flag changes. The hand cursor shows over any button.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool oldCloseHover = _closeHovered;
            bool oldCompleteHover = _completeHovered;
            bool oldSnooze5Hover = _snooze5Hovered;
            bool oldSnooze30Hover = _snooze30Hovered;

            _closeHovered = CloseButtonRect.Contains(e.Location);
            _completeHovered = CompleteButtonRect.Contains(e.Location);
            _snooze5Hovered = Snooze5ButtonRect.Contains(e.Location);
            _snooze30Hovered = Snooze30ButtonRect.Contains(e.Location);

            bool anyHover = _closeHovered || _completeHovered || _snooze5Hovered || _snooze30Hovered;
            Cursor = anyHover ? Cursors.Hand : Cursors.Default;

            if (oldCloseHover != _closeHovered || oldCompleteHover != _completeHovered ||
                oldSnooze5Hover != _snooze5Hovered || oldSnooze30Hover != _snooze30Hovered)
            {
                Invalidate();
            }
        }

        /// <summary>
        /// Only the left button counts, and only the first rectangle that matches is marked as
        /// pressed. A press in the header band above y 64 that is not on the close button hands the
        /// press to the window manager so the card can be dragged.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                if (CloseButtonRect.Contains(e.Location))
                {
                    _closePressed = true;
                    Invalidate();
                }
                else if (CompleteButtonRect.Contains(e.Location))
                {
                    _completePressed = true;
                    Invalidate();
                }
                else if (Snooze5ButtonRect.Contains(e.Location))
                {
                    _snooze5Pressed = true;
                    Invalidate();
                }
                else if (Snooze30ButtonRect.Contains(e.Location))
                {
                    _snooze30Pressed = true;
                    Invalidate();
                }
                else if (e.Y < 64)
                {
                    // 拖拽
                    Native.Win32.ReleaseCapture();
                    Native.Win32.SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// An action fires only if the press began on a button and the release lands inside that
        /// same button; releasing elsewhere cancels. The pressed flags are cleared either way, and
        /// Close runs after the callback.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            bool closeCard = false;
            if (_closePressed && CloseButtonRect.Contains(e.Location))
            {
                closeCard = true;
            }
            else if (_completePressed && CompleteButtonRect.Contains(e.Location))
            {
                _onCompleted?.Invoke();
                closeCard = true;
            }
            else if (_snooze5Pressed && Snooze5ButtonRect.Contains(e.Location))
            {
                _onSnooze?.Invoke(5);
                closeCard = true;
            }
            else if (_snooze30Pressed && Snooze30ButtonRect.Contains(e.Location))
            {
                _onSnooze?.Invoke(30);
                closeCard = true;
            }

            _closePressed = false;
            _completePressed = false;
            _snooze5Pressed = false;
            _snooze30Pressed = false;
            Invalidate();

            if (closeCard) Close();
        }

        /// <summary>
        /// Pressed flags are cleared as well, so dragging off a button and back before releasing
        /// does not trigger it.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _closeHovered = false;
            _completeHovered = false;
            _snooze5Hovered = false;
            _snooze30Hovered = false;
            _closePressed = false;
            _completePressed = false;
            _snooze5Pressed = false;
            _snooze30Pressed = false;
            Cursor = Cursors.Default;
            Invalidate();
        }

        /// <summary>
        /// Escape closes like the close button and calls no callback; Enter behaves like the
        /// complete button.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
            else if (e.KeyCode == Keys.Enter)
            {
                _onCompleted?.Invoke();
                Close();
            }
        }

        /// <summary>
        /// The timer is stopped before the bitmap is disposed, so no later tick can trigger a paint
        /// that uses the released logo.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _marqueeTimer.Stop();
                _marqueeTimer.Dispose();
                _catLogo.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
