/*
 * Builds a nested demo folder tree with placeholder files of given sizes, a few text files and
 * copies of demo JPEGs. The File and Copy helpers skip files that already exist, and Dir only
 * ensures its folder exists, so repeated runs only fill gaps. EnsureDemo returns the tree root,
 * the innermost folder and an image path inside it. Errors while building the tree are logged
 * rather than thrown.
 */
using System.Text;

namespace VelteRix.Prototype.Services.Promo;

/// <summary>
/// files_column 演示文件夹：嵌套、一眼能看出是个"完整资料夹"。
/// </summary>
internal static class PromoColumns
{
    public static string Root => Path.Combine(PromoDemo.Root, "项目资料");

    /// <summary>端头卡取样文档：春季上新\上新说明.md，由 EnsureDemo 建。</summary>
    public static string TextPick => Path.Combine(Root, "项目", "春季上新", "上新说明.md");

    /// <summary>建演示资料树。first=端头卡拍的那张图的路径。</summary>
    public static (string root, string col1, string first) EnsureDemo()
    {
        // This call sits outside the try, so its exceptions reach the caller.
        PromoDemo.EnsureDemoFiles();
        var root = Root;
        var p = Path.Combine(root, "项目");
        var s = Path.Combine(p, "春季上新");

        // The first exception stops the rest of the tree but is only logged. The paths below are
        // returned anyway.
        try
        {
            Dir(root, "安装包",
                "Setup-2026.exe:4200000", "驱动包.zip:18000000");
            Dir(root, "设计稿",
                "主视觉-v3.psd:24000000", "图标集.ai:3200000", "配色.pdf:900000");
            Dir(root, "灵感");
            Copy("灵感 02.jpg", Path.Combine(root, "灵感", "灵感 02.jpg"));
            Copy("灵感 03.jpg", Path.Combine(root, "灵感", "灵感 03.jpg"));
            Copy("云端.jpg", Path.Combine(root, "灵感", "云端.jpg"));
            Dir(root, "旧资料",
                "2025 汇总.xlsx:120000");
            // When text is given, it is written and the size argument is ignored.
            File(root, "说明.txt", 0, "项目资料（演示）\r\n\r\n这是宣传截图用的演示文件夹，内容是假的。\r\n");

            Dir(p, "客户资料",
                "客户名单.xlsx:64000", "合同模板.docx:88000", "报价记录.xlsx:42000", "沟通纪要.docx:30000");
            Dir(p, "发货数据",
                "11 月发货.xlsx:210000", "退货登记.xlsx:56000", "物流单号.csv:12000", "库存.xlsx:98000");
            Dir(p, "旗舰店",
                "首页.psd:31000000", "详情页.psd:27000000", "活动海报.jpg:0");
            Copy("封面.jpg", Path.Combine(p, "旗舰店", "活动海报.jpg"));
            File(p, "报价单.xlsx", 76000);
            File(p, "排期.xlsx", 54000);

            // 图片文件用 0 占位（Dir 不建），再从演示图复制
            Dir(s, "已交付",
                "主图-终稿.jpg:0", "详情-终稿.jpg:0", "交付清单.xlsx:22000");
            Copy("海滩.jpg", Path.Combine(s, "已交付", "主图-终稿.jpg"));
            Copy("深蓝.jpg", Path.Combine(s, "已交付", "详情-终稿.jpg"));
            Dir(s, "原始素材");
            foreach (var f in new[] { "天空.jpg", "鲸鱼.jpg", "云端.jpg", "沙滩.jpg", "深蓝.jpg" })
                Copy(f, Path.Combine(s, "原始素材", f));
            Copy("海边日落.jpg", Path.Combine(s, "海边日落.jpg"));
            Copy("天空.jpg", Path.Combine(s, "天空.jpg"));
            File(s, "主图-1.psd", 2400000);
            File(s, "素材包.zip", 15800000);
            File(s, "文案.docx", 38000);
            // 端头卡取样的文档（卡上的文字都来自这里）
            File(s, "上新说明.md", 0, string.Join("\r\n", new[]
            {
                "---",
                "标题: 春季上新 · 上架说明",
                "负责人: 演示用户",
                "日期: 2026-03-01",
                "状态: 进行中",
                "---",
                "",
                "# 春季上新",
                "",
                "这是宣传截图用的演示文档，内容是假的。",
                "",
                "## 主图",
                "",
                "- 主视觉用 **海边日落**，留出上下 8% 的安全边距",
                "- 详情页统一 1600 像素宽",
                "- 文案控制在 3 行以内",
                "",
                "## 排期",
                "",
                "| 事项 | 负责 | 截止 |",
                "|---|---|---|",
                "| 主图定稿 | 设计 | 3 月 5 日 |",
                "| 详情页 | 设计 | 3 月 8 日 |",
                "| 上架 | 运营 | 3 月 10 日 |",
                "",
                "> 上架前再核对一遍价格和库存。",
                "",
            }));
        }
        catch (Exception ex) { PromoDemo.Log("files_column 演示数据: " + ex.Message); }

        // The returned paths are computed from names alone, so they are returned whether or not
        // creation succeeded.
        return (root, s, Path.Combine(s, "海边日落.jpg"));
    }

    /// <summary>
    /// Each entry must be "name:size" and is split at the last colon. For example, "库存.xlsx:98000"
    /// creates 库存.xlsx with length 98000. Entries with size 0 create nothing here, leaving the name
    /// for Copy to fill.
    /// </summary>
    private static void Dir(string parent, string name, params string[] files)
    {
        var d = Path.Combine(parent, name);
        Directory.CreateDirectory(d);
        foreach (var f in files)
        {
            var i = f.LastIndexOf(':');
            var fn = f[..i];
            var sz = long.Parse(f[(i + 1)..]);
            if (sz > 0) File(d, fn, sz);
        }
    }

    private static void File(string dir, string name, long size, string? text = null)
    {
        // 已存在的文件不覆盖
        Directory.CreateDirectory(dir);
        var p = Path.Combine(dir, name);
        try
        {
            if (System.IO.File.Exists(p)) return;
            // The text is written as UTF-8 with a byte-order mark.
            if (text != null) { System.IO.File.WriteAllText(p, text, new UTF8Encoding(true)); return; }
            // CreateNew fails if the file appeared since the check above. The catch then logs the
            // error and moves on.
            using var fs = new FileStream(p, FileMode.CreateNew, FileAccess.Write);
            // The file is only given a length; no content is written.
            fs.SetLength(size);
        }
        catch (Exception ex) { PromoDemo.Log("files_column 演示文件 " + name + ": " + ex.Message); }
    }

    /// <summary>把演示图复制进演示树。已存在不覆盖。</summary>
    private static void Copy(string demoName, string to)
    {
        try
        {
            if (System.IO.File.Exists(to)) return;
            var src = Path.Combine(PromoDemo.DemoFiles, demoName);
            // A missing source image is logged and skipped, so the destination stays absent.
            if (!System.IO.File.Exists(src)) { PromoDemo.Log("files_column 缺演示图 " + src); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            System.IO.File.Copy(src, to);
        }
        catch (Exception ex) { PromoDemo.Log("files_column 复制 " + demoName + ": " + ex.Message); }
    }
}
