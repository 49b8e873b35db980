/*
 * Builds the preview page for an executable. Version-resource strings, PE machine and bitness,
 * signature status and an icon are read from the file, turned into a titled card with a key/value
 * table, and wrapped by PreviewHtml.Page. Build returns a PreviewBuilt, the same shape
 * PreviewHtml.Write stores. The key passed in also prefixes the icon PNG saved into
 * PreviewHtml.CacheDir, so the page and its icon share one cache prefix. PeBits and Signer are
 * public and can also be called on their own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.Services.Files;

/// <summary>
/// 可执行文件（.exe）预览：版本资源（名称 / 公司 / 版权 / 位数 / 数字签名），图标。
/// HTML 缓存到 %LOCALAPPDATA%\ZenithWorkspace\cache\preview\，命中后 WebView 直接加载。
/// </summary>
internal static class PreviewExe
{
    /// <summary>
    /// Only the card and table rules live here; the --tx2, --tx3 and --hair variables come from the
    /// :root block that PreviewHtml.Page emits for the chosen theme.
    /// </summary>
    private const string Css = @".card{max-width:560px;margin:0 auto;padding:56px 24px 48px;text-align:center}
.card img.ic{width:96px;height:96px;object-fit:contain;display:block;margin:0 auto 16px}
.card h1{font-size:22px;line-height:1.35;font-weight:600;margin:0 0 4px;overflow-wrap:anywhere}
.card .co{color:var(--tx2);font-size:14px;line-height:1.5;margin:0 0 28px}
table.kv{width:100%;border-collapse:collapse;text-align:left;font-size:14px;line-height:1.6}
table.kv th{width:96px;padding:8px 12px 8px 0;color:var(--tx3);font-weight:400;vertical-align:top;white-space:nowrap}
table.kv td{padding:8px 0;border-bottom:1px solid var(--hair);overflow-wrap:anywhere}
table.kv tr:first-child td,table.kv tr:first-child th{border-top:1px solid var(--hair)}
table.kv th{border-bottom:1px solid var(--hair)}
table.kv tr:first-child th{border-top:1px solid var(--hair)}
.sm{color:var(--tx3);font-size:12px}";

    /// <summary>
    /// key should be this preview's cache key because it names the saved icon. ct is checked only
    /// once, after the version resource is read, so the signature and icon steps run to completion
    /// once started.
    /// </summary>
    public static PreviewBuilt Build(string path, bool dark, string key, CancellationToken ct)
    {
        FileInfo fi = new FileInfo(path);
        string ext = fi.Extension.ToLowerInvariant();

        // Every field starts empty, so a file without a version resource, or one that makes
        // GetVersionInfo throw, still renders and is titled by its file name.
        string product = "", company = "", desc = "", fileVer = "", prodVer = "", copyright = "", original = "";
        try
        {
            FileVersionInfo v = FileVersionInfo.GetVersionInfo(path);
            product = Clean(v.ProductName);
            company = Clean(v.CompanyName);
            desc = Clean(v.FileDescription);
            fileVer = Clean(v.FileVersion);
            prodVer = Clean(v.ProductVersion);
            copyright = Clean(v.LegalCopyright);
            original = Clean(v.OriginalFilename);
        }
        catch
        {
        }

        ct.ThrowIfCancellationRequested();
        // .msi files are not PE images, so the header probe is skipped and no bitness row or key
        // part appears.
        string arch = ext == ".msi" ? "" : PeBits(path);
        string signer;
        bool signed;
        signer = Signer(path, out signed);

        string? iconImg = SaveIcon(path, key);

        // The title falls back from product name to description to file name; for example, an
        // empty product with the description "Setup" gives the title "Setup".
        string title = product.Length > 0 ? product : desc.Length > 0 ? desc : fi.Name;

        List<KeyValuePair<string, string>> rows = new();
        // Rows that would only repeat something are dropped: the description when it equals the
        // title, the product version when it equals the file version, and the original name when
        // it matches the current name ignoring case.
        if (desc.Length > 0 && desc != title)
        {
            rows.Add(new("文件说明", desc));
        }
        if (fileVer.Length > 0)
        {
            rows.Add(new("版本", fileVer));
        }
        if (prodVer.Length > 0 && prodVer != fileVer)
        {
            rows.Add(new("产品版本", prodVer));
        }
        if (copyright.Length > 0)
        {
            rows.Add(new("版权", copyright));
        }
        if (original.Length > 0 && !string.Equals(original, fi.Name, StringComparison.OrdinalIgnoreCase))
        {
            rows.Add(new("原始文件名", original));
        }
        if (arch.Length > 0)
        {
            rows.Add(new("位数", arch));
        }
        rows.Add(new("数字签名", signer));
        // Signature, size and modified-time rows are always added; a 1234567-byte file shows the
        // friendly size followed by the exact count formatted with N0, such as 1,234,567 under an
        // en-US culture.
        rows.Add(new("大小", FinderTheme.FriendlySize(fi.Length, false) + $"（{fi.Length:N0} 字节）"));
        rows.Add(new("修改时间", fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm")));

        // Every dynamic string, row labels included, goes through PreviewHtml.Esc before entering
        // the markup; an empty company still emits &nbsp; so the line under the title keeps its
        // height.
        StringBuilder body = new StringBuilder("<div class=\"card\">");
        if (iconImg != null)
        {
            body.Append("<img class=\"ic\" src=\"").Append(PreviewHtml.Esc(iconImg)).Append("\" alt=\"\">");
        }
        body.Append("<h1>").Append(PreviewHtml.Esc(title)).Append("</h1>");
        body.Append("<div class=\"co\">").Append(company.Length > 0 ? PreviewHtml.Esc(company) : "&nbsp;").Append("</div>");
        body.Append("<table class=\"kv\">");
        foreach (KeyValuePair<string, string> r in rows)
        {
            body.Append("<tr><th>").Append(PreviewHtml.Esc(r.Key)).Append("</th><td>")
                .Append(PreviewHtml.Esc(r.Value)).Append("</td></tr>");
        }
        body.Append("</table></div>");

        PreviewBuilt built = new PreviewBuilt();
        List<string> keyParts = new();
        if (fileVer.Length > 0)
        {
            keyParts.Add(fileVer);
        }
        if (arch.Length > 0)
        {
            keyParts.Add(arch);
        }
        // Joins whichever of version and bitness exist: "1.2.3" and "64 位（x64）" become "1.2.3 · 64
        // 位（x64）", and the key is empty when neither is known.
        built.Key = string.Join(" · ", keyParts);
        if (company.Length > 0)
        {
            built.Info.Add(new("公司", company));
        }
        if (product.Length > 0)
        {
            built.Info.Add(new("产品", product));
        }
        if (fileVer.Length > 0)
        {
            built.Info.Add(new("版本", fileVer));
        }
        if (arch.Length > 0)
        {
            built.Info.Add(new("位数", arch));
        }
        built.Info.Add(new("数字签名", signer));
        // With scroll false the body keeps overflow:auto, so a tall table can scroll.
        built.Html = PreviewHtml.Page(title, dark, false, Css, body.ToString());
        return built;
    }

    /// <summary>
    /// Version strings can contain embedded NUL characters, so those are stripped and whitespace
    /// trimmed; null becomes empty.
    /// </summary>
    private static string Clean(string? s) => (s ?? "").Replace("\0", "").Trim();

    /// <summary>读 PE 头判机器类型和位数，不是 PE 就返回空。</summary>
    public static string PeBits(string path)
    {
        // Any I/O or format failure lands in the catch and yields an empty string, which Build
        // treats as "no bitness".
        try
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.Read | FileShare.Write | FileShare.Delete))
            using (BinaryReader br = new BinaryReader(fs))
            {
                if (fs.Length < 256)
                {
                    return "";
                }
                // 0x5A4D is the little-endian "MZ" DOS signature; offset 0x3C holds the file
                // offset of the PE header.
                if (br.ReadUInt16() != 0x5A4D)
                {
                    return "";
                }
                fs.Seek(0x3C, SeekOrigin.Begin);
                int pe = br.ReadInt32();
                // The offset must leave room for the 4-byte signature, the 20-byte COFF header and
                // the 2-byte optional-header magic read at pe + 24.
                if (pe < 0 || pe > fs.Length - 26)
                {
                    return "";
                }
                fs.Seek(pe, SeekOrigin.Begin);
                if (br.ReadUInt32() != 0x00004550) // "PE\0\0"
                {
                    return "";
                }
                ushort machine = br.ReadUInt16();
                fs.Seek(pe + 24, SeekOrigin.Begin);
                // This is the optional-header magic: 0x10B means PE32 and 0x20B means PE32+.
                ushort magic = br.ReadUInt16();

                string m = machine switch
                {
                    0x014C => "x86",
                    0x8664 => "x64",
                    0xAA64 => "ARM64",
                    0x01C0 or 0x01C4 => "ARM",
                    0x0200 => "IA-64",
                    _ => ""
                };
                string bit = magic == 0x20B ? "64 位" : magic == 0x10B ? "32 位" : "";
                if (bit.Length == 0 && m.Length == 0)
                {
                    return "";
                }
                // When both parts are known the result reads like "64 位（x64）"; when only one is
                // known it is returned alone, such as "ARM64" when the magic is not recognized.
                return m.Length > 0 && bit.Length > 0 ? bit + "（" + m + "）" : bit + m;
            }
        }
        catch
        {
            return "";
        }
    }

    /// <summary>读数字签名：有证书 → 签名者（吊销 / 链校验失败标明）；没证书 → 目录签名 / 未签名。</summary>
    public static string Signer(string path, out bool signed)
    {
        // signed becomes true only for an Embedded trust result or a catalog signature; every
        // other path leaves it false.
        signed = false;
        try
        {
            // CreateFromSignedFile throws when the file has no embedded Authenticode certificate,
            // which sends control to the catalog check after the catch.
            using (X509Certificate cert = X509Certificate.CreateFromSignedFile(path))
            {
                string subject = cert.Subject ?? "";
                string name = ""; // 优先 CN，没有就 O
                // The name is taken from CN, else from O, else the raw subject is used. A quoted
                // value may contain commas, so CN="Foo, Inc." yields Foo, Inc., while an unquoted
                // value stops at the first comma.
                Match m = Regex.Match(subject, "CN=(?:\"([^\"]+)\"|([^,]+))");
                if (m.Success)
                {
                    name = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim();
                }
                if (name.Length == 0)
                {
                    m = Regex.Match(subject, "O=(?:\"([^\"]+)\"|([^,]+))");
                    if (m.Success)
                    {
                        name = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim();
                    }
                }
                if (name.Length == 0)
                {
                    name = subject;
                }
                PreviewTrust.TrustKind trust = PreviewTrust.Check(path);
                signed = trust == PreviewTrust.TrustKind.Embedded; // 只有吊销 / 链都查得完的签名才当 100% 可信
                // Invalid replaces the normal wording with a warning; any result other than
                // Embedded or Invalid still shows the signer but marks it unverified.
                if (trust == PreviewTrust.TrustKind.Invalid)
                {
                    return "签名无效 · " + name + "（文件可能被改过）";
                }
                return (signed ? "已签名 · " : "已签名（未能验证）· ") + name;
            }
        }
        catch
        {
            // 没有内嵌证书：Windows 自带系统签的话，用 .cat 目录签名验
        }

        // Without an embedded certificate only a Catalog result counts as signed; Unknown means
        // the check could not decide, and any other result reports unsigned.
        PreviewTrust.TrustKind kind = PreviewTrust.Check(path);
        if (kind == PreviewTrust.TrustKind.Catalog)
        {
            signed = true;
            return "已签名 · Windows 目录签名（系统已验证）";
        }
        if (kind == PreviewTrust.TrustKind.Unknown)
        {
            return "无法验证";
        }
        return "未签名";
    }

    /// <summary>多级兜底把图标保存为 PNG，返回 /icon.png 用的文件名，失败返回 null。</summary>
    private static string? SaveIcon(string path, string key)
    {
        try
        {
            System.Drawing.Bitmap? bmp = null;
            // Shell icon lookups run on a dedicated STA thread. The three sources (exact 128-pixel
            // shell icon, large shell icon, associated icon) are tried in order, each only if bmp
            // is still null, and each swallows its own exceptions.
            System.Threading.Thread t = new(() =>
            {
                try
                {
                    int idx = ShellIcons.GetExactIconIndex(path);
                    bmp = ShellIcons.GetIconBitmap(idx, 128);
                }
                catch { }
                try
                {
                    if (bmp == null)
                    {
                        bmp = ShellIcons.GetLargeIcon(path);
                    }
                }
                catch { }
                if (bmp == null)
                {
                    try
                    {
                        using System.Drawing.Icon? exe = System.Drawing.Icon.ExtractAssociatedIcon(path);
                        bmp = exe?.ToBitmap();
                    }
                    catch { }
                }
            })
            { IsBackground = true, Name = "preview-icon" };
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
            // The wait is capped at 3 seconds; on timeout the background thread is left running
            // and its result is ignored.
            if (!t.Join(3000))
            {
                return null;
            }
            if (bmp == null)
            {
                return null;
            }
            Directory.CreateDirectory(PreviewHtml.CacheDir);
            // The name begins with the cache key, so TryHit refreshes its timestamp along with the
            // page and the keep prefix in TrimCache protects it.
            string name = key + "_icon.png";
            using System.Drawing.Bitmap canvas = new(bmp.Width, bmp.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Drawing onto a fresh 32-bpp ARGB canvas gives the saved PNG an alpha channel
            // whatever pixel format the source bitmap had.
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(canvas))
            {
                g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height);
            }
            canvas.Save(Path.Combine(PreviewHtml.CacheDir, name), System.Drawing.Imaging.ImageFormat.Png);
            return name;
        }
        catch
        {
            return null;
        }
    }
}
