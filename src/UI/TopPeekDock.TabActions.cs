/*
 * Handles what the top peek bar's tabs do: OLE drags over and onto them, dragging a tab's file or
 * folder out, the context and overflow menus, and opening, copying, relocating or re-pinning
 * pinned files, folders, apps and windows. Each index into _pins is the same tab index that _bar
 * hit-tests, flashes and draws. During a drag, OnOleOver records the hovered tab and when the
 * pointer arrived, TickOleSpring reads that state against the current tick, and OnOleDrop ends by
 * calling OnOleLeave to reset it. _selfDragging stops the bar from pinning items that come from
 * its own drag-out. _suppressPeekUntilLeave is set after an open or a drag-out. Every menu sets
 * _menuOpen and clears it in each item callback.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services.Files;

namespace VelteRix.Prototype.UI;

public sealed partial class TopPeekDock : IDisposable
{
    /// <summary>
    /// 把「停在哪个标签」同步进释放态——给 OLE 拖拽经过时调。<br/>
    /// 文件夹标签算出移动 / 复制；空白处算固定到速览。
    /// </summary>
    void OnOleOver(DragEventArgs e)
    {
        // Negative hit results are handled further down as the bar's blank area, not as a tab.
        var pt = new Point(e.X, e.Y);
        var idx = this._bar.HitTab(pt);
        // When the hovered tab changes, the spring clock and the fired flag are reset, so
        // TickOleSpring times the hover from the moment the pointer reached this tab.
        if (idx != this._oleTab)
        {
            this._oleTab = idx;
            this._oleTabSince = Environment.TickCount64;
            this._oleSprung = false;
        }

        string? hint = null;
        // The effect starts as None, so any branch that does not set it refuses the drop.
        e.Effect = DragDropEffects.None;
        // The payload size is used only to decide whether a refused folder drop shows a hint; a
        // null file list counts as 0.
        var count = this._oleFiles?.Length ?? 0;
        if (idx >= 0 && idx < _pins.Count)
        {
            var p = _pins[idx];
            if (p.Kind == "folder")
            {
                if (p.Missing)
                {
                    hint = "找不到这个文件夹";
                }
                else
                {
                    // FolderDropEffect picks Move, Copy or None for this target and returns the
                    // sources to transfer through srcs.
                    var eff = FolderDropEffect(e, p.Path!, out var srcs);
                    e.Effect = eff;
                    if (eff == DragDropEffects.None)
                    {
                        // A None result with files in the payload is reported as the items already
                        // being in that folder; with no files no hint is shown.
                        hint = count > 0 ? "已经在这个文件夹里了" : null;
                    }
                    else
                    {
                        var move = eff == DragDropEffects.Move;
                        // The hint names the opposite modifier. A move suggests Ctrl to copy, and
                        // a copy suggests Shift to move.
                        hint = $"松手：{(move ? "移动" : "复制")} {srcs.Count} 项到「{_bar.DisplayTitle(idx)}」 · 按住 {(move ? "Ctrl 改成复制" : "Shift 改成移动")}";
                    }
                }
            }
            else if (IsPeekable(idx))
            {
                // Window tabs accept no drop and the effect stays None; the hint asks the user to
                // hover so TickOleSpring can reveal the window.
                hint = "停一下，打开这个窗口再放进去";
            }
        }
        else
        {
            var pin = PinnableDropped();
            // Drags started by DragTabOut are not offered for pinning, so a tab dragged over its
            // own bar cannot come back as a duplicate pin.
            if (!this._selfDragging && pin.Length > 0)
            {
                // Link is preferred, then Copy, depending on what the source allows. If it allows
                // neither, the drop is refused.
                e.Effect = (e.AllowedEffect & DragDropEffects.Link) != 0 ? DragDropEffects.Link
                    : (e.AllowedEffect & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy
                    : DragDropEffects.None;
                // The note that files are not moved is added only when at least one item is not a
                // directory.
                var hasFiles = Enumerable.Any<string>(pin, (string x) => !IsDir(x));
                hint = pin.Length == 1 ? "松手：把「" + FolderName(pin[0]) + "」固定到速览" : $"松手：把 {pin.Length} 项固定到速览";
                if (hasFiles)
                {
                    hint += "（文件不会被移动）";
                }
            }
        }

        // A tab is highlighted only when the drop would be accepted; otherwise DropIndex is -1.
        _bar.DropIndex = e.Effect != DragDropEffects.None && idx >= 0 ? idx : -1;
        // The whole bar lights up as a target only over blank space with an accepted effect.
        _bar.DropTargetActive = idx < 0 && (int)e.Effect != 0;
        // The hint is anchored to the tab's screen rectangle, or to the bar's bounds over blank
        // space. A null hint hides the window through ShowHint.
        ShowHint(hint!, idx >= 0 ? _bar.TabScreenRect(idx) : ((Control)_bar).Bounds);
    }

    /// <summary>悬在同一个标签上约 0.6 秒后展开：文件夹标签弹出预览，窗口标签揭开窗口。每个标签只弹一次，移过去才会再弹。</summary>
    void TickOleSpring(long now)
    {
        // The spring fires only when nothing has fired for this tab yet, the index is still valid,
        // and the time since the pointer arrived (now - _oleTabSince) has reached SpringDelayMs.
        if (_oleSprung || _oleTab < 0 || _oleTab >= _pins.Count || now - _oleTabSince < SpringDelayMs)
        {
            return;
        }

        // The flag is set before acting so the spring fires at most once. Only OnOleOver, on a tab
        // change, or OnOleLeave clears it.
        _oleSprung = true;
        if (IsFolderTab(_oleTab))
        {
            // The folder peek is not reopened if this tab's card is already showing.
            if (_peekIndex != _oleTab || _card == null || !_card.Visible)
            {
                ShowFolderPeek(_oleTab);
            }
        }
        else if (IsPeekable(_oleTab) && _active != _oleTab)
        {
            // The window is revealed only when it is not already the active tab.
            RevealWindow(_oleTab);
        }
    }

    /// <summary>拖离了（出栏 / 放弃 / 松手之后）：清掉高亮、隐藏提示。</summary>
    void OnOleLeave()
    {
        // This resets every piece of hover state that OnOleOver and TickOleSpring use. It is also
        // the finally step of OnOleDrop and DragTabOut.
        _oleOver = false;
        _oleTab = -1;
        _oleSprung = false;
        _bar.DropIndex = -1;
        _bar.DropTargetActive = false;
        // Passing null text makes ShowHint hide the hint window.
        ShowHint(null!, Rectangle.Empty);
    }

    /// <summary>
    /// 处理放下：悬在哪个标签就当哪个目标——文件夹标签 = 移入（Move/Ctrl 复制）；<br/>
    /// 空白处 = 固定速览；天才猫自己拖出来的就不处理。
    /// </summary>
    void OnOleDrop(DragEventArgs e)
    {
        var pt = new Point(e.X, e.Y);
        // The target is hit-tested again at the drop point instead of reusing _oleTab.
        var idx = _bar.HitTab(pt);
        try
        {
            if (idx >= 0 && idx < _pins.Count && _pins[idx].Kind == "folder" && !_pins[idx].Missing)
            {
                var target = _pins[idx].Path!;
                // The effect is recomputed at drop time, so the modifier keys held at release
                // decide between move and copy.
                var eff = FolderDropEffect(e, target, out var srcs);
                e.Effect = eff;
                if (eff == DragDropEffects.None || srcs.Count == 0)
                {
                    return;
                }

                // If TestGuard.BlockFileOp returns true, the drop stops here and no file is
                // touched.
                if (VelteRix.Prototype.UI.Files.TestGuard.BlockFileOp(((Control)this._bar), target, "拖到顶部速览的文件夹标签上"))
                {
                    return;
                }

                var move = eff == DragDropEffects.Move;
                // The undo-stack depth is saved before the operation. The completion callback
                // reports the difference: if the stack goes from 10 to 13, the toast says 3 items
                // and its undo button pops up to 3 entries.
                var before = VelteRix.Prototype.Services.Files.FileOps.UndoStackCount;
                var title = _bar.DisplayTitle(idx);
                // 完成后才报「已移动 N 项到…」。
                if (move)
                {
                    // The toast is shown only from the completion callback, after FileOps
                    // finishes.
                    FileOps.Move(srcs, target, () => ShowDropToast(FileOps.UndoStackCount - before, target, true, title));
                }
                else
                {
                    FileOps.Copy(srcs, target, () => ShowDropToast(FileOps.UndoStackCount - before, target, false, title));
                }

                // The tab flash fires right away using srcs.Count, while the toast's count arrives
                // later from the undo stack.
                _bar.Flash(idx, move ? $"移入 {srcs.Count} 项" : $"复制 {srcs.Count} 项");
            }
            else if (idx < 0 && !this._selfDragging)
            {
                var pin = PinnableDropped();
                // The drag-over effect is kept only when something can be pinned; otherwise the
                // drop reports None.
                e.Effect = pin.Length > 0 ? e.Effect : DragDropEffects.None;
                foreach (var p in pin)
                {
                    if (IsDir(p))
                    {
                        // Directories become folder pins and everything else becomes a file pin.
                        AddFolderPin(p);
                    }
                    else
                    {
                        AddFilePin(p);
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Any exception from the drop is swallowed, and the highlight and hint are always
            // cleared.
            OnOleLeave();
        }
    }

    /// <summary>
    /// Starts an OLE drag that carries a file or folder tab's path out of the bar. It returns early
    /// for a bad index, a tab of another kind, a Missing pin, an empty path, a path gone from disk
    /// (with a flash), or a TestGuard veto. The blocking DoDragDrop runs with _selfDragging set, so
    /// drags back over the bar are not pinned. Afterwards, peeking is suppressed until the pointer
    /// leaves, and the drop state is reset.
    /// </summary>
    void DragTabOut(int index)
    {
        if (index < 0 || index >= _pins.Count)
        {
            return;
        }

        var p = _pins[index];
        if (p.Kind is not ("file" or "folder") || p.Missing || string.IsNullOrEmpty(p.Path))
        {
            return;
        }

        var src = p.Path!;
        // The Missing flag can lag behind the disk, so existence is checked again right before the
        // drag.
        if (!File.Exists(src) && !Directory.Exists(src))
        {
            _bar.Flash(index, p.Kind == "file" ? "找不到这个文件" : "找不到这个文件夹");
            return;
        }

        if (VelteRix.Prototype.UI.Files.TestGuard.Block(((Control)this._bar), "从顶部速览拖出（DoDragDrop）"))
        {
            return;
        }

        // Any open folder peek is closed before the drag begins.
        CloseFolderPeek();
        var data = new DataObject(DataFormats.FileDrop, new[] { src });
        // A "Preferred DropEffect" entry is added next to the file list as a four-byte stream, the
        // shape that shell format expects.
        data.SetData("Preferred DropEffect", new MemoryStream(new byte[] { 1, 0, 0, 0 }));

        // DoDragDrop does not return until the drag ends, so the flag covers the whole drag.
        this._selfDragging = true;
        try
        {
            ((Control)this._bar).DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Link);
        }
        catch (Exception)
        {
        }
        finally
        {
            this._selfDragging = false;
            // After a drag-out, peeking stays off until the pointer leaves the bar.
            this._suppressPeekUntilLeave = true;
            OnOleLeave();
        }
    }

    static string FolderName(string path)
    {
        // Trailing separators are trimmed first, so "D:\Work\" gives "Work". For a root like "D:\"
        // the file name comes out empty and the trimmed "D:" is returned instead.
        var trimmed = path.TrimEnd('\\', '/');
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? trimmed : name;
    }

    /// <summary>移入/复制完成后报一条：N 项 + 去向 + 撤销 + 打开。撤销走文件管理器的撤销栈（拖入前后栈深度之差）。</summary>
    void ShowDropToast(int count, string target, bool move, string? title = null)
    {
        // The count is the undo-stack delta. Zero or less means nothing was recorded, so no toast
        // is shown.
        if (count <= 0)
        {
            return;
        }

        // The tab's display title is preferred; the folder name is used when no title is passed.
        var name = title ?? FolderName(target);
        // The count is captured for the undo closure, which can run after this method has
        // returned.
        var n = count;
        try
        {
            var category = move ? "folder" : "copy";
            GeniusNoticeToast.Show(category, (string)$"已{(move ? "移动" : "复制")} {count} 项到「{name}」", Shorten(target, 48), new[]
            {
                new GeniusNoticeToast.Action2("撤销", delegate
                {
                    // The undo button pops at most n entries from the shared FileOps undo stack
                    // and stops early once CanUndo is false.
                    for (var i = 0; i < n && VelteRix.Prototype.Services.Files.FileOps.CanUndo; i++)
                    {
                        VelteRix.Prototype.Services.Files.FileOps.Undo(out _);
                    }
                }, false, true),
                new GeniusNoticeToast.Action2("打开", delegate
                {
                    try
                    {
                        // The "open" action reads _folderOpenWith when clicked, so a setting
                        // changed after the toast appeared still applies.
                        if (_folderOpenWith == "explorer")
                        {
                            var psi = new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + target + "\"")
                            {
                                UseShellExecute = true,
                            };
                            System.Diagnostics.Process.Start(psi);
                        }
                        else
                        {
                            VelteRix.Prototype.UI.Files.FileManager.OpenInTab(target);
                        }
                    }
                    catch
                    {
                    }
                }, false, true),
            }, 6000, null, "peek_drop");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>拖拽释放态的悬停提示——绑定在顶栏下方的小浮窗。</summary>
    void ShowHint(string text, Rectangle anchor)
    {
        // Empty text or headless mode hides any hint window already created and returns.
        if (string.IsNullOrEmpty(text) || _headless)
        {
            ((Control?)this._hint)?.Hide();
            return;
        }

        // The hint window is created on first use and reused afterwards.
        this._hint ??= new TopPeekDock.DropHintWindow();
        var scr = AnchorScreen();
        // The hint sits 6 logical pixels below the bar, scaled by the screen's DPI over 96. At 144
        // DPI that is 6 × 144 / 96 = 9 pixels. The same scale is passed to the window.
        this._hint.ShowText(text, anchor, ((Control)this._bar).Bottom + (int)Math.Round((double)(6F * (float)VelteRix.Prototype.UI.Peek.PeekDpi.At(scr) / 96F)), scr.WorkingArea, (float)VelteRix.Prototype.UI.Peek.PeekDpi.At(scr) / 96f);
    }

    void ShowDockMenu()
    {
        // The menu flag is set before building the menu. Each item callback clears it, and
        // ReleaseMenuFlagLater is called after ShowAt.
        this._menuOpen = true;
        RestorePrevious();
        var items = new List<GeniusMenuItem> { new GeniusMenuItem("添加窗口 / 文件夹…", "plus", delegate
        {
            this._menuOpen = false;
            ShowPicker();
        }), new GeniusMenuItem("位置", "resize", null)
            {
                Segments = new List<GeniusMenuSegment>
                {
                    new GeniusMenuSegment("靠右", _position == "right", delegate { SetPosition("right"); }),
                    new GeniusMenuSegment("居中", _position == "center", delegate { SetPosition("center"); }),
                },
            }, new GeniusMenuItem("文件夹打开方式", "folder", null)
            {
                Segments = new List<GeniusMenuSegment>
                {
                    new GeniusMenuSegment("天才猫文件", _folderOpenWith != "explorer", delegate { SetFolderOpenWith("files"); }),
                    new GeniusMenuSegment("资源管理器", _folderOpenWith == "explorer", delegate { SetFolderOpenWith("explorer"); }),
                },
            }, new GeniusMenuItem("自动隐藏", "eye", delegate
        {
            this._menuOpen = false;
            // Turning auto-hide off also expands the bar, so it does not stay collapsed with
            // nothing to reveal it.
            this._autoHide = !this._autoHide;
            if (!this._autoHide)
            {
                SetCollapsed(false);
            }

            Save();
        })
        {
            Checked = _autoHide,
            Hint = "只留细把手",
        } };
        if (AnyOnTop)
        {
            var unpinAll = new GeniusMenuItem("全部取消置顶", "pin", delegate
            {
                this._menuOpen = false;
                // Each pin's on-top state is cleared one at a time. The bar is refreshed and the
                // settings saved once, after the loop.
                for (var i = 0; i < _pins.Count; i++)
                {
                    if (_pins[i].OnTop)
                    {
                        SetOnTop(i, false, true);
                    }
                }

                _bar.SetPins(_pins);
                Save();
            });
            // The hint shows how many pins are currently on top.
            unpinAll.Hint = (string)$"{Enumerable.Count<TopPeekDock.Pin>(this._pins, (TopPeekDock.Pin p) => p.OnTop)} 个窗口";
            items.Add(unpinAll);
        }

        if (_pins.Count >= 2)
        {
            // This entry is a disabled reminder of the keyboard controls, listed only when there
            // are at least two tabs to switch between.
            items.Add(new GeniusMenuItem("鼠标停在栏上按 ← → 切换", "keyboard", null)
            {
                Enabled = false,
                Hint = "Enter 打开 · Esc 收回",
            });
        }

        items.Add(GeniusMenuItem.Separator());
        items.Add(new GeniusMenuItem("关闭顶部速览", "power", delegate
        {
            this._menuOpen = false;
            // ToggleEnabled runs only when the dock is enabled, so this item can only turn it off.
            if (this._enabled)
            {
                ToggleEnabled();
            }
        })
        {
            Danger = true,
        });
        GeniusMenuWindow.ShowAt("顶部速览", items, ((Control)this._bar).Left + 6, ((Control)this._bar).Bottom + 6);
        ReleaseMenuFlagLater();
    }

    internal void SetPosition(string pos)
    {
        // Anything other than a case-insensitive "center" becomes "right". "Center" gives center;
        // "left" gives right.
        this._position = string.Equals(pos, "center", StringComparison.OrdinalIgnoreCase) ? "center" : "right";
        // The bar is moved now only if it is showing. The new position is saved either way.
        if (!this._headless && ((Control)this._bar).Visible)
        {
            PlaceBar();
        }

        Save();
    }

    void SetFolderOpenWith(string mode)
    {
        // Any mode other than "explorer" is stored as "files".
        _folderOpenWith = mode == "explorer" ? "explorer" : "files";
        Save();
    }

    void ShowTabMenu(int index)
    {
        if (index < 0 || index >= _pins.Count)
        {
            return;
        }

        _menuOpen = true;
        RestorePrevious();
        var pin = _pins[index];
        // The tab's screen rectangle anchors the menu just below it.
        var r = _bar.TabScreenRect(index);
        var items = new List<GeniusMenuItem>();
        if (pin.Kind == "folder")
        {
            items.Add(new GeniusMenuItem("打开", "folder", delegate
            {
                this._menuOpen = false;
                OpenFolder(index);
            }));
            items.Add(new GeniusMenuItem("在资源管理器中打开", "monitor", delegate
            {
                this._menuOpen = false;
                OpenFolderInExplorer(index);
            }));
            items.Add(new GeniusMenuItem("复制路径", "copy", delegate
            {
                this._menuOpen = false;
                CopyFolderPath(index);
            }));
            items.Add(GeniusMenuItem.Separator());
            items.Add(new GeniusMenuItem("取消固定", "close", delegate
            {
                this._menuOpen = false;
                RemoveOrUnpin(index);
            })
            {
                Hint = "中键点标签也行",
            });
        }
        else if (pin.Kind == "file")
        {
            // For a missing file, open, show-in-folder and copy-file are disabled, copy-path stays
            // enabled, and a relocate item is added.
            var gone = pin.Missing;
            items.Add(new GeniusMenuItem("打开 " + Shorten(pin.Title, 16), "doc", delegate
            {
                this._menuOpen = false;
                OpenFile(index);
            })
            {
                Enabled = !gone,
            });
            items.Add(new GeniusMenuItem("在文件夹中显示", "folder", delegate
            {
                this._menuOpen = false;
                ShowFileInFolder(index);
            })
            {
                Enabled = !gone,
            });
            items.Add(new GeniusMenuItem("复制路径", "copy", delegate
            {
                this._menuOpen = false;
                CopyFilePath(index);
            }));
            items.Add(new GeniusMenuItem("复制文件", "copy", delegate
            {
                this._menuOpen = false;
                CopyFile(index);
            })
            {
                Enabled = !gone,
                Hint = "可以直接粘贴到微信、邮件",
            });
            items.Add(GeniusMenuItem.Separator());
            if (gone)
            {
                items.Add(new GeniusMenuItem("重新找到它…", "search", delegate
                {
                    this._menuOpen = false;
                    RelocateFile(index);
                })
                {
                    Hint = "文件不在原处了",
                });
            }

            items.Add(new GeniusMenuItem("取消固定", "close", delegate
            {
                this._menuOpen = false;
                RemoveOrUnpin(index);
            })
            {
                Hint = "中键点标签也行",
            });
        }
        else if (pin.Kind == "app")
        {
            // For app pins, Missing is read as "not running". That choice decides the open or
            // launch label, whether the on-top item appears, and the unpin hint.
            var running = !pin.Missing;
            items.Add(new GeniusMenuItem((running ? "打开 " : "启动 ") + Shorten(pin.Title, 16), "monitor", delegate
            {
                this._menuOpen = false;
                OnTabClicked(index);
            }));
            if (running)
            {
                items.Add(new GeniusMenuItem(pin.OnTop ? "取消置顶" : "置顶显示", "pin", delegate
                {
                    this._menuOpen = false;
                    TogglePinOnTop(index);
                })
                {
                    Checked = pin.OnTop,
                    Hint = pin.OnTop ? "收回顶栏" : "一直浮在最上面",
                });
            }

            items.Add(new GeniusMenuItem("取消固定", "close", delegate
            {
                this._menuOpen = false;
                RemoveOrUnpin(index);
            })
            {
                Hint = running ? "变回临时窗口" : "中键点标签也行",
            });
        }
        else
        {
            // Every other kind is handled as a window tab: open, toggle on-top, pin as app, or
            // remove.
            items.Add(new GeniusMenuItem("打开 " + Shorten(pin.Title, 16), "monitor", delegate
            {
                this._menuOpen = false;
                OpenWindow(index);
            }));
            items.Add(new GeniusMenuItem(pin.OnTop ? "取消置顶" : "置顶显示", "pin", delegate
            {
                this._menuOpen = false;
                TogglePinOnTop(index);
            })
            {
                Checked = pin.OnTop,
                Hint = pin.OnTop ? "收回顶栏" : "一直浮在最上面",
            });
            items.Add(new GeniusMenuItem("固定在速览", "layers", delegate
            {
                this._menuOpen = false;
                PinAsApp(index);
            })
            {
                Hint = "关了也留着",
            });
            items.Add(new GeniusMenuItem("移出速览", "close", delegate
            {
                this._menuOpen = false;
                RemovePin(index);
            })
            {
                Hint = "中键点标签也行",
            });
        }

        items.Add(GeniusMenuItem.Separator());
        items.Add(new GeniusMenuItem("关闭顶部速览", "power", delegate
        {
            this._menuOpen = false;
            if (this._enabled)
            {
                ToggleEnabled();
            }
        })
        {
            Danger = true,
        });
        GeniusMenuWindow.ShowAt(null, items, r.Left, r.Bottom + 6);
        ReleaseMenuFlagLater();
    }

    void ShowOverflowMenu()
    {
        // HiddenIndices lists the tabs that did not fit. With none, no menu is shown.
        var hidden = this._bar.HiddenIndices;
        if (hidden.Count == 0)
        {
            return;
        }

        this._menuOpen = true;
        RestorePrevious();
        var items = new List<GeniusMenuItem>();
        foreach (var i in hidden)
        {
            var idx = i;
            // Indices outside the current pin list are skipped.
            if (idx >= 0 && idx < _pins.Count)
            {
                var p = _pins[idx];
                // The hint depends on the kind and the Missing flag. Window tabs get an empty
                // string, which becomes a null hint below.
                var hint = p.Kind == "folder" ? (p.Missing ? "找不到" : "文件夹") : p.Kind == "file" ? (p.Missing ? "找不到" : "文件") : p.Kind == "app" ? (p.Missing ? "没打开" : "固定") : "";
                items.Add(new GeniusMenuItem(Shorten(_bar.DisplayTitle(idx), 22), p.Kind == "folder" ? "folder" : p.Kind == "file" ? "doc" : "monitor", delegate
                {
                    this._menuOpen = false;
                    OnTabClicked(idx);
                })
                {
                    Hint = hint.Length > 0 ? hint : null,
                });
            }
        }

        // The menu opens under the overflow button, and its title gives the hidden count.
        var r = this._bar.OverflowScreenRect;
        GeniusMenuWindow.ShowAt((string)$"还有 {hidden.Count} 个", items, r.Left, r.Bottom + 6);
        ReleaseMenuFlagLater();
    }

    void OnTabClicked(int index)
    {
        if (index < 0 || index >= _pins.Count)
        {
            return;
        }

        var p = _pins[index];
        // Folders and files have their own openers. An app with no window found is launched.
        // Everything else, running apps included, goes to OpenWindow.
        if (p.Kind == "folder")
        {
            OpenFolder(index);
            return;
        }

        if (p.Kind == "file")
        {
            OpenFile(index);
            return;
        }

        if (p.Kind == "app" && FindWindow(p) == IntPtr.Zero)
        {
            LaunchApp(index);
            return;
        }

        OpenWindow(index);
    }

    void OpenFolder(int index)
    {
        if (index < 0 || index >= _pins.Count)
        {
            return;
        }

        var p = _pins[index];
        var path = p.Path ?? "";
        if (p.Missing || path.Length == 0)
        {
            _bar.Flash(index, "找不到这个文件夹");
            return;
        }

        // RestorePrevious runs before opening anything.
        RestorePrevious();
        try
        {
            if (_folderOpenWith == "explorer")
            {
                var psi = new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + path + "\"")
                {
                    UseShellExecute = true,
                };
                System.Diagnostics.Process.Start(psi);
            }
            else
            {
                VelteRix.Prototype.UI.Files.FileManager.OpenInTab(path);
            }

            // The folder is recorded as recently opened only if the launch did not throw.
            RecentFolders.RecordOpen(path);
        }
        catch (Exception)
        {
            _bar.Flash(index, "打不开这个文件夹");
        }

        // Peeking stays off until the pointer leaves, even when opening failed.
        this._suppressPeekUntilLeave = true;
    }

    void OpenFolderInExplorer(int index)
    {
        if (index < 0 || index >= _pins.Count)
        {
            return;
        }

        var p = _pins[index];
        var path = p.Path ?? "";
        if (p.Missing || path.Length == 0)
        {
            _bar.Flash(index, "找不到这个文件夹");
            return;
        }

        try
        {
            // This item always uses Explorer, whatever _folderOpenWith says, and its failures are
            // silent.
            var psi = new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + path + "\"")
            {
                UseShellExecute = true,
            };
            System.Diagnostics.Process.Start(psi);
        }
        catch
        {
        }
    }

    void CopyFolderPath(int index)
    {
        if (index < 0 || index >= _pins.Count)
        {
            return;
        }

        try
        {
            // A clipboard failure is swallowed, and the flash is skipped.
            System.Windows.Forms.Clipboard.SetText(_pins[index].Path ?? "");
            _bar.Flash(index, "已复制路径");
        }
        catch
        {
        }
    }

    void LaunchApp(int index)
    {
        if (index < 0 || index >= _pins.Count)
        {
            return;
        }

        var exe = _pins[index].Path ?? "";
        // The executable must exist on disk; a stale path flashes instead of launching.
        if (exe.Length == 0 || !File.Exists(exe))
        {
            _bar.Flash(index, "找不到这个程序");
            return;
        }

        RestorePrevious();
        try
        {
            // The working directory is the executable's own folder, or empty when no folder can be
            // derived.
            var psi = new System.Diagnostics.ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            };
            System.Diagnostics.Process.Start(psi);
            // A deadline 15000 ms ahead on the TickCount64 clock is set, and _appRebindAt is reset
            // to 0.
            this._launchWatchUntil = Environment.TickCount64 + 15000L;
            this._appRebindAt = 0L;
            _bar.Flash(index, "正在打开…");
        }
        catch (Exception)
        {
            _bar.Flash(index, "打不开这个程序");
        }

        this._suppressPeekUntilLeave = true;
    }

    /// <summary>
    /// 从一批可见窗口里找最可能是「这个文件」自己的那个。
    /// 只比较文件名（去掉路径）；先找标题里完整带文件名的窗口（编辑器 / 图片查看器 / PDF 阅读器常见），
    /// 再退一步按去扩展名的名字找浏览器以外的进程。找不到返回 -1 —— 那就照常系统打开一个新窗口。
    /// </summary>
    internal static int MatchWindowForFile(string filePath, IReadOnlyList<(string Title, string ProcessName)> windows)
    {
        // An empty file name cannot match any window, so it returns -1 at once.
        var name = Path.GetFileName(filePath ?? "");
        if (name.Length == 0)
        {
            return -1;
        }

        // First pass: the first window whose title contains the full file name wins. For
        // "C:\docs\report.pdf", a title "report.pdf - Viewer" matches. List order decides ties.
        for (var i = 0; i < windows.Count; i++)
        {
            if (windows[i].Title.Contains(name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        var stem = Path.GetFileNameWithoutExtension(name);
        // Stems shorter than two characters are not matched, so a file named "a.txt" does not
        // match every title containing "a".
        if (stem.Length < 2)
        {
            return -1;
        }

        for (var i = 0; i < windows.Count; i++)
        {
            // Second pass: a title containing the stem ("report") matches only if its process name
            // is not in BrowserProcesses, compared case-insensitively.
            if (!((ReadOnlySpan<string>)BrowserProcesses).Contains<string>(windows[i].ProcessName, StringComparer.OrdinalIgnoreCase) && windows[i].Title.Contains(stem, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>点文件标签：已经有它的窗口（编辑器 / 图片查看器 / PDF 阅读器…）就直接激活，没有再调系统打开一个新的。</summary>
    void OpenFile(int index)
    {
        if (index < 0 || index >= _pins.Count)
        {
            return;
        }

        var p = _pins[index];
        var path = p.Path ?? "";
        // Existence is checked on disk as well as by the Missing flag.
        if (p.Missing || path.Length == 0 || !File.Exists(path))
        {
            _bar.Flash(index, "找不到这个文件");
            return;
        }

        RestorePrevious();
        try
        {
            var windows = WindowPicker.Enumerate();
            // The windows are projected to (Title, ProcessName) in the same order, so the matched
            // index maps straight back into windows.
            var match = MatchWindowForFile(path, Enumerable.ToList<(string, string)>(Enumerable.Select<TopPeekDock.WindowInfo, (string, string)>((IEnumerable<TopPeekDock.WindowInfo>)windows, (TopPeekDock.WindowInfo w) => (w.Title, w.ProcessName))));
            if (match >= 0)
            {
                var handle = windows[match].Handle;
                // A minimized window (IsIconic) is passed to ShowWindow before SetForegroundWindow
                // brings it forward.
                if (TopPeekDock.Native.IsIconic(handle))
                {
                    Win32.ShowWindow(handle, 9);
                }

                Win32.SetForegroundWindow(handle);
            }
            else
            {
                // With no matching window, the shell opens the file with its default handler.
                var psi = new System.Diagnostics.ProcessStartInfo(path)
                {
                    UseShellExecute = true,
                };
                System.Diagnostics.Process.Start(psi);
            }
        }
        catch (Exception)
        {
            _bar.Flash(index, "打不开这个文件");
        }

        this._suppressPeekUntilLeave = true;
    }

    /// <summary>打开所在目录并选中它（天才猫文件或资源管理器）。</summary>
    void ShowFileInFolder(int index)
    {
        if (index < 0 || index >= _pins.Count)
        {
            return;
        }

        var path = _pins[index].Path ?? "";
        if (_pins[index].Missing || path.Length == 0)
        {
            _bar.Flash(index, "找不到这个文件");
            return;
        }

        try
        {
            if (_folderOpenWith == "explorer")
            {
                // The /select, switch makes Explorer open the parent folder with the file
                // selected.
                var psi = new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"")
                {
                    UseShellExecute = true,
                };
                System.Diagnostics.Process.Start(psi);
            }
            else
            {
                // The built-in manager gets the parent folder plus the file to select. If no
                // parent can be derived, the path itself is used as the folder.
                VelteRix.Prototype.UI.Files.FileManager.Open(Path.GetDirectoryName(path) ?? path, path);
            }
        }
        catch
        {
            _bar.Flash(index, "打不开这个文件夹");
        }
    }

    void CopyFilePath(int index)
    {
        if (index < 0 || index >= _pins.Count)
        {
            return;
        }

        try
        {
            System.Windows.Forms.Clipboard.SetText(_pins[index].Path ?? "");
            _bar.Flash(index, "已复制路径");
        }
        catch
        {
        }
    }

    /// <summary>复制文件本身（走剪贴板文件列表），直接去微信、邮箱粘。</summary>
    void CopyFile(int index)
    {
        if (index < 0 || index >= _pins.Count)
        {
            return;
        }

        var path = _pins[index].Path ?? "";
        // Copying the file itself needs it to exist on disk; copying the path does not.
        if (_pins[index].Missing || path.Length == 0 || !File.Exists(path))
        {
            _bar.Flash(index, "找不到这个文件");
            return;
        }

        try
        {
            FileOps.CopyToClipboard(new[] { path }, false);
            _bar.Flash(index, "已复制文件");
        }
        catch
        {
            _bar.Flash(index, "复制失败");
        }
    }

    /// <summary>给一个失效文件标签重新指认文件，改动标题 / 路径并立即生效。</summary>
    void RelocateFile(int index)
    {
        if (index < 0 || index >= _pins.Count)
        {
            return;
        }

        var p = _pins[index];
        // The dialog starts in the old file's folder if that folder still exists; otherwise no
        // initial folder is given.
        var dir = string.IsNullOrEmpty(p.Path) ? null : Path.GetDirectoryName(p.Path);
        var chosen = PickFiles("重新找到「" + p.Title + "」", dir != null && Directory.Exists(dir) ? dir : null, multi: false);
        if (chosen == null || chosen.Length == 0)
        {
            return;
        }

        var full = NormalizeFilePath(chosen[0]);
        // The duplicate check skips this pin's own index, so choosing the file it already points
        // at is allowed. A path pinned at another index flashes "already there".
        if (Enumerable.Any<TopPeekDock.Pin>(Enumerable.Where<TopPeekDock.Pin>((IEnumerable<TopPeekDock.Pin>)_pins, (TopPeekDock.Pin q, int j) => j != index), (TopPeekDock.Pin q) => q.Kind == "file" && SamePath(q.Path, full)))
        {
            _bar.Flash(index, "已经在了");
            return;
        }

        // The pin record is replaced with a copy that has the new path, a title taken from the new
        // file name, and Missing cleared.
        _pins[index] = p with
        {
            Path = full,
            Title = Path.GetFileName(full),
            Missing = false,
        };
        _bar.SetPins(_pins);
        if (((Control)this._bar).Visible)
        {
            PlaceBar();
        }

        Save();
        // CheckFoldersAsync is started after saving.
        CheckFoldersAsync();
    }

    static string NormalizeFilePath(string path)
    {
        try
        {
            // If GetFullPath throws on an invalid path, the input string is returned unchanged.
            return Path.GetFullPath(path);
        }
        catch (Exception)
        {
            return path;
        }
    }

    /// <summary>用一个仅供对话框挂靠的隐藏置顶窗口打开选文件框。</summary>
    static string[]? PickFiles(string title, string? initialDir, bool multi)
    {
        // The dialog's owner is a borderless, topmost 1×1 form placed off-screen, so the dialog
        // comes up above other windows without a visible parent. The form is disposed in finally.
        Form form = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-10000, -10000),
            Size = new Size(1, 1),
            TopMost = true,
        };
        try
        {
            ((Control)form).Show();
            OpenFileDialog ofd = new OpenFileDialog
            {
                Title = title,
                Multiselect = multi,
                CheckFileExists = true,
                RestoreDirectory = true,
                InitialDirectory = initialDir ?? "",
            };
            using (ofd)
            {
                // Cancel, or OK with no files, returns null.
                return ofd.ShowDialog((IWin32Window)(object)form) == DialogResult.OK && ((FileDialog)ofd).FileNames.Length != 0 ? ((FileDialog)ofd).FileNames : null;
            }
        }
        finally
        {
            form?.Dispose();
        }
    }

    /// <summary>加入一个文件标签；已在就定位到它。返回是否新加了。</summary>
    internal bool AddFilePin(string path)
    {
        var full = NormalizeFilePath(path);
        // Duplicates are found with SamePath among file pins only. An existing pin makes the bar
        // show and flash, and the method returns false.
        var existing = _pins.FindIndex((TopPeekDock.Pin p) => p.Kind == "file" && SamePath(p.Path, full));
        if (existing >= 0)
        {
            ShowBar();
            _bar.Flash(existing, "已经在了");
            return false;
        }

        var title = Path.GetFileName(full);
        // No pin is added when the list is at MaxPins or the normalized path has no file name,
        // such as a path ending in a separator. It returns false without a flash.
        if (_pins.Count >= MaxPins() || string.IsNullOrEmpty(title))
        {
            return false;
        }

        InsertPin(new TopPeekDock.Pin(title, "", 0L, false, false, false, "file", full, false));
        ShowBar();
        Save();
        CheckFoldersAsync();
        return true;
    }

    void PinAsApp(int index)
    {
        if (index < 0 || index >= _pins.Count)
        {
            return;
        }

        var p = _pins[index];
        // The executable is read from a live window, so a pin whose window cannot be found flashes
        // instead.
        var hwnd = FindWindow(p);
        var exe = hwnd == IntPtr.Zero ? null : ExePathOfWindow(hwnd);
        if (string.IsNullOrEmpty(exe))
        {
            _bar.Flash(index, "找不到程序路径");
            return;
        }

        // If an app pin for the same executable already exists, that existing tab flashes and
        // nothing changes.
        var dup = _pins.FindIndex((TopPeekDock.Pin q) => q.Kind == "app" && SamePath(q.Path, exe));
        if (dup >= 0)
        {
            _bar.Flash(dup, "已经在了");
            return;
        }

        RestorePrevious();
        // The pin is removed before FixedCount is read, so the insert index reflects the shorter
        // list. The pin moves to position FixedCount as an app, and the flash targets that new
        // position.
        _pins.RemoveAt(index);
        var dest = FixedCount;
        _pins.Insert(dest, p with
        {
            Kind = "app",
            Path = exe,
            Missing = false,
        });
        _bar.SetPins(_pins);
        Save();
        _bar.Flash(dest, "已固定");
    }

    internal static string? ExePathOfWindow(IntPtr hwnd)
    {
        try
        {
            TopPeekDock.Native.GetWindowThreadProcessId(hwnd, out var pid);
            // A process id of 0 means no owning process was found, and null is returned.
            if (pid == 0)
            {
                return null;
            }

            // A failed OpenProcess returns a zero handle, and null is returned.
            var h = Win32.OpenProcess(4096u, false, (int)pid);
            if (h == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                // The buffer holds 1024 characters. Its capacity goes in as size, and
                // QueryFullProcessImageName updates size by reference.
                var sb = new System.Text.StringBuilder(1024);
                var size = sb.Capacity;
                return Win32.QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally
            {
                // The process handle is closed in finally, whether or not the query succeeded.
                Win32.CloseHandle(h);
            }
        }
        catch
        {
            // Any exception from the native calls is turned into null.
            return null;
        }
    }
}
