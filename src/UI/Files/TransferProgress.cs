using System;
using System.Windows.Forms;
using VelteRix.Prototype.UI.NoticeIsland;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 文件搬动的进度岛：开始时在所在窗口里弹一个「进行中」的岛（不自动消失），
/// 做完用 <see cref="Complete"/> 把同一个岛原地变成结果（可带撤销 / 查看按钮）。
/// </summary>
internal sealed class TransferProgress : IDisposable
{
    private GeniusNoticeToast? _toast;

    private TransferProgress(GeniusNoticeToast? toast) => _toast = toast;

    /// <summary>在 owner 所在窗口弹进行中的岛；key 相同的岛原地替换。</summary>
    public static TransferProgress Begin(Control owner, string key, string text)
    {
        GeniusNoticeToast? t = null;
        try { t = GeniusNoticeToast.Show("", text, "", null, 0, null, key, owner, NoticeKind.Progress); }
        catch { }
        return new TransferProgress(t);
    }

    /// <summary>进行中 → 结果：标题、副标题、按钮、点岛身的动作、结果性质与图标；时长按默认（4 秒 + 每个按钮 1 秒）。</summary>
    public void Complete(string title, string sub, GeniusNoticeToast.Action2[]? actions, Action? onClick, NoticeKind kind, string? icon)
    {
        try { _toast?.Complete(title, sub, actions, kind, onClick, 7000, icon); }
        catch { }
    }

    /// <summary>放手：岛由它自己的计时收起。</summary>
    public void Dispose() => _toast = null;
}
