/*
 * Routes clicks on the to-do home view to actions, and loads the icon images that view draws.
 * HandleUnifiedHomeClick walks the action rectangles recorded for the home layout. It takes the
 * first one whose bounds contain the point and whose key it recognizes, then changes the window's
 * paging and section fields, edits to-do items in Config, or calls the current WorkspaceManager
 * and other box tiles. Many handlers finish through RenderAndConsumeHomeClick, which drops the
 * cached dashboard data before redrawing; others call Render directly and keep the cache.
 * GetModernAppIconImage maps an icon key to a PNG under an Assets folder and keeps each loaded
 * image in a shared static cache.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI
{
    public partial class TileWindow : IDisposable
    {
        /// <summary>
        /// Returns true when the click was handled and false when the home mode is off or no
        /// recognized rectangle contains the point. Rectangles are tested in list order. A
        /// rectangle whose key matches no handler is skipped with continue, so a later, overlapping
        /// rectangle can still take the click.
        /// </summary>
        private bool HandleUnifiedHomeClick(Point point)
        {
            // Outside the to-do home mode the method returns false without looking at the
            // rectangles.
            if (!this.IsTodoHome)
            {
                return false;
            }
            // Each entry pairs a hit rectangle with a string action key. Keys are either fixed
            // names or a prefix ending in a colon followed by an argument, such as an item id or a
            // page number.
            foreach (var (rect, actionKey) in this._todoHomeActionRects)
            {
                if (!rect.Contains(point))
                {
                    continue;
                }
                // Cases that return leave at once. Cases that break fall through to the Render
                // call after the switch, which redraws without clearing the cached dashboard data.
                switch (actionKey)
                {
                    case "open_organize_menu":
                        {
                            // The menu opens at the current screen cursor position rather than at
                            // the client point passed in, so no client-to-screen conversion is
                            // done here.
                            Native.Win32.GetCursorPos(out var menuPoint);
                            ModernOrganizeMenuWindow.ShowMenu(menuPoint.x, menuPoint.y);
                            return this.RenderAndConsumeHomeClick();
                        }
                    case "add_reminder":
                        {
                            // Consumes the click without redrawing the home view.
                            this.PromptAddTodoItem();
                            return true;
                        }
                    case "create_new_group":
                        {
                            // If no workspace is current, the null-conditional skips the call, but
                            // the view is still redrawn.
                            WorkspaceManager.Current?.CreateCustomBox(null);
                            return this.RenderAndConsumeHomeClick();
                        }
                    // Both keys rescan the desktop into the essential boxes, then switch the
                    // bottom panel to the 程序 tab at its first page. smart_tidy below does the same
                    // rescan but leaves the bottom tab and page unchanged.
                    case "tidy_type":
                    case "tidy":
                        {
                            WorkspaceManager.Current?.RescanDesktopToEssentialBoxes();
                            this._bottomActiveTab = "程序";
                            this._bottomCollectionPage = 0;
                            return this.RenderAndConsumeHomeClick();
                        }
                    case "smart_tidy":
                        {
                            WorkspaceManager.Current?.RescanDesktopToEssentialBoxes();
                            return this.RenderAndConsumeHomeClick();
                        }
                    case "new_box":
                        {
                            // box is null when no workspace is current or when CreateCustomBox
                            // returns null; paging is still reset and the view redrawn in both
                            // cases.
                            var box = WorkspaceManager.Current?.CreateCustomBox(null);
                            // Custom boxes are icon boxes other than the two ids box_desktop_apps
                            // and box_websites. The same filter is repeated in several handlers
                            // below, and _customBoxPageIndex is a position in this filtered list.
                            var customBoxes = (WorkspaceManager.Current?.Config.Tiles ?? new List<TileConfig>())
                                .Where(t => t.Type == TileType.IconBox && t.Id != "box_desktop_apps" && t.Id != "box_websites")
                                .ToList();
                            // Points the carousel at the last position of the filtered list,
                            // counted after creation. For example, three custom boxes give index
                            // 2, and an empty list gives 0 instead of -1.
                            this._customBoxPageIndex = Math.Max(0, customBoxes.Count - 1);
                            if (box != null)
                            {
                                // The bottom tab is keyed by box title, the same value the
                                // bottom_tab handler matches with FindIndex.
                                this._bottomActiveTab = box.Title;
                            }
                            this._bottomCollectionPage = 0;
                            return this.RenderAndConsumeHomeClick();
                        }
                    case "custom_box_prev":
                        {
                            var customBoxes = (WorkspaceManager.Current?.Config.Tiles ?? new List<TileConfig>())
                                .Where(t => t.Type == TileType.IconBox && t.Id != "box_desktop_apps" && t.Id != "box_websites")
                                .ToList();
                            // With no custom boxes the index is left as it was; otherwise it steps
                            // back and stops at 0.
                            if (customBoxes.Count > 0)
                            {
                                this._customBoxPageIndex = Math.Max(0, this._customBoxPageIndex - 1);
                            }
                            return this.RenderAndConsumeHomeClick();
                        }
                    case "custom_box_next":
                        {
                            var customBoxes = (WorkspaceManager.Current?.Config.Tiles ?? new List<TileConfig>())
                                .Where(t => t.Type == TileType.IconBox && t.Id != "box_desktop_apps" && t.Id != "box_websites")
                                .ToList();
                            if (customBoxes.Count > 0)
                            {
                                // Steps forward but never past the last filtered box: with 4 boxes
                                // and index 3, Min(3, 4) keeps it at 3.
                                this._customBoxPageIndex = Math.Min(customBoxes.Count - 1, this._customBoxPageIndex + 1);
                            }
                            return this.RenderAndConsumeHomeClick();
                        }
                    case "work_tab:0":
                        {
                            // The work card has two pages, each selected directly by its tab key.
                            this._workCardPage = 0;
                            return this.RenderAndConsumeHomeClick();
                        }
                    case "work_tab:1":
                        {
                            this._workCardPage = 1;
                            return this.RenderAndConsumeHomeClick();
                        }
                    case "work_add_reminder":
                        {
                            this.PromptAddTodoItem();
                            return true;
                        }
                    case "work_add_countdown":
                        {
                            // The editor is shown without blocking, so this handler returns at
                            // once. Its callback runs later: it appends the new countdown item to
                            // this window's Config, raises the state-changed callback and redraws.
                            var editor = new PrireNorEventEditorWindow(null, (newItem) =>
                            {
                                this.Config.Items.Add(newItem);
                                this._onStateChanged();
                                this.Render();
                            }, null, TodoItemType.Countdown);
                            editor.Show();
                            return true;
                        }
                    case "bottom_prev":
                        {
                            // Moves the bottom collection back one page, floored at 0.
                            this._bottomCollectionPage = Math.Max(0, this._bottomCollectionPage - 1);
                            return this.RenderAndConsumeHomeClick();
                        }
                    case "bottom_next":
                        {
                            // Moves forward, capped by _bottomCollectionPageCount as last
                            // computed.
                            this._bottomCollectionPage = Math.Min(this._bottomCollectionPageCount - 1, this._bottomCollectionPage + 1);
                            return this.RenderAndConsumeHomeClick();
                        }
                    case "search":
                        {
                            // search, quick and the settings keys open another window through the
                            // workspace; break still redraws this window afterwards.
                            WorkspaceManager.Current?.ToggleQuickRunner();
                            break;
                        }
                    case "quick":
                        {
                            WorkspaceManager.Current?.OpenQuickActionsCenter();
                            break;
                        }
                    case "workspace_settings":
                    case "settings_hotkey":
                    case "settings":
                        {
                            // Every settings alias opens the settings center with the same
                            // argument, 1.
                            WorkspaceManager.Current?.OpenSettingsCenter(1);
                            break;
                        }
                    case "workspace_collapse":
                    case "collapse":
                        {
                            // Returns right after the toggle, without the shared Render call.
                            this.ToggleCollapse();
                            return true;
                        }
                    // Each section key below selects a home workspace section, resets the category
                    // to 全部, goes to page 0 and clears the selected box id. In this method, only a
                    // box: key sets _homeSelectedBoxId from a click.
                    case "all_items":
                        {
                            this._homeWorkspaceSection = "all";
                            this._homeWorkspaceCategory = "全部";
                            this._homeCollectionPage = 0;
                            this._homeSelectedBoxId = "";
                            break;
                        }
                    case "func_boxes":
                    case "folders":
                        {
                            this._homeWorkspaceSection = "boxes";
                            this._homeWorkspaceCategory = "全部";
                            this._homeCollectionPage = 0;
                            this._homeSelectedBoxId = "";
                            break;
                        }
                    case "func_icons":
                        {
                            this._homeWorkspaceSection = "icons";
                            this._homeWorkspaceCategory = "全部";
                            this._homeCollectionPage = 0;
                            this._homeSelectedBoxId = "";
                            break;
                        }
                    case "func_websites":
                        {
                            this._homeWorkspaceSection = "websites";
                            this._homeWorkspaceCategory = "全部";
                            this._homeCollectionPage = 0;
                            this._homeSelectedBoxId = "";
                            break;
                        }
                    case "func_mapped":
                    case "mapped":
                        {
                            this._homeWorkspaceSection = "mapped";
                            this._homeWorkspaceCategory = "全部";
                            this._homeCollectionPage = 0;
                            this._homeSelectedBoxId = "";
                            break;
                        }
                    case "categories":
                    case "files":
                        {
                            this._homeWorkspaceSection = "categories";
                            this._homeWorkspaceCategory = "全部";
                            this._homeCollectionPage = 0;
                            this._homeSelectedBoxId = "";
                            break;
                        }
                    case "pinned":
                        {
                            this._homeWorkspaceSection = "pinned";
                            this._homeWorkspaceCategory = "全部";
                            this._homeCollectionPage = 0;
                            this._homeSelectedBoxId = "";
                            break;
                        }
                    // The exact 全部 filter is matched here and exits via break. Unlike other
                    // category_filter values, which are handled in the default branch, it redraws
                    // without clearing the dashboard cache.
                    case "category_filter:全部":
                        {
                            this._homeWorkspaceCategory = "全部";
                            this._homeCollectionPage = 0;
                            break;
                        }
                    case "todos":
                        {
                            // Resets the active to-do tag on this window's config to 全部; the
                            // section fields stay as they were.
                            this.Config.ActiveTodoTag = "全部";
                            break;
                        }
                    case "collection_prev":
                        {
                            this._homeCollectionPage = Math.Max(0, this._homeCollectionPage - 1);
                            break;
                        }
                    case "collection_next":
                        {
                            // The inner Max keeps the cap at 0 when _homeCollectionPageCount is 0,
                            // so the page cannot go negative. With 5 pages and page 4, Min(4, 5)
                            // keeps it at 4.
                            this._homeCollectionPage = Math.Min(Math.Max(0, this._homeCollectionPageCount - 1), this._homeCollectionPage + 1);
                            break;
                        }
                    // Keys with arguments are matched by ordinal prefix in a fixed order. Each
                    // numeric Substring offset equals the length of its prefix, so renaming a
                    // prefix means changing its offset too.
                    default:
                        {
                            // Toggles a to-do item found by id. An unknown id still consumes the
                            // click but does not redraw.
                            if (actionKey.StartsWith("todo_toggle:", StringComparison.Ordinal))
                            {
                                var todoId = actionKey.Substring("todo_toggle:".Length);
                                var item = this.Config.Items.FirstOrDefault((it) => it.Id == todoId);
                                if (item != null)
                                {
                                    if (!item.IsCompleted && Services.TodoRepeat.AdvanceIfRepeating(item, DateTime.Now))
                                    {
                                        this._onStateChanged();
                                        return this.RenderAndConsumeHomeClick();
                                    }
                                    item.IsCompleted = !item.IsCompleted;
                                    // CompletedAt is stamped in UTC when the item becomes complete
                                    // and cleared when it is reopened, while the repeat check
                                    // above receives local time.
                                    item.CompletedAt = item.IsCompleted ? DateTime.UtcNow : (DateTime?)null;
                                    this._onStateChanged();
                                    return this.RenderAndConsumeHomeClick();
                                }
                                return true;
                            }
                            // Key layout is group_item:boxId:index. Because the key is split on
                            // every colon, the box id is taken as the second field only, so ids
                            // are expected to contain no colon.
                            if (actionKey.StartsWith("group_item:", StringComparison.Ordinal))
                            {
                                var split = actionKey.Split(':');
                                if (split.Length >= 3)
                                {
                                    var bId = split[1];
                                    // An index that does not parse becomes -1, which fails the
                                    // range check below; for example group_item:b1:x launches
                                    // nothing.
                                    var idx = int.TryParse(split[2], out var i) ? i : -1;
                                    var targetBox = WorkspaceManager.Current?.Tiles.FirstOrDefault(t => t.Config.Id == bId);
                                    // The index is checked against the box's current item list, so
                                    // a key whose index is out of range launches nothing instead
                                    // of throwing.
                                    if (targetBox != null && idx >= 0 && idx < targetBox.Config.Items.Count)
                                    {
                                        var itemPath = targetBox.Config.Items[idx].FilePath;
                                        // Launches the item's file path asynchronously and
                                        // consumes the click without redrawing the home view.
                                        DesktopIconManager.LaunchPathAsync(itemPath);
                                        return true;
                                    }
                                }
                                return true;
                            }
                            // Brings an existing box forward, expanding it first if it is
                            // collapsed. When no tile has this id, a new custom box is created
                            // instead.
                            if (actionKey.StartsWith("group_expand:", StringComparison.Ordinal))
                            {
                                var bId = actionKey.Substring("group_expand:".Length);
                                var box = WorkspaceManager.Current?.Tiles.FirstOrDefault(t => t.Config.Id == bId);
                                if (box != null)
                                {
                                    if (box.Config.IsCollapsed)
                                    {
                                        box.ToggleCollapse();
                                    }
                                    // A box inside a nest is only re-rendered; a standalone box
                                    // also has its own window raised to the top of the z-order.
                                    if (!box.Config.InNest)
                                    {
                                        Win32.SetWindowPos(box.Hwnd, Win32.HWND_TOP, 0, 0, 0, 0, 0x0043u);
                                    }
                                    box.Render();
                                }
                                else
                                {
                                    // An id of the form cat_Name creates a box named Name, so
                                    // cat_Design yields Design; any other missing id falls back to
                                    // the name 工作.
                                    var catName = bId.StartsWith("cat_") ? bId.Substring(4) : "工作";
                                    WorkspaceManager.Current?.CreateCustomBox(catName);
                                }
                                return true;
                            }
                            // Opens the box's own more-menu at the cursor, or the organize menu
                            // when no tile has the id.
                            if (actionKey.StartsWith("group_menu:", StringComparison.Ordinal))
                            {
                                var bId = actionKey.Substring("group_menu:".Length);
                                var box = WorkspaceManager.Current?.Tiles.FirstOrDefault(t => t.Config.Id == bId);
                                Native.Win32.GetCursorPos(out var menuPoint);
                                if (box != null)
                                {
                                    box.ShowMoreMenu(menuPoint.x, menuPoint.y);
                                }
                                else
                                {
                                    ModernOrganizeMenuWindow.ShowMenu(menuPoint.x, menuPoint.y);
                                }
                                return true;
                            }
                            if (actionKey.StartsWith("category_filter:", StringComparison.Ordinal))
                            {
                                // Sets the category to whatever text follows the prefix and
                                // restarts at page 0.
                                this._homeWorkspaceCategory = actionKey.Substring(16);
                                this._homeCollectionPage = 0;
                                return this.RenderAndConsumeHomeClick();
                            }
                            if (actionKey.StartsWith("custom_box_page:", StringComparison.Ordinal))
                            {
                                // A non-numeric argument is not handled here. Such a key matches
                                // no later prefix, so the loop moves on to the next rectangle.
                                // Negative numbers are floored to 0, and no upper bound is applied
                                // in this handler.
                                if (int.TryParse(actionKey.Substring(16), out var newBoxIdx))
                                {
                                    this._customBoxPageIndex = Math.Max(0, newBoxIdx);
                                    return this.RenderAndConsumeHomeClick();
                                }
                            }
                            if (actionKey.StartsWith("work_reminder_check:", StringComparison.Ordinal))
                            {
                                var itemId = actionKey.Substring(20);
                                var item = this.Config.Items.FirstOrDefault((it) => it.Id == itemId);
                                if (item != null)
                                {
                                    if (!item.IsCompleted && Services.TodoRepeat.AdvanceIfRepeating(item, DateTime.Now))
                                    {
                                        this._onStateChanged();
                                        return this.RenderAndConsumeHomeClick();
                                    }
                                    item.IsCompleted = !item.IsCompleted;
                                    item.CompletedAt = item.IsCompleted ? DateTime.UtcNow : (DateTime?)null;
                                    this._onStateChanged();
                                    return this.RenderAndConsumeHomeClick();
                                }
                                return true;
                            }
                            if (actionKey.StartsWith("bottom_tab:", StringComparison.Ordinal))
                            {
                                // Selects a bottom tab by name. When a custom box has exactly that
                                // title, the box carousel moves to it too; a name with no matching
                                // box changes only the tab. With duplicate titles, FindIndex picks
                                // the first.
                                var tab = actionKey.Substring(11);
                                this._bottomActiveTab = tab;
                                this._bottomCollectionPage = 0;
                                var allCustomBoxes = (WorkspaceManager.Current?.Config.Tiles ?? new List<TileConfig>())
                                    .Where(t => t.Type == TileType.IconBox && t.Id != "box_desktop_apps" && t.Id != "box_websites")
                                    .ToList();
                                var idxToSwitch = allCustomBoxes.FindIndex(b => b.Title == tab);
                                if (idxToSwitch >= 0)
                                {
                                    this._customBoxPageIndex = idxToSwitch;
                                }
                                return this.RenderAndConsumeHomeClick();
                            }
                            if (actionKey.StartsWith("link_category:", StringComparison.Ordinal))
                            {
                                // Link categories reuse _bottomActiveTab and its page counter but
                                // leave the box carousel alone.
                                var cat = actionKey.Substring(14);
                                this._bottomActiveTab = cat;
                                this._bottomCollectionPage = 0;
                                return this.RenderAndConsumeHomeClick();
                            }
                            // Key layout is boxtab:boxId:category, and only icon-box tiles match.
                            // Changing the category also resets that box's item page to 0 and
                            // raises the state-changed callback to report the config change.
                            if (actionKey.StartsWith("boxtab:", StringComparison.Ordinal))
                            {
                                var parts = actionKey.Split(':');
                                if (parts.Length >= 3)
                                {
                                    string boxId = parts[1];
                                    string category = parts[2];
                                    var boxTile = WorkspaceManager.Current?.Tiles.FirstOrDefault(t => t.Config.Id == boxId && t.Config.Type == TileType.IconBox);
                                    if (boxTile != null)
                                    {
                                        boxTile.Config.ActiveCategory = category;
                                        this.SetBoxItemPage(boxId, 0);
                                        this._onStateChanged.Invoke();
                                        return this.RenderAndConsumeHomeClick();
                                    }
                                }
                                return true;
                            }
                            if (actionKey.StartsWith("boxitempage:", StringComparison.Ordinal))
                            {
                                var parts = actionKey.Split(':');
                                // Both a box id and a numeric page must be present; otherwise the
                                // click is consumed with no redraw.
                                if (parts.Length >= 3 && int.TryParse(parts[2], out var pageIndex))
                                {
                                    string boxId = parts[1];
                                    this.SetBoxItemPage(boxId, pageIndex);
                                    return this.RenderAndConsumeHomeClick();
                                }
                                return true;
                            }
                            if (actionKey.StartsWith("boxitemprev:", StringComparison.Ordinal))
                            {
                                var boxId = actionKey.Substring(12);
                                // Reads the current page, subtracts one and floors the result at
                                // 0.
                                var curPage = this.GetBoxItemPage(boxId);
                                this.SetBoxItemPage(boxId, Math.Max(0, curPage - 1));
                                return this.RenderAndConsumeHomeClick();
                            }
                            if (actionKey.StartsWith("boxitemnext:", StringComparison.Ordinal))
                            {
                                var boxId = actionKey.Substring(12);
                                var curPage = this.GetBoxItemPage(boxId);
                                // No upper bound is applied in this handler; the incremented value
                                // goes straight to SetBoxItemPage.
                                this.SetBoxItemPage(boxId, curPage + 1);
                                return this.RenderAndConsumeHomeClick();
                            }
                            if (actionKey.StartsWith("boxcat:", StringComparison.Ordinal))
                            {
                                // Opens the category prompt for an icon box. A missing or non-icon
                                // tile consumes the click with no other effect.
                                var boxId = actionKey.Substring(7);
                                var boxTile = WorkspaceManager.Current?.Tiles.FirstOrDefault(t => t.Config.Id == boxId && t.Config.Type == TileType.IconBox);
                            if (boxTile != null)
                            {
                                this.PromptCustomizeHomeBoxCategory(boxTile);
                            }
                                return true;
                            }
                            // The remaining prefixes share one if/else chain. boxpage: and page:
                            // fall through to break and the shared Render; box: returns after
                            // clearing the cache; open: breaks; anything else continues to the
                            // next rectangle. A boxpage: key with a non-numeric page also
                            // continues.
                            if (actionKey.StartsWith("boxpage:", StringComparison.Ordinal) && int.TryParse(actionKey.Substring(8), out var boxPage))
                            {
                                this.SetHomeBoxPage(boxPage);
                            }
                            else if (actionKey.StartsWith("box:", StringComparison.Ordinal))
                            {
                                // Switches the home view to a single box, stored by id, starting
                                // at page 0.
                                this._homeWorkspaceSection = "box";
                                this._homeSelectedBoxId = actionKey.Substring(4);
                                this._homeCollectionPage = 0;
                                return this.RenderAndConsumeHomeClick();
                            }
                            else if (actionKey.StartsWith("page:", StringComparison.Ordinal) && int.TryParse(actionKey.Substring(5), out var page))
                            {
                                // Clamps into range: page:7 with 3 pages gives 2, and any page
                                // with 0 pages gives 0.
                                this._homeCollectionPage = Math.Clamp(page, 0, Math.Max(0, this._homeCollectionPageCount - 1));
                            }
                            else if (actionKey.StartsWith("open:", StringComparison.Ordinal))
                            {
                                // Everything after open: is handed to the shell. Launch failures
                                // are swallowed, and the click still counts as handled and
                                // redraws.
                                var target = actionKey.Substring(5);
                                try
                                {
                                    var psi = new ProcessStartInfo(target)
                                    {
                                        UseShellExecute = true
                                    };
                                    Process.Start(psi);
                                }
                                catch
                                {
                                }
                            }
                            else
                            {
                                // An unrecognized key does not consume the click; the next
                                // rectangle is tried.
                                continue;
                            }
                            break;
                        }
                }
                // Shared exit for cases that break: redraw with the dashboard cache kept, and
                // report the click as handled.
                this.Render();
                return true;
            }
            // No rectangle both contained the point and carried a recognized key.
            return false;
        }

        /// <summary>
        /// Clearing _cachedDashboardData before Render makes the redraw rebuild the dashboard from
        /// current state. It always returns true, so handlers can return its result directly.
        /// </summary>
        private bool RenderAndConsumeHomeClick()
        {
            this._cachedDashboardData = null;
            this.Render();
            return true;
        }

        /// <summary>
        /// Resolves an icon key to an image by trying the cache first, then a name table, then
        /// several modern_icons asset folders. Returns null when the key has no mapping or no
        /// candidate file loads.
        /// </summary>
        internal static Image? GetModernAppIconImage(string key)
        {
            // Keys are trimmed and lowercased with invariant rules, and the cache uses this form.
            // For example, " VS Code " becomes "vs code" and maps to app_vscode.png.
            var lower = key.Trim().ToLowerInvariant();
            // A cached key returns the same Image instance to every later caller.
            if (_modernIconCache.TryGetValue(lower, out var image))
            {
                return image;
            }
            // Several aliases map to one file. A key not in the table is used as the file name
            // only if it already ends in .png; anything else gives null.
            string? fileName = lower switch
            {
                "chrome" => "app_chrome.png",
                "wechat" or "微信" => "app_wechat.png",
                "vscode" or "vs code" or "visual studio code" => "app_vscode.png",
                "figma" => "app_figma.png",
                "feishu" or "飞书" => "app_feishu.png",
                "钉钉" or "dingtalk" => "app_dingtalk.png",
                "wps" or "wps office" => "app_wps.png",
                "ps" or "photoshop" => "app_photoshop.png",
                "ai" or "illustrator" => "app_illustrator.png",
                "sketch" => "app_sketch.png",
                "steam" => "app_steam.png",
                "b站" or "bilibili" => "app_bilibili.png",
                "spotify" => "app_spotify.png",
                "网易云音乐" or "cloudmusic" => "app_cloudmusic.png",
                "notion" => "app_notion.png",
                "obsidian" => "app_obsidian.png",
                "onenote" => "app_onenote.png",
                "baidupan" or "百度网盘" => "app_baidupan.png",
                "灵感收集" => "folder_blue.png",
                "素材库" => "folder_material.png",
                "设计参考" => "folder_ref.png",
                "项目文件" => "folder_project.png",
                "学习资料" => "folder_study.png",
                "课程" => "folder_course.png",
                "电子书" => "folder_ebook.png",
                "视频" => "folder_video.png",
                "游戏" => "folder_game.png",
                "音乐" => "folder_music.png",
                "btn_plus.png" or "+" => "btn_plus.png",
                "cat_avatar" or "cat_avatar.png" => "cat_avatar.png",
                "dock_thumb" or "dock_thumb.png" => "dock_thumb.png",
                _ => (lower.EndsWith(".png") ? lower : null)
            };
            if (fileName != null)
            {
                // Candidates are tried in order: Assets under the base directory, the same folder
                // three levels above it, Assets under AppContext.BaseDirectory, then two fixed
                // absolute directories.
                var paths = new[]
                {
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "modern_icons", fileName),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Assets", "modern_icons", fileName),
                    Path.Combine(AppContext.BaseDirectory, "Assets", "modern_icons", fileName),
                    Path.Combine(@"E:\AI\桌面\ProjectZenith\src\VelteRix.Prototype\Assets\modern_icons", fileName),
                    Path.Combine(@"E:\AI\桌面\ProjectZenith\release\v1.8.22\Assets\modern_icons", fileName)
                };
                foreach (var p in paths)
                {
                    // The first existing file that loads wins. A file that exists but fails to
                    // load is skipped, and the next candidate is tried.
                    if (File.Exists(p))
                    {
                        try
                        {
                            var img = Image.FromFile(p);
                            // Only successful loads are cached, so a key with no loadable file is
                            // looked up on disk again on every call.
                            _modernIconCache[lower] = img;
                            return img;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // Reached for unmapped keys and when no candidate file could be loaded.
            return null;
        }
    }
}
