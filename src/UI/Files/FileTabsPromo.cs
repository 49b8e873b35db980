/*
 * Prepares a demo folder tree and opens a set of tabs on a FileManagerWindow for the scenario
 * named by n. Setup creates folders and empty files under PromoDemo.DemoFiles, picks tabs by the
 * name's prefix, loads them into the tab bar with the first selected, navigates there, and may
 * open a split view.
 */
namespace VelteRix.Prototype.UI.Files;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using VelteRix.Prototype.Services.Promo;

/// <summary>标签截图场景：准备演示文件夹，按场景名打开几组标签。</summary>
internal static class FileTabsPromo
{
    public static async Task Setup(FileManagerWindow w, string n)
    {
        // 在演示目录下建好所需的文件夹和空文件，已存在就跳过
        var root = VelteRix.Prototype.Services.Promo.PromoDemo.DemoFiles;
        var zccy = Path.Combine(root, "称妖");
        var zwBak = Path.Combine(root, "正文_压稿前备份");
        var dupA = Path.Combine(root, "春季上新", "设计稿");
        var dupB = Path.Combine(root, "夏季上新", "设计稿");
        // Each creation failure is swallowed on its own, so one failure does not stop the rest or
        // the tab setup.
        foreach (var d in new[] { zccy, zwBak, dupA, dupB, Path.Combine(zccy, "人物"), Path.Combine(zccy, "场景") })
        { try { Directory.CreateDirectory(d); } catch { } }
        foreach (var f in new[] { "靖夜司前院.png", "老桃树下_夜.png", "城门_雨.png", "分镜表.xlsx" })
        {
            // Existing files are left untouched; missing ones are created empty.
            try { var p = Path.Combine(zccy, f); if (!File.Exists(p)) File.WriteAllBytes(p, Array.Empty<byte>()); } catch { }
        }
        var tabs = new List<FileTab>();
        // Prefixes are compared ordinally; any other name gets the default three tabs, ending with
        // the ::home tab.
        if (n.StartsWith("files_tabs_one", StringComparison.Ordinal))
        {
            // 单标签
            tabs.Add(new FileTab(zccy));
        }
        else if (n.StartsWith("files_tabs_dup", StringComparison.Ordinal))
        {
            // 两个同名标签：验证往上加级
            tabs.Add(new FileTab(dupA));
            tabs.Add(new FileTab(dupB));
            tabs.Add(new FileTab(zccy));
        }
        else
        {
            tabs.Add(new FileTab(zccy));
            tabs.Add(new FileTab(zwBak));
            tabs.Add(new FileTab("::home"));
        }
        // Every branch adds at least one tab, so tabs[0] exists when the first tab is selected and
        // navigated to.
        w.TabBar.SetTabs(tabs, 0);
        w.TestNavigate(tabs[0].Path);
        await Task.Delay(700);
        // A name containing _split also opens a split on PromoData.FolderDownloads, followed by a
        // further fixed wait.
        if (n.Contains("_split"))
        {
            w.TestOpenSplit(PromoData.FolderDownloads);
            await Task.Delay(900);
        }
    }
}
