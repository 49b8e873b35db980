using System;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 白屏排查（filesblank）：打开文件窗口（内容里有「fmgo=路径」就去那里），把逐帧日志开到
/// files_blank.log，连续 5 秒每半秒记一次窗口状态、列表顶行与每页行数、压在列表上面的控件，最后截图。
/// </summary>
internal static class FilesBlankDebug
{
    public static async void Run(string dir, string content)
    {
        string log = Path.Combine(dir, "files_blank.log");
        FilesPaintLog.Start(log);
        try
        {
            var go = Regex.Match(content ?? "", @"fmgo=([^\r\n;]+)");
            FileManager.Open(go.Success ? go.Groups[1].Value.Trim() : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            var win = FileManager.Window;
            if (win == null) { FilesPaintLog.Write("blank 没有文件窗口"); return; }
            for (int i = 0; i < 10; i++)
            {
                await Task.Delay(500);
                var lv = win.ListView;
                string list = lv.IsHandleCreated ? FilesPaintProbe.ListNative(lv.Handle, "-") : "列表无句柄";
                FilesPaintLog.Write($"blank 第{i + 1}次 {FilesPaintProbe.WinState(win)} 列表可见={lv.Visible} 项数={lv.AllItems.Count} {list} 重叠控件: {FilesPaintProbe.Overlaps(lv)}");
            }
            FilesPaintLog.Write("blank 计数 " + FilesPaintLog.CountsText());
            using var bmp = Program.CaptureWindowReal(win, null);
            bmp.Save(Path.Combine(dir, "snapshot_files_blank.png"), ImageFormat.Png);
        }
        catch (Exception ex) { FilesPaintLog.Write("blank 异常 " + ex.Message); }
        finally { FilesPaintLog.Stop(); }
    }
}
