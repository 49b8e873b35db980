/*
 * Draws and drives the collapsible top bar: hit-testing against per-tab rectangles, drag
 * reordering inside a tab's group, one easing step for every animated value, window resizing from
 * the animated size, and rendering the whole surface as a layered bitmap. Tab rectangles are
 * rebuilt from the animated X and width values rather than from the layout, so clicks land on what
 * is currently drawn, scrolling included. During a drag, _dragIndex and _dragSlot feed both the
 * easing targets of the other tabs and the painting order, and TabReordered only fires once the
 * drag ends on a different slot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Files;

namespace VelteRix.Prototype.UI;

public sealed partial class TopPeekDock : IDisposable
{
    /// <summary>一个标签的动画值（DIP）：X、宽 W、不透明度 A（0..1）。</summary>
    private sealed class TabAnim
    {
        public float X, W, A;
    }

    private sealed partial class DockBar : Form
    {
        /// <summary>
        /// Semi-transparent bar colour; the scroll fades blend into it so they look like the bar
        /// itself.
        /// </summary>
        static readonly Color BarFill = Color.FromArgb(236, 30, 35, 48);
        static readonly Color DropOrange = Color.FromArgb(255, 149, 0);
        /// <summary>
        /// Shared per pin key; entries may be null, so a failed icon load is remembered and not
        /// retried on every paint.
        /// </summary>
        readonly Dictionary<string, Bitmap?> _iconCache = new();

        // === 命中 =============================================================

        /// <summary>屏幕坐标下落在哪个标签上，没有为 -1。</summary>
        public int HitTab(Point screen) => HitTabClient(ToDip(new Point(screen.X - Left, screen.Y - Top)));

        /// <summary>客户区 DIP 坐标下落在哪个标签上（收起时一律 -1）。</summary>
        int HitTabClient(Point dip)
        {
            if (_collapsed) return -1;
            for (int i = 0; i < _tabRects.Count; i++)
                if (_tabRects[i].Width > 0 && _tabRects[i].Contains(dip)) return i;
            return -1;
        }

        /// <summary>标签右上角的图钉（置顶开关），只有窗口 / 运行中的程序、且标签是展开的才有。</summary>
        Rectangle PinHitRect(int i)
        {
            if (i < 0 || i >= _pins.Count || i >= _tabRects.Count || !HasPinGlyph(_pins[i])) return Rectangle.Empty;
            var r = _tabRects[i];
            // Tabs narrower than 60 DIP have no room for the glyph, so they get no hit area;
            // otherwise it is a 14×14 square 18 DIP in from the right edge and 7 down.
            return r.Width < 60 ? Rectangle.Empty : new Rectangle(r.Right - 18, r.Y + 7, 14, 14);
        }

        /// <summary>
        /// Out-of-range indexes fall back to the whole bar's bounds, so callers always get a usable
        /// anchor.
        /// </summary>
        public Rectangle TabScreenRect(int i) => i >= 0 && i < _tabRects.Count ? DipToScreen(_tabRects[i]) : Bounds;

        /// <summary>和 i 同组（固定 / 临时）的标签有几个。</summary>
        int GroupCount(int i) => i < 0 || i >= _pins.Count ? 0 : _pins.Count(p => p.IsFixed == _pins[i].IsFixed);

        // === 拖动排序 =========================================================

        void BeginReorder()
        {
            if (_pressTab < 0 || _pressTab >= _pins.Count) return;
            _dragIndex = _dragSlot = _pressTab;
            var a = AnimOf(_dragIndex);
            // Grab offset is measured in content coordinates, adding the scroll, so scrolling
            // mid-drag does not move the tab relative to the cursor; for example press at DIP x
            // 130, scroll 40, tab X 150 gives 20.
            _dragGrab = ToDip(_pressAt).X + ScrollNow - a.X;
            _dragX = a.X;
            Relayout();
        }

        void UpdateReorder()
        {
            if (_dragIndex < 0) return;
            // 贴近滚动视口两头时顺手滚一点。
            if (Scrolls && _mouse.X < _layout.ViewLeft + 12) ScrollBy(-8);
            else if (Scrolls && _mouse.X > _layout.ViewRight - 12) ScrollBy(8);

            var groups = _pins.Select(p => p.IsFixed).ToArray();
            // lo and hi are the first and last indexes of the dragged tab's group, so fixed and
            // temporary tabs never trade places.
            int lo = PeekLayout.ClampToGroup(groups, _dragIndex, 0), hi = PeekLayout.ClampToGroup(groups, _dragIndex, _pins.Count - 1);
            var tabs = _layout.Tabs;
            float w = tabs[_dragIndex].Width;
            // The dragged tab is clamped between the group's first X and the last tab's right edge
            // minus its own width, so it never slides over the other group.
            _dragX = Math.Max(tabs[lo].X, Math.Min(tabs[hi].Right - w, _mouse.X + ScrollNow - _dragGrab));

            // 被拖标签的中心越过了几个同组标签的中心，就排到第几位。
            float center = _dragX + w / 2;
            int slot = lo;
            for (int j = lo; j <= hi; j++)
                if (j != _dragIndex && center > tabs[j].X + tabs[j].Width / 2f) slot++;
            _dragSlot = PeekLayout.ClampToGroup(groups, _dragIndex, slot);
            Kick();
        }

        void EndReorder()
        {
            // from and to are read before CancelReorder resets them to -1.
            int from = _dragIndex, to = _dragSlot;
            CancelReorder();
            Relayout();
            // No event when the tab is dropped back on its own slot or the drag never started.
            if (from >= 0 && to >= 0 && from != to) TabReordered?.Invoke(from, to);
        }

        void CancelReorder()
        {
            _dragIndex = _dragSlot = -1;
            // Clears the press too, so the release after a drag is not also handled as a click.
            _pressTab = -1;
            _pressed = false;
        }

        /// <summary>拖动中其余标签让位后的 X（-1 = 不动）。</summary>
        float[]? ReorderXs()
        {
            if (_dragIndex < 0 || _dragSlot < 0 || _dragIndex >= _layout.Tabs.Length) return null;
            var xs = Enumerable.Repeat(-1f, _layout.Tabs.Length).ToArray();
            float shift = _layout.Tabs[_dragIndex].Width + PeekLayout.Gap;
            // Every tab between the old and new slot shifts by one dragged width plus the gap:
            // toward the left when dragging rightward, toward the right otherwise; for example 1→3
            // with width 80 and gap 4 moves tabs 2 and 3 left by 84.
            for (int j = Math.Min(_dragIndex, _dragSlot); j <= Math.Max(_dragIndex, _dragSlot); j++)
                if (j != _dragIndex) xs[j] = _layout.Tabs[j].X + (_dragSlot > _dragIndex ? -shift : shift);
            return xs;
        }

        // === 动画一步 =========================================================

        /// <summary>所有动画值向目标走一步（f = 本帧走完剩余距离的比例）；还有没到位的返回 true。</summary>
        bool Step(float f, float fOpen, bool snap)
        {
            bool more = false;
            var reorder = ReorderXs();
            for (int i = 0; i < _pins.Count; i++)
            {
                var a = AnimOf(i);
                more |= Approach(ref a.X, TargetX(i, reorder), f, 0.3f);
                more |= Approach(ref a.W, i < _layout.Tabs.Length ? _layout.Tabs[i].Width : 0, f, 0.3f);
                // Opacity heads to 1 for every tab, so a tab whose A starts lower fades in over
                // successive steps.
                more |= Approach(ref a.A, 1f, f, 0.01f);
            }
            // Opening uses its own fraction fOpen, so the height can ease at a different pace from
            // widths and scroll.
            more |= Approach(ref _barW, _collapsed ? CollapsedWidth : _layout.Width, f, 0.3f);
            more |= Approach(ref _openP, _collapsed ? 0f : 1f, fOpen, 0.005f);
            more |= Approach(ref _scroll, _scrollTarget, f, 0.3f);

            // The highlight pill follows whichever tab PillTarget chooses, orange for a drop
            // target; alpha is eased even when no tab is chosen, so the pill fades out in place.
            int pill = PillTarget(out float alpha, out bool orange);
            if (pill >= 0)
            {
                var a = AnimOf(pill);
                // 从无到有时直接落到目标标签上，只淡入不滑动。
                if (snap || _pillA < 1f) { _pillX = a.X; _pillW = a.W; }
                else
                {
                    more |= Approach(ref _pillX, a.X, f, 0.3f);
                    more |= Approach(ref _pillW, a.W, f, 0.3f);
                }
                _pillOrange = orange;
            }
            more |= Approach(ref _pillA, alpha, f, 0.5f);
            return more;
        }

        /// <summary>按动画中的宽高改窗口大小：靠右时右边缘不动，居中时中线不动，否则左边缘不动。</summary>
        void ApplyBounds()
        {
            int w = Math.Max(1, PxF(_barW));
            // Height interpolates between collapsed and expanded by _openP; for example collapsed
            // 6, expanded 36 and _openP 0.5 give 21 DIP before conversion to pixels.
            int h = Math.Max(1, PxF(CollapsedHeight + (ExpandedHeight - CollapsedHeight) * _openP));
            // Skipping unchanged sizes avoids setting Bounds on every animation frame.
            if (w == Width && h == Height) return;
            int x = _align == 1 ? Right - w : _align == 2 ? Left + (Width - w) / 2 : Left;
            // _inBounds marks that this resize comes from the animation; the finally block clears
            // it even if setting Bounds throws.
            _inBounds = true;
            try { Bounds = new Rectangle(x, Top, w, h); }
            finally { _inBounds = false; }
        }

        /// <summary>从动画值重算命中区（客户区 DIP，已减去滚动、裁在视口里）。</summary>
        void UpdateRects()
        {
            _tabRects.Clear();
            float s = ScrollNow;
            var view = new Rectangle(_layout.ViewLeft, 0, Math.Max(0, _layout.ViewRight - _layout.ViewLeft), ExpandedHeight);
            for (int i = 0; i < _pins.Count; i++)
            {
                var a = AnimOf(i);
                var r = new Rectangle((int)Math.Round(a.X - s), PeekLayout.TabY, (int)Math.Round(a.W), PeekLayout.TabH);
                // When the bar scrolls, each rectangle is clipped to the viewport, so a
                // half-hidden tab is only hittable on its visible part.
                _tabRects.Add(Scrolls ? Rectangle.Intersect(r, view) : r);
            }
            // The add button is a 28×28 square 34 DIP in from the animated bar width, so it moves
            // with the bar as it widens.
            _addRect = new Rectangle((int)Math.Round(_barW) - 34, PeekLayout.TabY, 28, 28);
        }

        // === 画 ===============================================================

        public void RefreshLayeredSurface()
        {
            if (!IsHandleCreated || IsDisposed) return;
            // Records the skin version this surface was painted with before pushing it.
            SkinVersion = GeniusSkins.Version;
            using var bmp = RenderSurfaceBitmap();
            GeniusDraw.PushLayered(Handle, bmp, Left, Top);
        }

        /// <summary>把整条栏按当前状态画成一张预乘 Alpha 位图（窗口大小，像素）。</summary>
        public Bitmap RenderSurfaceBitmap()
        {
            var bmp = GeniusDraw.NewCanvas(Width, Height);
            using var g = Graphics.FromImage(bmp);
            GeniusDraw.PrepareHighQuality(g);
            if (PromoBackdrop)
            {
                // The demo backdrop is painted in pixels before scaling, so it covers the whole
                // bitmap; the brush rectangle is one pixel taller than the fill.
                using var back = new LinearGradientBrush(new Rectangle(0, 0, bmp.Width, bmp.Height + 1),
                    PromoDarkBackdrop ? Color.FromArgb(24, 28, 40) : Color.FromArgb(120, 160, 205),
                    PromoDarkBackdrop ? Color.FromArgb(44, 40, 64) : Color.FromArgb(176, 200, 226), LinearGradientMode.Horizontal);
                g.FillRectangle(back, 0, 0, bmp.Width, bmp.Height);
            }
            g.ScaleTransform(_k, _k);
            float W = Width / _k, H = Height / _k;

            // 底：贴着屏幕顶边，上边两个角是直角。
            var body = new Rectangle(0, 0, (int)Math.Ceiling(W), (int)Math.Ceiling(H));
            // Corner radius drops from 10 to 3 once the bar is more than half closed, so the thin
            // collapsed strip does not look pinched.
            using (var path = GeniusDraw.FlatSidePath(body, _openP < 0.5f ? 3 : 10, "top"))
            using (var fill = new SolidBrush(BarFill))
            using (var edge = new Pen(_dropTargetActive ? DropOrange : Color.FromArgb(34, 255, 255, 255), _dropTargetActive ? 2f : 1f))
            {
                g.FillPath(fill, path);
                g.DrawPath(edge, path);
            }
            // Below 35% open, everything but the body and a grip is skipped, including logo, tabs
            // and add button.
            if (_openP < 0.35f)
            {
                // 收起：只剩一道细把手。
                using var grip = new SolidBrush(Color.FromArgb(110, 255, 255, 255));
                using var gp = GeniusDraw.FlatSidePath(new Rectangle(24, 1, Math.Max(2, (int)W - 48), Math.Max(2, (int)H - 3)), 2, null);
                g.FillPath(grip, gp);
                return bmp;
            }

            _logo ??= Assets.PrireNorIconBuilder.BuildCatBitmap(56);
            g.DrawImage(_logo, new Rectangle(_logoRect.X + 4, _logoRect.Y + 4, 20, 20));

            float s = ScrollNow;
            var state = g.Save();
            // Clip to the tab viewport with 2 DIP of slack on each side, so the pill and the
            // keyboard ring are not cut at the edges.
            g.SetClip(new RectangleF(_layout.ViewLeft - 2, 0, Math.Max(0, _layout.ViewRight - _layout.ViewLeft + 4), H));
            if (_pillA > 0.5f)
            {
                using var pillPath = GeniusDraw.FlatSidePath(Rectangle.Round(new RectangleF(_pillX - s, PeekLayout.TabY, _pillW, PeekLayout.TabH)), 8, null);
                using var pillBrush = new SolidBrush(_pillOrange ? Color.FromArgb((int)_pillA, DropOrange) : Color.FromArgb((int)_pillA, 255, 255, 255));
                g.FillPath(pillBrush, pillPath);
            }
            // The group divider is hidden during a drag, since tabs are moving across its
            // position.
            if (_layout.DividerX >= 0 && _dragIndex < 0)
            {
                using var div = new Pen(Color.FromArgb(48, 255, 255, 255), 1f);
                g.DrawLine(div, _layout.DividerX - s, 11, _layout.DividerX - s, 25);
            }
            for (int i = 0; i < _pins.Count; i++)
                if (i != _dragIndex) DrawTab(g, i, s);
            // The dragged tab is drawn last, over a shadow offset by 1 and 2 DIP, so it sits above
            // the tabs making room for it.
            if (_dragIndex >= 0 && _dragIndex < _pins.Count)
            {
                var a = AnimOf(_dragIndex);
                using var shadow = GeniusDraw.FlatSidePath(Rectangle.Round(new RectangleF(a.X - s + 1, PeekLayout.TabY + 2, a.W, PeekLayout.TabH)), 8, null);
                using var shade = new SolidBrush(Color.FromArgb(70, 0, 0, 0));
                g.FillPath(shade, shadow);
                DrawTab(g, _dragIndex, s);
            }
            g.Restore(state);

            if (Scrolls)
            {
                // 视口两头的渐隐，提示还能滚。
                if (_scroll > 0.5f)
                    using (var fade = new LinearGradientBrush(new RectangleF(_layout.ViewLeft - 1, 0, 16, H), BarFill, Color.FromArgb(0, BarFill), 0f))
                        g.FillRectangle(fade, _layout.ViewLeft, 1, 14, H - 2);
                if (_scroll < MaxScroll - 0.5f)
                    using (var fade = new LinearGradientBrush(new RectangleF(_layout.ViewRight - 15, 0, 16, H), Color.FromArgb(0, BarFill), BarFill, 0f))
                        g.FillRectangle(fade, _layout.ViewRight - 14, 1, 14, H - 2);
            }

            // The add button lights up under the mouse or while something is dragged over the bar,
            // in orange for the latter.
            bool addHot = _addRect.Contains(_mouse) || _dropTargetActive;
            if (addHot)
            {
                using var hot = new SolidBrush(_dropTargetActive ? Color.FromArgb(70, DropOrange) : Color.FromArgb(26, 255, 255, 255));
                g.FillEllipse(hot, _addRect);
            }
            GeniusIcons.Draw(g, "plus", new RectangleF(_addRect.X + 8, _addRect.Y + 8, 12, 12), Color.FromArgb(addHot ? 240 : 150, 255, 255, 255), 1.6f);
            return bmp;
        }

        void DrawTab(Graphics g, int i, float s)
        {
            var p = _pins[i];
            var a = AnimOf(i);
            // Tabs still narrower than 1 DIP, such as ones growing in or shrinking out, are not
            // drawn at all.
            if (a.W < 1f) return;
            float x = a.X - s;
            int alpha = (int)(255 * Math.Max(0f, Math.Min(1f, a.A)));
            // Missing pins are drawn dimmer: at full alpha 255 the ink is 110 instead of 235, and
            // the icon opacity drops to 0.45.
            int ink = p.Missing ? alpha * 110 / 255 : alpha * 235 / 255;

            var ir = new RectangleF(x + 7, PeekLayout.TabY + 5, 18, 18);
            var icon = IconFor(i);
            if (icon != null)
            {
                using var ia = new ImageAttributes();
                ia.SetColorMatrix(new ColorMatrix { Matrix33 = (p.Missing ? 0.45f : 1f) * a.A });
                g.DrawImage(icon, Rectangle.Round(ir), 0, 0, icon.Width, icon.Height, GraphicsUnit.Pixel, ia);
            }
            else
            {
                GeniusIcons.Draw(g, p.Kind == "folder" ? "folder" : p.Kind == "file" ? "doc" : "monitor", ir, Color.FromArgb(ink, 255, 255, 255), 1.5f);
            }
            if (p.OnTop)
            {
                using var dot = new SolidBrush(Color.FromArgb(alpha, GeniusSkins.AccentColor));
                g.FillEllipse(dot, ir.Right - 4, ir.Y - 2, 7, 7);
            }

            var pin = PinHitRect(i);
            // The pin glyph appears on the hovered tab or the one under the mouse, and only when
            // the tab is wide enough to own a pin hit area.
            bool showPin = !pin.IsEmpty && (i == _hoverIndex || HitTabClient(_mouse) == i);
            if (a.W > 44)
            {
                // A flash replaces the title in accent colour until its tick deadline passes;
                // after that the normal title returns without clearing the fields.
                bool flash = i == _flashIndex && _flashText != null && Environment.TickCount64 < _flashUntil;
                var text = flash ? _flashText! : DisplayTitle(i);
                // Text starts 31 DIP in, after the icon, and reserves 20 DIP on the right for the
                // pin glyph or 8 otherwise.
                var tr = new RectangleF(x + 31, PeekLayout.TabY, a.W - 31 - (showPin ? 20 : 8), PeekLayout.TabH);
                using var fmt = GeniusDraw.Left(true);
                fmt.Trimming = StringTrimming.EllipsisCharacter;
                fmt.FormatFlags |= StringFormatFlags.NoWrap;
                using var brush = new SolidBrush(flash ? Color.FromArgb(alpha, GeniusSkins.AccentColor) : Color.FromArgb(ink, 255, 255, 255));
                _measureFont ??= ZenithFontManager.Create(9f, FontStyle.Regular);
                g.DrawString(text, _measureFont, brush, tr, fmt);
            }
            if (showPin)
                GeniusIcons.Draw(g, "pin", new RectangleF(pin.X + 1, pin.Y + 1, 12, 12),
                    p.OnTop ? Color.FromArgb(alpha, GeniusSkins.AccentColor) : Color.FromArgb(alpha * 150 / 255, 255, 255, 255), 1.4f);
            if (i == _keyboardIndex)
            {
                using var ring = GeniusDraw.FlatSidePath(Rectangle.Round(new RectangleF(x, PeekLayout.TabY, a.W, PeekLayout.TabH)), 8, null);
                using var pen = new Pen(Color.FromArgb(160, GeniusSkins.AccentColor), 1.5f);
                g.DrawPath(pen, ring);
            }
        }

        Bitmap? IconFor(int i)
        {
            var p = _pins[i];
            // A provider, when set, bypasses the cache entirely.
            if (IconProvider != null) return IconProvider(p);
            if (_iconCache.TryGetValue(_keys[i], out var icon)) return icon;
            // The cache is emptied wholesale once it holds more than 64 entries, rather than
            // evicting single keys.
            if (_iconCache.Count > 64) _iconCache.Clear();
            icon = LoadIcon(p, Px(18));
            _iconCache[_keys[i]] = icon;
            return icon;
        }

        static Bitmap? LoadIcon(Pin p, int px)
        {
            try
            {
                switch (p.Kind)
                {
                    case "folder":
                        return ShellIcons.GetIconBitmap(ShellIcons.GetFolderIconAndType().icon, px);
                    case "file":
                        return ShellIcons.GetIconBitmap(ShellIcons.GetFileIconAndType(p.Path ?? p.Title).icon, px);
                    // A pinned program with no window handle and an existing executable gets the
                    // icon associated with that file; every other case, including an app with a
                    // live handle, uses the window's icon.
                    case "app" when p.Handle == 0 && File.Exists(p.Path):
                        using (var ico = Icon.ExtractAssociatedIcon(p.Path!))
                            return ico?.ToBitmap();
                    default:
                        return WindowPicker.GetWindowIcon((nint)p.Handle);
                }
            }
            catch
            {
                // Any failure yields null, which IconFor caches, and DrawTab then draws a built-in
                // glyph by kind.
                return null;
            }
        }
    }
}
