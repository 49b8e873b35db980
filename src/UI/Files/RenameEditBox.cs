/*
 * A reusable single-line text box that is laid over a list row to rename an item in place. Begin
 * moves it into the host, positions it and selects the base name. Enter calls Submit, Escape calls
 * Cancel, and losing focus queues a deferred Submit(fromBlur: true). Submit runs the host's Commit
 * callback. Success, or a failure during blur, goes through CloseCore, which hides the box and
 * raises Closed. A failed Enter keeps the box open with a red tint and a tooltip until the text
 * changes. The _active and _busy flags block re-entry and stop the focus-loss path from running
 * while a commit or close is in progress.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 列表原地改名的单行编辑框：覆盖在行上的输入框。Enter / 失焦提交，Esc 取消。
///
/// 失焦即提交：合法改名立即落盘并关闭；失败时把错误交给宿主（<see cref="BlurError"/>）并关闭。
/// 键盘 Enter 提交失败时保留编辑框、标红并提示错误，让用户改正。
/// </summary>
internal sealed class RenameEditBox : TextBox
{
    /// <summary>
    /// Set by Begin; OnLostFocus measures the 300 ms grace window from this tick.
    /// </summary>
    private long _beginTick;
    private bool _active;
    /// <summary>
    /// True while Commit runs or a close is under way; while set, Submit returns null and
    /// OnLostFocus does nothing.
    /// </summary>
    private bool _busy;
    private bool _errShown;

    /// <summary>提交（校验 + 改名落盘 + 刷新）。返回 null = 成功已结束；非空 = 失败原因。</summary>
    public Func<string, string> Commit;

    /// <summary>失焦提交遇到失败时给宿主的一句话提示。</summary>
    public Action<string> BlurError;

    /// <summary>
    /// 编辑框已关闭的通知：成功提交或取消后以 (bool fromBlur) 调用。
    /// </summary>
    public Action<bool> Closed;

    private readonly ToolTip _tip = new() { ShowAlways = true };

    public bool Active => _active;
    public bool Busy => _busy;

    public RenameEditBox()
    {
        BorderStyle = BorderStyle.FixedSingle;     // 发丝边框
        Visible = false;
        TabStop = false;
        Font = FinderTheme.Body;
    }

    /// <summary>
    /// 开始编辑：以 <paramref name="bounds"/> 定位。
    /// </summary>
    public void Begin(Control host, Rectangle bounds, string name, bool isDirectory)
    {
        // Passing fromBlur: true makes the earlier session's Closed callback receive true.
        if (_active) Cancel(fromBlur: true);       // 连点改名：收掉上一个
        // The box moves to the host only when the host differs, so repeated renames in one list
        // reuse the same placement.
        if (!ReferenceEquals(Parent, host))
        {
            Parent?.Controls.Remove(this);
            host.Controls.Add(this);
        }
        Font = FinderTheme.Body;
        BackColor = FinderTheme.Field;
        ForeColor = FinderTheme.Text;
        _errShown = false;

        Text = name;
        Bounds = bounds;
        _active = true;
        _busy = false;
        _beginTick = Environment.TickCount64;
        Visible = true;
        BringToFront();
        Focus();

        // 只选中基名（跳过末尾扩展名）；文件夹整名选中
        var dot = isDirectory ? -1 : name.LastIndexOf('.');
        SelectionStart = 0;
        // For "report.txt", dot is 6 and only "report" is selected; for ".gitignore", dot is 0 and
        // the whole name is selected.
        SelectionLength = dot > 0 ? dot : name.Length;
    }

    /// <summary>
    /// 提交。返回 null 表示成功结束。
    /// </summary>
    public string Submit(bool fromBlur = false)
    {
        // An inactive or busy box also returns null, the same value as a successful commit.
        if (!_active || _busy) return null;
        _busy = true;
        string err;
        // If no Commit is attached, err is null and the edit is treated as successful.
        try     { err = Commit?.Invoke(Text); }
        catch (Exception ex) { err = "改名出错：" + ex.Message; }

        if (string.IsNullOrEmpty(err))
        {
            CloseCore(fromBlur);
            return null;
        }
        if (fromBlur)
        {
            // 失焦提交失败：把错误交给宿主提示，然后关闭编辑框。
            try   { BlurError?.Invoke(err); }
            catch { }
            CloseCore(fromBlur: true);
            return err;
        }
        // Clearing _busy lets the user fix the text and press Enter again, and lets blur commit
        // later.
        _busy = false;                        // 校验失败（非失焦路径）留下来改正
        ShowError(err);
        return err;
    }

    public void Cancel(bool fromBlur = false)
    {
        if (!_active) return;
        _busy = true;                         // 压掉随即到来的 LostFocus
        CloseCore(fromBlur);
    }

    private void CloseCore(bool fromBlur)
    {
        _active = false;
        try { _tip.Hide(this); } catch { }
        Visible = false;                      // 不 Dispose：下次改名会复用它
        _busy = false;
        _errShown = false;
        try { Closed?.Invoke(fromBlur); } catch { }
    }

    private void ShowError(string msg)
    {
        _errShown = true;
        // The field colour is blended toward red, more strongly in the dark theme (0.30 versus
        // 0.16).
        BackColor = FinderTheme.Blend(FinderTheme.Field, Color.FromArgb(255, 69, 58), FinderTheme.Dark ? 0.30f : 0.16f);
        // The tooltip appears 3 px below the box and disappears after 4.5 seconds.
        try { _tip.Show(msg, this, 0, Height + 3, 4500); } catch { }
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        if (_errShown)            // 用户一改就撤掉错误态
        {
            _errShown = false;
            BackColor = FinderTheme.Field;
            try { _tip.Hide(this); } catch { }
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Alt+Enter is not treated as a commit and falls through to the base handler.
        if (e.KeyCode == Keys.Enter && !e.Alt)
        {
            e.SuppressKeyPress = true;
            e.Handled = true;
            Submit();
            return;
        }
        if (e.KeyCode == Keys.Escape)
        {
            e.SuppressKeyPress = true;
            e.Handled = true;
            Cancel();
            return;
        }
        base.OnKeyDown(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        if (!_active || _busy || !IsHandleCreated) return;

        // 刚进入编辑状态时宿主可能还在排队 Focus（右键菜单关闭后的异步回焦等），
        // 失焦来得太快——先把焦点拿回来。
        if (Environment.TickCount64 - _beginTick < 300)
        {
            BeginInvoke(new Action(() => { if (_active && !_busy && !Focused) Focus(); }));
            return;
        }
        // 失焦即提交：等消息排空后焦点仍不在自己身上才提交。
        BeginInvoke(new Action(() =>
        {
            // The state is checked again after queued messages run, because focus may have come
            // back or the box may have closed in the meantime.
            if (_active && !_busy && !Focused) Submit(true);
        }));
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip belongs to this box and is released with it.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }

    #region 测试支持

    /// <summary>测试专用：回车。</summary>
    public string DebugSubmit(string text)
    {
        // Setting Text runs OnTextChanged, which clears any error state left from an earlier
        // failure.
        Text = text;
        return Submit();
    }

    /// <summary>测试专用：改名框内按任意键。</summary>
    public void DebugPress(Keys k) => OnKeyDown(new KeyEventArgs(k));

    /// <summary>测试专用：失焦即提交。返回 null = 成功已结束。</summary>
    public string DebugBlur() => Submit(fromBlur: true);

    #endregion
}
