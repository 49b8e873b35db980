/*
 * Paints a folder tile's toolbar and its status pages, lets the user pick a new root folder, and
 * copies or moves dropped files into the folder being browsed. Each paint stores the rectangles of
 * the back, sort and Explorer buttons, the breadcrumbs and the state-page buttons in fields, so
 * these always match the last frame. Picking a new root runs on its own STA thread, which stores
 * the path in _pendingPortalRoot and posts WM_PORTAL_ROOT_PICKED to the window.
 * ApplyPendingPortalRoot then takes that path on the UI side. HandlePortalDrop reads the key and
 * effect flags left in _lastDropKeyState and _lastDropAllowed, then resets them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.FileSystem;
using VelteRix.Prototype.UI.NoticeIsland;

namespace VelteRix.Prototype.UI
{
    /// <summary>
    /// 桌面磁贴容器窗口。
    /// </summary>
    public partial class TileWindow : IDisposable
    {
        // ------------------------------------------------------------------ 文件夹门户 ---
        private void RenderFolderPortalToolbar(Graphics g)
        {
            // Without a portal nothing is drawn, and the stored rectangles are not touched.
            if (_portal == null) return;

            // 整个磁贴就是映射到桌面的那个文件夹本身，不再多套一层标题条：
            //   左端：上一级（根处灰掉）   右端：系统资源管理器打开
            //   两端之间：面包屑；放不下就把前面几段折叠成「…」
            _btnPortalUpRect = Rectangle.Empty;
            _btnPortalRefreshRect = Rectangle.Empty;
            // The breadcrumb hit list is cleared before any early return below, so at the root or
            // on a cramped tile it stays empty and no stale segment can be clicked.
            _portalBreadcrumbRects.Clear();
            // The track sits 10 px in from each side of the tile at y 46 and is 26 px high. Every
            // button below is placed relative to it.
            Rectangle track = new Rectangle(10, 46, Config.Width - 20, 26);
            using (GraphicsPath trackPath = ZenithGlassRenderer.CreateRoundedPath(track, 10))
            using (Brush trackFill = new SolidBrush(Color.FromArgb(26, 255, 255, 255)))
            using (Pen trackPen = new Pen(Color.FromArgb(46, 255, 255, 255)))
            {
                g.FillPath(trackFill, trackPath);
                g.DrawPath(trackPen, trackPath);
            }

            using var font = Services.ZenithFontManager.Create(8.8f);
            using var bold = Services.ZenithFontManager.Create(8.8f, FontStyle.Bold);
            using var format = GeniusDraw.Left(true);
            // EllipsisPath shortens a long root path in the middle and keeps the last folder name
            // readable.
            format.Trimming = StringTrimming.EllipsisPath;
            format.FormatFlags |= StringFormatFlags.NoWrap;
            using StringFormat cFormat = GeniusDraw.Center();

            // --- 左端：上一级 ↑ ---
            bool canUp = _portal.CanGoUp;
            // The back button is 24×22 px, inset 3 px from the left and 2 px from the top of the
            // track. It only gets a hover fill when there is a parent to go to.
            _btnPortalBackRect = new Rectangle(track.X + 3, track.Y + 2, 24, 22);
            if (canUp && _btnPortalBackRect.Contains(_lastHoverPoint))
            {
                using (GraphicsPath hp = ZenithGlassRenderer.CreateRoundedPath(_btnPortalBackRect, 8))
                using (Brush hb = new SolidBrush(Color.FromArgb(46, 255, 255, 255)))
                    g.FillPath(hb, hp);
            }
            // 根没有上一级了：◀ 灰掉，换成文件夹线条告诉人「你就在这里」
            GeniusIcons.Draw(g, canUp ? "chevron-left" : "folder",
                canUp ? new RectangleF(_btnPortalBackRect.X + 9, _btnPortalBackRect.Y + 6, 6, 10)
                      : new RectangleF(_btnPortalBackRect.X + 6, _btnPortalBackRect.Y + 5, 12, 12),
                Color.FromArgb(canUp ? 240 : 170, 255, 255, 255), 1.7f);

            // --- 右端：系统资源管理器打开 ---
            _btnPortalExplorerRect = new Rectangle(track.Right - 3 - 24, track.Y + 2, 24, 22);
            // Hovering the Explorer button adds a fill and raises the icon alpha from 200 to 255.
            bool eHot = _btnPortalExplorerRect.Contains(_lastHoverPoint);
            if (eHot)
            {
                using GraphicsPath hp = ZenithGlassRenderer.CreateRoundedPath(_btnPortalExplorerRect, 8);
                using Brush hb = new SolidBrush(Color.FromArgb(46, 255, 255, 255));
                g.FillPath(hb, hp);
            }
            GeniusIcons.Draw(g, "folder-link", new RectangleF(_btnPortalExplorerRect.X + 6, _btnPortalExplorerRect.Y + 5, 12, 12),
                Color.FromArgb(eHot ? 255 : 200, 255, 255, 255), 1.6f);

            // --- 排序胶囊（在系统资源管理器按钮左侧）---
            string sortLabel = _portal.SortKey switch
            {
                "time_desc" => "最新",
                "time_asc" => "最早",
                "size_desc" => "最大",
                "size_asc" => "最小",
                "type" => "类型",
                _ => "名称"
            };
            // The capsule is the text width plus 22 px: 6 px of left padding, a text box of sortW
            // − 16, and the chevron in the last 13 px. For text 24 px wide, sortW is 46, the text
            // box is 30 px wide and the chevron sits at Right − 13.
            int sortW = (int)g.MeasureString(sortLabel, font).Width + 22;
            _btnPortalSortRect = new Rectangle(_btnPortalExplorerRect.X - 4 - sortW, track.Y + 3, sortW, 20);
            bool sortHot = _btnPortalSortRect.Contains(_lastHoverPoint);
            using (GraphicsPath sp = ZenithGlassRenderer.CreateCapsulePath(_btnPortalSortRect))
            using (Brush sortFill = new SolidBrush(Color.FromArgb(sortHot ? 70 : 40, 255, 255, 255)))
                g.FillPath(sortFill, sp);
            using (Brush sortText = new SolidBrush(Color.FromArgb(235, 255, 255, 255)))
                g.DrawString(sortLabel, font, sortText, new Rectangle(_btnPortalSortRect.X + 6, _btnPortalSortRect.Y, sortW - 16, _btnPortalSortRect.Height), cFormat);
            GeniusIcons.Draw(g, "chevron-down", new RectangleF(_btnPortalSortRect.Right - 13, _btnPortalSortRect.Y + 8, 7, 5),
                Color.FromArgb(220, 255, 255, 255), 1.4f);
            // pathR is the right edge available to the breadcrumbs, 6 px left of the sort capsule.
            // It moves further left if the item count is drawn.
            int pathR = _btnPortalSortRect.X - 6;

            // 条目数挨着排序按钮（磁贴够宽时才显示）
            if (_portal.IsAvailable && !_portal.AccessDenied && Config.Width >= 280)
            {
                int shown = _portal.GetItems().Count;
                // "Reading" only shows while loading with nothing listed yet. A partial listing
                // shows its count even while loading continues.
                string countText = _portal.IsLoading && shown == 0 ? "读取中" : $"{shown} 项";
                int cw = (int)g.MeasureString(countText, font).Width + 4;
                using (Brush ct = new SolidBrush(Color.FromArgb(170, 255, 255, 255)))
                    g.DrawString(countText, font, ct, new Rectangle(pathR - cw, track.Y, cw, track.Height), cFormat);
                // The count takes its measured width plus a 4 px gap away from the breadcrumb
                // space.
                pathR -= cw + 4;
            }

            int pathX = _btnPortalBackRect.Right + 4;
            int pathW = pathR - pathX;
            // With less than 30 px left there is no room for any path, so the toolbar stops here.
            if (pathW < 30) return;

            // At the root the whole root path is drawn as one trimmed string. No breadcrumb
            // segments are drawn and none can be clicked.
            if (_portal.IsAtRoot)
            {
                using Brush pb = new SolidBrush(Color.FromArgb(200, 255, 255, 255));
                g.DrawString(_portal.RootPath, font, pb, new Rectangle(pathX + 2, track.Y, pathW - 2, track.Height), format);
                return;
            }

            // --- 面包屑 ---
            List<BreadcrumbSegment> crumbs = _portal.GetBreadcrumbs();
            // Each segment is its text width plus 16 px of capsule padding. These widths feed both
            // the collapse test and the drawing loop.
            List<int> widths = crumbs.Select(c => (int)g.MeasureString(c.Title, font).Width + 16).ToList();
            // 放不下就把前面几段折叠进「…」，点「…」回到被折叠的最后一级
            int collapseUpTo = 0; // crumbs[0..collapseUpTo-1] 折叠进「…」
            while (collapseUpTo < crumbs.Count - 1 && Total(collapseUpTo) > pathW) collapseUpTo++;
            // The loop above counts how many leading segments fold into "…". Example: widths 60,
            // 50 and 40 with pathW 120 give Total(0) = 174, Total(1) = 50+12+40+22 = 124 and
            // Total(2) = 62, so collapseUpTo becomes 2. It never goes past Count − 1, so the
            // current segment is always drawn, even if it alone is too wide.
            int Total(int fromIdx)
            {   // 从 fromIdx 到末尾的总宽（含各段间的分隔符，以及最前面那个「…」）
                int total = 0;
                for (int i = fromIdx; i < crumbs.Count; i++) total += widths[i] + (i < crumbs.Count - 1 ? 12 : 0);
                if (fromIdx > 0) total += 22;
                return total;
            }
            // 面包屑分隔符「›」，画完后把 pathX 往右推一格
            void DrawChevronR()
            {
                using var dim = new SolidBrush(Color.FromArgb(150, 255, 255, 255));
                using StringFormat chevronFormat = GeniusDraw.Center();
                // The separator sits in a 10 px box 2 px right of pathX. Advancing 12 px matches
                // the 12 px per separator counted in Total.
                g.DrawString("›", font, dim, new Rectangle(pathX + 2, track.Y, 10, 26), chevronFormat);
                pathX += 12;
            }
            using var moreBrush = new SolidBrush(Color.FromArgb(205, 255, 255, 255));
            using var curBrush = new SolidBrush(Color.White);
            using StringFormat midFormat = GeniusDraw.Center();
            // Segment text is trimmed with a character ellipsis because the drawing loop may cap a
            // segment's width.
            midFormat.Trimming = StringTrimming.EllipsisCharacter;
            midFormat.FormatFlags |= StringFormatFlags.NoWrap;

            if (collapseUpTo > 0)
            {
                // The "…" capsule is 22 px wide, the same 22 px Total reserves when fromIdx > 0.
                var moreRect = new Rectangle(pathX, track.Y + 3, 22, 20);
                if (moreRect.Contains(_lastHoverPoint))
                {
                    using GraphicsPath mp = ZenithGlassRenderer.CreateCapsulePath(moreRect);
                    using Brush mb = new SolidBrush(Color.FromArgb(46, 255, 255, 255));
                    g.FillPath(mb, mp);
                }
                g.DrawString("…", font, moreBrush,
                    new RectangleF(moreRect.X, moreRect.Y, moreRect.Width, moreRect.Height), midFormat);
                // Clicking "…" leads to the deepest collapsed folder, the one just before the
                // first visible segment.
                _portalBreadcrumbRects.Add((moreRect, crumbs[collapseUpTo - 1].FullPath));
                pathX = moreRect.Right;
                DrawChevronR();
            }

            for (int i = collapseUpTo; i < crumbs.Count; i++)
            {
                BreadcrumbSegment crumb = crumbs[i];
                // 单段放不下时硬顶宽度，否则最后一段会把右边的文字一路挤出胶囊
                int w = Math.Min(widths[i], Math.Max(28, pathR - pathX));
                var r = new Rectangle(pathX, track.Y + 3, w, 20);
                // The current folder is highlighted with the accent color and never gets a hover
                // fill. It is also not added to the hit list, because it is where the user already
                // is.
                bool hot = !crumb.IsCurrent && r.Contains(_lastHoverPoint);
                if (crumb.IsCurrent || hot)
                {
                    using GraphicsPath cp = ZenithGlassRenderer.CreateCapsulePath(r);
                    using Brush cb = new SolidBrush(crumb.IsCurrent
                        ? Color.FromArgb(150, GeniusSkins.AccentColor)
                        : Color.FromArgb(46, 255, 255, 255));
                    g.FillPath(cb, cp);
                }
                g.DrawString(crumb.Title, crumb.IsCurrent ? bold : font,
                    crumb.IsCurrent ? curBrush : moreBrush, r, midFormat);
                if (!crumb.IsCurrent) _portalBreadcrumbRects.Add((r, crumb.FullPath));
                pathX = r.Right;
                if (i < crumbs.Count - 1) DrawChevronR();
                // Once the right edge is reached, the remaining segments are not drawn.
                if (pathX >= pathR) break;
            }
        }

        // ------------------------------------------------------------------ 状态 ---
        /// <summary>
        /// 找不到、没权限、读取中或为空时画状态页并返回 true；正常时返回 false 去画文件列表。
        /// </summary>
        private bool DrawPortalState(Graphics g, Rectangle area, int itemCount)
        {
            _portalStateActionRect = Rectangle.Empty;
            // Both action rectangles are emptied first, so a state with fewer or no buttons, or a
            // false return, leaves nothing clickable behind.
            _portalStateAction2Rect = Rectangle.Empty;
            if (_portal == null) return false;

            string icon;
            string title;
            string detail;
            string? actionText = null;
            string? action2Text = null;
            bool accent = false;

            // Checks run in priority order: missing folder, then access denied, then loading, then
            // empty. A missing folder wins even if the item count is non-zero.
            if (!_portal.IsAvailable)
            {
                icon = "folder";
                title = "找不到这个文件夹";
                // The embedded newline makes this detail two lines: the path, then the hint.
                detail = _portal.RootPath + "\n可能被移动、改了名字，或者 U 盘 / 网络盘没连上";
                actionText = "重新选择";
                action2Text = "再试一次";
                accent = true;
            }
            else if (_portal.AccessDenied)
            {
                icon = "lock";
                title = "没有权限打开这个文件夹";
                detail = _portal.CurrentPath;
                actionText = "换一个文件夹";
                accent = true;
            }
            else if (itemCount == 0 && _portal.IsLoading)
            {
                icon = "refresh";
                title = "正在读取…";
                detail = "网络上的文件夹，稍等一下";
            }
            else if (itemCount == 0)
            {
                icon = "folder";
                title = "这个文件夹是空的";
                // Trailing backslashes are trimmed so that GetFileName returns the last folder
                // name rather than an empty string.
                string dirName = System.IO.Path.GetFileName(_portal.CurrentPath.TrimEnd('\\'));
                detail = "把文件拖进来，就会放进「" + dirName + "」";
            }
            else
            {
                return false;
            }

            int dlines = detail.Contains('\n') ? 2 : 1;
            // 82 covers icon, title and gaps, 18 is added per detail line, and 42 is added when
            // there is a button row. The block is centred and shifted up by 10, but
            // never starts less than 8 px from the top.
            int blockH = 82 + dlines * 18 + (actionText != null ? 42 : 0);
            // With one detail line and a button row, blockH is 82 + 18 + 42 = 142. In a 300 px
            // area, top is Y + (158/2 − 10) = Y + 69. In a 100 px area the result is negative, so
            // the 8 px minimum applies.
            int top = area.Y + Math.Max(8, (area.Height - blockH) / 2 - 10);

            // 图标：柔和的发光底 + 线条图标
            var sr = new Rectangle(area.X + (area.Width - 48) / 2, top, 48, 48);
            // The missing and denied states use an amber glow. The other states use the skin's
            // accent color.
            Color sc = accent ? Color.FromArgb(251, 191, 36) : GeniusSkins.AccentColor;
            using (var sb = new SolidBrush(Color.FromArgb(46, sc)))
                g.FillEllipse(sb, Rectangle.Inflate(sr, 6, 6));
            using (var ib = new LinearGradientBrush(
                new Rectangle(sr.X - 1, sr.Y - 1, sr.Width + 2, sr.Height + 2),
                Color.FromArgb(120, 255, 255, 255), Color.FromArgb(36, 255, 255, 255), 90f))
                g.FillEllipse(ib, sr);
            using (var ip = new Pen(Color.FromArgb(120, 255, 255, 255)))
                g.DrawEllipse(ip, sr);
            // The 20 px icon is offset 14 px on each side, which centres it in the 48 px circle.
            GeniusIcons.Draw(g, icon, new RectangleF(sr.X + 14, sr.Y + 14, 20, 20), Color.White, 1.8f);

            using var titleFont = Services.ZenithFontManager.Create(10.5f, FontStyle.Bold);
            using var detailFont = Services.ZenithFontManager.Create(8.6f);
            using StringFormat cFormat = GeniusDraw.Center();
            cFormat.Trimming = StringTrimming.EllipsisPath;
            using var white = new SolidBrush(Color.White);
            using var dim = new SolidBrush(Color.FromArgb(190, 255, 255, 255));

            g.DrawString(title, titleFont, white,
                new Rectangle(area.X + 12, sr.Bottom + 12, area.Width - 24, 22), cFormat);

            string[] dlinesArr = detail.Split('\n');
            // At most two detail lines are drawn, matching the dlines count used for blockH, even
            // if the detail holds more newlines.
            for (int i = 0; i < dlinesArr.Length && i < 2; i++)
                g.DrawString(dlinesArr[i], detailFont, dim,
                    new Rectangle(area.X + 16, sr.Bottom + 36 + i * 18, area.Width - 32, 18), cFormat);

            if (actionText != null)
            {
                using var actionFont = Services.ZenithFontManager.Create(8.8f, FontStyle.Bold);
                // The button row starts 14 px below the last detail line.
                int actionY = sr.Bottom + 36 + dlines * 18 + 14;
                int w1 = (int)g.MeasureString(actionText, actionFont).Width + 26;
                int w2 = action2Text != null ? (int)g.MeasureString(action2Text, actionFont).Width + 26 : 0;
                int total = w1 + (action2Text != null ? 8 + w2 : 0);
                // Both buttons are centred as one group with an 8 px gap. Example: widths 80 and
                // 70 give a total of 158, so in a 300 px area the first button starts at X + 71.
                int ax = area.X + (area.Width - total) / 2;
                _portalStateActionRect = new Rectangle(ax, actionY, w1, 26);
                DrawPortalPill(g, _portalStateActionRect, actionText, primary: true, actionFont);
                if (action2Text != null)
                {
                    _portalStateAction2Rect = new Rectangle(ax + w1 + 8, actionY, w2, 26);
                    DrawPortalPill(g, _portalStateAction2Rect, action2Text, primary: false, actionFont);
                }
            }
            // True tells the caller that a state page was drawn in place of the file list.
            return true;
        }

        private void DrawPortalPill(Graphics g, Rectangle r, string text, bool primary, Font font)
        {
            // Hover is judged against the last hover point, the same way as the toolbar buttons.
            bool hot = r.Contains(_lastHoverPoint);
            Color accent = GeniusSkins.AccentColor;
            using GraphicsPath p = ZenithGlassRenderer.CreateCapsulePath(r);
            if (primary)
            {
                // The primary pill blends from the accent (lightened 10%, or 25% on hover) down to
                // the strong accent, top to bottom.
                using var fill = new LinearGradientBrush(
                    new Rectangle(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2),
                    GeniusDraw.Mix(accent, Color.White, hot ? 0.25f : 0.1f),
                    GeniusSkins.AccentStrongColor, 90f);
                g.FillPath(fill, p);
            }
            else
            {
                // The secondary pill is translucent white with an outline. Both get brighter on
                // hover.
                using var fill = new SolidBrush(Color.FromArgb(hot ? 64 : 34, 255, 255, 255));
                g.FillPath(fill, p);
                using var edge = new Pen(Color.FromArgb(hot ? 150 : 80, 255, 255, 255));
                g.DrawPath(edge, p);
            }
            using StringFormat format = GeniusDraw.Center();
            g.DrawString(text, font, Brushes.White, (RectangleF)r, format);
        }

        // ------------------------------------------------------------------ 改映射目标 ---
        public void PromptChangeFolderPortal()
        {
            // Only folder-portal tiles have a root to change.
            if (Config.Type != TileType.FolderPortal) return;
            // The current path is copied into a local before the thread starts, so the dialog only
            // reads this snapshot.
            string? initial = Config.FolderPath;
            // 对话框放到独立的 STA 线程里弹，不在菜单回调线程上嵌套消息泵；
            // 选好的路径通过窗口消息交回 UI 线程处理。
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    using var dialog = new FolderBrowserDialog
                    {
                        Description = "选择要映射到桌面的文件夹",
                        UseDescriptionForTitle = true,
                        ShowNewFolderButton = true
                    };
                    // The dialog opens at the current root only if that folder still exists.
                    if (!string.IsNullOrEmpty(initial) && System.IO.Directory.Exists(initial))
                        dialog.SelectedPath = initial;
                    if (dialog.ShowDialog() != DialogResult.OK) return;
                    string? picked = dialog.SelectedPath;
                    // The folder is checked again after the dialog closes, so an empty or vanished
                    // selection is dropped quietly.
                    if (string.IsNullOrWhiteSpace(picked) || !System.IO.Directory.Exists(picked)) return;
                    // The path is published atomically for the UI side to take. A second pick made
                    // before the first is applied replaces it.
                    System.Threading.Interlocked.Exchange(ref _pendingPortalRoot, picked);
                    nint h = Hwnd;
                    // With no window handle no message is posted, and the path stays pending in
                    // the field.
                    if (h != IntPtr.Zero)
                        Native.Win32.PostMessage(h, WM_PORTAL_ROOT_PICKED, IntPtr.Zero, IntPtr.Zero);
                }
                catch (Exception) { }
            });
            // Windows common dialogs need an STA thread.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            // Being a background thread, an open dialog does not keep the process alive.
            thread.IsBackground = true;
            thread.Start();
        }

        private void ApplyPendingPortalRoot()
        {
            // Taking the path and clearing it in one atomic step means repeated messages apply a
            // single pick only once.
            string? picked = System.Threading.Interlocked.Exchange(ref _pendingPortalRoot, null);
            if (string.IsNullOrEmpty(picked) || _portal == null) return;
            // 没自己改过名字的话，标题跟着新根走（与创建时的默认规则一致）
            string oldLeaf = System.IO.Path.GetFileName((Config.FolderPath ?? "").TrimEnd('\\', '/'));
            // Example: FolderPath "D:\Work\" with title "work" matches the old leaf "Work"
            // case-insensitively, so picking "E:\Photos" sets the title to "Photos". A custom
            // title that matches none of these conditions is kept.
            bool followsRoot = string.IsNullOrWhiteSpace(Config.Title)
                || string.Equals(Config.Title, oldLeaf, StringComparison.OrdinalIgnoreCase)
                || Config.Title is "文件夹门户" or "新建映射文件夹" or "文件夹映射";
            Config.FolderPath = picked;
            if (followsRoot)
            {
                string leaf = System.IO.Path.GetFileName(picked.TrimEnd('\\', '/'));
                // If the new path has no leaf name, the full path becomes the title.
                Config.Title = string.IsNullOrEmpty(leaf) ? picked : leaf;
            }
            _portal.ChangeRoot(picked);
            // Scroll position, selection and the range anchor all refer to the old listing, so
            // they are reset before the next paint.
            _portalScrollOffset = 0;
            _portalSelectedIndices.Clear();
            _portalAnchorIndex = -1;
            // The changed FolderPath and Title are reported through the state-changed callback
            // before repainting.
            _onStateChanged();
            Render();
        }

        // ------------------------------------------------------------------ 拖拽进门户 ---

        /// <summary>
        /// 把拖进来的文件/文件夹放进映射目录。
        ///   按住 Ctrl  → 复制到目录里
        ///   按住 Shift、来自桌面或与目录同一个卷 → 移到目录里（来源允许移动时）
        ///   其余情况 → 复制
        /// 有桌面上的文件被移走时返回 true（由调用方刷新桌面图标）。
        /// </summary>
        private bool HandlePortalDrop(IEnumerable<string> files)
        {
            if (_portal == null) return false;
            // 键状态优先取投放事件记下的那一份（0x4 = MK_SHIFT，0x8 = MK_CONTROL），
            // 再用 GetAsyncKeyState 查当下是否按着 Shift / Ctrl。
            bool move = ((_lastDropKeyState & 0x4) != 0
                         || (Native.Win32.GetAsyncKeyState(0x10) & 0x8000) != 0);
            // A flag held during the drop or a key held now both count. Ctrl (copy) later
            // overrides Shift (move).
            bool copy = ((_lastDropKeyState & 0x8) != 0
                         || (Native.Win32.GetAsyncKeyState(0x11) & 0x8000) != 0);
            // 来源没说明允许的效果，或者允许 DROPEFFECT_MOVE（0x2）时才可以移动
            bool allowsMove = _lastDropAllowed == 0 || (_lastDropAllowed & 0x2) != 0;
            // The stored drop flags are cleared at once, so a later drop cannot inherit them.
            _lastDropKeyState = 0;
            _lastDropAllowed = 0;
            // Files go into the folder currently being browsed, which may be below the root.
            string destination = _portal.CurrentPath;
            if (!_portal.IsAvailable || !System.IO.Directory.Exists(destination))
            {
                GeniusNoticeToast.Show("folder", "放不进去", "映射的文件夹现在找不到了", null, 5000,
                    Color.FromArgb(251, 191, 36), "portal_drop");
                return false;
            }

            // 同一路径在 3 秒内只处理一次：同一次拖放可能经由多个入口重复送达
            long now = Environment.TickCount64;
            // Entries older than 3 s are purged before checking, so the same path can be dropped
            // again after that window.
            foreach (string stale in _recentPortalDrops.Where(kv => now - kv.Value > 3000).Select(kv => kv.Key).ToList())
                _recentPortalDrops.Remove(stale);
            bool iconTouched = false;
            var failures = new List<(string Name, string Reason)>();
            int done = 0;
            string destinationVolume = System.IO.Path.GetPathRoot(destination) ?? "";
            foreach (string file in files)
            {
                if (string.IsNullOrWhiteSpace(file)) continue;
                string source;
                // Paths are normalised without trailing separators so that duplicate and
                // containment checks compare like with like. Paths that cannot be normalised are
                // skipped without a failure entry.
                try { source = System.IO.Path.GetFullPath(file).TrimEnd('\\', '/'); }
                catch { continue; }
                if (_recentPortalDrops.ContainsKey(source)) continue;
                // A source is marked as soon as it is seen, even if it is later skipped or fails,
                // so a repeat within 3 s is ignored.
                _recentPortalDrops[source] = now;
                string name = System.IO.Path.GetFileName(source);
                try
                {
                    bool isDir = System.IO.Directory.Exists(source);
                    // A source that no longer exists is skipped silently.
                    if (!isDir && !System.IO.File.Exists(source)) continue;
                    // 本来就在目标目录里的，跳过
                    if (string.Equals(System.IO.Path.GetDirectoryName(source)?.TrimEnd('\\'), destination.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    {
                        // Items already in the destination folder are skipped without counting as
                        // failures.
                        continue;
                    }
                    // 文件夹不能放进它自己或它的子目录里
                    if (isDir && (string.Equals(source, destination.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                                  || destination.StartsWith(source + "\\", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Example: source D:\A and destination D:\A\B match "D:\A\". The added
                        // backslash keeps a sibling such as D:\AB from matching.
                        failures.Add((name, "不能把文件夹放进它自己里面"));
                        continue;
                    }
                    bool sourceOnDesktop = Services.DesktopIconManager.IsDesktopFile(source);
                    bool onSameVolume = string.Equals(System.IO.Path.GetPathRoot(source), destinationVolume, StringComparison.OrdinalIgnoreCase);
                    // Ctrl forces a copy. Otherwise the item is moved when the source allows
                    // moving and Shift is held, or it comes from the desktop, or it is on the same
                    // volume. A file from another drive dropped with no keys and not from the
                    // desktop is copied.
                    bool doMove = allowsMove && !copy && (move || sourceOnDesktop || onSameVolume);
                    // Name clashes in the destination get a numbered name rather than overwriting.
                    string dst = UniqueDestination(destination, name, isDir);
                    if (isDir)
                    {
                        // A folder can only be renamed into place on the same volume. A move
                        // across volumes becomes a copy followed by sending the original to the
                        // Recycle Bin.
                        if (doMove && onSameVolume)
                            System.IO.Directory.Move(source, dst);   // 同卷重命名：瞬移
                        else
                        {
                            CopyDirectoryRecursive(source, dst);     // 跨卷/用户要复制
                            // 移动时复制完再把原文件夹送进回收站，删不掉要留个话
                            if (doMove && !Native.Win32.SendToRecycleBin(source))
                                failures.Add((name, "已复制，但原文件夹没能删除"));
                        }
                    }
                    else if (doMove) System.IO.File.Move(source, dst);
                    else System.IO.File.Copy(source, dst);
                    // An item counts as done even if its original folder could not be recycled.
                    // That case is also listed as a failure.
                    done++;
                    // Only a completed move of a desktop item changes the desktop, so only then is
                    // the caller told to refresh its icons.
                    if (sourceOnDesktop && doMove) { Services.DesktopIconManager.NotifyDesktopChanged(source); iconTouched = true; }
                }
                catch (System.IO.IOException ex) when (ex.HResult is unchecked((int)0x80070020) or unchecked((int)0x80070021))
                {
                    // These are the Win32 sharing-violation and lock-violation codes wrapped as
                    // HRESULTs.
                    failures.Add((name, "文件正在被使用"));
                }
                catch (UnauthorizedAccessException) { failures.Add((name, "没有权限")); }
                catch (Exception ex) { failures.Add((name, ex.Message)); }
            }
            // The listing is refreshed once after all items are handled, whether they succeeded or
            // not.
            _portal.Refresh();
            if (failures.Count > 0)
            {
                // The toast reports only the most common failure reason and names up to two of its
                // items. Example: three "no permission" failures and one "in use" failure give
                // "a、b 等：没有权限".
                var top = failures.GroupBy(f => f.Reason).OrderByDescending(g => g.Count()).First();
                string names = string.Join("、", top.Take(2).Select(f => f.Name));
                if (top.Count() > 2) names += " 等";
                string leading = done > 0 ? $"放进去 {done} 个，{failures.Count} 个没成功" : $"{failures.Count} 个没放进去";
                GeniusNoticeToast.Show("folder", leading, names + "：" + top.Key, null, 6000,
                    Color.FromArgb(251, 191, 36), "portal_drop");
            }
            // True means a desktop file was moved away.
            return iconTouched;
        }

        private static string UniqueDestination(string dir, string name, bool isDir)
        {
            string dst = System.IO.Path.Combine(dir, name);
            // The plain name is used whenever no file or folder already has it.
            if (!System.IO.File.Exists(dst) && !System.IO.Directory.Exists(dst)) return dst;
            // Folder names are not split at a dot, so a folder "v1.2" becomes "v1.2 (2)".
            string stem = isDir ? name : System.IO.Path.GetFileNameWithoutExtension(name);
            string ext = isDir ? "" : System.IO.Path.GetExtension(name);
            // Numbered names run from "name (2).ext" up to "name (999).ext". The first free one is
            // used.
            for (int i = 2; i < 1000; i++)
            {
                string candidate = System.IO.Path.Combine(dir, $"{stem} ({i}){ext}");
                if (!System.IO.File.Exists(candidate) && !System.IO.Directory.Exists(candidate)) return candidate;
            }
            // After 999 taken names, a time-of-day suffix is used without checking whether it is
            // free.
            return System.IO.Path.Combine(dir, $"{stem} ({DateTime.Now:HHmmss}){ext}");
        }

        internal static void CopyDirectoryRecursiveSafe(string sourceDir, string destinationDir)
            => CopyDirectoryRecursive(sourceDir, destinationDir);

        private static void CopyDirectoryRecursive(string sourceDir, string destinationDir)
        {
            var dir = new System.IO.DirectoryInfo(sourceDir);
            // A source folder that does not exist produces no copy and no error.
            if (!dir.Exists) return;
            // 防止自己复制到自己（内部可能出现无限递归）
            string srcNorm = dir.FullName.TrimEnd('\\');
            string dstNorm = System.IO.Path.GetFullPath(destinationDir).TrimEnd('\\');
            // Copying into the folder itself or any folder below it would keep finding new content
            // to copy, so it is refused with an IOException.
            if (dstNorm.Equals(srcNorm, StringComparison.OrdinalIgnoreCase) ||
                dstNorm.StartsWith(srcNorm + "\\", StringComparison.OrdinalIgnoreCase))
            {
                throw new System.IO.IOException("不能把文件夹复制到它自己里面");
            }
            // The normalised destination is passed down, and the recursion starts at depth 0.
            CopyDirectoryCore(dir, dstNorm, 0);
        }

        private static void CopyDirectoryCore(System.IO.DirectoryInfo src, string dst, int depth)
        {
            // 深度上限：超过 64 层就不再往下复制
            if (depth > 64) throw new System.IO.IOException("文件夹层级太深");
            // CreateDirectory does nothing if the folder already exists, so copying into an
            // existing folder merges into it.
            System.IO.Directory.CreateDirectory(dst);
            foreach (var file in src.GetFiles())
            {
                string target = System.IO.Path.Combine(dst, file.Name);
                // Inside a folder that already exists, a clashing file name gets a numbered name
                // instead of replacing the file.
                if (System.IO.File.Exists(target))
                    target = UniqueDestination(dst, file.Name, false);
                // Overwrite is off, so a file that appears between the check and the copy causes
                // an exception rather than being replaced. An exception anywhere leaves the files
                // already copied in place.
                file.CopyTo(target, false);
            }
            foreach (var sub in src.GetDirectories())
            {
                // 跳过连接点（符号链接/目录连接）
                if ((sub.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) continue;
                // Reparse-point folders are skipped, so links and junctions are never followed.
                // Each level adds 1 to depth, and a folder more than 64 levels below the source
                // throws.
                CopyDirectoryCore(sub, System.IO.Path.Combine(dst, sub.Name), depth + 1);
            }
        }
    }
}
