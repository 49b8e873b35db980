/*
 * Builds a flat list of disk items for one drive in two passes. The first pass reads the rules
 * file and, for each rule, takes the first expanded pattern that is rooted, lies on this drive and
 * exists. It measures that path, copies the rule's texts onto the item, and records the normalised
 * path in a set. The second pass lists folders under the local and roaming app data folders when
 * the user profile lies on this drive, or under the drive root otherwise. It skips folders whose
 * full name is in the set, folders starting with $, system folders and folders under 50 MiB. Every
 * item from both passes then goes through ApplyGuard.
 */
using System.Text.Json;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 不带界面的整盘扫描：先按知识库 Assets/NovaDisk/knowledge_base/rules.json 认出已知的大目录（微信、缓存、
/// 模型……），再扫一遍软件数据目录（系统盘）或盘根下的文件夹（其它盘），量出大小、贴上风险等级，
/// 最后过一遍 NovaGuard 的保护名单。给界面重新扫描和本机 HTTP 服务 /api/scan 用。
/// </summary>
internal sealed class ScanService
{
    /// <summary>
    /// This is the JSON shape of one rule, read case-insensitively. A field missing from the file
    /// keeps the default shown here.
    /// </summary>
    private sealed class Rule
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Owner { get; set; } = "";
        public string RiskLevel { get; set; } = "CAUTION";
        public string Icon { get; set; } = "📦";
        public string Badge { get; set; } = "";
        public string Description { get; set; } = "";
        public string Consequence { get; set; } = "";
        public string RecommendedAction { get; set; } = "RELOCATE_JUNCTION";
        public string ActionTitle { get; set; } = "🚀 立即无损搬家";
        public List<string> Patterns { get; set; } = new();
    }

    /// <summary>drive 是盘符（"C"）或挂载点的根（"/"）。返回平铺的条目，未分组。</summary>
    public List<NovaDiskItem> ScanAll(string drive)
    {
        // A lone letter such as "C" becomes "C:\". Any other value, such as "/" or "D:\", is used
        // unchanged.
        var root = drive.Length == 1 && char.IsLetter(drive[0]) ? drive + @":\" : drive;
        var items = new List<NovaDiskItem>();
        if (!Directory.Exists(root)) return items;
        // usedGB never drops below 1 and stays at 1 if DriveInfo fails, so the percentage never
        // divides by zero. For example, a 10 GiB item on a drive with 200 GiB used gives PctOfUsed
        // 5.0.
        double usedGB = 1;
        try { var di = new DriveInfo(root); usedGB = Math.Max(1, (di.TotalSize - di.AvailableFreeSpace) / 1073741824.0); } catch { }

        NovaDiskItem Item(string id, string name, string path, (long Bytes, long Files, bool IsLink) m) => new()
        {
            Id = id, Name = name, Path = path, SizeBytes = m.Bytes,
            SizeGB = Math.Round(m.Bytes / 1073741824.0, 2),
            PctOfUsed = Math.Round(m.Bytes / 1073741824.0 / usedGB * 100, 1),
            IsRelocated = m.IsLink, PathExists = true,
        };

        // 1. 知识库里认识的目录：每条规则取第一个在这个盘上、而且存在的路径
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rulesFile = NovaDiskWindow.FindCoreScript(Path.Combine("Assets", "NovaDisk", "knowledge_base", "rules.json"));
        if (File.Exists(rulesFile))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(rulesFile));
            // The file may be a top-level array or an object with a "rules" property. GetProperty
            // throws when that property is absent.
            var arr = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement : doc.RootElement.GetProperty("rules");
            var rules = JsonSerializer.Deserialize<List<Rule>>(arr.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
            foreach (var rule in rules)
            {
                // Backslashes become the platform separator, so Windows-style patterns still
                // resolve elsewhere.
                var path = rule.Patterns.Select(p => Environment.ExpandEnvironmentVariables(p).Replace('\\', Path.DirectorySeparatorChar))
                    .FirstOrDefault(p => Path.IsPathRooted(p) && NovaGuard.IsSameOrInside(p, root) && (Directory.Exists(p) || File.Exists(p)));
                if (path == null) continue;
                var m = NovaSizer.Measure(path);
                var it = Item(rule.Id, rule.Name, path, m);
                it.Owner = rule.Owner; it.RiskLevel = rule.RiskLevel.ToUpperInvariant(); it.Icon = rule.Icon;
                // A measured link replaces the rule's badge and action title with link-specific
                // text.
                it.Badge = m.IsLink ? "已在从盘软链" : rule.Badge; it.Description = rule.Description; it.Consequence = rule.Consequence;
                it.RecommendedAction = rule.RecommendedAction; it.ActionTitle = m.IsLink ? "✅ 软链接已正常运行" : rule.ActionTitle;
                items.Add(it);
                seen.Add(NovaGuard.Norm(path));
            }
        }

        // 2. 系统盘扫软件数据目录，其它盘扫盘根下的文件夹
        bool systemDrive = NovaGuard.IsSameOrInside(NovaGuard.UserProfile, root);
        var bases = systemDrive ? new[] { NovaGuard.LocalAppData, NovaGuard.RoamingAppData } : new[] { root };
        foreach (var baseDir in bases.Where(Directory.Exists))
        {
            foreach (var d in new DirectoryInfo(baseDir).GetDirectories())
            {
                if (seen.Contains(d.FullName) || d.Name.StartsWith("$") || (d.Attributes & FileAttributes.System) != 0) continue;
                var m = NovaSizer.Measure(d.FullName);
                // The threshold is 50 * 1024 * 1024 = 52,428,800 bytes.
                if (m.Bytes < 50L * 1024 * 1024) continue;
                bool isCache = NovaGuard.IsKnownCacheFolderName(d.Name);
                // The id is a prefix plus the lowercased folder name, for example "dyn_" followed
                // by the name on the system drive.
                var it = Item((systemDrive ? "dyn_" : "drive_") + d.Name.ToLowerInvariant(), systemDrive ? d.Name + " (应用数据)" : d.Name, d.FullName, m);
                it.Owner = systemDrive ? d.Name : drive + " 盘根目录";
                it.RiskLevel = isCache ? "SAFE" : "CAUTION";
                it.Icon = isCache ? "🧹" : systemDrive ? "📦" : "📁";
                it.Badge = m.IsLink ? "已在从盘软链" : isCache ? "安全粉碎" : systemDrive ? "建议搬迁" : "普通目录";
                it.Description = isCache ? $"【{d.Name}】存放软件运行中积累的临时缓存，删了会自动重新生成。" : $"【{d.Name}】为该应用程序或这个盘上的数据目录。";
                it.Consequence = isCache ? "删除缓存不会损坏软件或丢失账号。" : "可以搬到别的盘，原位置留入口，软件照常能用。";
                it.RecommendedAction = isCache ? "PURGE_NOW" : systemDrive ? "RELOCATE_JUNCTION" : "OPEN_EXPLORER";
                it.ActionTitle = isCache ? "立即一键安全粉碎清理" : systemDrive ? "无损搬迁至从盘 (软链接)" : "在资源管理器中定位";
                items.Add(it);
            }
        }

        // Guard rules are applied last, to every item from both passes.
        foreach (var it in items) NovaDiskWindow.ApplyGuard(it);
        return items;
    }
}
