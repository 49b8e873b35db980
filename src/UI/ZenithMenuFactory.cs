/*
 * Builds the right-click menus for desktop boxes, box items, to-do boxes, folder portals, search
 * results and the tray. Each method returns a new ZenithContextMenuStrip whose item handlers
 * capture the arguments given at build time. Most handlers change the shared TileWindow.Config or
 * the clicked item, then call the caller's onStateChanged and then tile.Render. The caller decides
 * how a change is kept, and the tile redraws itself. Labels, check marks and which entries appear
 * are settled once when the menu is built, so a menu shows the state at the moment it opened. The
 * file work behind the menus is in the helpers near the end: creating new files, and pasting
 * clipboard files as copies, moves or shortcuts. These helpers report results through callbacks
 * and handle their own errors.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI
{
    /// <summary>
    /// 统一菜单引擎 (Zenith Context Menu Factory)
    /// 负责生成和分发所有收纳盒、顶级托盘及收纳项物品的右键菜单。
    /// </summary>
    public static class ZenithMenuFactory
    {
        /// <summary>
        /// 收纳盒（桌面文件收纳盒容器）右键菜单
        /// </summary>
        public static ZenithContextMenuStrip CreateTileBoxMenu(
            TileWindow tile,
            Action onStateChanged,
            Action onNewTileRequested,
            Action<TileWindow> onDeleteRequested,
            Action onPromptRename,
            Action onImportDesktop)
        {
            // Menu for a file box itself, grouped into view, sort, refresh, paste, display
            // options, box actions and a 新建 submenu, with ToolStripSeparator between groups. The
            // view and sort handlers share one three-step pattern: change tile.Config, call
            // onStateChanged, then tile.Render, so the change is both reported and drawn.
            var menu = new ZenithContextMenuStrip(true);

            // --- 查看与排序菜单 ---
            var viewSubMenu = new ToolStripMenuItem("查看")
            {
                Height = 29,
                AutoSize = false,
                Width = 204,
                Image = ZenithMenuIcons.View
            };
            // Each submenu's dropdown gets the light theme explicitly before any entries are added
            // to it.
            ZenithContextMenuStrip.Apply360LightThemeToDropDown(viewSubMenu.DropDown);
            // The fourth argument carries the check state, so only the entry matching
            // tile.Config.ViewMode at build time shows as checked.
            viewSubMenu.DropDownItems.Add(ZenithContextMenuStrip.Create360LightSubMenuItem("大图标", () =>
            {
                tile.Config.ViewMode = TileViewMode.Grid;
                onStateChanged();
                tile.Render();
            }, null, tile.Config.ViewMode == TileViewMode.Grid, true));
            viewSubMenu.DropDownItems.Add(ZenithContextMenuStrip.Create360LightSubMenuItem("紧凑列表", () =>
            {
                tile.Config.ViewMode = TileViewMode.List;
                onStateChanged();
                tile.Render();
            }, null, tile.Config.ViewMode == TileViewMode.List, true));
            menu.Items.Add(viewSubMenu);

            var sortSubMenu = new ToolStripMenuItem("排序方式")
            {
                Height = 29,
                AutoSize = false,
                Width = 204,
                Image = ZenithMenuIcons.Arrange
            };
            ZenithContextMenuStrip.Apply360LightThemeToDropDown(sortSubMenu.DropDown);
            // Each sort reorders tile.Config.Items in place with List.Sort, so the new order stays
            // the stored order until the next sort or edit. No sort entry is ever shown checked
            // because the last chosen sort is not recorded. List.Sort is not stable, so items that
            // compare equal may swap places.
            sortSubMenu.DropDownItems.Add(ZenithContextMenuStrip.Create360LightSubMenuItem("名称", () =>
            {
                tile.Config.Items.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase));
                onStateChanged();
                tile.Render();
            }, null, false, true));
            sortSubMenu.DropDownItems.Add(ZenithContextMenuStrip.Create360LightSubMenuItem("大小", () =>
            {
                tile.Config.Items.Sort((a, b) =>
                {
                    // Sizes are read from disk on every comparison. Folders and missing paths
                    // count as 0 bytes because File.Exists is false for them. With the reversed
                    // compare, a 5 MB file comes before a 2 KB one, and zero-size entries sink to
                    // the end.
                    long sizeA = File.Exists(a.FilePath) ? new FileInfo(a.FilePath).Length : 0;
                    long sizeB = File.Exists(b.FilePath) ? new FileInfo(b.FilePath).Length : 0;
                    return sizeB.CompareTo(sizeA);
                });
                onStateChanged();
                tile.Render();
            }, null, false, true));
            sortSubMenu.DropDownItems.Add(ZenithContextMenuStrip.Create360LightSubMenuItem("项目类型", () =>
            {
                tile.Config.Items.Sort((a, b) =>
                {
                    // Order is folders first (0 before 1), then extension compared ordinally
                    // ignoring case, then title in the current culture. Example: a folder, "b.TXT"
                    // and "a.docx" come out as folder, a.docx, b.TXT, because ".docx" is less than
                    // ".TXT" when case is ignored.
                    int typeA = a.IsDirectory ? 0 : 1;
                    int typeB = b.IsDirectory ? 0 : 1;
                    if (typeA != typeB) return typeA.CompareTo(typeB);
                    // The null fallback gives items without a path an empty extension, which sorts
                    // ahead of any file that has one.
                    string extA = Path.GetExtension(a.FilePath ?? "");
                    string extB = Path.GetExtension(b.FilePath ?? "");
                    int cmp = string.Compare(extA, extB, StringComparison.OrdinalIgnoreCase);
                    if (cmp == 0) return string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase);
                    return cmp;
                });
                onStateChanged();
                tile.Render();
            }, null, false, true));
            sortSubMenu.DropDownItems.Add(ZenithContextMenuStrip.Create360LightSubMenuItem("修改日期", () =>
            {
                tile.Config.Items.Sort((a, b) =>
                {
                    // Missing files get DateTime.MinValue, and the reversed compare puts the
                    // newest first, so entries whose file is gone end up last.
                    DateTime timeA = File.Exists(a.FilePath) ? File.GetLastWriteTime(a.FilePath) : DateTime.MinValue;
                    DateTime timeB = File.Exists(b.FilePath) ? File.GetLastWriteTime(b.FilePath) : DateTime.MinValue;
                    return timeB.CompareTo(timeA);
                });
                onStateChanged();
                tile.Render();
            }, null, false, true));
            menu.Items.Add(sortSubMenu);

            // --- 刷新缩略图缓存 ---
            menu.Add360LightItem("刷新", () =>
            {
                // Cached thumbnails are dropped before Render, so the redraw builds its icons
                // again instead of reusing cached images.
                Services.ThumbnailCacheService.ClearCache();
                tile.Render();
            }, ZenithMenuIcons.Reset, false, true, "F5");

            menu.Items.Add(new ToolStripSeparator());

            // --- 快速粘贴剪贴板 ---
            string boxFolder = WorkspaceManager.GetBoxStorageFolder(tile.Config.Id);
            // The clipboard is checked once, when the menu is built, and the result is passed to
            // both paste entries. Clipboard access can throw while another process holds it; the
            // empty catch then leaves hasClipFiles false.
            bool hasClipFiles = false;
            try { hasClipFiles = Clipboard.ContainsFileDropList(); } catch { }

            // 粘贴 moves the clipboard files into the box through PasteClipboardIntoBox. Its
            // callback runs only when at least one file was actually moved.
            menu.Add360LightItem("粘贴", () =>
            {
                PasteClipboardIntoBox(tile, () =>
                {
                    onStateChanged();
                    tile.Render();
                });
            }, ZenithMenuIcons.Copy, false, hasClipFiles, "Ctrl+V");

            // 粘贴快捷方式 leaves the sources where they are and writes .lnk files into the box's
            // storage folder. Every created path is registered with tile.AddFileItem before a
            // single state change and render.
            menu.Add360LightItem("粘贴快捷方式", () =>
            {
                TryPasteClipboardShortcuts(boxFolder, addedList =>
                {
                    foreach (string p in addedList) tile.AddFileItem(p);
                    onStateChanged();
                    tile.Render();
                });
            }, ZenithMenuIcons.Copy, false, hasClipFiles);

            menu.Items.Add(new ToolStripSeparator());

            // --- 杂项与显示选项 ---
            menu.Add360LightItem("从快速隐藏中排除", () =>
            {
                // A plain toggle with no Render call. The check mark shows the value as it was at
                // build time.
                tile.Config.ExcludeFromQuickHide = !tile.Config.ExcludeFromQuickHide;
                onStateChanged();
            }, null, tile.Config.ExcludeFromQuickHide, true);

            menu.Add360LightItem("改变外观", () =>
            {
                // Opens the settings centre at page index 1. Nothing happens when there is no
                // current workspace.
                WorkspaceManager.Current?.OpenSettingsCenter(1);
            }, ZenithMenuIcons.Appearance, false, true);

            // Offered only when nest stow mode is on, this tile may live in the nest, and it is
            // not already there.
            if (TileWindow.IsNestStowMode && tile.CanLiveInNest && !tile.IsInNest)
            {
                menu.Add360LightItem("放进猫窝", () => tile.MoveToNest(true), ZenithMenuIcons.Archive, false, true);
            }

            menu.Add360LightItem("重命名", onPromptRename, ZenithMenuIcons.Rename, false, true, "F2");

            // --- 解散当前分类 ---
            if (tile.Config.Type == TileType.IconBox && tile.Config.ShowCategoryBar && tile.Config.GetEffectiveCategories().Count > 1)
            {
                // Shown only for an IconBox that has the category bar visible and more than one
                // effective category. hasActive is captured at build time from ActiveCategory.
                bool hasActive = !string.IsNullOrEmpty(tile.Config.ActiveCategory);
                menu.Add360LightItem("解散当前分类", () =>
                {
                    // Resets the filter to All, makes sure categories exist, then points
                    // ActiveCategory at the first custom category, falling back to "程序" when
                    // CustomCategories is empty. EnsureCategoriesInitialized must run before
                    // CustomCategories is read.
                    tile.Config.CategoryFilter = TileCategoryFilter.All;
                    tile.Config.EnsureCategoriesInitialized();
                    tile.Config.ActiveCategory = tile.Config.CustomCategories.FirstOrDefault() ?? "程序";
                    onStateChanged();
                    tile.Render();
                }, ZenithMenuIcons.DissolveCategory, false, hasActive);
            }

            if (tile.Config.Role == WorkspaceManager.AtticRole)
            {
                // Stale items are counted when the menu is built. The entry appears only on the
                // attic-role tile, only when at least one stale item exists and a workspace is
                // current. The label embeds the count: 3 gives "把 3 个久未使用的收进「旧物」".
                int stale = Services.UsageTracker.StaleItems(tile).Count;
                if (stale > 0 && WorkspaceManager.Current != null)
                {
                    menu.Add360LightItem($"把 {stale} 个久未使用的收进「旧物」", () =>
                        Services.UsageTracker.MoveStaleToAttic(WorkspaceManager.Current, tile, true),
                        ZenithMenuIcons.Archive, false, true);
                }
            }

            // Removal is left to the caller through onDeleteRequested; no confirmation is asked
            // here.
            menu.Add360LightItem("解散收纳盒", () => onDeleteRequested(tile), ZenithMenuIcons.DissolveBox, false, true);

            // 把这个收纳盒加入 / 移出常用
            string boxFavPath = Nest.BoxFav.PathFor(tile);
            // The favourites key for a box comes from Nest.BoxFav.PathFor. Whether it is already a
            // favourite is checked at build time to choose between remove and add. Added entries
            // go into the "常用" group under the box title.
            if (Services.Files.FavStore.IsFavorite(boxFavPath))
            {
                menu.AddCustomItem("从常用移除", () => Services.Files.FavStore.Remove(boxFavPath));
            }
            else
            {
                menu.AddCustomItem("添加到常用", () => Services.Files.FavStore.Add(boxFavPath, tile.Config.Title, null, "常用"));
            }

            menu.Items.Add(new ToolStripSeparator());

            // --- 新建子菜单 ---
            var createSubMenu = new ToolStripMenuItem("新建(W)")
            {
                Height = 29,
                AutoSize = false,
                Width = 204,
                Image = ZenithMenuIcons.Plus
            };
            ZenithContextMenuStrip.Apply360LightThemeToDropDown(createSubMenu.DropDown);

            // 收纳盒 only forwards to onNewTileRequested. The folder and text entries create real
            // items inside boxFolder through CreateNewItem, which calls back with the new path
            // only when creation succeeded.
            createSubMenu.DropDownItems.Add(ZenithContextMenuStrip.Create360LightSubMenuItem("收纳盒", () =>
            {
                onNewTileRequested();
            }, ZenithMenuIcons.App, false, true));

            createSubMenu.DropDownItems.Add(ZenithContextMenuStrip.Create360LightSubMenuItem("文件夹", () =>
            {
                CreateNewItem(boxFolder, "folder", newPath =>
                {
                    tile.AddFileItem(newPath);
                    onStateChanged();
                    tile.Render();
                });
            }, ZenithMenuIcons.Folder, false, true));

            createSubMenu.DropDownItems.Add(ZenithContextMenuStrip.Create360LightSubMenuItem("文本文档", () =>
            {
                CreateNewItem(boxFolder, "txt", newPath =>
                {
                    tile.AddFileItem(newPath);
                    onStateChanged();
                    tile.Render();
                });
            }, ZenithMenuIcons.Copy, false, true));

            menu.Items.Add(createSubMenu);
            return menu;
        }

        /// <summary>
        /// 收纳盒内普通文件 / 快捷方式项物品右键菜单
        /// </summary>
        public static ZenithContextMenuStrip CreateTileItemMenu(
            TileCustomItem item,
            TileWindow tile,
            Action onStateChanged)
        {
            // Menu for one file or shortcut item inside a box. Entries that need a path are added
            // only when FilePath is set. Entries that touch the file system are added only when
            // that path exists as a file or folder at build time.
            var menu = new ZenithContextMenuStrip(true);

            // 打开运行
            menu.AddCustomItem("打开运行", () => { if (!string.IsNullOrEmpty(item.FilePath)) DesktopIconManager.LaunchPathAsync(item.FilePath); }, ZenithMenuIcons.Play, default, false, "Enter");

            // 文件/程序操作
            if (!string.IsNullOrEmpty(item.FilePath))
            {
                // Items are favourited under their own file path, while boxes use a derived key.
                string itemFavPath = item.FilePath;
                if (Services.Files.FavStore.IsFavorite(itemFavPath))
                {
                    menu.AddCustomItem("从常用移除", () => Services.Files.FavStore.Remove(itemFavPath));
                }
                else
                {
                    menu.AddCustomItem("添加到常用", () => Services.Files.FavStore.Add(itemFavPath, item.Title, null, "常用"));
                }
            }

            // Run as administrator is offered for the listed executable and script extensions,
            // matched on the end of the path ignoring case. The "runas" verb needs UseShellExecute
            // set to true. Errors, including a declined elevation prompt, are swallowed.
            if (!string.IsNullOrEmpty(item.FilePath) && (item.FilePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || item.FilePath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || item.FilePath.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) || item.FilePath.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) || item.FilePath.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase) || item.FilePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)))
            {
                menu.AddCustomItem("以管理员身份运行", () =>
                {
                    try { Process.Start(new ProcessStartInfo(item.FilePath) { UseShellExecute = true, Verb = "runas" }); } catch { }
                }, ZenithMenuIcons.Shield);
            }

            if (!string.IsNullOrEmpty(item.FilePath) && (File.Exists(item.FilePath) || Directory.Exists(item.FilePath)))
            {
                menu.AddCustomItem("在文件资源管理器中定位", () =>
                {
                    // explorer.exe /select,"path" opens the parent folder with the item
                    // highlighted. The path is quoted so that spaces in it survive.
                    try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + item.FilePath + "\"") { UseShellExecute = true }); } catch { }
                }, ZenithMenuIcons.Explorer);

                menu.AddCustomItem("复制绝对物理路径", () =>
                {
                    try { Clipboard.SetText(item.FilePath); } catch { }
                }, ZenithMenuIcons.Copy);

                // 这项是「桌面文件」时，可选择同时在桌面上显示
                if (DesktopIconManager.IsDesktopFile(item.FilePath))
                {
                    // The label reflects the current KeepVisibleOnDesktop value. On click the flag
                    // is flipped first, then the desktop item is unhidden or hidden to match the
                    // new value, and the desktop is notified about this path before the state
                    // change.
                    string persistText = item.KeepVisibleOnDesktop ? "从桌面隐藏（仍保留收纳）" : "同时显示在桌面（仍保留收纳）";
                    menu.AddCustomItem(persistText, () =>
                    {
                        item.KeepVisibleOnDesktop = !item.KeepVisibleOnDesktop;
                        if (item.KeepVisibleOnDesktop)
                            DesktopIconManager.UnhideDesktopItem(item.FilePath);
                        else
                            DesktopIconManager.HideDesktopItem(item.FilePath);
                        DesktopIconManager.NotifyDesktopChanged(item.FilePath);
                        onStateChanged();
                        tile.Render();
                    }, ZenithMenuIcons.Display);
                }
            }

            menu.Items.Add(new ToolStripSeparator());

            // 重命名
            menu.AddCustomItem("重命名…", () =>
            {
                // Blank input leaves the title unchanged; any other input is trimmed. Only the
                // display title changes; the file on disk keeps its name.
                SimpleInputDialog.Show("重命名收纳项", "请输入该项目在收纳盒中的新名称:", item.Title, newName =>
                {
                    if (!string.IsNullOrWhiteSpace(newName))
                    {
                        item.Title = newName.Trim();
                        onStateChanged();
                        tile.Render();
                    }
                });
            }, ZenithMenuIcons.Rename, default, false, "F2");

            menu.AddCustomItem("放回桌面壁纸", () =>
            {
                // Moving the item back is left to WorkspaceManager, which receives onStateChanged
                // directly; this handler does not call Render.
                WorkspaceManager.MoveItemBackToDesktop(item, tile, onStateChanged);
            }, ZenithMenuIcons.Remove);

            menu.Items.Add(new ToolStripSeparator());

            // 删除到回收站
            if (!string.IsNullOrEmpty(item.FilePath) && (File.Exists(item.FilePath) || Directory.Exists(item.FilePath)))
            {
                menu.AddCustomItem("删除到回收站", () =>
                {
                    // After confirmation, the item leaves the box only when SendToRecycleBin
                    // reports success, so a failed delete keeps the entry.
                    DialogResult res = MessageBox.Show("确定要将【" + item.Title + "】移入系统回收站吗？\n可在 Windows 系统回收站中随时撤销还原。\n\n源路径: " + item.FilePath, "删除确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (res == DialogResult.Yes)
                    {
                        if (Win32.SendToRecycleBin(item.FilePath))
                        {
                            tile.Config.Items.Remove(item);
                            onStateChanged();
                            tile.Render();
                            DesktopIconManager.NotifyDesktopChanged();
                        }
                    }
                }, ZenithMenuIcons.Trash, default, false, "Del", "danger");
            }

            // 系统属性
            if (!string.IsNullOrEmpty(item.FilePath) && (File.Exists(item.FilePath) || Directory.Exists(item.FilePath)))
            {
                // 属性 uses the same existence test as delete, evaluated separately at build time.
                menu.AddCustomItem("属性", () => Win32.ShowFileProperties(item.FilePath), ZenithMenuIcons.Properties, default, false, "Alt+Enter");
            }

            return menu;
        }

        /// <summary>
        /// 待办事项右键菜单
        /// </summary>
        public static ZenithContextMenuStrip CreateTodoItemMenu(
            TileCustomItem item,
            TileWindow tile,
            Action onStateChanged)
        {
            // Menu for one to-do item. Every edit sets or flips fields on the item, then calls
            // onStateChanged and tile.Render. The header, labels and check marks show the item as
            // it was when the menu opened.
            var menu = new ZenithContextMenuStrip(true);

            // Titles longer than 16 characters are cut to 14 characters plus "...". A 20-character
            // title becomes 17 characters, while one of exactly 16 characters is shown whole.
            string shortTitle = item.Title.Length > 16 ? item.Title.Substring(0, 14) + "..." : item.Title;
            menu.AddHeaderItem("事项 · " + shortTitle);
            menu.Items.Add(new ToolStripSeparator());

            // 1. 编辑详情
            menu.AddCustomItem("编辑详情", () => NoteWindows.OpenEditor(item, tile));

            // 2. 切换常驻/取消常驻
            menu.AddCustomItem(item.IsPinned ? "取消常驻" : "设为常驻", () =>
            {
                // IsPinned is flipped; the label chosen just above tells the user which way it
                // will go.
                item.IsPinned = !item.IsPinned;
                onStateChanged();
                tile.Render();
            });

            menu.Items.Add(new ToolStripSeparator());

            // 3. 切换完成 status
            string statusText = item.IsCompleted ? "🐾 恢复为未完成" : "🐾 打卡标记完成";
            menu.AddCustomItem(statusText, () =>
            {
                // Completion is stamped in UTC and cleared when the item is reopened, so
                // CompletedAt holds a value only while IsCompleted is true.
                item.IsCompleted = !item.IsCompleted;
                item.CompletedAt = item.IsCompleted ? (DateTime?)DateTime.UtcNow : null;
                onStateChanged();
                tile.Render();
            }, item.IsCompleted ? ZenithMenuIcons.Check : ZenithMenuIcons.Plus);

            menu.Items.Add(new ToolStripSeparator());

            // 4. 设置时间提醒
            var reminderSubMenu = new ToolStripMenuItem("设置提醒")
            {
                Height = 29,
                AutoSize = false,
                Width = 204,
                Image = ZenithMenuIcons.History
            };
            ZenithContextMenuStrip.Apply360LightThemeToDropDown(reminderSubMenu.DropDown);

            reminderSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("半小时后", () =>
            {
                // Every reminder preset sets the time, enables the reminder and clears
                // LastRemindedAt together. Reminder times come from local DateTime.Now, while
                // CompletedAt uses UTC.
                item.ReminderTime = DateTime.Now.AddMinutes(30);
                item.ReminderEnabled = true;
                item.LastRemindedAt = null;
                onStateChanged();
                tile.Render();
            }));

            reminderSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("今天下午 (14:30)", () =>
            {
                var now = DateTime.Now;
                // Builds today at 14:30, then moves it one day on if that time has already passed.
                // Opened at 16:00, the reminder lands on tomorrow 14:30; opened at 10:00, it stays
                // today.
                item.ReminderTime = new DateTime(now.Year, now.Month, now.Day, 14, 30, 0);
                if (item.ReminderTime.Value < now) item.ReminderTime = item.ReminderTime.Value.AddDays(1);
                item.ReminderEnabled = true;
                item.LastRemindedAt = null;
                onStateChanged();
                tile.Render();
            }));

            reminderSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("明早 09:00", () =>
            {
                // Always picks the next calendar day at 09:00, even shortly after midnight: at
                // 00:30 it chooses the following morning, not the same one.
                var tomorrow = DateTime.Now.AddDays(1);
                item.ReminderTime = new DateTime(tomorrow.Year, tomorrow.Month, tomorrow.Day, 9, 0, 0);
                item.ReminderEnabled = true;
                item.LastRemindedAt = null;
                onStateChanged();
                tile.Render();
            }));

            reminderSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("精准选择日期时间…", () =>
            {
                // The picker starts from the existing reminder, or from one hour from now when
                // none is set. Its callback sets the reminder from the time the dialog hands back,
                // enabling it and clearing LastRemindedAt.
                var curr = item.ReminderTime ?? DateTime.Now.AddHours(1);
                var tp = new CustomTimePickerDialog(curr, null, (chosen, _) =>
                {
                    item.ReminderTime = chosen;
                    item.ReminderEnabled = true;
                    item.LastRemindedAt = null;
                    onStateChanged();
                    tile.Render();
                }, "⏰ 设置具体时间 (精确到秒)");
                tp.Show();
            }));

            // 取消提醒 appears only while a reminder is enabled. It disables the reminder and clears
            // both the reminder time and LastRemindedAt.
            if (item.ReminderEnabled)
            {
                reminderSubMenu.DropDownItems.Add(new ToolStripSeparator());
                reminderSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("取消提醒", () =>
                {
                    item.ReminderEnabled = false;
                    item.ReminderTime = null;
                    item.LastRemindedAt = null;
                    onStateChanged();
                    tile.Render();
                }));
            }

            menu.Items.Add(reminderSubMenu);

            // 5. 标签分类
            var tagSubMenu = new ToolStripMenuItem("分类标签")
            {
                Height = 29,
                AutoSize = false,
                Width = 204,
                Image = ZenithMenuIcons.Arrange
            };
            ZenithContextMenuStrip.Apply360LightThemeToDropDown(tagSubMenu.DropDown);

            // Each tag entry is checked when it equals item.Tag. A foreach variable is fresh on
            // every iteration, so each lambda captures its own t.
            string[] standardTags = { "今日要事", "日程提醒", "工作", "灵感便签", "倒数" };
            foreach (var t in standardTags)
            {
                tagSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem(t, () =>
                {
                    item.Tag = t;
                    onStateChanged();
                    tile.Render();
                }, null, default, item.Tag == t));
            }

            tagSubMenu.DropDownItems.Add(new ToolStripSeparator());
            tagSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("自定义新标签…", () =>
            {
                // The dialog is pre-filled with the current tag, or an empty string when there is
                // none. Blank input keeps the old tag.
                SimpleInputDialog.Show("自定义标签", "请输入该事项的标签分类名称:", item.Tag ?? "", newTag =>
                {
                    if (!string.IsNullOrWhiteSpace(newTag))
                    {
                        item.Tag = newTag.Trim();
                        onStateChanged();
                        tile.Render();
                    }
                });
            }));

            menu.Items.Add(tagSubMenu);

            // 6. 优先级 / 自定义颜色主题
            var priSubMenu = new ToolStripMenuItem("优先级")
            {
                Height = 29,
                AutoSize = false,
                Width = 204,
                Image = ZenithMenuIcons.Profiles
            };
            ZenithContextMenuStrip.Apply360LightThemeToDropDown(priSubMenu.DropDown);

            // Each priority stores a hex string on the item and passes the same colour to the menu
            // entry as a Color value; for example, #FF4D4F is (255, 77, 79).
            priSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("紧急高优先级", () =>
            {
                item.PriorityColor = "#FF4D4F"; // 红
                onStateChanged();
                tile.Render();
            }, null, Color.FromArgb(255, 77, 79)));
            priSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("重要中优先级", () =>
            {
                item.PriorityColor = "#FAAD14"; // 橙
                onStateChanged();
                tile.Render();
            }, null, Color.FromArgb(250, 173, 20)));
            priSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("普通日常事务", () =>
            {
                item.PriorityColor = "#00DCA0"; // 绿
                onStateChanged();
                tile.Render();
            }, null, Color.FromArgb(0, 220, 160)));
            priSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("随性灵感便签", () =>
            {
                item.PriorityColor = "#722ED1"; // 紫
                onStateChanged();
                tile.Render();
            }, null, Color.FromArgb(114, 46, 209)));

            menu.Items.Add(priSubMenu);

            var titleColorMenu = new ToolStripMenuItem("标题颜色")
            {
                Height = 29,
                AutoSize = false,
                Width = 204,
                Image = ZenithMenuIcons.Appearance
            };
            ZenithContextMenuStrip.Apply360LightThemeToDropDown(titleColorMenu.DropDown);

            (string name, string hex, Color dot)[] titleColors =
            {
                ("跟随主题", null, Color.FromArgb(235, 242, 250)),
                ("冰川蓝", "#8EDBFF", Color.FromArgb(142, 219, 255)),
                ("薄荷青", "#71F2CF", Color.FromArgb(113, 242, 207)),
                ("暖金色", "#FFD36A", Color.FromArgb(255, 211, 106)),
                ("樱花粉", "#FF91C7", Color.FromArgb(255, 145, 199)),
                ("柔光紫", "#C7A6FF", Color.FromArgb(199, 166, 255))
            };

            foreach (var option in titleColors)
            {
                titleColorMenu.DropDownItems.Add(ZenithContextMenuStrip.Create360LightSubMenuItem(
                    option.name,
                    () =>
                    {
                        item.TitleColorHex = option.hex;
                        onStateChanged();
                        tile.Render();
                    },
                    ZenithContextMenuStrip.CreateColorDotBitmap(option.dot),
                    string.Equals(item.TitleColorHex, option.hex, StringComparison.OrdinalIgnoreCase),
                    true));
            }

            titleColorMenu.DropDownItems.Add(new ToolStripSeparator());
            titleColorMenu.DropDownItems.Add(ZenithContextMenuStrip.Create360LightSubMenuItem("自定义颜色…", () =>
            {
                // The using block disposes the dialog. It starts at the current colour when that
                // value parses; an unparsable value is ignored and the dialog keeps its default.
                // Only OK writes the chosen colour back, as an HTML colour string.
                using (ColorDialog dialog = new ColorDialog { FullOpen = true })
                {
                    if (!string.IsNullOrWhiteSpace(item.TitleColorHex))
                    {
                        try
                        {
                            dialog.Color = ColorTranslator.FromHtml(item.TitleColorHex);
                        }
                        catch
                        {
                        }
                    }

                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        item.TitleColorHex = ColorTranslator.ToHtml(dialog.Color);
                        onStateChanged();
                        tile.Render();
                    }
                }
            }, null, false, true));

            menu.Items.Add(titleColorMenu);

            menu.Items.Add(new ToolStripSeparator());

            // 7. 编辑详情与步骤
            menu.AddCustomItem("编辑详情与步骤…", () =>
            {
                // The editor receives the existing item. Its callback ignores the saved value and
                // only reports the change and redraws.
                var editor = new PrireNorEventEditorWindow(item, saved => { onStateChanged(); tile.Render(); });
                editor.Show();
            }, ZenithMenuIcons.Pin);

            // 双击重命名
            menu.AddCustomItem("重命名事项…", () =>
            {
                SimpleInputDialog.Show("编辑事项", "修改待办标题与说明（支持自然语言时间识别）：", item.Title, newText =>
                {
                    if (!string.IsNullOrWhiteSpace(newText))
                    {
                        // The text goes through natural-language time parsing. If parsing leaves
                        // no title, the raw trimmed text is kept. A reminder is set only when
                        // parsing succeeded and returned a time; otherwise any existing reminder
                        // is left untouched.
                        bool parsed = PrireNorScheduler.TryParseNaturalLanguageTime(newText.Trim(), out string cleanTitle, out DateTime? parsedTime);
                        item.Title = string.IsNullOrWhiteSpace(cleanTitle) ? newText.Trim() : cleanTitle;
                        if (parsed && parsedTime.HasValue)
                        {
                            item.ReminderTime = parsedTime.Value;
                            item.ReminderEnabled = true;
                            item.LastRemindedAt = null;
                        }
                        onStateChanged();
                        tile.Render();
                    }
                });
            }, ZenithMenuIcons.Rename, default, false, "双击");

            // 如果关联了物理文件或目录，支持定位
            if (!string.IsNullOrEmpty(item.FilePath) && (File.Exists(item.FilePath) || Directory.Exists(item.FilePath)))
            {
                menu.AddCustomItem("在资源管理器中定位", () =>
                {
                    try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + item.FilePath + "\"") { UseShellExecute = true }); } catch { }
                }, ZenithMenuIcons.Explorer);
            }

            menu.Items.Add(new ToolStripSeparator());

            // 8. 删除事项
            menu.AddCustomItem("删除事项", () =>
            {
                // NoteStore is told about the removal, by the item's Id, before the item leaves
                // the list.
                NoteStore.OnTodoRemoved(item.Id);
                tile.Config.Items.Remove(item);
                onStateChanged();
                tile.Render();
            }, ZenithMenuIcons.Trash, default, false, null, "danger");

            return menu;
        }

        /// <summary>
        /// Menu for the empty area of a to-do box. It covers creating items, switching between
        /// sticky and list views, filtering by tag, clearing completed items, and settings. Labels
        /// and counts are taken at build time.
        /// </summary>
        public static ZenithContextMenuStrip CreateTodoBoxBlankMenu(
            TileWindow tile,
            Action onStateChanged,
            Action<TileWindow> onDeleteRequested,
            Action onOpenSettings)
        {
            var menu = new ZenithContextMenuStrip(true);

            menu.Add360LightItem("新建待办事项…", () =>
            {
                // The editor opens in countdown mode when the active tag is any of the three
                // countdown spellings, and as a timed tip otherwise. A new item is added to the
                // box only through the editor's callback.
                TodoItemType engineType = (tile.Config.ActiveTodoTag == "⏳ 倒数纪念" || tile.Config.ActiveTodoTag == "⏳ 倒数" || tile.Config.ActiveTodoTag == "倒数") ? TodoItemType.Countdown : TodoItemType.TimeTip;

                var editor = new PrireNorEventEditorWindow(null, newItem =>
                {
                    tile.Config.Items.Add(newItem);
                    onStateChanged();
                    tile.Render();
                }, null, engineType);
                editor.Show();
            }, ZenithMenuIcons.Pin);

            menu.Add360LightItem("快速添加待办…", () =>
            {
                SimpleInputDialog.Show("灵动待办", "输入待办内容（支持时间识别，如“下午3点开会”）：", "", text =>
                {
                    // Blank input is ignored. When the active filter is empty, 全部 or 已完成, the new
                    // item goes under 今日要事; otherwise it inherits the active tag, so an item added
                    // while viewing 工作 is filed under 工作.
                    if (string.IsNullOrWhiteSpace(text)) return;

                    bool parsed = PrireNorScheduler.TryParseNaturalLanguageTime(text.Trim(), out string cleanTitle, out DateTime? parsedTime);

                    string titleToSave = string.IsNullOrWhiteSpace(cleanTitle) ? text.Trim() : cleanTitle;

                    // The Id is a GUID in "N" form: 32 hex digits without hyphens. ReminderTime
                    // takes whatever the parser returned, but ReminderEnabled is true only when
                    // parsing succeeded with a value. New items always start with the green
                    // #00DCA0 priority.
                    var newItem = new TileCustomItem
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Title = titleToSave,
                        CreatedAt = DateTime.UtcNow,
                        IsCompleted = false,
                        Tag = (string.IsNullOrEmpty(tile.Config.ActiveTodoTag) || tile.Config.ActiveTodoTag == "全部" || tile.Config.ActiveTodoTag == "已完成") ? "今日要事" : tile.Config.ActiveTodoTag,
                        ReminderTime = parsedTime,
                        ReminderEnabled = parsed && parsedTime.HasValue,
                        PriorityColor = "#00DCA0"
                    };
                    tile.Config.Items.Add(newItem);
                    onStateChanged();
                    tile.Render();
                });
            }, ZenithMenuIcons.Plus);

            menu.Items.Add(new ToolStripSeparator());

            bool isSticky = tile.Config.TodoViewMode == "sticky";
            string switchText = isSticky ? "切换为清单视图" : "切换为便签视图";
            menu.Add360LightItem(switchText, () =>
            {
                tile.Config.TodoViewMode = isSticky ? "list" : "sticky";
                tile.Config.ViewMode = isSticky ? TileViewMode.List : TileViewMode.Grid;
                onStateChanged();
                tile.Render();
            }, ZenithMenuIcons.Arrange);

            var tagFilterMenu = new ToolStripMenuItem("筛选事项")
            {
                Height = 29,
                AutoSize = false,
                Width = 204,
                Image = ZenithMenuIcons.Arrange
            };
            ZenithContextMenuStrip.Apply360LightThemeToDropDown(tagFilterMenu.DropDown);
            // The filter list adds 全部 and 已完成 but has no 倒数 entry. Each entry is checked when it
            // equals ActiveTodoTag.
            string[] standardFilters = { "全部", "今日要事", "日程提醒", "工作", "灵感便签", "已完成" };
            foreach (var tag in standardFilters)
            {
                tagFilterMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem(tag, () =>
                {
                    tile.Config.ActiveTodoTag = tag;
                    onStateChanged();
                    tile.Render();
                }, null, default, tile.Config.ActiveTodoTag == tag));
            }
            menu.Items.Add(tagFilterMenu);

            // The cleanup entry appears only when at least one item is completed, and its label
            // shows the count at build time, e.g. "清理已完成 (4)". On click, the completed items are
            // first copied into a list and each is reported to NoteStore; only then are they
            // removed in one RemoveAll.
            int completedCount = tile.Config.Items.Count(i => i.IsCompleted);
            if (completedCount > 0)
            {
                menu.Add360LightItem($"清理已完成 ({completedCount})", () =>
                {
                    foreach (var removed in tile.Config.Items.Where(i => i.IsCompleted).ToList())
                        NoteStore.OnTodoRemoved(removed.Id);
                    tile.Config.Items.RemoveAll(i => i.IsCompleted);
                    onStateChanged();
                    tile.Render();
                }, ZenithMenuIcons.Tidy);
            }

            menu.Items.Add(new ToolStripSeparator());

            menu.Add360LightItem("改变外观", () =>
            {
                WorkspaceManager.Current?.OpenSettingsCenter(1);
            }, ZenithMenuIcons.Appearance, false, true);

            menu.Add360LightItem("设置中心…", () => onOpenSettings(), ZenithMenuIcons.Properties);

            return menu;
        }

        /// <summary>
        /// Menu for a multi-selection of box items. Labels carry the selection count taken at build
        /// time. Clearing the selection is left to onClearSelection.
        /// </summary>
        public static ZenithContextMenuStrip CreateMultiItemMenu(
            IReadOnlyList<TileCustomItem> items,
            TileWindow tile,
            Action onStateChanged,
            Action onClearSelection)
        {
            var menu = new ZenithContextMenuStrip(true);
            menu.AddHeaderItem($"已批量选中 {items.Count} 个收纳项");

            menu.AddCustomItem($"批量打开 ({items.Count})", () =>
            {
                foreach (var item in items) if (!string.IsNullOrEmpty(item.FilePath)) DesktopIconManager.LaunchPathAsync(item.FilePath);
            }, ZenithMenuIcons.MultiOpen, default, false, "Enter");

            menu.AddCustomItem($"从收纳盒批量移出 ({items.Count})", () =>
            {
                // Each item is moved back with a no-op callback. The selection reset, state change
                // and redraw happen once after the loop, not once per item.
                foreach (var item in items) WorkspaceManager.MoveItemBackToDesktop(item, tile, () => { });
                onClearSelection();
                onStateChanged();
                tile.Render();
            }, ZenithMenuIcons.Remove, default, false, "Del");

            // The list of deletable items is fixed at build time and includes only items whose
            // path exists, so the count in the label can be smaller than the selection.
            var validFiles = items.Where(i => !string.IsNullOrEmpty(i.FilePath) && (File.Exists(i.FilePath) || Directory.Exists(i.FilePath))).ToList();
            if (validFiles.Count > 0)
                menu.AddCustomItem($"批量删除 ({validFiles.Count})", () =>
                {
                    if (MessageBox.Show($"确定要将选中的 {validFiles.Count} 个源文件移至系统回收站吗？\n可在 Windows 回收站中撤销恢复。", "批量删除确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        foreach (var item in validFiles)
                        {
                            Win32.SendToRecycleBin(item.FilePath);
                            tile.Config.Items.Remove(item);
                        }
                        onClearSelection();
                        onStateChanged();
                        tile.Render();
                    }
                }, ZenithMenuIcons.Trash, default, false, null, "danger");

            menu.Items.Add(new ToolStripSeparator());
            menu.AddCustomItem("批量复制物理路径", () =>
            {
                // Paths are joined one per line. If no selected item has a path, the clipboard is
                // left alone.
                var paths = items.Where(i => !string.IsNullOrEmpty(i.FilePath)).Select(i => i.FilePath);
                string all = string.Join(Environment.NewLine, paths);
                if (!string.IsNullOrEmpty(all)) try { Clipboard.SetText(all); } catch { }
            }, ZenithMenuIcons.Copy);

            menu.Items.Add(new ToolStripSeparator());
            menu.AddCustomItem("取消多项选择", () => { onClearSelection(); tile.Render(); }, null, default, false, "Esc");

            return menu;
        }

        /// <summary>
        /// 系统托盘（毛球中枢）右键菜单
        /// </summary>
        public static ZenithContextMenuStrip CreateTrayMenu(
            Action onToggleRunner,
            Action onToggleAllTiles,
            Action onNewTile,
            Action<TileType, string>? onNewSpecificTile,
            Action<string> onSwitchProfile,
            Action onOpenArchive,
            Action onToggleDesktopIcons,
            Action onToggleStartup,
            Action onToggleLockAll,
            bool isAllLocked,
            Action onArrangeTiles,
            Action onResetDefault,
            Action onExit,
            Action? onExecuteQuickJanitor = null,
            Action? onOpenSettings = null,
            Action? onTogglePeekDock = null,
            bool isPeekDockEnabled = false)
        {
            // Tray menu. Quick tidy and settings use the given callbacks when they are supplied,
            // and fall back to the current workspace otherwise.
            var menu = new ZenithContextMenuStrip(true);

            // 1. 一键整理桌面（高频独立快捷按钮）
            menu.Add360LightItem("一键整理桌面", () =>
            {
                if (onExecuteQuickJanitor != null) onExecuteQuickJanitor();
                else WorkspaceManager.Current?.ExecuteJanitorQuickTidy(true);
            }, ZenithMenuIcons.Tidy);

            // 2. 收纳容器操作 (创建新收纳盒子菜单)
            var createMenu = new ToolStripMenuItem("新建桌面收纳盒")
            {
                Height = 29,
                AutoSize = false,
                Width = 204,
                Image = ZenithMenuIcons.Plus
            };
            ZenithContextMenuStrip.Apply360LightThemeToDropDown(createMenu.DropDown);

            // onNewSpecificTile receives the tile type together with a default title for the new
            // box.
            createMenu.DropDownItems.Add(ZenithContextMenuStrip.Create360LightSubMenuItem("图标收纳盒", () => onNewSpecificTile(TileType.IconBox, "新建图标收纳盒"), ZenithMenuIcons.App, false, true));
            createMenu.DropDownItems.Add(ZenithContextMenuStrip.Create360LightSubMenuItem("文件夹映射", () => onNewSpecificTile(TileType.FolderPortal, "文件夹门户"), ZenithMenuIcons.Folder, false, true));

            menu.Items.Add(createMenu);

            // 3. 顶部速览栏（鼠标贴屏边顶部即弹出/隐藏）
            if (onTogglePeekDock != null)
                menu.Add360LightItem("顶部速览栏", onTogglePeekDock, ZenithMenuIcons.Eye, isPeekDockEnabled);

            menu.Items.Add(new ToolStripSeparator());

            // 4. 锁定与可见性控制
            menu.Add360LightItem(isAllLocked ? "解锁收纳盒位置" : "锁定收纳盒位置", onToggleLockAll, ZenithMenuIcons.Lock, isAllLocked);

            // allHidden is true only when a workspace is current and every tile is collapsed. A
            // current workspace with no tiles also gives true, because All is true on an empty
            // list, so the label offers 展开所有收纳盒. The item's check state is the inverse of this
            // flag.
            bool allHidden = WorkspaceManager.Current != null && WorkspaceManager.Current.Config.Tiles.All(t => t.IsCollapsed);
            menu.Add360LightItem(allHidden ? "展开所有收纳盒" : "隐藏所有收纳盒", onToggleAllTiles, ZenithMenuIcons.Display, !allHidden);

            menu.Items.Add(new ToolStripSeparator());

            // 5. 独立的“设置中心”入口归集为一个高辨识度按钮菜单
            menu.Add360LightItem("设置中心", () =>
            {
                if (onOpenSettings != null) onOpenSettings();
                else WorkspaceManager.Current?.OpenSettingsCenter(1);
            }, ZenithMenuIcons.Properties);

            menu.Items.Add(new ToolStripSeparator());

            // 6. 退出程序
            menu.Add360LightItem("退出桌面", onExit, ZenithMenuIcons.Exit);

            return menu;
        }

        /// <summary>
        /// Shorter overload with fewer options. A specific-tile request is reduced to onNewTile,
        /// ignoring type and title. Lock and arrange become no-ops with isAllLocked set to false.
        /// The optional callbacks stay null, so the fallbacks in the full overload apply.
        /// </summary>
        public static ZenithContextMenuStrip CreateTrayMenu(
            Action onToggleRunner,
            Action onToggleAllTiles,
            Action onNewTile,
            Action<string> onSwitchProfile,
            Action onOpenArchive,
            Action onToggleDesktopIcons,
            Action onToggleStartup,
            Action onResetDefault,
            Action onExit)
        {
            return CreateTrayMenu(
                onToggleRunner,
                onToggleAllTiles,
                onNewTile,
                (t, title) => onNewTile(),
                onSwitchProfile,
                onOpenArchive,
                onToggleDesktopIcons,
                onToggleStartup,
                () => { },
                false,
                () => { },
                onResetDefault,
                onExit);
        }

        /// <summary>
        /// 小药箱（系统搜索）匹配结果右键菜单
        /// </summary>
        public static ZenithContextMenuStrip CreateSearchResultMenu(RunnerResult item, Action onExecute, Action onHide)
        {
            // Menu for a search result. The file-related entries appear only when the result is
            // marked as a direct file and ActionCmd exists as a file or folder at build time.
            var menu = new ZenithContextMenuStrip(true);

            // 1. 打开运行
            menu.AddCustomItem("打开运行", onExecute, ZenithMenuIcons.Play, default, false, "Enter");

            // 2. 安全上下文操作
            if (item.IsDirectFile && (File.Exists(item.ActionCmd) || Directory.Exists(item.ActionCmd)))
            {
                menu.AddCustomItem("在文件资源管理器中定位", () =>
                {
                    try
                    {
                        // onHide runs only after Explorer has been started; if Process.Start
                        // throws, the search view stays as it is.
                        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + item.ActionCmd + "\"") { UseShellExecute = true });
                        onHide();
                    }
                    catch { }
                }, ZenithMenuIcons.Explorer);

                menu.AddCustomItem("复制绝对物理路径", () =>
                {
                    try { Clipboard.SetText(item.ActionCmd); } catch { }
                }, ZenithMenuIcons.Copy);

                menu.Items.Add(new ToolStripSeparator());

                menu.AddCustomItem("属性", () => Win32.ShowFileProperties(item.ActionCmd), ZenithMenuIcons.Properties, default, false, "Alt+Enter");
            }

            return menu;
        }

        /// <summary>
        /// 文件夹门户文件列表项右键菜单
        /// </summary>
        public static ZenithContextMenuStrip CreatePortalItemMenu(
            VelteRix.Prototype.FileSystem.PortalItem item,
            VelteRix.Prototype.FileSystem.FolderPortal portal,
            TileWindow tile,
            Action onRefresh)
        {
            // Menu for one entry in a folder portal's listing, acting on real files in the mapped
            // folder. Changes that alter the folder call portal.Refresh and then onRefresh, so the
            // listing is read again before the redraw.
            var menu = new ZenithContextMenuStrip(true);

            // 1. 打开 / 进入文件夹
            string openText = item.IsDirectory ? "进入文件夹" : "打开文件";
            menu.AddCustomItem(openText, () =>
            {
                if (item.IsDirectory)
                {
                    // Opening a folder navigates the portal inside the tile instead of launching
                    // Explorer; onRefresh then redraws the new location.
                    portal.NavigateTo(item.FullPath);
                    onRefresh();
                }
                else
                {
                    try { Process.Start(new ProcessStartInfo(item.FullPath) { UseShellExecute = true }); } catch { }
                }
            }, item.IsDirectory ? ZenithMenuIcons.Folder : ZenithMenuIcons.Play, default, false, "Enter");

            menu.AddCustomItem("在文件资源管理器中定位", () =>
            {
                try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + item.FullPath + "\"") { UseShellExecute = true }); } catch { }
            }, ZenithMenuIcons.Explorer);

            // The extension is lower-cased and matched against .exe, .bat, .cmd and .ps1. Unlike
            // box items, .lnk and .msi are not offered here.
            if (Path.GetExtension(item.FullPath).ToLowerInvariant() is ".exe" or ".bat" or ".cmd" or ".ps1")
            {
                menu.AddCustomItem("以管理员身份运行", () =>
                {
                    try { Process.Start(new ProcessStartInfo(item.FullPath) { UseShellExecute = true, Verb = "runas" }); } catch { }
                }, ZenithMenuIcons.Shield);
            }

            menu.AddCustomItem("复制完整路径", () =>
            {
                try { Clipboard.SetText(item.FullPath); } catch { }
            }, ZenithMenuIcons.Copy);

            menu.Items.Add(new ToolStripSeparator());

            // 2. 重命名
            menu.AddCustomItem("重命名...", () =>
            {
                SimpleInputDialog.Show("重命名项目", "请输入新的文件或文件夹名称:", item.Name, newName =>
                {
                    // Input is trimmed and trailing dots and spaces are stripped, since Windows
                    // drops them from file names: "report. " becomes "report". Any invalid
                    // file-name character brings up a message and stops. An empty result or an
                    // unchanged name does nothing.
                    newName = (newName ?? "").Trim().TrimEnd('.', ' ');
                    if (newName.Length > 0 && newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    {
                        MessageBox.Show("名称里不能包含 \\ / : * ? \" < > | 这些字符。", "重命名", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    if (!string.IsNullOrWhiteSpace(newName) && !newName.Equals(item.Name, StringComparison.Ordinal))
                    {
                        try
                        {
                            // The target sits beside the item. Path.GetDirectoryName returns null
                            // only for a root path, and then the portal's current folder is used.
                            string targetPath = Path.Combine(Path.GetDirectoryName(item.FullPath) ?? portal.CurrentPath, newName);
                            // 同一个目录里改大小写（README.md → Readme.md）本来就是合法的；
                            // 别被 Windows 把 Readme.md 当成 README.md 给挡住
                            bool caseOnly = newName.Equals(item.Name, StringComparison.OrdinalIgnoreCase);
                            if (!caseOnly && (File.Exists(targetPath) || Directory.Exists(targetPath)))
                            {
                                MessageBox.Show("这里已经有一个叫“" + newName + "”的文件或文件夹了。", "重命名", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                return;
                            }
                            // Folders and files need different move calls. A failing move, for
                            // example on a file in use, throws, and the exception's message is
                            // shown.
                            if (item.IsDirectory) Directory.Move(item.FullPath, targetPath);
                            else File.Move(item.FullPath, targetPath);
                            portal.Refresh();
                            onRefresh();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("重命名失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                });
            }, ZenithMenuIcons.Rename, default, false, "F2");

            // 3. 删除
            menu.AddCustomItem("删除到回收站", () =>
            {
                // The confirmation names the type, the item's name and its full path. The listing
                // is refreshed whether or not the delete worked, and a notice appears only when it
                // failed and the item is still there.
                string typeStr = item.IsDirectory ? "文件夹" : "文件";
                DialogResult res = MessageBox.Show($"确定要将此{typeStr}移至回收站吗？\n\n{item.Name}\n{item.FullPath}", "删除确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (res == DialogResult.Yes)
                {
                    bool ok = Win32.SendToRecycleBin(item.FullPath);
                    portal.Refresh();
                    onRefresh();
                    // 删除失败且源还在时提示一句
                    if (!ok && (File.Exists(item.FullPath) || Directory.Exists(item.FullPath)))
                        MessageBox.Show("没能删除“" + item.Name + "”，可能正在被使用。", "删除", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }, ZenithMenuIcons.Trash, default, false, "Del", "danger");

            // 4. 系统安全属性
            menu.AddCustomItem("属性", () =>
            {
                Win32.ShowFileProperties(item.FullPath);
            }, ZenithMenuIcons.Properties, default, false, "Alt+Enter");

            return menu;
        }

        /// <summary>
        /// 文件夹门户收纳盒空白处右键菜单 (包括排序、新建、刷新)
        /// </summary>
        public static ZenithContextMenuStrip CreatePortalBlankMenu(
            VelteRix.Prototype.FileSystem.FolderPortal portal,
            TileWindow tile,
            Action onRefresh,
            Action onStateChanged,
            Action<TileWindow> onDeleteRequested)
        {
            // Menu for the empty area of a folder portal. Unlike the box menus, it uses the dark
            // dropdown theme and wider 250-pixel entries.
            var menu = new ZenithContextMenuStrip(true);

            // --- 1. 查看 (大图标 / 列表) ---
            var viewSubMenu = new ToolStripMenuItem("查看 (V)")
            {
                Height = 32,
                AutoSize = false,
                Width = 250,
                Image = ZenithMenuIcons.Arrange
            };
            ZenithContextMenuStrip.ApplyDarkThemeToDropDown(viewSubMenu.DropDown);

            // 使用已有的网格和列表视图绑定到原 TileConfig 属性
            viewSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("网格大图标视图 (天才猫经典)", () =>
            {
                tile.Config.ViewMode = TileViewMode.Grid;
                onStateChanged();
                tile.Render();
            }, null, default, tile.Config.ViewMode == TileViewMode.Grid));
            viewSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("紧凑列表视图 (高密度清单)", () =>
            {
                tile.Config.ViewMode = TileViewMode.List;
                onStateChanged();
                tile.Render();
            }, null, default, tile.Config.ViewMode == TileViewMode.List));

            menu.Items.Add(viewSubMenu);

            // --- 2. 排序方式 ---
            var sortSubMenu = new ToolStripMenuItem("排序方式 (O)")
            {
                Height = 32,
                AutoSize = false,
                Width = 250,
                Image = ZenithMenuIcons.Arrange
            };
            ZenithContextMenuStrip.ApplyDarkThemeToDropDown(sortSubMenu.DropDown);

            // The tile holds the portal sort as a string key. Each entry passes its key to
            // SetPortalSort and is checked when it equals the key read at build time. These
            // entries do not call onStateChanged or Render themselves.
            string currentSort = tile.PortalSortKey;

            sortSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("按名称", () => tile.SetPortalSort("name_asc"), null, default, currentSort == "name_asc"));
            sortSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("最新的在前", () => tile.SetPortalSort("time_desc"), null, default, currentSort == "time_desc"));
            sortSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("最早的在前", () => tile.SetPortalSort("time_asc"), null, default, currentSort == "time_asc"));
            sortSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("大文件在前", () => tile.SetPortalSort("size_desc"), null, default, currentSort == "size_desc"));
            sortSubMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("按类型", () => tile.SetPortalSort("type"), null, default, currentSort == "type"));

            menu.Items.Add(sortSubMenu);

            // --- 3. 刷新 ---
            menu.AddCustomItem("刷新 (R)", () =>
            {
                // Drops cached thumbnails, reads the folder again, then redraws, in that order so
                // the redraw sees the new contents.
                Services.ThumbnailCacheService.ClearCache();
                portal.Refresh();
                onRefresh();
            }, ZenithMenuIcons.Reset, default, false, "F5");

            menu.Items.Add(new ToolStripSeparator());

            // --- 4. 新建 ---
            menu.Items.Add(CreateNewSubMenu(newPath =>
            {
                // The target folder is passed as a function, so a file is created in whatever
                // folder the portal shows when the entry is clicked. The callback ignores the new
                // path and only refreshes.
                portal.Refresh();
                onRefresh();
            }, () => portal.CurrentPath));

            // --- 5. 常用快捷 ---

            // 从剪贴板粘贴 (Ctrl+V)
            menu.AddCustomItem("粘贴 (P)", () =>
            {
                // Portal paste goes through TryPasteClipboardFiles, which copies or moves
                // according to the clipboard's cut flag. The box menu's 粘贴 always moves, through
                // CutFileToBox.
                TryPasteClipboardFiles(portal.CurrentPath, addedList =>
                {
                    portal.Refresh();
                    onRefresh();
                });
            }, ZenithMenuIcons.Copy, default, false, "Ctrl+V");

            menu.Items.Add(new ToolStripSeparator());

            menu.AddCustomItem("在文件资源管理器中打开", () =>
            {
                // Starting the folder path through the shell opens it in Explorer; failures are
                // ignored.
                try { Process.Start(new ProcessStartInfo(portal.CurrentPath) { UseShellExecute = true }); } catch { }
            }, ZenithMenuIcons.Explorer);

            // 返回上一级 is offered only when the portal reports that it can go up.
            if (portal.CanGoUp)
            {
                menu.AddCustomItem("返回上一级", () =>
                {
                    portal.GoUp();
                    onRefresh();
                }, ZenithMenuIcons.Arrange, default, false, "Alt+Up");
            }

            // --- 6. 毛玻璃背景模糊选项 ---
            menu.AddCustomItem("毛玻璃背景模糊效果", () =>
            {
                // SetBackgroundBlur receives the inverse of the current value; the check mark
                // shows the value at build time.
                tile.SetBackgroundBlur(!tile.Config.BlurBackground);
                onRefresh(); // 刷新渲染
            }, ZenithMenuIcons.Properties, default, tile.Config.BlurBackground);

            // --- 7. 收纳盒功能项（锁定 / 映射 / 重命名）---
            menu.AddCustomItem("锁定收纳盒 (防误移/拉伸)", () =>
            {
                tile.Config.IsLocked = !tile.Config.IsLocked;
                onStateChanged();
                tile.Render();
            }, ZenithMenuIcons.Lock, default, tile.Config.IsLocked);

            menu.AddCustomItem("更改映射目标文件夹...", () => tile.PromptChangeFolderPortal(), ZenithMenuIcons.Folder);
            menu.AddCustomItem("重命名此文件夹门户...", () => tile.PromptRename(), ZenithMenuIcons.Rename);

            menu.Items.Add(new ToolStripSeparator());

            // --- 8. 系统管理 ---
            menu.AddCustomItem("⚙️ 桌面整理设置...", () => WorkspaceManager.Current?.OpenSettingsCenter(1), ZenithMenuIcons.Properties);
            menu.Items.Add(new ToolStripSeparator());

            // The confirmation says the source files stay on disk. Removal itself is left to
            // onDeleteRequested.
            menu.AddCustomItem("解散并删除此文件夹门户", () =>
            {
                DialogResult res = MessageBox.Show($"确定要移除文件夹门户【{tile.Config.Title}】吗？\n（物理磁盘中的源文件不会被删除）", "移除确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (res == DialogResult.Yes)
                {
                    onDeleteRequested(tile);
                }
            }, ZenithMenuIcons.Trash, default, false, null, "danger");

            return menu;
        }

        // ==========================================
        // 公共新建文件/文件夹子菜单工厂
        // ==========================================
        public static ToolStripMenuItem CreateNewSubMenu(Action<string> onFileCreated, Func<string> getTargetDirectory)
        {
            // Shared 新建 submenu. Each entry calls getTargetDirectory when clicked and hands that
            // folder to CreateNewItem with a type key. onFileCreated receives the created path.
            var newMenu = new ToolStripMenuItem("新建 (W)")
            {
                Height = 32,
                AutoSize = false,
                Width = 250,
                Image = ZenithMenuIcons.Plus
            };
            ZenithContextMenuStrip.ApplyDarkThemeToDropDown(newMenu.DropDown);

            newMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("文件夹", () =>
            {
                CreateNewItem(getTargetDirectory(), "folder", onFileCreated);
            }, ZenithMenuIcons.Folder));

            newMenu.DropDownItems.Add(new ToolStripSeparator());

            newMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("文本文档 (.txt)", () =>
            {
                CreateNewItem(getTargetDirectory(), "txt", onFileCreated);
            }, ZenithMenuIcons.Copy));

            newMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("Microsoft Excel 工作表 (.xlsx)", () =>
            {
                CreateNewItem(getTargetDirectory(), "xlsx", onFileCreated);
            }, ZenithMenuIcons.Properties));

            newMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("Microsoft Word 文档 (.docx)", () =>
            {
                CreateNewItem(getTargetDirectory(), "docx", onFileCreated);
            }, ZenithMenuIcons.Properties));

            newMenu.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem("Microsoft PowerPoint 演示文稿 (.pptx)", () =>
            {
                CreateNewItem(getTargetDirectory(), "pptx", onFileCreated);
            }, ZenithMenuIcons.Properties));

            return newMenu;
        }

        /// <summary>
        /// Creates an empty folder or file in targetDir under a free default name and reports its
        /// path. targetDir is created first if it is missing. Folder names count up from 2: if
        /// 新建文件夹 exists, the next is "新建文件夹 (2)", then "(3)". Any exception shows a warning and
        /// skips onFileCreated.
        /// </summary>
        private static void CreateNewItem(string targetDir, string itemType, Action<string> onFileCreated)
        {
            try
            {
                Directory.CreateDirectory(targetDir);
                if (itemType == "folder")
                {
                    string baseName = Path.Combine(targetDir, "新建文件夹");
                    string testName = baseName;
                    int count = 2;
                    while (Directory.Exists(testName)) testName = $"{baseName} ({count++})";
                    Directory.CreateDirectory(testName);
                    onFileCreated(testName);
                }
                else
                {
                    // Known type keys map to fixed default names. Any other key becomes "新建文件."
                    // plus the key, so "md" would give 新建文件.md.
                    string baseFileName = itemType switch
                    {
                        "txt" => "新建文本文档.txt",
                        "xlsx" => "新建 Microsoft Excel 工作表.xlsx",
                        "docx" => "新建 Microsoft Word 文档.docx",
                        "pptx" => "新建 Microsoft PowerPoint 演示文稿.pptx",
                        _ => "新建文件." + itemType
                    };

                    // When a name is taken, the counter goes before the extension: 新建文本文档.txt
                    // becomes 新建文本文档 (2).txt. Only files are checked here, not folders with the
                    // same name.
                    string fullPath = Path.Combine(targetDir, baseFileName);
                    int count = 2;
                    string baseName = Path.GetFileNameWithoutExtension(baseFileName);
                    string ext = Path.GetExtension(baseFileName);
                    while (File.Exists(fullPath)) fullPath = Path.Combine(targetDir, $"{baseName} ({count++}){ext}");

                    // The new file is written with zero bytes.
                    File.WriteAllBytes(fullPath, Array.Empty<byte>());
                    onFileCreated(fullPath);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("创建失败: " + ex.Message, "新建项", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// 读 Explorer 写进剪贴板的 "Preferred DropEffect"，判断这次是「剪切」(DROPEFFECT_MOVE=2) 还是「复制」(COPY=1)。
        /// 读不出来就按「复制」算（历史行为）。
        /// </summary>
        private static bool ClipboardIsCut()
        {
            // The preferred drop effect is read as a 4-byte integer. It counts as a cut only when
            // the move bit (2) is set and the copy bit (1) is clear. So 2 means cut, while 1 and 3
            // both count as copy. Missing data, a stream shorter than 4 bytes, or any error gives
            // false.
            try
            {
                if (Clipboard.GetData("Preferred DropEffect") is MemoryStream ms && ms.Length >= 4)
                {
                    byte[] raw = new byte[4];
                    ms.Position = 0;
                    ms.Read(raw, 0, 4);
                    int effect = BitConverter.ToInt32(raw, 0);
                    return (effect & 2) != 0 && (effect & 1) == 0; // MOVE 而不是 COPY
                }
            }
            catch { /* 读不出来就按复制处理 */ }
            return false;
        }

        /// <summary>
        /// 把剪贴板里从资源管理器复制/剪切来的文件或文件夹，搬进（或复制进）目标文件夹；
        /// 让你像在资源管理器里那样 Ctrl+V。行为分两类——
        /// 1）复制（Ctrl+C）：搬完剪贴板里的原件还在，同一份文件变两份；
        /// 2）剪切（Ctrl+X）：搬完剪贴板里的原件就会消失，只留目标里那份。
        /// 同一个盘符里就是移动，不多占一点空间；跨盘还是复制（没办法免）。
        /// 剪切搬完会自动清掉剪贴板，免得再粘一次又撞上一份不在的东西。
        /// </summary>
        public static void TryPasteClipboardFiles(string targetDir, Action<List<string>> onPasted)
        {
            // added collects the destination of each successful source, and failed collects short
            // reasons. An error in one source does not stop the others. cut is read once, before
            // the loop, and applies to all sources.
            var added = new List<string>();
            var failed = new List<string>(); // 单个粘贴失败
            bool cut = false;                // 真正的“剪切”：源已被移走
            try
            {
                // With no file list on the clipboard, or an empty one, the method returns before
                // anything happens, and onPasted is not called.
                if (!Clipboard.ContainsFileDropList()) return;
                StringCollection sources = Clipboard.GetFileDropList();
                if (sources == null || sources.Count == 0) return;

                Directory.CreateDirectory(targetDir);
                // Explorer 的“剪切”要按移动处理，不能照旧当复制粘
                cut = ClipboardIsCut();
                foreach (string src in sources)
                {
                    if (string.IsNullOrEmpty(src)) continue;
                    try
                    {
                        // Trailing backslashes are trimmed so a folder path still yields its name.
                        // An item pasted into the folder it already sits in is skipped.
                        string nm = Path.GetFileName(src.TrimEnd('\\'));
                        string dest = Path.Combine(targetDir, nm);
                        if (string.Equals(src.TrimEnd('\\'), dest, StringComparison.OrdinalIgnoreCase)) continue; // 自己放自己这儿就不动

                        int count = 2;
                        string bName = Path.GetFileNameWithoutExtension(nm);
                        string ext = Path.GetExtension(nm);
                        // Files get a free name by putting a counter before the extension (a.txt,
                        // a (2).txt, …), checked against both files and folders. A cut moves the
                        // file; a copy duplicates it.
                        if (File.Exists(src)) // 文件
                        {
                            while (File.Exists(dest) || Directory.Exists(dest)) dest = Path.Combine(targetDir, $"{bName} ({count++}){ext}");
                            if (cut) File.Move(src, dest);
                            else File.Copy(src, dest);
                            added.Add(dest);
                        }
                        else if (Directory.Exists(src)) // 文件夹（整套带走）
                        {
                            // 名字被占就加序号
                            while (Directory.Exists(dest) || File.Exists(dest)) dest = Path.Combine(targetDir, $"{nm} ({count++})");

                            // 不能粘进它自己里面，否则会无限递归复制
                            string dstFull = Path.GetFullPath(dest);
                            // Folders add the counter after the whole name, so "v1.2" becomes
                            // "v1.2 (2)". A destination inside the source itself is refused:
                            // pasting C:\Work into C:\Work\Sub gives C:\Work\Sub\Work, which
                            // starts with "C:\Work\", and it is recorded as a failure.
                            string srcFull = Path.GetFullPath(src).TrimEnd('\\');
                            if (dstFull.StartsWith(srcFull + "\\", StringComparison.OrdinalIgnoreCase))
                            {
                                failed.Add(nm + "（不能粘贴进它自己里面）");
                                continue;
                            }

                            // A cut within the same drive root moves the folder in one step.
                            // Otherwise the whole tree is copied, and for a cut the source is then
                            // sent to the recycle bin.
                            bool sameDrive = string.Equals(Path.GetPathRoot(srcFull), Path.GetPathRoot(dstFull),
                                StringComparison.OrdinalIgnoreCase);
                            if (cut && sameDrive)
                            {
                                // 同盘剪切直接移动
                                Directory.Move(src, dest);
                            }
                            else
                            {
                                TileWindow.CopyDirectoryRecursiveSafe(src, dest);
                                if (cut)
                                {
                                    // 源不同盘：复制后丢回收站，免得 Explorer 剪切还剩一份
                                    Win32.SendToRecycleBin(src);
                                }
                            }
                            added.Add(dest);
                        }
                    }
                    catch (Exception ex)
                    {
                        failed.Add(Path.GetFileName(src) + "（" + ex.Message + "）");
                    }
                }
            }
            catch (Exception ex)
            {
                failed.Add(ex.Message);
            }

            // After at least one success, a cut clears the clipboard, the shell is notified, and
            // onPasted runs with the list of destinations. Exceptions from onPasted are swallowed.
            // When nothing was pasted, the clipboard is left as it was.
            if (added.Count > 0)
            {
                // 真正搬走了才清剪贴板；没搬成就别动它（万一只是中途出事，原件还在）
                if (cut) { try { Clipboard.Clear(); } catch { /* 剪贴板被别的程序占着 */ } }
                Win32.NotifyShellChange();
                try { onPasted(added); } catch { }
            }
            // 有粘失败的项就提示一句，附上第一条原因
            if (failed.Count > 0)
            {
                // Failures produce one toast. With some successes it reports both counts, e.g. 3
                // pasted and 1 failed gives "粘贴了 3 个，1 个没成功"; otherwise it says "粘贴没成功". Only the
                // first failure's reason is shown.
                string msg = added.Count > 0
                    ? $"粘贴了 {added.Count} 个，{failed.Count} 个没成功"
                    : "粘贴没成功";
                string detail = failed[0];
                GeniusNoticeToast.Show("folder", msg, detail, null, 6000,
                    System.Drawing.Color.FromArgb(251, 191, 36), "paste");
            }
        }

        /// <summary>
        /// 在指定收纳盒外壳内粘贴剪贴板文件（文件与文件夹均会移动到收纳盒中）。
        /// </summary>
        public static void PasteClipboardIntoBox(TileWindow tile, Action onDone)
        {
            // Every existing source is passed to WorkspaceManager.CutFileToBox, and the path it
            // returns is added to the tile. A source that fails is skipped silently, and no error
            // is ever shown. The desktop refresh and onDone happen only when at least one source
            // was moved.
            try
            {
                if (!Clipboard.ContainsFileDropList()) return;
                StringCollection sources = Clipboard.GetFileDropList();
                if (sources == null || sources.Count == 0) return;

                int movedCount = 0;
                foreach (string src in sources)
                {
                    if (string.IsNullOrEmpty(src)) continue;

                    if (File.Exists(src) || Directory.Exists(src))
                    {
                        try
                        {
                            string finalPath = WorkspaceManager.CutFileToBox(tile, src);
                            tile.AddFileItem(finalPath);
                            movedCount++;
                        }
                        catch { }
                    }
                }

                if (movedCount > 0)
                {
                    // 通知桌面刷新
                    DesktopIconManager.NotifyDesktopChanged();
                    onDone();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 从剪贴板创建快捷方式 (.lnk) 并放入收纳盒。
        /// 快捷方式指向源文件，源文件保留在原位置不动；收纳盒中生成 .lnk 文件。
        /// </summary>
        public static void TryPasteClipboardShortcuts(string targetDir, Action<List<string>> onPasted)
        {
            // Each existing source gets a shortcut named after it without its extension:
            // report.docx gives report.lnk, and a second one gives report (2).lnk. The sources
            // themselves are not touched.
            try
            {
                if (!Clipboard.ContainsFileDropList()) return;
                StringCollection sources = Clipboard.GetFileDropList();
                if (sources == null || sources.Count == 0) return;

                var added = new List<string>();
                Directory.CreateDirectory(targetDir);
                foreach (string src in sources)
                {
                    if (string.IsNullOrEmpty(src)) continue;
                    if (!File.Exists(src) && !Directory.Exists(src)) continue;

                    string name = Path.GetFileNameWithoutExtension(src);
                    // A name left empty or blank once the extension is removed, such as
                    // ".gitignore", falls back to the full file name.
                    if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileName(src);
                    string lnkPath = Path.Combine(targetDir, name + ".lnk");
                    int counter = 2;
                    while (File.Exists(lnkPath))
                        lnkPath = Path.Combine(targetDir, $"{name} ({counter++}).lnk");

                    // Only shortcuts that were created are collected. A failure inside
                    // CreateShellShortcut skips that source quietly, while an exception outside it
                    // shows one warning for the whole paste.
                    if (CreateShellShortcut(lnkPath, src))
                        added.Add(lnkPath);
                }

                if (added.Count > 0)
                {
                    Win32.NotifyShellChange();
                    onPasted(added);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("创建快捷方式失败: " + ex.Message, "粘贴快捷方式", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// 用 Windows Script Host 创建 .lnk 快捷方式文件。
        /// </summary>
        private static bool CreateShellShortcut(string lnkPath, string targetPath)
        {
            try
            {
                // The Windows Script Host shell object is created late-bound from its ProgID and
                // driven through dynamic, so no interop assembly is referenced. The shortcut's
                // working directory is the target's parent folder. Any failure, including a
                // missing ProgID, returns false instead of throwing.
                Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return false;

                dynamic? shell = Activator.CreateInstance(shellType);
                if (shell == null) return false;

                dynamic shortcut = shell.CreateShortcut(lnkPath);
                shortcut.TargetPath = targetPath;
                shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath) ?? "";
                shortcut.Save();
                return true;
            }
            catch
            {
                return false;
            }
        }

        // ==========================================
        // 首页主桌右键菜单项
        // ==========================================

        public static ZenithContextMenuStrip CreateNewBoxChoiceMenu(Action onCreateIconBox, Action onCreateFolderPortal)
        {
            // Both choice menus call their callbacks with ?.Invoke, so a null callback makes its
            // entry do nothing.
            var menu = new ZenithContextMenuStrip(true);
            menu.AddCustomItem("📦 新建图标收纳盒 (标准收纳盒)", () => onCreateIconBox?.Invoke(), ZenithMenuIcons.Plus);
            menu.AddCustomItem("📁 新建文件夹映射 (物理目录直通桌面)...", () => onCreateFolderPortal?.Invoke(), ZenithMenuIcons.Folder);
            return menu;
        }

        public static ZenithContextMenuStrip CreateFileManagerChoiceMenu(Action onOpenNovaDisk, Action onOpenExplorer)
        {
            var menu = new ZenithContextMenuStrip(true);
            menu.AddCustomItem("🐱 空间管家（C 盘体检 · 清理 · 搬到其他盘）", () => onOpenNovaDisk?.Invoke(), ZenithMenuIcons.Lightning);
            menu.AddCustomItem("📂 打开传统 Windows 资源管理器 (Explorer)", () => onOpenExplorer?.Invoke(), ZenithMenuIcons.Explorer);
            return menu;
        }

        /// <summary>
        /// 首页主收纳盒右键菜单：新建待办、一键整理、新建收纳盒、设置中心与退出入口
        /// </summary>
        public static ZenithContextMenuStrip CreateHomeMainMenu(
            TileWindow tile,
            Action onStateChanged,
            Action onNewTileRequested,
            Action<TileWindow> onDeleteRequested,
            Action onPromptRename,
            Action onImportDesktop)
        {
            // Home main box menu. Unlike the regular box menu, it calls WorkspaceManager.Current
            // directly for tidying, creating boxes, settings and exit, and each of these does
            // nothing when no workspace is current. New to-dos from the editor are added to this
            // tile.
            var menu = new ZenithContextMenuStrip(true);

            // 1. 快捷添加待办
            menu.Add360LightItem("新建待办事项…", () =>
            {
                var editor = new PrireNorEventEditorWindow(null, newItem =>
                {
                    tile.Config.Items.Add(newItem);
                    onStateChanged();
                    tile.Render();
                });
                editor.Show();
            }, ZenithMenuIcons.Pin);

            menu.Items.Add(new ToolStripSeparator());

            // --- 一键整理桌面 ---
            menu.Add360LightItem("一键整理桌面", () =>
            {
                WorkspaceManager.Current?.ExecuteJanitorQuickTidy(true);
            }, ZenithMenuIcons.Tidy);

            // 2. 收纳容器操作 (创建新收纳盒子菜单)
            var createMenu = new ToolStripMenuItem("新建桌面收纳盒")
            {
                Height = 29,
                AutoSize = false,
                Width = 204,
                Image = ZenithMenuIcons.Plus
            };
            ZenithContextMenuStrip.Apply360LightThemeToDropDown(createMenu.DropDown);

            // The icon box gets the default title 新建收纳盒, while the folder mapping passes null as
            // its title.
            createMenu.DropDownItems.Add(ZenithContextMenuStrip.Create360LightSubMenuItem("图标收纳盒", () => WorkspaceManager.Current?.CreateNewTile(TileType.IconBox, "新建收纳盒"), ZenithMenuIcons.App, false, true));
            createMenu.DropDownItems.Add(ZenithContextMenuStrip.Create360LightSubMenuItem("文件夹映射", () => WorkspaceManager.Current?.CreateNewTile(TileType.FolderPortal, null), ZenithMenuIcons.Folder, false, true));

            menu.Items.Add(createMenu);

            menu.Items.Add(new ToolStripSeparator());

            // 3. 独立的“设置中心”入口归集为一个高辨识度按钮菜单
            menu.Add360LightItem("设置中心…", () => WorkspaceManager.Current?.OpenSettingsCenter(1), ZenithMenuIcons.Properties);

            menu.Items.Add(new ToolStripSeparator());

            // 4. 退出程序
            menu.Add360LightItem("退出桌面", () => WorkspaceManager.Current?.ExitApplication(), ZenithMenuIcons.Exit);

            return menu;
        }
    }
}
