using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Demo
{
    /// <summary>
    /// 现代工作台（演示窗）：标题栏可拖动、可折叠；条目按标签分组（应用 / 文件夹 / 收藏 / 今日要事），
    /// 文件条目点一下打开，待办点一下勾选。折叠、挪位置、勾待办都会写回 config 并调 onChanged。
    /// </summary>
    public class ModernWorkspaceWindow : Form
    {
        private const int HeaderH = 56, Pad = 18, TileW = 128, TileH = 64, TodoH = 34;
        private static readonly string[] GroupOrder = { "应用", "文件夹", "收藏", "今日要事" };

        private readonly TileConfig _config;
        private readonly Action? _onChanged;
        private readonly List<(Rectangle Rect, TileCustomItem Item)> _hits = new();
        private Rectangle _collapseRect;
        private Point _hover = new(-1, -1);
        private Point _dragFrom;
        private Point _dragOrigin;
        private bool _dragging;
        private readonly int _expandedHeight;

        public ModernWorkspaceWindow(TileConfig config, Action? onChanged = null)
        {
            _config = config;
            _onChanged = onChanged;
            _expandedHeight = Math.Max(HeaderH + 120, config.Height);
            Text = config.Title;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(22, 24, 32);
            DoubleBuffered = true;
            Location = new Point(config.X, config.Y);
            Size = new Size(Math.Max(420, config.Width), config.IsCollapsed ? HeaderH : _expandedHeight);
        }

        private void Changed() => _onChanged?.Invoke();

        private void ToggleCollapse()
        {
            _config.IsCollapsed = !_config.IsCollapsed;
            Height = _config.IsCollapsed ? HeaderH : _expandedHeight;
            Invalidate();
            Changed();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            GeniusDraw.PrepareHighQuality(g);
            _hits.Clear();
            var accent = GeniusSkins.AccentColor;
            using (var border = new Pen(Color.FromArgb(46, 255, 255, 255)))
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);

            // 标题栏
            using (var head = new LinearGradientBrush(new Rectangle(0, 0, Width, HeaderH), Color.FromArgb(36, 40, 54), Color.FromArgb(26, 28, 38), LinearGradientMode.Vertical))
                g.FillRectangle(head, 1, 1, Width - 2, HeaderH - 1);
            using (var titleFont = ZenithFontManager.Create(12f, FontStyle.Bold))
            using (var subFont = ZenithFontManager.Create(8.5f))
            {
                TextRenderer.DrawText(g, _config.Title, titleFont, new Rectangle(Pad, 8, Width - 120, 24), Color.White, TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(g, _config.Subtitle ?? "", subFont, new Rectangle(Pad, 32, Width - 120, 18), GeniusPalette.TextMuted, TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            }
            _collapseRect = new Rectangle(Width - 46, 14, 28, 28);
            GeniusDraw.FillCard(g, _collapseRect, 8, _collapseRect.Contains(_hover), false);
            GeniusIcons.Draw(g, _config.IsCollapsed ? "down" : "up", new RectangleF(_collapseRect.X + 7, _collapseRect.Y + 7, 14, 14), Color.White);
            if (_config.IsCollapsed) return;

            int y = HeaderH + 12;
            using var groupFont = ZenithFontManager.Create(9.5f, FontStyle.Bold);
            using var itemFont = ZenithFontManager.Create(9f);
            var groups = _config.Items.GroupBy(i => string.IsNullOrEmpty(i.Tag) ? "今日要事" : i.Tag)
                .OrderBy(gr => Array.IndexOf(GroupOrder, gr.Key) is var k && k < 0 ? GroupOrder.Length : k);
            foreach (var group in groups)
            {
                using (var dot = new SolidBrush(accent)) g.FillEllipse(dot, Pad, y + 6, 7, 7);
                TextRenderer.DrawText(g, $"{group.Key}  {group.Count()}", groupFont, new Point(Pad + 12, y), GeniusPalette.TextSecondary, TextFormatFlags.NoPrefix);
                y += 26;
                if (group.Key == "今日要事")
                {
                    foreach (var todo in group)
                    {
                        var r = new Rectangle(Pad, y, Width - Pad * 2, TodoH - 4);
                        GeniusDraw.FillCard(g, r, 8, r.Contains(_hover), false);
                        var box = new Rectangle(r.X + 10, r.Y + (r.Height - 16) / 2, 16, 16);
                        using (var p = GeniusIcons.RoundPath(box, 4))
                        {
                            if (todo.IsCompleted) using (var fill = new SolidBrush(accent)) g.FillPath(fill, p);
                            using var pen = new Pen(todo.IsCompleted ? accent : Color.FromArgb(160, 255, 255, 255), 1.4f);
                            g.DrawPath(pen, p);
                        }
                        if (todo.IsCompleted) GeniusIcons.Draw(g, "check", new RectangleF(box.X + 2, box.Y + 2, 12, 12), Color.White);
                        TextRenderer.DrawText(g, todo.Title, itemFont, new Rectangle(box.Right + 10, r.Y, r.Width - 46, r.Height),
                            todo.IsCompleted ? GeniusPalette.TextMuted : Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                        _hits.Add((r, todo));
                        y += TodoH;
                    }
                }
                else
                {
                    int x = Pad, perRow = Math.Max(1, (Width - Pad * 2 + 10) / (TileW + 10));
                    int n = 0;
                    foreach (var item in group)
                    {
                        var r = new Rectangle(x, y, TileW, TileH);
                        GeniusDraw.FillCard(g, r, 10, r.Contains(_hover), false);
                        string icon = group.Key switch { "文件夹" => "folder", "收藏" => "star", _ => item.IsDirectory ? "folder" : "app" };
                        GeniusDraw.DrawBadge(g, new Rectangle(r.X + 10, r.Y + (TileH - 30) / 2, 30, 30), GeniusDraw.Mix(accent, Color.White, 0.2f), GeniusSkins.AccentStrongColor, icon);
                        TextRenderer.DrawText(g, item.Title, itemFont, new Rectangle(r.X + 46, r.Y, r.Width - 52, r.Height), Color.White,
                            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                        _hits.Add((r, item));
                        if (++n % perRow == 0) { x = Pad; y += TileH + 10; } else x += TileW + 10;
                    }
                    if (n % perRow != 0) y += TileH + 10;
                }
                y += 10;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left && e.Y < HeaderH && !_collapseRect.Contains(e.Location))
            {
                _dragging = true;
                _dragFrom = Cursor.Position;
                _dragOrigin = Location;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging)
            {
                var c = Cursor.Position;
                Location = new Point(_dragOrigin.X + c.X - _dragFrom.X, _dragOrigin.Y + c.Y - _dragFrom.Y);
                return;
            }
            _hover = e.Location;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = new Point(-1, -1);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_dragging)
            {
                _dragging = false;
                if (Location != _dragOrigin)
                {
                    _config.X = Left;
                    _config.Y = Top;
                    Changed();
                }
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            if (_collapseRect.Contains(e.Location)) { ToggleCollapse(); return; }
            var hit = _hits.FirstOrDefault(h => h.Rect.Contains(e.Location));
            if (hit.Item == null) return;
            if (string.IsNullOrEmpty(hit.Item.FilePath))
            {
                hit.Item.IsCompleted = !hit.Item.IsCompleted;
                hit.Item.CompletedAt = hit.Item.IsCompleted ? DateTime.Now : null;
                Invalidate();
                Changed();
            }
            else
            {
                try { Process.Start(new ProcessStartInfo(hit.Item.FilePath) { UseShellExecute = true }); }
                catch (Exception ex) { Console.WriteLine($"打不开 {hit.Item.FilePath}：{ex.Message}"); }
            }
        }
    }
}
