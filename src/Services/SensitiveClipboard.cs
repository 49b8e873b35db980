/*
 * Puts the text and its marker formats into one data object on the clipboard, keeping the data
 * after the app exits and retrying while another program holds the clipboard. The debug path reads
 * the result back a second later to check that the text reached the clipboard and stayed out of
 * the local history.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Pawste;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 写验证码这类一次性内容到剪贴板：同时带上 Windows 约定的排除格式，系统剪贴板历史、云剪贴板和猫抓板都不记录它。
/// </summary>
public static class SensitiveClipboard
{
    /// <summary>写入成功返回 true；剪贴板被别的程序占着时返回 false，调用方可以让用户再点一次。</summary>
    public static bool SetText(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        var data = new DataObject();
        data.SetData(DataFormats.UnicodeText, text);
        data.SetData(ClipCapture.ExcludeFormat, new MemoryStream(new byte[4]));
        // DWORD 0 = 不进「Win+V 剪贴板历史」、不同步到云剪贴板
        data.SetData("CanIncludeInClipboardHistory", new MemoryStream(new byte[4]));
        data.SetData("CanUploadToCloudClipboard", new MemoryStream(new byte[4]));
        try
        {
            // Passing true keeps the data after the process exits. Up to 5 attempts are made 100
            // ms apart before the exception reaches the catch below.
            Clipboard.SetDataObject(data, true, 5, 100);
            return true;
        }
        catch (Exception ex)
        {
            NoteStore.Log("sensitive clipboard failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>调试（mailtest=copy）：写一个假验证码，一秒后检查剪贴板里有它、猫抓板历史里没有它。</summary>
    internal static void DebugCopy()
    {
        const string code = "246810";
        bool ok = SetText(code);
        // The timer disposes itself on its first tick, so the check runs only once.
        var t = new System.Windows.Forms.Timer { Interval = 1000 };
        t.Tick += (_, _) =>
        {
            t.Stop();
            t.Dispose();
            bool onClipboard = Clipboard.ContainsText() && Clipboard.GetText() == code;
            bool inHistory = ClipboardHistoryService.Items.Any(x => x.Text == code);
            NoteStore.Log($"mail debug copy ok={ok} clipboard={onClipboard} history={inHistory}");
        };
        t.Start();
    }
}
