/*
 * Gathers the nest window's search, keyboard, layout and show-from-trigger logic. The result list
 * is rebuilt into _rows by RebuildRows and trimmed to _listCap by ShownRows. UpdateLayoutAndSize
 * recomputes _listCap, and it depends on _searching and the current page, so search open/close and
 * query changes always run ReloadData and then UpdateLayoutAndSize. The static Toggle* entry
 * points act on the single Instance and go through a Show* method, which positions the window on
 * the right screen and calls PresentPanel. PresentPanel resets per-show state, shows the window
 * almost transparent and starts a DwmFlush-paced thread that posts ShowTimer_Tick to the UI thread
 * once per frame.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>猫窝 —— 默认主入口，050 项目文件搜索器视觉资产的升华版（DESIGN.md）。</summary>
public sealed partial class NestWindow : Form
{
    // ---------- 行数据：把"最近的文件夹/文件"+"收藏"+"搜索命中"统一成可点击行 ----------

    private void RebuildRows(string q)
    {
        // Rows are rebuilt from scratch each time. With an empty query the recent tab chooses the
        // source: 1 is files, 2 is programs, and any other value is folders. Files and programs
        // are capped at 30; folders are not capped here.
        _rows.Clear();
        if (q.Length == 0)
        {
            // 空态按 Tab 分：最近的文件夹 / 最近的文件 / 常用程序
            if (_recentKind == 1)
            {
                // The caches can be null before they load, and then this tab simply shows no rows.
                if (_recentFilesCache != null)
                    foreach (var x in _recentFilesCache.Take(30))
                        _rows.Add(NestRow.ForFile(x.FullPath, x.LastWriteTime));
            }
            else if (_recentKind == 2)
            {
                if (_recentProgramsCache != null)
                    foreach (var pi in _recentProgramsCache.Take(30))
                        _rows.Add(NestRow.ForProgram(pi));
            }
            else
            {
                foreach (var rf in _recentFolders)
                    _rows.Add(NestRow.ForFolder(rf.Path, rf.LastOpened));
            }
            // An empty query returns early, so the search-all row only appears when there is query
            // text.
            return;
        }
        // Paths are de-duplicated case-insensitively across three sources in a fixed order:
        // favorites, then recent folders, then recent files. The first source to add a path wins,
        // so a favorite hides the recent entry for the same path.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in FavStore.GetAll().Where(x => x.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                                                    || x.Path.Contains(q, StringComparison.OrdinalIgnoreCase)))
        {
            // Box paths are skipped before seen.Add, so they never block a real recent entry with
            // the same path.
            if (BoxFav.IsBoxPath(f.Path)) continue;     // 收纳盒/猫窝快捷方式不是文件
            if (!seen.Add(f.Path)) continue;
            // A path that no longer exists fails Directory.Exists and becomes a file row. A
            // favorite never opened falls back to its Added time.
            bool isDir = Directory.Exists(f.Path);
            _rows.Add(isDir ? NestRow.ForFolder(f.Path, f.LastOpened ?? f.Added) : NestRow.ForFile(f.Path, f.LastOpened ?? f.Added));
        }
        // Recent folders come already filtered by q (ReloadData keeps those whose name or path
        // contains it).
        foreach (var rf in _recentFolders)
        {
            if (!seen.Add(rf.Path)) continue;
            _rows.Add(NestRow.ForFolder(rf.Path, rf.LastOpened));
        }
        // Recent files match on Name only, while favorites match on display name or full path.
        if (_recentFilesCache != null)
            foreach (var fe in _recentFilesCache.Where(x => x.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
            {
                if (!seen.Add(fe.FullPath)) continue;
                _rows.Add(NestRow.ForFile(fe.FullPath, fe.LastWriteTime));
            }
        // ShownRows relies on this row being the last element.
        _rows.Add(NestRow.SearchAll(q));    // 始终在末尾 = 快速文件查找（用户反馈）
    }

    /// <summary>当前帧可见行：超出视野的已收集结果集合仍完整保存（滚动浏览 + AI 汇总用），
    /// 但只排版/命中可见的 _listCap 条（最近文件虚拟化，NOTE_AND_FILE_SPEC.md §12；
    /// 用户反馈"展示数量、显示不全"）。搜索 name 时保留"在文件中查找"条目。</summary>
    private List<NestRow> ShownRows()
    {
        // _listCap comes from UpdateLayoutAndSize: 99 while searching, the computed favCap on the
        // favorites page, and 30 otherwise.
        int cap = _listCap;
        // When everything fits, the live _rows list itself is returned rather than a copy.
        if (_rows.Count <= cap) return _rows;
        // During a search the trailing search-all row survives truncation. For example, with cap
        // 99 and 150 rows, the first 98 rows plus the search-all row give 99.
        if (_searching && _rows.Count > 0 && _rows[^1].Kind == RowKind.SearchAll)
        {
            // Math.Max keeps a cap of 0 from going negative, and then only the search-all row is
            // shown.
            var head = _rows.Take(Math.Max(0, cap - 1)).ToList();
            head.Add(_rows[^1]);
            return head;
        }
        return _rows.Take(cap).ToList();
    }

    private void OnSearchChanged()
    {
        // Row indices change with the new query, so the old selection is cleared before reloading.
        _selRow = -1;
        ReloadData();
        // 搜索框展开/收起的衔接（用户反馈"别有割裂感"）：结果行与布局同帧刷新。
        UpdateLayoutAndSize(screen: null);
    }

    // 搜索框背景色 = 猫窝真实背景经底卡透明度合成（用户反馈"透明"）。
    // 采样铺底位图，与底卡同式合成，任意壁纸下自适应；无位图时退回稳定的 Panel 底色。
    private Color SearchBackColor()
    {
        // Panel is used when there is no backdrop bitmap or the search rectangle is too small to
        // sample.
        var bg = NestTokens.Panel;
        var backdrop = _baseBg;
        if (backdrop != null && _searchRect.Width > 16 && _searchRect.Height > 4)
        {
            long sr = 0, sg = 0, sb = 0; int n = 0;
            int cy = _searchRect.Top + _searchRect.Height / 2;
            // Sample points sit at 10% through 80% of the width, 2 px above and below the vertical
            // centre, for up to 16 samples. Points outside the bitmap are skipped.
            for (int i = 1; i <= 8; i++)     // 横向多点、上下各一点，避开文字区
            {
                int px = _searchRect.Left + _searchRect.Width * i / 10;
                foreach (int dy in new[] { -2, 2 })
                {
                    int py = cy + dy;
                    if (px < 0 || py < 0 || px >= backdrop.Width || py >= backdrop.Height) continue;
                    var c = backdrop.GetPixel(px, py);
                    sr += c.R; sg += c.G; sb += c.B; n++;
                }
            }
            // If every sample fell outside the bitmap, n stays 0 and the Panel colour is kept.
            if (n > 0) bg = Color.FromArgb(255, (int)(sr / n), (int)(sg / n), (int)(sb / n));
        }
        // Fill is alpha-composited over the averaged background as ink*a + bg*(1-a). For example,
        // ink alpha 51 gives a = 0.2, so ink R 255 over background R 100 gives 255*0.2 + 100*0.8 =
        // 131.
        var ink = NestTokens.Fill;
        double a = ink.A / 255.0;
        return Color.FromArgb(255,
            (int)Math.Round(ink.R * a + bg.R * (1 - a)),
            (int)Math.Round(ink.G * a + bg.G * (1 - a)),
            (int)Math.Round(ink.B * a + bg.B * (1 - a)));
    }

    /// <summary>
    /// _searching is set before ReloadData and layout, so the cap becomes 99 and the list moves up
    /// to the grid position. The caret goes to the end so the seeded first character is not
    /// selected and replaced by the next keystroke.
    /// </summary>
    private void OpenSearch(string initial)
    {
        _searching = true;
        _txtSearch.Visible = true;
        _txtSearch.Text = initial;
        _txtSearch.SelectionStart = _txtSearch.Text.Length;
        _txtSearch.Focus();
        AnimateSearch(true);
        _selRow = -1;
        ReloadData();
        UpdateLayoutAndSize(screen: null);
    }

    private void CloseSearch()
    {
        _searching = false;
        // Focus returns to the form itself, so later keys reach OnKeyPress/OnKeyDown and can
        // reopen the search.
        _txtSearch.Text = "";
        _txtSearch.Visible = false;
        _selRow = -1;
        Focus();
        AnimateSearch(false);
        ReloadData();
        UpdateLayoutAndSize(screen: null);
    }

    // Esc 先清框，再退出搜索。
    private void EscapeSearch()
    {
        // Escape with text in the box only clears it; a second Escape on the empty box closes the
        // search.
        if (_txtSearch.Text.Length > 0) { _txtSearch.Text = ""; return; }
        CloseSearch();
    }

    private void TxtSearch_KeyDown(object? sender, KeyEventArgs e)
    {
        // Only the four handled keys are marked handled and suppressed. Every other key returns
        // untouched so the text box still edits normally.
        switch (e.KeyCode)
        {
            case Keys.Escape: EscapeSearch(); break;
            case Keys.Down: MoveRowSelection(+1); break;
            case Keys.Up: MoveRowSelection(-1); break;
            case Keys.Enter: ActivateSelectedRow(); break;
            default: return;
        }
        e.Handled = e.SuppressKeyPress = true;
    }

    private void MoveRowSelection(int delta)
    {
        var shown = ShownRows();
        if (shown.Count == 0) return;
        // Starting from -1 (no selection), both Down and Up clamp to 0. At either end the
        // selection stays put.
        _selRow = Math.Clamp(_selRow + delta, 0, shown.Count - 1);
        EnsureRowVisible(_selRow);
        Invalidate();
    }

    private void ActivateSelectedRow()
    {
        var shown = ShownRows();
        if (shown.Count == 0) return;
        // Enter with nothing selected activates the first shown row.
        int idx = _selRow >= 0 && _selRow < shown.Count ? _selRow : 0; // 未选则取首条
        ActivateRow(shown[idx]);
    }

    // 焦点在猫窝内搜索框以外的输入框里（用户正在打字）：键盘捷径让路。
    private bool TypingInOtherBox()
    {
        // Any failure resolving the focused control counts as "not typing", so the shortcuts stay
        // active.
        try
        {
            var box = Control.FromHandle(GetFocusHwnd()) as TextBoxBase;
            return box != null && box != _txtSearch;
        }
        catch { return false; }
    }

    /// <summary>
    /// The order matters: rename and other-box checks come first, then an open folder detail is
    /// closed. After that, a printable key without Ctrl/Alt opens the search seeded with that
    /// character.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (_folder.IsRenaming) return;   // 改名文本框在输入名字
        if (TypingInOtherBox())
            return;                       // 用户正在其它输入框打字，捷径让路
        if (_folder.IsOpen) CloseFolderNow();
        // 带 Ctrl/Alt 的组合键是快捷键，不唤起搜索。
        if (!_searching && !e.Handled && !char.IsControl(e.KeyChar)
            && (ModifierKeys & (Keys.Control | Keys.Alt)) == 0)
        {
            OpenSearch(e.KeyChar.ToString());
            e.Handled = true;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Ctrl+Tab / Ctrl+Shift+Tab：切换 Tab 页（用户需求，2026-05-24）。
        if (e.Control && e.KeyCode == Keys.Tab)
        {
            // Pages cycle modulo 4. Forward adds 1, and Shift adds 3, which steps back one: page 0
            // with Shift goes to page 3.
            SetPage((NestPage)(((int)_page + (e.Shift ? 3 : 1)) % 4));
            e.Handled = e.SuppressKeyPress = true; return;
        }
        // Ctrl+F —— 打开搜索框 / 已打开则聚焦它
        if (e.Control && e.KeyCode == Keys.F && !_folder.IsRenaming)
        {
            if (!_searching) OpenSearch("");
            else _txtSearch.Focus();
            e.Handled = e.SuppressKeyPress = true; return;
        }
        // Ctrl+1..4 直达对应 Tab（重命名中不抢键）
        if (e.Control && e.KeyCode is >= Keys.D1 and <= Keys.D4 && !_folder.IsRenaming)
        {
            // D1..D4 map to pages 0..3. Unlike Ctrl+Tab, this and Ctrl+F are ignored while
            // renaming.
            SetPage((NestPage)(e.KeyCode - Keys.D1));
            e.Handled = e.SuppressKeyPress = true; return;
        }
        // Ctrl+Tab is checked above this line, so it still switches pages during a rename; every
        // later key is left to the rename box.
        if (_folder.IsRenaming) return;

        // 其它输入框有焦点时不响应猫窝快捷键；只有空输入框里的 Esc 继续按猫窝规则处理。
        if (TypingInOtherBox())
        {
            // Inside another text box only Escape continues, and only when that box is empty. All
            // other keys belong to the box.
            if (!(e.KeyCode == Keys.Escape
                  && Control.FromHandle(GetFocusHwnd()) is TextBoxBase editBox
                  && editBox.TextLength == 0))
                return;
        }

        // While the folder detail is open it owns the keyboard. Unlisted keys return here, so they
        // never reach box handling or the Escape chain below.
        if (_folder.IsOpen)
        {
            switch (e.KeyCode)
            {
                case Keys.Escape: CloseFolder(); break;
                case Keys.Left: _folder.Step(-1); break;
                case Keys.Right: _folder.Step(+1); break;
                case Keys.Home: _folder.GoToEdge(false); break;
                case Keys.End: _folder.GoToEdge(true); break;
                default: return;   // 其它键：文件夹详图不消化
            }
            e.Handled = e.SuppressKeyPress = true; return;
        }

        // 收纳盒 tab：盒内操作键。
        if (_showBoxes && HandleBoxesKey(e)) return;

        // Escape closes one layer at a time: first the flyout, then the search, then the whole
        // nest.
        if (e.KeyCode == Keys.Escape)
        {
            if (_flyoutTile != null) CloseFlyout();
            else if (_searching) EscapeSearch();
            else HideNest();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Losing activation hides the nest unless the foreground went to one of its own menus, dialogs
    /// or a focused flyout.
    /// </summary>
    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // 托盘右键菜单、收纳盒右键菜单、收纳盒重命名对话框都是猫窝自己拉出的子窗口，
        // 抢走前台只是猫窝的分支/对话框操作，不代表用户离开了猫窝。
        if (IsOpen && !ContextMenuIsActive() && !IsFlyoutFocused())
            HideNest();
    }

    private bool ContextMenuIsActive()
    {
        // A visible input dialog counts as the nest's own child, just like an open menu.
        if (GeniusMenuWindow.IsAnyMenuOpen) return true;
        foreach (Form form in Application.OpenForms)
            if (form is GeniusInputDialog && form.Visible)
                return true;
        return false;
    }

    /// <summary>按当前页/搜索状态摆好顶行按钮、Tab 条、结果区与各页容器；一次尺寸赋值以免两次 WM_SIZE。</summary>
    public void UpdateLayoutAndSize(Screen? screen = null)
    {
        // With no screen passed in, the screen under the current Location is used.
        Screen s = screen ?? Screen.FromPoint(Location);
        // While the user is sizing or moving, the current size is kept so layout does not fight
        // the drag. Otherwise height is capped to the working area minus two 21 px margins, except
        // in promo mode.
        int w = _sizeMoving ? Width : S(CurWidthDip());
        int h = _sizeMoving ? Height : (_promo ? S(CurHeightDip()) : Math.Min(S(CurHeightDip()), s.WorkingArea.Height - S(21) * 2));
        // Size is assigned once and only when it differs, so one WM_SIZE is produced.
        if (!_sizeMoving && (Size.Width != w || Size.Height != h)) Size = new Size(w, h);

        int pad = S(21);
        int cw = w - pad * 2;
        // 顶行：右侧齿轮 + 搜索按钮，按钮在顶行内垂直居中。
        int topY = S(13), topH = S(34), btn = S(28), gap = S(5);
        // Centres the buttons in the top row. At scale 1: topY 13, topH 34 and btn 28 give btnY =
        // 13 + 3 = 16.
        int btnY = topY + (topH - btn) / 2;
        _menuRect = new Rectangle(w - pad - btn, btnY, btn, btn);
        // 搜索按钮：齿轮左侧。
        int rightBtnsX = _menuRect.X - gap - btn;
        _filesHeaderRect = Rectangle.Empty;
        _searchBtnRect = new Rectangle(rightBtnsX, btnY, btn, btn);

        _pinHeaderRect = Rectangle.Empty;
        _pageBackRect = new Rectangle(pad, btnY, S(88), btn);
        // The title spans from just right of the back button to 8 px left of the search button,
        // with a minimum width of S(40).
        int right = (_pinHeaderRect.IsEmpty ? _searchBtnRect.Left : _pinHeaderRect.Left) - S(8);
        _pageTitleRect = new Rectangle(_pageBackRect.Right + S(8), btnY, Math.Max(S(40), right - _pageBackRect.Right - S(8)), btn);

        // Tab 条（2026-05-24）
        int barY = topY + topH + S(13);
        // The tab bar exists only on the favorites page; elsewhere it has zero height and an empty
        // rectangle.
        int tabH = FavPage ? S(26) : 0;   // tab 条隐藏态不参与几何
        _tabContainer = FavPage ? new Rectangle(pad, barY, cw, S(26)) : Rectangle.Empty;

        _pageTop = barY + tabH;                                         // 当前 Tab 页顶部
        _gridY = _pageTop + (FavPage ? S(13) : 0);
        _gridContentH = FavPage ? _grid.ComputeDesiredHeight(cw) : 0;          // 0 = 空态占位
        _recentTitleY = FavPage ? _gridY + _gridContentH + S(34) : _pageTop + S(9);
        // While searching, the list takes the grid's place. On the favorites page it sits below
        // the recent title; on other pages it sits below the band.
        _listY = _searching ? _gridY : FavPage ? _recentTitleY + S(RecentTitleH) + S(8) : _pageTop + S(BandDip) + S(8);
        // 结果区行数 = 面板向下的可用余量；搜索时上限 99，非文件页 30。
        int bottom = h - S(21);
        // favCap is the number of recent rows that fit below _listY after reserving two title
        // heights, clamped to 2..8. At scale 1 with h 600, _listY 400, title 20 and row 40:
        // (600-21-400-40)/40 = 3.
        int favCap = Math.Clamp((h - S(21) - _listY - S(RecentTitleH) * 2) / Math.Max(1, S(RecentRowH)), 2, 8);
        _listCap = _searching ? 99 : FavPage ? favCap : 30;
        // The hit/paint area runs from the page top to the window bottom and extends 8 px past the
        // padding on each side.
        _listRect = new Rectangle(pad - S(8), _pageTop, cw + S(16), Math.Max(0, h - _pageTop));

        int modTop = topY + topH + S(21);
        var pageRect = new Rectangle(pad, modTop, cw, Math.Max(0, bottom - modTop));

        // 收纳盒页：可选的图钉托盘 + 盒子网格 / 盒内详图。
        if (_showBoxes)
        {
            // The pin tray appears only on the box grid, not in box detail or during a search, and
            // only when the tray has items. It takes 55 px plus a 13 px gap off the page.
            bool tray = _trayStrip != null && _openBox == null && !_searching && TrayStore.Count > 0;
            int trayH = tray ? S(55) + S(13) : 0;
            if (_trayStrip != null)
            {
                if (tray) _trayStrip.SetBounds(pageRect.X, pageRect.Y, pageRect.Width, S(55));
                _trayStrip.Visible = tray;                              // 详图/搜索时不抢视野
            }
            pageRect = new Rectangle(pageRect.X, pageRect.Y + trayH, pageRect.Width, Math.Max(0, pageRect.Height - trayH));
            _boxList.SetBounds(pageRect.X, pageRect.Y, pageRect.Width, pageRect.Height);
            _boxPage.SetBounds(pageRect.X, pageRect.Y, pageRect.Width, pageRect.Height);
            _boxList.Visible = _openBox == null;
            _boxPage.Visible = _openBox != null;
        }
        else
        {
            _boxList.Visible = false;
            _boxPage.Visible = false;
            if (_trayStrip != null) _trayStrip.Visible = false;
        }

        // Todo 页（2026-05-29 独立 tab）：占用页面区域，向上多让一点。
        if (_todoPage != null)
        {
            bool showTodo = _page == NestPage.Todo && !_searching;
            if (showTodo) _todoPage.SetBounds(pageRect.X, pageRect.Y - S(8), pageRect.Width, pageRect.Height + S(8));
            _todoPage.Visible = showTodo;
        }

        // These steps run after all rectangles and _listCap are set, because they read them. The
        // folder overlay always covers the whole window.
        LayoutSearchBox();
        RelayoutRows();
        ApplyPageScroll();

        _folder.SetBounds(0, 0, Width, Height);
        ApplyRoundedRegion(S(21));
    }

    private void ApplyRoundedRegion(int radius)
    {
        try { _chrome?.ApplyRegion(); }
        catch { }
    }

    // 读取铺底位图上某点的颜色；越界或读取失败返回 Empty。
    private Color BaseColorAt(int x, int y)
    {
        var g = _baseBg;
        // Bounds are checked before GetPixel, and any read error also yields Empty.
        if (g == null || x < 0 || y < 0 || x >= g.Width || y >= g.Height) return Color.Empty;
        try { return g.GetPixel(x, y); }
        catch { return Color.Empty; }
    }

    // ---------------- 触发唤出 ----------------

    /// <summary>默认快捷键触发的入口：唤出或收起猫窝。</summary>
    public static void ToggleFromHotkey()
    {
        // A pinned nest that is not the active form is brought back to the front instead of
        // hidden.
        NestWindow w = NestWindow.Instance;
        if (w.IsOpen)
        {
            // 固定模式下猫窝不是活动窗体（前台丢失/被覆盖）→ 重新提到前面，保持可见；否则收起。
            if (w._mode == NestMode.Pinned && Form.ActiveForm != w)
            {
                w.BringPinnedToFront();
                return;
            }
            w.HideNestNow();
        }
        else w.ShowFromHotkey();
    }

    /// <summary>快捷键唤出猫窝（浮动模式）：在光标所在屏的中部偏下出现；Esc / 再按快捷键 / 窗口失活均收起。</summary>
    public void ShowFromHotkey()
    {
        // When pinned mode is configured, the pinned window is shown and the popover path is
        // skipped.
        if (ShowPinnedIfConfigured(activate: true)) return;
        EnterMode(NestMode.Popover);
        Screen s = Screen.FromPoint(Cursor.Position);
        Rectangle wa = s.WorkingArea;
        UpdateLayoutAndSize(s);
        int x = wa.Left + (wa.Width - Width) / 2;
        // The window centre is placed at 60% of the working-area height. For a top of 0, height
        // 1000 and window height 500: y = 600 - 250 = 350. The result is then clamped with an 8 px
        // margin.
        int y = wa.Top + (int)(wa.Height * 0.6) - Height / 2;            // 中心落在工作区 60% 高处
        x = Math.Max(wa.Left + S(8), Math.Min(x, wa.Right - Width - S(8)));
        y = Math.Max(wa.Top + S(8), Math.Min(y, wa.Bottom - Height - S(8)));
        PresentPanel(new Point(x, y), 0, S(13), "快捷键", true);
    }

    // ---------------- 任务栏图标触发 ----------------

    /// <summary>任务栏图标触发的入口：唤出或收起猫窝。</summary>
    public static void ToggleFromTaskbar(int mouseX, int mouseY)
    {
        NestWindow w = NestWindow.Instance;
        if (w.IsOpen) { w.HideNestNow(); return; }
        // A press within 300 ms of the last hide is ignored.
        if (Environment.TickCount64 - w._lastHideTick < 300) return;   // 防抖：刚收起不立即再唤出
        w.ShowFromTaskbar(mouseX, mouseY);
    }

    /// <summary>任务栏图标唤出猫窝（浮动模式）：水平对齐鼠标，贴工作区底；Esc / 再点 / 失活收起。</summary>
    public void ShowFromTaskbar(int mouseX, int mouseY)
    {
        if (ShowPinnedIfConfigured(activate: true)) return;
        EnterMode(NestMode.Popover);
        Screen s = Screen.FromPoint(new Point(mouseX, mouseY));
        Rectangle wa = s.WorkingArea;
        UpdateLayoutAndSize(s);
        int x = mouseX - Width / 2;                   // 对齐鼠标
        // The window sits 8 px above the working-area bottom. If it is taller than the working
        // area, it is pinned to the top plus 8 instead.
        int y = wa.Bottom - Height - S(8);            // 贴工作区底
        x = Math.Max(wa.Left + S(8), Math.Min(x, wa.Right - Width - S(8)));
        if (y < wa.Top) y = wa.Top + S(8);
        PresentPanel(new Point(x, y), 0, S(13), "任务栏", true);
    }

    // ---------------- 屏幕顶缘触发 ----------------

    /// <summary>屏幕顶缘触发入口：唤出或收起猫窝。</summary>
    public static void ToggleFromTop(int centerX)
    {
        NestWindow w = NestWindow.Instance;
        if (w.IsOpen)
        {
            // 固定模式：猫窝就是前台窗口 → 收起；否则重新提到前面。
            if (w._mode == NestMode.Pinned)
            {
                // A pinned nest hides only when it already holds the foreground; otherwise it is
                // just raised.
                if (GetForegroundWindow() == w.Handle)
                    w.HideNestNow();
                else
                    w.BringPinnedToFront();
            }
            else w.HideNestNow();
        }
        // 防抖：收起后鼠标仍贴着顶缘，不立即再唤出。
        else if (Environment.TickCount64 - w._lastHideTick >= 250)
            w.ShowFromTop(centerX, true, false);
    }

    /// <summary>
    /// 鼠标到顶缘展开猫窝：贴顶缘触发条所在屏幕的顶部。
    /// boxes = true：落到「收纳盒」tab；false = 沿用猫窝上次记住的 tab。
    /// 触发条交出胶囊快照时，猫窝先以近乎透明的状态就位并截图，再由胶囊变形展开。
    /// </summary>
    public void ShowFromTop(int centerX, bool activate = true, bool boxes = false)
    {
        if (ShowPinnedIfConfigured(activate)) return;
        EnterMode(NestMode.Popover);
        // With boxes set, the page is switched before layout so the size matches the boxes page.
        if (boxes) SetPage(true);
        Screen s = NestTopHandle.TargetScreen();
        Rectangle wa = s.WorkingArea;
        UpdateLayoutAndSize(s);
        int x = centerX - Width / 2;
        // The y value equals PresentPanel's target, so the morph's end rectangle matches where the
        // window really lands.
        int y = wa.Top + S(8);                       // 贴顶缘、与 PresentPanel 的 Location 同源（变形目标对齐）
        x = Math.Max(wa.Left + S(8), Math.Min(x, wa.Right - Width - S(8)));

        // 触发条「胶囊萌芽」：取得胶囊快照则走变形动画，否则走普通下滑。
        Rectangle capsule = Rectangle.Empty;
        Bitmap? hero = null;
        Point origin = Point.Empty;
        Color yonBase = Color.Empty;
        // The morph runs only when reduced motion is off and the trigger hands over a capsule
        // snapshot. With the morph, the slide offset is 0 so the window stays still; otherwise it
        // slides down from 26 px above.
        bool morph = !VelteRix.Prototype.UI.Notes.NoteMotion.ReducedMotion() && NestTopHandle.TakeForMorph(out capsule, out hero, out origin, out yonBase);
        PresentPanel(new Point(x, y), 0, morph ? 0 : -S(13) * 2, "顶部", activate);
        // Set after PresentPanel, which itself resets _fromTop to false.
        _fromTop = true;
        if (!morph) return;
        // If the window was hidden or began fading during PresentPanel, the hero bitmap is
        // disposed and no morph starts.
        if (!Visible || _fadingOut) { hero?.Dispose(); return; }
        var swCapNav = Stopwatch.StartNew();
        // Stopping the frame loop keeps ShowTimer_Tick from driving the window while the morph
        // animation runs.
        StopVsync();
        // 先把窗口压到近乎不可见，就位后把内容完整渲染成位图交给变形动画。
        SetAlphaFast(0.00392156862745098);
        Location = new Point(x, y);
        Bitmap cap;
        try
        {
            cap = new Bitmap(Width, Height);
            DrawToBitmap(cap, new Rectangle(0, 0, Width, Height));
        }
        catch
        {
            hero?.Dispose();
            SetAlphaFast(1);
            Opacity = 1;
            _chrome?.SetAlpha(1);
            return;
        }
        FeelLog($"变形 打开 截图 {swCapNav.Elapsed.TotalMilliseconds:F1}ms 胶囊={cap.Size} 猫窝={Bounds}".Replace($"胶囊={cap.Size}", $"胶囊={capsule}"));
        // The completion callback restores full opacity only if the window is still alive, visible
        // and not fading out.
        NestMorph.Open(capsule, Bounds, MorphRadius(), cap, hero, origin, yonBase, () =>
        {
            // 变形完成：恢复完全不透明。
            if (IsDisposed || !Visible || _fadingOut) return;
            SetAlphaFast(1);
            Opacity = 1;
            _chrome?.SetAlpha(1);
            FlushPendingFlyout();
        });
    }

    /// <summary>触发条「胶囊萌芽」共用圆角：变形动画的目标圆角。</summary>
    private int MorphRadius() => S(21);

    /// <summary>
    /// 鼠标到左/右屏幕边缘展开猫窝（屏幕边缘触发条 NestEdgeTrigger）：浮动模式；
    /// 水平贴对应边缘，垂直对齐鼠标位置。activate 语义同顶缘。
    /// </summary>
    public static void ToggleFromEdge(string edge, int mouseY)
    {
        var w = NestWindow.Instance;
        if (w.IsOpen)
        {
            // 固定模式：不收起，只提到前面
            if (w._mode == NestMode.Pinned) { w.BringPinnedToFront(); return; }
            w.HideNestNow();
        }
        else w.ShowFromEdge(edge, mouseY, activate: true);
    }

    public void ShowFromEdge(string edge, int mouseY, bool activate = true)
    {
        if (ShowPinnedIfConfigured(activate)) return;
        EnterMode(NestMode.Popover);                    // 边缘触发 → 浮动模式
        Screen s = NestEdgeTrigger.TargetScreen();
        Rectangle wa = s.WorkingArea;
        UpdateLayoutAndSize(s);
        // Any edge value other than "left" is treated as the right edge.
        bool left = edge == "left";
        int x = left ? wa.Left + S(8) : wa.Right - Width - S(8);
        int y = mouseY - Height / 2;
        y = Math.Max(wa.Top + S(8), Math.Min(y, wa.Bottom - Height - S(8)));
        // The slide runs horizontally: from 13 px farther left at the left edge, and from 13 px
        // farther right at the right edge.
        PresentPanel(new Point(x, y), left ? -S(13) : S(13), 0, "边缘", activate);
    }

    // ---------------- 浮动模式：显示面板 ----------------

    private void PresentPanel(Point target, int slideDx, int slideDy, string src = "", bool activate = true)
    {
        var first = Stopwatch.StartNew();
        // Every per-show flag is reset so nothing from a previous show, hide or morph carries
        // over.
        _pageScroll.Reset();                      // 每次打开首帧即到位，列表不残留旧滚动
        StopVsync();  // 旧一轮的 vsync 若还在就先停掉
        _hideClock.Reset();
        _fadingOut = false;
        _fromTop = false;
        _morphHide = false;
        _toastOn = false;
        _pinFading = false;
        _baseDirty = true;
        // A search left open from the last session is closed before the window appears.
        if (_searching) CloseSearch();   // 清掉残留的搜索会话
        _showToX = target.X; _showToY = target.Y;
        _slideDx = slideDx; _slideDy = slideDy;
        _showFrames = 0;
        // The window first appears almost transparent at the target, then moves to the offset
        // start point after Show/Update.
        Opacity = 0.02;                           // 极低起始不透明
        _chrome?.SetAlpha(0.02);

        Location = target;
        string fgBefore = activate ? "" : FgName();               // 不激活显示前的前台（日志用）
        long exStyleBefore = 0;
        // For a non-activating show, WS_EX_NOACTIVATE is added just around Show. The original
        // extended style is restored after Update.
        if (!activate) { exStyleBefore = GetWindowLongPtrNest(Handle, GWL_EXSTYLE).ToInt64(); SetWindowLongPtrNest(Handle, GWL_EXSTYLE, new IntPtr(exStyleBefore | WS_EX_NOACTIVATE)); }
        _noActivateNext = !activate;   // 显示时不激活
        try { Show(); }
        finally { _noActivateNext = false; }
        Update();
        if (!activate) SetWindowLongPtrNest(Handle, GWL_EXSTYLE, new IntPtr(exStyleBefore));
        double firstMs = first.Elapsed.TotalMilliseconds;
        bool forced = false;
        if (activate)
        {
            // The SetForegroundWindow result is kept only for the log line.
            forced = SetForegroundWindow(Handle);
            _grid.Focus();
        }
        Location = new Point(_showToX + _slideDx, _showToY + _slideDy);   // 滑入起点
        RequestRecentFiles(false);
        _dbgFirstMs = firstMs;
        FeelLog($"首帧 {src} {firstMs:F1}ms 激活={activate} SetForegroundWindow={forced} 显示前前台={(activate ? "-" : fgBefore)} 前台={FgName()}");
        _showClock.Restart();
        StartVsync(() => ShowTimer_Tick(null, EventArgs.Empty));
        // 收纳盒页预热：显示后延时跑一次。
        if (!_boxWarmDone) { _boxWarmRetry = 0; _boxWarmTimer.Stop(); _boxWarmTimer.Start(); }
        // ReloadData is deferred through BeginInvoke so the first frame is not delayed. It is
        // skipped if the window was disposed or hidden by then.
        BeginInvoke(() => { if (!IsDisposed && Visible) ReloadData(); });
    }

    // ---------------- 垂直同步：DwmFlush 屏障线程驱动逐帧回调 ----------------

    /// <summary>启动 DWM 屏障线程：每次 DwmFlush 返回后向 UI 线程投递一帧（上一帧未处理完则不再排队）；读到 Stop 退出。</summary>
    private void StartVsync(Action onFrame)
    {
        // Only one driver runs at a time. The old thread sees its Stop flag after its next
        // DwmFlush and exits.
        StopVsync();
        var d = new VsyncDriver();
        _vsync = d;
        new Thread(() =>
        {
            try
            {
                while (!d.Stop)
                {
                    DwmFlush();
                    if (d.Stop) break;
                    // The 0→1 compare-exchange lets at most one frame wait in the UI queue. If the
                    // UI thread is slow, flushes are dropped instead of piling up.
                    if (Interlocked.CompareExchange(ref d.Pending, 1, 0) == 0)
                        BeginInvoke(new Action(() =>
                        {
                            // Pending is cleared before onFrame runs, so the next flush can queue
                            // a frame even while this one is still executing.
                            Interlocked.Exchange(ref d.Pending, 0);
                            // Stop is checked again on the UI side because StopVsync may run
                            // between posting and executing.
                            if (d.Stop || IsDisposed) return;
                            onFrame();
                        }));
                }
            }
            catch (Exception) { /* 窗口已关闭等情况：线程静默退出 */ }
        }){ IsBackground = true, Name = "NestVsync" }.Start();
    }

    private void StopVsync()
    {
        // Stop only sets the flag and drops the reference; it does not wait for the thread.
        if (_vsync == null) return;
        _vsync.Stop = true;
        _vsync = null;
    }

    /// <summary>
    /// SetWindowPos 移动窗口：不改尺寸、不改 Z 序、不激活、不重绘。
    /// </summary>
    private void MoveNoRedraw(int x, int y)
    {
        if (!IsHandleCreated) return;
        SetWindowPos(Handle, IntPtr.Zero, x, y, 0, 0,
            SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOREDRAW);
    }

    /// <summary>
    /// 直接设置分层窗口整体不透明度（0..1），同步外壳。
    /// </summary>
    private void SetAlphaFast(double a)
    {
        if (!IsHandleCreated) return;
        // The alpha is clamped to 0..1 and scaled to a byte. For example, 0.5 gives 127.5, which
        // Math.Round's default to-even rounding turns into 128.
        SetLayeredWindowAttributes(Handle, 0, (byte)Math.Round(Math.Clamp(a, 0, 1) * 255), LWA_ALPHA);
        _chrome?.SetAlpha(a);
    }

    /// <summary>
    /// 收纳盒页预热：猫窝静止（不在淡出/动画/搜索）时预先排版并画一次盒子网格，
    /// 忙时最多重试 10 次；已在收纳盒页则直接视为完成。
    /// </summary>
    private void WarmBoxPage()
    {
        // The timer is stopped first, so each tick runs at most one attempt.
        _boxWarmTimer.Stop();
        if (_boxWarmDone || IsDisposed) return;
        if (_showBoxes) { _boxWarmDone = true; return; }
        // While the window is busy the warm-up retries at most 10 times. PresentPanel resets the
        // counter on each show.
        if (_fadingOut || _vsync != null || _searching)
        {
            if (++_boxWarmRetry <= 10) _boxWarmTimer.Start();
            return;
        }
        try
        {
            var sw = Stopwatch.StartNew();
            // A list that was never laid out gets the client area minus 21 px margins, so WarmDraw
            // has a real size.
            if (_boxList.Width <= 0)
                _boxList.SetBounds(S(21), S(21),
                    Math.Max(1, ClientSize.Width - S(21) * 2),
                    Math.Max(1, ClientSize.Height - S(21) * 2));
            _boxList.SetBoxes(NestBoxes.All(), "");
            // A false WarmDraw leaves _boxWarmDone unset, so the next show tries again. An
            // exception marks it done and it is never retried.
            _boxWarmDone = _boxList.WarmDraw();
            FeelLog($"收纳盒页预热 {(_boxWarmDone ? "完成" : "跳过")} 耗时={sw.Elapsed.TotalMilliseconds:F1}ms（UI 线程） 尺寸={_boxList.Size} 盒子={_boxList.Count} 重试={_boxWarmRetry}");
        }
        catch (Exception ex)
        {
            _boxWarmDone = true;
            FeelLog("收纳盒页预热失败：" + ex.Message);
        }
    }

    private void OnBoxHoverTileChanged(TileWindow? tile)
    {
        // Hovering a tile restarts the folder hover timer. Leaving every tile stops the prep timer
        // and drops a half-prepared folder, unless it is ready or already open.
        _hoverBoxTile = tile;
        _folderHoverTimer.Stop();
        if (tile != null) _folderHoverTimer.Start();
        else
        {
            _prepTimer.Stop();
            if (!_folder.PrepReady && !_folder.IsOpen) _folder.DropPrepared();
        }
    }

    /// <summary>记录主线程阻塞的最大值（>16ms 即丢帧）。</summary>
    private void NoteBlock(double ms)
    {
        // Only the largest block time is kept; smaller values are ignored.
        if (ms > _prepMaxBlockMs) _prepMaxBlockMs = ms;
    }
}
