/*
 * Decides whether a control belongs to a test-only file manager window and, if so, logs and
 * refuses actions. Block refuses every action for test controls, while BlockFileOp lets file
 * operations through only when the folder resolves under the temp-based sandbox root. Non-test
 * controls always get false, and callers are expected to return on true.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 测试安全护栏。
/// 判断控件是否属于测试专用实例，并拦截该实例的非文件操作，以及测试目录之外的文件操作。
/// 所有方法都只写日志，不动文件系统、不弹窗，调用方保持「拦掉就当没发生」即可。
/// </summary>
static class TestGuard
{
    /// <summary>测试目录根。所有可能写盘的操作都受此前缀限制！</summary>
    internal static readonly string TestRoot = Path.Combine(Path.GetTempPath(), "zenith_test") + Path.DirectorySeparatorChar;

    /// <summary>判断 c 是否属于测试专用实例——沿父控件链向上找 IsTestWindow！</summary>
    internal static bool IsTest(Control c)
    {
        for (Control p = c; p != null; p = p.Parent)
        {
            // The nearest FileManagerWindow ancestor decides, including c itself; outer windows
            // are never consulted.
            if (p is FileManagerWindow fm) return fm.IsTestWindow;
        }
        return false;
    }

    /// <summary>
    /// 拦住一个非文件操作类（如改持久化配置设置/规划后处理/偷偷开目录……）
    /// 测试实例返回 true 表示已拦，调用方应直接 return！
    /// </summary>
    internal static bool Block(Control c, string what)
    {
        if (!IsTest(c)) return false;
        GalleryTest.Log($"测试实例：已拦截 {what}");
        return true;
    }

    /// <summary>
    /// 拦住一个「文件操作」类（搬动/打标/生成/开文件夹/…）；允许操作当且仅当当前文件夹在 TestRoot 底下！
    /// 即便未来将测试实例的默认 folder 改掉指向别的目录这里仍然会拦
    /// 保证万一 UI 路径差异让测试指向了真实目录也不会污染用户的文件
    /// </summary>
    internal static bool BlockFileOp(Control c, string folder, string what)
    {
        if (!IsTest(c)) return false;
        if (IsUnderTestRoot(folder)) return false;   // 合法沙盒路径
        GalleryTest.Log($"测试实例：已拦截 {what}（当前文件夹不在测试目录下：{folder ?? "（空）"}）");
        return true;
    }

    internal static bool IsUnderTestRoot(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        try
        {
            // The trailing separator lets the root itself match ("…\zenith_test" becomes
            // "…\zenith_test\") and stops siblings such as "zenith_test2" from matching.
            // GetFullPath also resolves ".." segments before the comparison.
            string full = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
            return full.StartsWith(TestRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
