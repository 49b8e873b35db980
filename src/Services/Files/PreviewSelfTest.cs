/*
 * Builds a throwaway folder of sample files under the temp path and checks PreviewKind
 * classification and openability. It then runs PreviewContent.Plan on each sample and checks the
 * returned mode, web kind and info keys. Every check goes through the local T helper, which keeps
 * the pass and fail tallies and appends one line per check; D formats a plan as the failure
 * detail. The finished report is written to a file under local application data and also returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace VelteRix.Prototype.Services.Files;

/// <summary>
/// 预览计划自检：在临时目录里造一批样本（文本、Markdown、CSV、压缩包、Word、图片、文件夹），
/// 逐个跑 <see cref="PreviewContent.Plan"/>，核对预览形态、网页种类和信息行。不弹窗、不动真实文件。
/// </summary>
internal static class PreviewSelfTest
{
    public static string Run()
    {
        var sb = new StringBuilder();
        int pass = 0, fail = 0;
        // T updates the tallies that the summary line reads. The detail is appended only when a
        // check fails and the detail is non-empty.
        void T(string name, bool ok, string detail = "")
        {
            if (ok) { pass++; sb.AppendLine("PASS " + name); }
            else { fail++; sb.AppendLine("FAIL " + name + (detail.Length > 0 ? "：" + detail : "")); }
        }
        // Has tolerates a null Info list and treats it as lacking every key.
        static bool Has(PreviewPlan p, string key) => p.Info != null && p.Info.Any(kv => kv.Key == key);
        static string D(PreviewPlan p) => $"{p.Mode} {p.WebKind} [{string.Join(",", (p.Info ?? Array.Empty<KeyValuePair<string, string>>()).Select(kv => kv.Key))}]";

        sb.AppendLine("selftest=preview  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        // An 8-hex-digit suffix taken from a new GUID gives each run a fresh folder name, which
        // the finally block deletes recursively.
        string dir = Path.Combine(Path.GetTempPath(), "zenith_preview_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        // Any exception aborts the remaining checks and counts as one failure, logged with the
        // full exception text. The temp folder is deleted either way, and delete errors are
        // ignored.
        try
        {
            Directory.CreateDirectory(dir);
            string txt = Path.Combine(dir, "说明.txt");
            // The .txt and .csv samples are written with a UTF-8 byte-order mark and the .md
            // sample without one, so Plan sees both forms.
            File.WriteAllText(txt, "第一行\r\n第二行\r\n第三行\r\n", new UTF8Encoding(true));
            string md = Path.Combine(dir, "readme.md");
            File.WriteAllText(md, "# 标题\n\n正文\n", new UTF8Encoding(false));
            string csv = Path.Combine(dir, "销量.csv");
            File.WriteAllText(csv, "日期,数量\n周一,3\n周二,5\n", new UTF8Encoding(true));
            string zip = Path.Combine(dir, "资料.zip");
            // The zip holds one entry inside a subfolder path and one at the root.
            using (var za = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(za.CreateEntry("a/一.txt").Open())) w.Write("一");
                using (var w = new StreamWriter(za.CreateEntry("b.txt").Open())) w.Write("二二");
            }
            string docx = Path.Combine(dir, "报告.docx");
            // A minimal .docx is a zip holding only word/document.xml with one paragraph. The
            // .docx check later looks for that paragraph's text in the generated HTML file.
            using (var za = ZipFile.Open(docx, ZipArchiveMode.Create))
            using (var w = new StreamWriter(za.CreateEntry("word/document.xml").Open()))
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>你好，预览</w:t></w:r></w:p></w:body></w:document>");
            string png = Path.Combine(dir, "图.png");
            // A blank 64 × 48 PNG; the image check expects its size line to start with those
            // dimensions.
            using (var bmp = new System.Drawing.Bitmap(64, 48)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            string sub = Path.Combine(dir, "子文件夹");
            Directory.CreateDirectory(sub);
            // Exactly one file goes in the subfolder, so the folder info card must report "1 项".
            File.WriteAllText(Path.Combine(sub, "x.txt"), "x");

            // Bare names like "a.cs" and "a.PDF" need not exist, because Of only inspects the
            // name.
            T("分类：txt / md / csv / cs / pdf / mp4 / mp3",
                PreviewKind.Of(txt) == PreviewKind.Kind.Text && PreviewKind.Of(md) == PreviewKind.Kind.Markdown
                && PreviewKind.Of(csv) == PreviewKind.Kind.Csv && PreviewKind.Of("a.cs") == PreviewKind.Kind.Code
                && PreviewKind.Of("a.PDF") == PreviewKind.Kind.Pdf && PreviewKind.Of("v.mp4") == PreviewKind.Kind.Video
                && PreviewKind.Of("s.mp3") == PreviewKind.Kind.Audio && PreviewKind.Of("x.bin") == PreviewKind.Kind.None);
            T("能预览：文件能、文件夹不能、不存在不能",
                PreviewKind.IsOpenable(txt) && !PreviewKind.IsOpenable(sub) && !PreviewKind.IsOpenable(Path.Combine(dir, "无.txt")));

            var ct = CancellationToken.None;
            var p = PreviewContent.Plan(txt, false, ct, 0);
            T("文本：网页预览 text，带行数和编码", p.Mode == PreviewMode.Web && p.WebKind == "text" && Has(p, "行数") && Has(p, "编码"), D(p));
            p = PreviewContent.Plan(md, false, ct, 0);
            T("Markdown：网页预览 markdown", p.Mode == PreviewMode.Web && p.WebKind == "markdown", D(p));
            p = PreviewContent.Plan(csv, false, ct, 0);
            T("CSV：网页预览 csv", p.Mode == PreviewMode.Web && p.WebKind == "csv", D(p));
            p = PreviewContent.Plan(zip, false, ct, 0);
            T("压缩包：生成网页文件", p.Mode == PreviewMode.Web && p.WebKind == "htmlfile" && p.WebFile != null && File.Exists(p.WebFile), D(p));
            p = PreviewContent.Plan(docx, false, ct, 0);
            bool docOk = p.Mode == PreviewMode.Web && p.WebFile != null && File.Exists(p.WebFile)
                         && File.ReadAllText(p.WebFile).Contains("你好，预览");
            T("Word：生成网页文件并含正文", docOk, D(p));
            p = PreviewContent.Plan(png, false, ct, 0);
            T("图片：图片预览，带尺寸 64 × 48", p.Mode == PreviewMode.Image && (p.Info ?? Array.Empty<KeyValuePair<string, string>>()).Any(kv => kv.Key == "尺寸" && kv.Value.StartsWith("64 × 48")), D(p));
            p = PreviewContent.Plan(sub, false, ct, 0);
            T("文件夹：信息卡，包含 1 项", p.Mode == PreviewMode.Info && (p.Info ?? Array.Empty<KeyValuePair<string, string>>()).Any(kv => kv.Key == "包含" && kv.Value == "1 项"), D(p));
            // A missing file must still produce an info card with an explanatory line, while an
            // empty path must produce no preview at all.
            p = PreviewContent.Plan(Path.Combine(dir, "不存在.txt"), false, ct, 0);
            T("不存在的文件：信息卡说明", p.Mode == PreviewMode.Info && Has(p, "说明"), D(p));
            p = PreviewContent.Plan("", false, ct, 0);
            T("空路径：什么都不显示", p.Mode == PreviewMode.None, D(p));
        }
        catch (Exception ex) { fail++; sb.AppendLine("FAIL 异常：" + ex); }
        finally { try { Directory.Delete(dir, true); } catch { } }
        // With all 11 checks passing, the line reads 11 passes, 0 failures and "全部 PASS"; any
        // failure switches it to "有 FAIL".
        sb.AppendLine($"结果：{pass} 项通过，{fail} 项失败 → {(fail == 0 ? "全部 PASS" : "有 FAIL")}");
        // 结果写在调试目录里（selftest=preview 的调用方不看返回值）
        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace", "selftest_preview.txt"), sb.ToString());
        return sb.ToString();
    }
}
