/*
 * Drives the home panel of a tile window: it draws the clock, date, avatar, tidy button and tool
 * row, and handles the clicks, right-clicks and wheel events on that panel. RenderGeniusHomeV3
 * clears the hit-test lists and refills them with (rectangle, action string) pairs as it draws.
 * HandleGeniusHomeAction, HandleGeniusHomeRightClick and HandleGeniusHomeWheel later match the
 * pointer against those rectangles, so a click only reaches what the latest render drew. Action
 * strings carry their arguments after colons, such as "g_tool:files", "g_quick:2" or
 * "g_item:<boxId>:<index>". The palette comes from BreatheColors, chosen by the current skin's
 * dark flag and accent setting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI
{
    public partial class TileWindow : IDisposable
    {
        /// <summary>
        /// Opens a new event editor of the given type; when the editor hands back an item, it is
        /// appended to this window's Config.Items, the state-changed callback runs, and the window
        /// re-renders.
        /// </summary>
        private void OpenGeniusEventEditor(VelteRix.Prototype.Storage.TodoItemType type) { new PrireNorEventEditorWindow(null, item => { Config.Items.Add(item); _onStateChanged(); Render(); }, null, type).Show(); }

        /// <summary>
        /// Dispatches one action string taken from a hit rectangle; bounds is that rectangle in
        /// logical coordinates and anchors any popup menu. Each branch returns as soon as it
        /// handles the action, and any exception from a branch is caught and dropped, so a failing
        /// action does not leave this handler.
        /// </summary>
        private void HandleGeniusHomeAction(string action, System.Drawing.Rectangle bounds)
        {
            var ws = WorkspaceManager.Current;
            try
            {
                if (action == "g_todo_chip") { Config.ActiveTodoTag = "全部"; _todoScrollOffset = 0; _onStateChanged(); Render(); return; }
                if (action == "g_pet_toggle") { GeniusPetManager.TogglePetFromHome(); Render(); return; }
                // The pet menu opens 150 logical units left of the button's left edge and 6 below
                // its bottom, converted to screen coordinates.
                if (action == "g_pet_menu") { var p = LogicalToScreen(bounds.X - 150, bounds.Bottom + 6); VelteRix.Prototype.UI.GeniusMenuWindow.ShowAt("天天", GeniusPetManager.BuildPetControlMenu(), p.X, p.Y); return; }
                if (action == "g_add_todo") { VelteRix.Prototype.UI.Notes.NoteWindows.OpenNew(); return; }
                if (action == "g_new_group") { VelteRix.Prototype.UI.GeniusMenus.PromptCreateBox(); return; }
                // Paging wraps in both directions: with 3 pages, prev from page 0 gives (0 - 1 +
                // 3) % 3 = 2. With a page count of 0 the divisor becomes 1, so the page is forced
                // to 0 and the modulo never divides by zero.
                if (action == "g_group_prev" || action == "g_group_next") { int step = action == "g_group_next" ? 1 : -1; _geniusGroupPage = (_geniusGroupPage + step + _geniusGroupPageCount) % Math.Max(1, _geniusGroupPageCount); Render(); return; }
                // The text after "g_tool:" (7 characters) is the tool key given to
                // HandleGeniusTool.
                if (action.StartsWith("g_tool:", StringComparison.Ordinal)) { HandleGeniusTool(action.Substring(7), bounds); return; }
                // Quick slots are 1-based: "g_quick:2" runs slotItems[1]. An empty or out-of-range
                // slot opens the quick actions center, and a non-numeric suffix does nothing.
                if (action.StartsWith("g_quick:", StringComparison.Ordinal)) { if (!int.TryParse(action.Substring(8), out int slotIndex)) return; var slotItems = VelteRix.Prototype.Services.PrireNorHotKeyManager.GetQuickDirectItems(); var key = slotIndex >= 1 && slotIndex <= slotItems.Count ? slotItems[slotIndex - 1] : null; if (key != null) VelteRix.Prototype.Services.PrireNorHotKeyManager.ExecuteQuickKey(key); else ws?.OpenQuickActionsCenter(); return; }
                // "g_item:<boxId>:<index>" launches the file at that index in the matching box,
                // only when the box exists and the index is inside its item list.
                if (action.StartsWith("g_item:", StringComparison.Ordinal)) { var parts = action.Split(':'); if (parts.Length >= 3 && int.TryParse(parts[2], out int idx)) { var box = ws?.Tiles.FirstOrDefault(t => t.Config.Id == parts[1]); if (box != null && idx >= 0 && idx < box.Config.Items.Count) VelteRix.Prototype.Services.DesktopIconManager.LaunchPathAsync(box.Config.Items[idx].FilePath); } return; }
                if (action.StartsWith("g_open_box:", StringComparison.Ordinal)) { var box = ws?.Tiles.FirstOrDefault(t => t.Config.Id == action.Substring(11)); if (box != null) VelteRix.Prototype.UI.GeniusMenus.BringTileToFront(box); return; }
                // The group menu opens at the button's lower-right corner, 4 units in from the
                // right and 2 below.
                if (action.StartsWith("g_group_menu:", StringComparison.Ordinal)) { var box = ws?.Tiles.FirstOrDefault(t => t.Config.Id == action.Substring(13)); if (box != null) { var p = LogicalToScreen(bounds.Right - 4, bounds.Bottom + 2); ShowGeniusGroupMenu(box, p.X, p.Y); } return; }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs a header tool by key. Menus open 4 logical units under the tool's bounds, and a key
        /// with no case does nothing.
        /// </summary>
        private void HandleGeniusTool(string key, System.Drawing.Rectangle bounds)
        {
            var ws = WorkspaceManager.Current;
            var anchor = LogicalToScreen(bounds.X, bounds.Bottom + 4);
            int x = anchor.X;
            int y = anchor.Y;
            switch (key)
            {
                case "tidy":
                    ws?.ExecuteJanitorQuickTidy(true);
                    // After the tidy call, every tile in the workspace is re-rendered, not only
                    // this window.
                    if (ws != null) foreach (var t in ws.Tiles) t.Render();
                    break;
                case "new_box":
                    var boxMenu = new List<VelteRix.Prototype.UI.GeniusMenuItem>
                    {
                        new VelteRix.Prototype.UI.GeniusMenuItem("新建图标收纳盒", "box", VelteRix.Prototype.UI.GeniusMenus.PromptCreateBox),
                        new VelteRix.Prototype.UI.GeniusMenuItem("新建映射文件夹", "folder-link", () => VelteRix.Prototype.WorkspaceManager.Current?.CreateNewTile(VelteRix.Prototype.Storage.TileType.FolderPortal))
                    };
                    VelteRix.Prototype.UI.GeniusMenuWindow.ShowAt(null, boxMenu, x, y);
                    break;
                case "search": ws?.ToggleQuickRunner(); break;
                case "quick": ws?.OpenQuickActionsCenter(); break;
                case "files":
                    VelteRix.Prototype.UI.GeniusMenuWindow.ShowAt(null, new List<VelteRix.Prototype.UI.GeniusMenuItem>
                    {
                        new VelteRix.Prototype.UI.GeniusMenuItem("空间管家（C 盘体检）", "sparkle", () => VelteRix.Prototype.WorkspaceManager.Current?.OpenFileManager(true)),
                        new VelteRix.Prototype.UI.GeniusMenuItem("天才猫文件", "folder", () => VelteRix.Prototype.UI.Files.FileManager.Open(VelteRix.Prototype.Services.Files.NestOpenPlaces.Resolve(VelteRix.Prototype.Storage.ConfigurationService.CurrentConfig!)))
                    }, x, y);
                    break;
                case "settings": ws?.OpenSettingsCenter(1); break;
            }
        }

        /// <summary>
        /// Builds and shows the context menu for one box tile at the given screen point. Every
        /// action targets the box passed in, not this window.
        /// </summary>
        private void ShowGeniusGroupMenu(TileWindow box, int screenX, int screenY)
        {
            var target = box;
            var items = new List<VelteRix.Prototype.UI.GeniusMenuItem>
            {
                new VelteRix.Prototype.UI.GeniusMenuItem("打开收纳盒", "box", () => VelteRix.Prototype.UI.GeniusMenus.BringTileToFront(target)),
                new VelteRix.Prototype.UI.GeniusMenuItem("添加文件…", "plus", () => target.ImportDesktopFile()),
                new VelteRix.Prototype.UI.GeniusMenuItem("重命名…", "edit", () => target.PromptRename()),
                new VelteRix.Prototype.UI.GeniusMenuItem("分类标签栏", "list", () => { target.Config.ShowCategoryBar = !target.Config.ShowCategoryBar; target._onStateChanged(); target.Render(); }) { Checked = target.Config.ShowCategoryBar },
                new VelteRix.Prototype.UI.GeniusMenuItem("更多设置…", "gear", () => { VelteRix.Prototype.Native.Win32.POINT pt; VelteRix.Prototype.Native.Win32.GetCursorPos(out pt); target.ShowMoreMenu(pt.x, pt.y); }),
                VelteRix.Prototype.UI.GeniusMenuItem.Separator(),
                new VelteRix.Prototype.UI.GeniusMenuItem("解散并放回桌面…", "restore", () =>
                {
                    // Dissolving asks for Yes/No confirmation first; only Yes deletes the tile.
                    if (System.Windows.Forms.MessageBox.Show("解散「" + VelteRix.Prototype.UI.GeniusMenus.CleanTitle(target.Config.Title) + "」后，里面的文件会全部放回桌面。确定吗？", "天才猫桌面", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    {
                        WorkspaceManager.Current?.DeleteTile(target);
                        // This redraw is for the home window itself, so the deleted box disappears
                        // from its group list.
                        Render();
                    }
                }) { Danger = true }
            };
            VelteRix.Prototype.UI.GeniusMenuWindow.ShowAt(VelteRix.Prototype.UI.GeniusMenus.CleanTitle(target.Config.Title), items, screenX, screenY);
        }

        private void HandleGeniusHomeRightClick(System.Drawing.Point client, System.Drawing.Point screen)
        {
            // The pet avatar is checked first, so its own menu wins over any other rectangle at
            // the same point.
            if (client.Y >= GeniusHeaderZone && IsTodoHome && _todoHomeActionRects.Any(r => r.Action == "g_pet_toggle" && r.Bounds.Contains(client)))
            {
                VelteRix.Prototype.UI.GeniusMenuWindow.ShowAt("天天", GeniusPetManager.BuildPetControlMenu(), screen.X, screen.Y);
                return;
            }
            // The loop runs over a copy of the hit list, because the menus it opens can trigger a
            // render that clears and refills the list.
            if (client.Y >= GeniusHeaderZone && IsTodoHome)
                foreach (var hit in _todoHomeActionRects.ToList())
                {
                    // Only the first rectangle that contains the point is examined; the break at
                    // the end stops the loop even when that hit has no menu of its own.
                    if (!hit.Bounds.Contains(client))
                        continue;
                    // Box-related actions all carry a box id: after the prefix for open and
                    // group-menu actions, and as the second colon-separated field for item
                    // actions.
                    string boxId = null;
                    if (hit.Action.StartsWith("g_open_box:", StringComparison.Ordinal))
                        boxId = hit.Action.Substring("g_open_box:".Length);
                    else if (hit.Action.StartsWith("g_group_menu:", StringComparison.Ordinal))
                        boxId = hit.Action.Substring("g_group_menu:".Length);
                    else if (hit.Action.StartsWith("g_item:", StringComparison.Ordinal))
                        boxId = hit.Action.Split(':')[1];
                    if (boxId != null)
                    {
                        var box = WorkspaceManager.Current?.Tiles.FirstOrDefault(t => t.Config.Id == boxId);
                        // If no box has that id, the code goes on to the quick-slot check and then
                        // breaks to the desktop menu.
                        if (box != null) { ShowGeniusGroupMenu(box, screen.X, screen.Y); return; }
                    }
                    if (hit.Action.StartsWith("g_quick:", StringComparison.Ordinal) && int.TryParse(hit.Action.Substring(8), out int slotIndex))
                    {
                        // The slot number is copied into a local that the clear-slot lambda
                        // captures, so the menu acts on the slot that was right-clicked.
                        int captured = slotIndex;
                        VelteRix.Prototype.UI.GeniusMenuWindow.ShowAt("快捷直达 " + captured, new List<VelteRix.Prototype.UI.GeniusMenuItem>
                        {
                            new VelteRix.Prototype.UI.GeniusMenuItem("更换 / 设置快捷直达…", "keyboard", () => WorkspaceManager.Current?.OpenQuickActionsCenter()),
                            new VelteRix.Prototype.UI.GeniusMenuItem("清空此槽位", "close", () => { VelteRix.Prototype.Services.PrireNorHotKeyManager.ClearQuickDirectSlot(captured); Render(); }) { Danger = true }
                        }, screen.X, screen.Y);
                        return;
                    }
                    // A hit that matches none of the cases above still ends the search and leads
                    // to the desktop menu.
                    break;
                }
            VelteRix.Prototype.UI.GeniusMenus.ShowDesktopMenu(screen.X, screen.Y);
        }

        /// <summary>
        /// Shows the panel on a named section. "reminders" opens the reminders center and changes
        /// nothing here. "home" and "anniversary" map to their own tags, and any other key maps to
        /// the all tag. The window is then unhidden, expanded, sized, saved, brought forward and
        /// redrawn, in that order.
        /// </summary>
        public void GeniusShowSection(string key)
        {
            if (key == "reminders") { TodoCenterWindow.OpenFromAnywhere(); return; }
            Config.ActiveTodoTag = key == "home" ? "主页" : key == "anniversary" ? "⏳ 倒数纪念" : "全部";
            _todoScrollOffset = 0;
            if (_geniusHidden) Show();
            if (Config.IsCollapsed) ToggleCollapse();
            // The home section uses its own sizing; other sections only grow the window up to at
            // least 360 by 520. For example, 300 by 600 becomes 360 by 600, and a larger window is
            // left alone.
            if (key == "home") EnsureGeniusHomeSize();
            else if (Config.Width < 360 || Config.Height < 520) ResizeGeniusHome(Math.Max(Config.Width, 360), Math.Max(Config.Height, 520));
            _onStateChanged();
            BringWorkspaceToFront();
            Render();
        }

        /// <summary>
        /// Each of these looks up the first item with a matching Id and does nothing if none is
        /// found.
        /// </summary>
        public void GeniusToggleTodo(string itemId) { var it = Config.Items.FirstOrDefault(i => i.Id == itemId); if (it != null) ToggleTodoItemCompleted(it); }
        public void DeleteTodoItemById(string itemId) { var it = Config.Items.FirstOrDefault(i => i.Id == itemId); if (it != null) DeleteTodoItem(it); }
        public void GeniusEditItem(string itemId) { var it = Config.Items.FirstOrDefault(i => i.Id == itemId); if (it != null) PromptEditTodoItem(it); }
        public void GeniusAddAnniversary() => OpenGeniusEventEditor(VelteRix.Prototype.Storage.TodoItemType.Anniversary);

        private bool HandleGeniusHomeWheel(System.Drawing.Point client, int wheelDelta)
        {
            if (!IsGeniusHomePanel || Config.IsCollapsed || !IsTodoHome) return false;
            if (_geniusGroupArea.IsEmpty || !_geniusGroupArea.Contains(client)) return false;
            if (_geniusGroupPageCount <= 1) return true;
            // A positive delta (wheel up) moves one page back and a negative one moves forward,
            // clamped without wrapping: on page 0 a wheel-up stays at 0 and skips the redraw.
            int next = System.Math.Clamp(_geniusGroupPage + (wheelDelta > 0 ? -1 : 1), 0, _geniusGroupPageCount - 1);
            if (next != _geniusGroupPage) { _geniusGroupPage = next; Render(); }
            return true;
        }
        private static bool IsBreatheSkin => GeniusSkins.IsBreathe(GeniusSkins.Current.Key);
        /// <summary>
        /// Height of the header strip in logical units. Right-click hit tests ignore points above
        /// it, and it is 56 for the breathe skin and 44 otherwise.
        /// </summary>
        private static int GeniusHeaderZone => IsBreatheSkin ? 56 : 44;

        /// <summary>
        /// Builds the dark or light palette from the skin's dark flag. The accent is the skin's own
        /// color when an accent hex is set; otherwise it falls back to a warm yellow that differs
        /// slightly between dark and light.
        /// </summary>
        private static TileWindow.BreatheInk BreatheColors()
        {
            bool dark = GeniusSkins.BreatheDark;
            var ink = System.Drawing.Color.FromArgb(29, 29, 31);
            var secAccent = string.IsNullOrWhiteSpace(GeniusSkins.AccentHex)
                ? (dark ? System.Drawing.Color.FromArgb(255, 194, 61) : System.Drawing.Color.FromArgb(245, 176, 30))
                : GeniusSkins.AccentColor;
            return dark
                ? new TileWindow.BreatheInk(true,
                    System.Drawing.Color.FromArgb(242, 255, 255, 255),
                    System.Drawing.Color.FromArgb(158, 235, 235, 245),
                    System.Drawing.Color.FromArgb(85, 255, 255, 255),
                    System.Drawing.Color.FromArgb(18, 255, 255, 255),
                    System.Drawing.Color.FromArgb(33, 255, 255, 255),
                    secAccent, ink,
                    System.Drawing.Color.FromArgb(48, 209, 88),
                    System.Drawing.Color.FromArgb(179, 30, 30, 32))
                : new TileWindow.BreatheInk(false,
                    ink,
                    System.Drawing.Color.FromArgb(158, 60, 60, 67),
                    System.Drawing.Color.FromArgb(89, 29, 29, 31),
                    System.Drawing.Color.FromArgb(11, 0, 0, 0),
                    System.Drawing.Color.FromArgb(20, 0, 0, 0),
                    secAccent, ink,
                    System.Drawing.Color.FromArgb(52, 199, 89),
                    System.Drawing.Color.FromArgb(189, 248, 248, 250));
        }

        /// <summary>
        /// Makes a font sized in pixels rather than points. A 12-point source font is created only
        /// to read its family name and is disposed on return, and the returned font belongs to the
        /// caller.
        /// </summary>
        private static System.Drawing.Font PixelFont(float px, System.Drawing.FontStyle style, bool numeric = false)
        {
            using var src = numeric ? VelteRix.Prototype.Services.ZenithFontManager.CreateNumeric(12f, System.Drawing.FontStyle.Regular) : VelteRix.Prototype.Services.ZenithFontManager.Create(12f, System.Drawing.FontStyle.Regular);
            return new System.Drawing.Font(src.FontFamily.Name, px, style, System.Drawing.GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Each of these helpers returns a new StringFormat that the caller must dispose. Left
        /// alignment trims overflow with an ellipsis; center and right alignment only disable
        /// wrapping.
        /// </summary>
        private static System.Drawing.StringFormat V3Left()
        {
            return new System.Drawing.StringFormat
            {
                Alignment = System.Drawing.StringAlignment.Near,
                LineAlignment = System.Drawing.StringAlignment.Center,
                FormatFlags = System.Drawing.StringFormatFlags.NoWrap,
                Trimming = System.Drawing.StringTrimming.EllipsisCharacter
            };
        }

        private static System.Drawing.StringFormat V3Center()
        {
            return new System.Drawing.StringFormat
            {
                Alignment = System.Drawing.StringAlignment.Center,
                LineAlignment = System.Drawing.StringAlignment.Center,
                FormatFlags = System.Drawing.StringFormatFlags.NoWrap
            };
        }

        private static System.Drawing.StringFormat V3Right()
        {
            return new System.Drawing.StringFormat
            {
                Alignment = System.Drawing.StringAlignment.Far,
                LineAlignment = System.Drawing.StringAlignment.Center,
                FormatFlags = System.Drawing.StringFormatFlags.NoWrap
            };
        }

        /// <summary>
        /// Paints the rounded home panel background at radius 21 and does nothing for rectangles
        /// under 10 pixels wide or tall.
        /// </summary>
        private static void DrawBreatheHomePanel(System.Drawing.Graphics g, System.Drawing.Rectangle r)
        {
            if (r.Width < 10 || r.Height < 10) return;
            var ink = BreatheColors();
            using (var path = ZenithGlassRenderer.CreateRoundedPath(r, 21))
            using (var fill = new System.Drawing.SolidBrush(ink.PanelBase))
                g.FillPath(fill, path);
            // Inner strokes use a rectangle inset by 1 pixel with radius 20, so both outlines stay
            // concentric.
            var inset = System.Drawing.Rectangle.Inflate(r, -1, -1);
            // The dark palette gets one faint white inner line and returns; the light palette gets
            // a faint dark outer line plus a brighter white inner highlight.
            if (ink.Dark)
            {
                using (var dk = new System.Drawing.Pen(System.Drawing.Color.FromArgb(26, 255, 255, 255), 1f))
                using (var p = ZenithGlassRenderer.CreateRoundedPath(inset, 20))
                    g.DrawPath(dk, p);
                return;
            }
            using (var outer = new System.Drawing.Pen(System.Drawing.Color.FromArgb(15, 0, 0, 0), 1f))
            using (var p = ZenithGlassRenderer.CreateRoundedPath(r, 21))
                g.DrawPath(outer, p);
            using (var lit = new System.Drawing.Pen(System.Drawing.Color.FromArgb(166, 255, 255, 255), 1f))
            using (var p = ZenithGlassRenderer.CreateRoundedPath(inset, 20))
                g.DrawPath(lit, p);
        }

        /// <summary>
        /// Draws the header title and its four round buttons.
        /// </summary>
        private void DrawGeniusHomeHeaderV3(System.Drawing.Graphics g, int width, bool interactive)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var ink = BreatheColors();
            // Hover is tested against the whole window rectangle, so the extra buttons appear
            // while the pointer is anywhere over the window.
            bool hoverHeader = interactive && new System.Drawing.Rectangle(0, 0, Config.Width, Config.Height).Contains(_lastHoverPoint);
            // The title stops 8 units before button 3 and is never narrower than 40, even if the
            // buttons leave less room.
            int titleRight = GeniusHeaderButton(3).X - 8;
            using (var ts = new System.Drawing.SolidBrush(ink.TextSecondary))
            using (var sf = V3Left())
                g.DrawString(GeniusHomeTitle, BreatheFonts.Title13, ts, new System.Drawing.Rectangle(21, 21, Math.Max(40, titleRight - 21), 28), sf);
            for (int i = 0; i < 4; i++)
            {
                // Button 1 is always drawn; buttons 0, 2 and 3 are shown only while hovering.
                if (i != 1 && !hoverHeader) continue;
                var b = GeniusHeaderButton(i);
                using (var fill = new System.Drawing.SolidBrush(interactive && b.Contains(_lastHoverPoint) ? ink.FillHover : ink.Fill))
                    g.FillEllipse(fill, b);
                if (i == 3)
                {
                    using (var tb = new System.Drawing.SolidBrush(ink.Text))
                    using (var sfc = V3Center())
                        g.DrawString("?", BreatheFonts.Glyph12, tb, b, sfc);
                    continue;
                }
                // Button 0 shows a close glyph in pet mode and an up chevron otherwise; button 3
                // is drawn as text.
                string key = i == 1 ? "dots-h" : i == 0 ? (GeniusPetManager.IsPetMode ? "close" : "chevron-up") : "plus";
                VelteRix.Prototype.UI.GeniusIcons.Draw(g, key,
                    new System.Drawing.RectangleF(b.X + 7.5f, b.Y + 7.5f, 13, 13), ink.Text, 1.5f);
            }
        }

        /// <summary>
        /// Draws the home body from top to bottom: clock and date, avatar with an optional timer
        /// pill, the tidy button, then the tool row. Each clickable part is added to
        /// _todoHomeActionRects in the same order it is drawn.
        /// </summary>
        private void RenderGeniusHomeV3(System.Drawing.Graphics g, int curH)
        {
            // Clearing every hit list and area first means rectangles from the previous frame
            // cannot be hit, and anything not drawn in this pass gets no hit area.
            _todoHomeActionRects.Clear();
            _workspaceBoxCardRects.Clear();
            _geniusGroupArea = System.Drawing.Rectangle.Empty;
            _todoNavRects.Clear();
            _todoHomeAddTaskRect = System.Drawing.Rectangle.Empty;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            var ink = BreatheColors();
            var now = DateTime.Now;
            bool petMode = GeniusPetManager.IsPetMode;
            var hover = _lastHoverPoint;
            using (var textBrush = new System.Drawing.SolidBrush(ink.Text))
            using (var textSec = new System.Drawing.SolidBrush(ink.TextSecondary))
            using (var secBrush = new System.Drawing.SolidBrush(ink.Seconds))
            {
                // Both clock strings are positioned by subtracting their ascent from 101.6, so the
                // large time and the smaller seconds share one baseline; the seconds start 1 unit
                // after the measured width of the time.
                float clockTop = 101.6f;
                string time = now.ToString("HH:mm");
                float timeW = MeasureCompactText(g, time, BreatheFonts.Clock44);
                float clockX = 19f;
                g.DrawString(time, BreatheFonts.Clock44, textBrush, clockX, clockTop - CompactAscent(BreatheFonts.Clock44), System.Drawing.StringFormat.GenericTypographic);
                g.DrawString(":" + now.ToString("ss"), BreatheFonts.Sec17, secBrush, clockX + timeW + 1f, clockTop - CompactAscent(BreatheFonts.Sec17), System.Drawing.StringFormat.GenericTypographic);
                const int dateTop = 114;
                string dateLine = $"{now:M月d日} {GetChineseWeekday(now)}";
                string lunarShort = GetChineseLunarDateString(now);
                // The lunar text gets its prefix added only when it does not already start with
                // it, and the whole lunar part is skipped when the lunar string is empty.
                if (!string.IsNullOrEmpty(lunarShort))
                    dateLine += " · " + (lunarShort.StartsWith("农历", StringComparison.Ordinal) ? lunarShort : "农历" + lunarShort);
                using (var sf = V3Left())
                    g.DrawString(dateLine, BreatheFonts.Body13, textSec,
                        new System.Drawing.Rectangle(21, dateTop, 246, 18), sf);
                // The avatar is both drawn and registered as the pet toggle; right-click checks
                // this same rectangle to open the pet menu.
                var avatarR = new System.Drawing.Rectangle(275, V3ClockTop, V3TimeBox, V3TimeBox);
                DrawBreatheAvatar(g, avatarR, petMode, avatarR.Contains(hover), ink);
                _todoHomeActionRects.Add((avatarR, "g_pet_toggle"));
                string timerText = petMode ? GeniusPetManager.StatusText() : null;
                if (timerText != null)
                {
                    // Only the text after the first space is kept: a status of "A 12:30" shows
                    // "12:30". A status with no space, or with a space at index 0, is shown whole.
                    int sp = timerText.IndexOf(' ');
                    if (sp > 0) timerText = timerText.Substring(sp + 1);
                }
                if (!string.IsNullOrEmpty(timerText))
                    DrawBreatheTimerPill(g, avatarR, timerText, ink);

                // The tidy button starts 21 units below the 18-unit date line: 114 + 18 + 21 =
                // 153.
                const int tidyTop = dateTop + 18 + 21;
                var tidyRect = new System.Drawing.Rectangle(21, tidyTop, V3Content, 44);
                bool tidyHover = tidyRect.Contains(hover);
                using (var path = ZenithGlassRenderer.CreateRoundedPath(tidyRect, 13))
                {
                    using (var fill = new System.Drawing.SolidBrush(ink.Accent))
                        g.FillPath(fill, path);
                    // On hover, a translucent white layer is painted over the accent fill instead
                    // of switching to another color.
                    if (tidyHover)
                        using (var press = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(26, 255, 255, 255)))
                        {
                            g.FillPath(press, path);
                        }
                }
                VelteRix.Prototype.UI.GeniusIcons.Draw(g, "sparkle",
                    new System.Drawing.RectangleF(tidyRect.X + GPad, tidyRect.Y + 13.5f, 17, 17), ink.OnAccent, 1.6f);
                using (var accentInk = new System.Drawing.SolidBrush(ink.OnAccent))
                using (var accentMuted = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(140, ink.OnAccent.R, ink.OnAccent.G, ink.OnAccent.B)))
                using (var sf = V3Left())
                using (var sfr = V3Right())
                {
                    g.DrawString("一键整理桌面", BreatheFonts.Primary17, accentInk,
                        new System.Drawing.RectangleF(tidyRect.X + GPad + 17 + 8, tidyRect.Y, 150, 44), sf);
                    // The caption is right-aligned in a 90-wide box that ends GPad units before
                    // the button's right edge.
                    g.DrawString("可撤销", BreatheFonts.Caption11, accentMuted,
                        new System.Drawing.RectangleF(tidyRect.Right - GPad - 90, tidyRect.Y, 90, 44), sfr);
                }
                _todoHomeActionRects.Add((tidyRect, "g_tool:tidy"));

                var tools = new[]
                {
                    ("new_box", "新建收纳", "box"),
                    ("files", "文件管理", "folder"),
                    ("quick", "快捷设置", "keyboard"),
                    ("settings", "设置中心", "gear")
                };
                const int toolsLeft = 21;
                int toolsTop = tidyRect.Bottom + 21;
                // The tool row splits V3Content evenly; each tile's x is rounded from i times the
                // width so rounding does not add up. If V3Content were 320, the tiles would be 80
                // wide at x 21, 101, 181 and 261.
                float tileW = (float)V3Content / tools.Length;
                using (var toolSf = V3Center())
                {
                    for (int i = 0; i < tools.Length; i++)
                    {
                        var tile = new System.Drawing.Rectangle(toolsLeft + (int)Math.Round(i * tileW), toolsTop, (int)Math.Round(tileW), 66);
                        bool hovered = tile.Contains(hover);
                        // The 44-square button is centered horizontally in its tile: with an
                        // 80-wide tile it starts 18 units in.
                        var btnR = new System.Drawing.Rectangle(tile.X + (tile.Width - 44) / 2, toolsTop, 44, 44);
                        using (var path = ZenithGlassRenderer.CreateRoundedPath(btnR, 13))
                        using (var fill = new System.Drawing.SolidBrush(hovered ? ink.FillHover : ink.Fill))
                            g.FillPath(fill, path);
                        VelteRix.Prototype.UI.GeniusIcons.Draw(g, tools[i].Item3,
                            new System.Drawing.RectangleF(btnR.X + (btnR.Width - 21) / 2f, btnR.Y + (btnR.Height - 21) / 2f, 21, 21), ink.Text, 1.6f);
                        using (var lb = new System.Drawing.SolidBrush(hovered ? ink.Text : ink.TextSecondary))
                            g.DrawString(tools[i].Item2, BreatheFonts.Caption11, lb,
                                new System.Drawing.RectangleF(tile.X, btnR.Bottom + 8, tile.Width, 14), toolSf);
                        // The hit rectangle is the full 66-tall tile, so clicking the label under
                        // the button also runs the tool.
                        _todoHomeActionRects.Add((tile, "g_tool:" + tools[i].Item1));
                    }
                }
            }
        }
    }
}
