/*
 * Holds the saved desktop auto-tidy settings: global switches plus an ordered list of rules, each
 * matching desktop entries by extension or entry kind and naming an action. CreateDefault builds
 * the stock rule set. Normalize upgrades older configs to schema version 2, keeps the
 * shortcut-protection rule present and first, and forces the folder-routing rule to match only
 * directories. Normalize's return value tells the caller whether the config must be written back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 定义自动整理规则的匹配条件（按扩展名）与执行动作。
/// </summary>
public class JanitorRule
{
    /// <summary>
    /// New rules get a fresh 32-hex-digit GUID without dashes. Built-in rules override it with
    /// fixed ids that Normalize looks up, so renaming those ids would break migration and the guard
    /// checks.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Enabled { get; set; } = true;

    /// <summary>匹配的扩展名集合（包含点号，例如 [".docx", ".xlsx"]）。</summary>
    public List<string> Extensions { get; set; } = new();

    /// <summary>0 表示立即整理；大于 0 表示桌面文件至少闲置（未修改）满 N 天才处理。</summary>
    public int MinAgingDays { get; set; } = 0;

    /// <summary>命中文件后的执行动作。</summary>
    public JanitorActionType Action { get; set; }

    /// <summary>若动作为 MoveToTileBox，目标收纳盒的标题。</summary>
    public string? TargetTileTitle { get; set; }

    /// <summary>
    /// true（默认）= 该规则排除快捷方式。
    /// false = 规则显式接管快捷方式（例如 .url 归集规则）。
    /// </summary>
    public bool MatchOnlyNonShortcuts { get; set; } = true;

    /// <summary>是否匹配桌面上的文件（默认 true）。目录归集规则设为 false。</summary>
    public bool MatchFiles { get; set; } = true;

    /// <summary>是否匹配桌面上的文件夹（仅目录归集规则使用）。</summary>
    public bool MatchDirectories { get; set; }
}

/// <summary>桌面自动整理的本地持久化配置。</summary>
public class JanitorConfig
{
    public bool Enabled { get; set; } = true;
    public bool AutoRunOnStartup { get; set; } = false;
    /// <summary>
    /// The same value is set in CreateDefault, so a config read without this field and a fresh
    /// default agree.
    /// </summary>
    public int DefaultAgingDays { get; set; } = 7;

    /// <summary>整理模式。</summary>
    public JanitorOrganizeMode OrganizeMode { get; set; } = JanitorOrganizeMode.SingleBox;

    /// <summary>
    /// Order is significant: Normalize keeps the shortcut guard at index 0 as the highest-priority
    /// rule.
    /// </summary>
    public List<JanitorRule> Rules { get; set; } = new();

    /// <summary>配置结构版本。2 = 2.13.1 起使用的新默认值（冷沉淀默认关闭、快捷方式成为常驻规则）。</summary>
    public int SchemaVersion { get; set; }

    /// <summary>快捷方式绝对保护：唯一常驻的"最高优先级"规则。
    /// 命中 .lnk 的条目一律 Protect（保持原位）。</summary>
    internal static JanitorRule CreateShortcutGuardRule() => new()
    {
        Id = "rule_protect_shortcuts",
        Name = "快捷方式绝对保护",
        Description = "桌面程序快捷方式 (.lnk) 一律保持原位，任何后续规则都不得移动或清理",
        Enabled = true,
        MinAgingDays = 0,
        Extensions = new List<string> { ".lnk" },
        Action = JanitorActionType.Protect,
        MatchOnlyNonShortcuts = false
    };

    /// <summary>配置规范化（Load 时调用）：版本迁移 + 保护规则常驻 + 目录归集迁移。返回是否需要回写磁盘。</summary>
    internal bool Normalize()
    {
        bool changed = false;

        // 1) 一次性版本迁移（2.13.1）：关闭旧版的冷沉淀规则，并退出 AgingOnly 模式。
        if (SchemaVersion < 2)
        {
            // Only the rule with the built-in aging-archive id is disabled. User rules with the
            // MoveToArchive action are left alone. A config saved without SchemaVersion reads as 0
            // and goes through this step exactly once.
            foreach (var r in Rules.Where(r => r.Id == "rule_aging_archive" && r.Enabled))
                r.Enabled = false;
            if (OrganizeMode == JanitorOrganizeMode.AgingOnly)
                OrganizeMode = JanitorOrganizeMode.SingleBox;
            SchemaVersion = 2;
            changed = true;
        }

        // 2) 快捷方式保护规则常驻 + 置顶
        var idx = Rules.FindIndex(r => r.Id == "rule_protect_shortcuts");
        // There are three cases. A missing guard is inserted at the top. A guard found elsewhere
        // is moved to the top with its settings kept. A guard already at the top is replaced by a
        // fresh standard rule only if it has lost .lnk or the Protect action.
        if (idx < 0)
        {
            // Each call builds a new rule object, so no two configs share one instance.
            Rules.Insert(0, CreateShortcutGuardRule());
            changed = true;
        }
        else if (idx != 0)
        {
            // A moved guard keeps its current contents in this pass. Its extensions and action are
            // checked only on a later Normalize, once it sits at index 0.
            var guard = Rules[idx];
            Rules.RemoveAt(idx);
            Rules.Insert(0, guard);
            changed = true;
        }
        else if (!Rules[0].Extensions.Contains(".lnk", StringComparer.OrdinalIgnoreCase)
                 || Rules[0].Action != JanitorActionType.Protect)
        {
            // 保护规则被改动过（不含 .lnk 或动作不是 Protect）时恢复为标准规则。
            Rules[0] = CreateShortcutGuardRule();
            changed = true;
        }

        // 3) 目录归集规则只碰文件夹，绝不动文件（补齐字段，兼容老配置）
        foreach (var r in Rules.Where(r => r.Id == "rule_route_dirs"))
        {
            // Each fix sets changed only when a value actually differs, so a config that is
            // already correct reports no need to write back.
            if (r.MatchFiles) { r.MatchFiles = false; changed = true; }
            if (!r.MatchDirectories) { r.MatchDirectories = true; changed = true; }
        }

        return changed;
    }

    public static JanitorConfig CreateDefault()
    {
        // The defaults already meet every Normalize rule: schema 2, the guard first with .lnk and
        // Protect, and the folder rule matching directories only. Normalizing a fresh default
        // therefore returns false.
        var config = new JanitorConfig
        {
            Enabled = true,
            AutoRunOnStartup = false,
            DefaultAgingDays = 7,
            OrganizeMode = JanitorOrganizeMode.SingleBox,
            SchemaVersion = 2,
            Rules = new List<JanitorRule>
            {
                // 快捷方式绝对保护（最高优先级）
                CreateShortcutGuardRule(),
                // 1. 临时与日志文件清理 (迁移至回收站，可安全撤回)
                new JanitorRule
                {
                    Id = "rule_clean_junk",
                    Name = "临时与垃圾缓存安全清理",
                    Description = "将桌面遗留的 .tmp, .log, .bak, .chk, .dmp 等临时垃圾文件安全移入回收站 (支持撤回)",
                    Enabled = true,
                    MinAgingDays = 0,
                    Extensions = new List<string> { ".tmp", ".temp", ".log", ".bak", ".chk", ".dmp", ".crdownload" },
                    Action = JanitorActionType.SendToRecycleBin,
                    MatchOnlyNonShortcuts = true
                },
                // 2. 陈旧文件归档（默认关闭）
                new JanitorRule
                {
                    Id = "rule_aging_archive",
                    Name = "陈旧滞留文件冷沉淀",
                    Description = "将桌面上超过 7 天未修改的散落文件移进归档文件夹（2.13 起默认关闭）",
                    Enabled = false,
                    MinAgingDays = 7,
                    Extensions = new List<string>(),
                    Action = JanitorActionType.MoveToArchive,
                    MatchOnlyNonShortcuts = true
                },
                // 3. 分类归集: 办公文档 (.docx/.doc/.xlsx/.xls/.pptx/.ppt/.pdf/.txt/.csv/.md)
                new JanitorRule
                {
                    Id = "rule_route_docs",
                    Name = "办公文档自动归集入盒",
                    Description = "将散落在桌面的 Office、PDF、文本等文档自动分类归入【常用办公文档】收纳盒",
                    Enabled = true,
                    MinAgingDays = 0,
                    Extensions = new List<string> { ".docx", ".doc", ".xlsx", ".xls", ".pptx", ".ppt", ".pdf", ".txt", ".csv", ".md" },
                    Action = JanitorActionType.MoveToTileBox,
                    TargetTileTitle = "常用办公文档",
                    MatchOnlyNonShortcuts = true
                },
                // 4. 分类归集: 安装包与临时压缩包 (.exe .msi .zip .rar .7z)
                new JanitorRule
                {
                    Id = "rule_route_installers",
                    Name = "安装包与临时压缩自动分流",
                    Description = "将桌面上散落的 .exe 安装包、.msi、.zip 压缩包归入【安装包与下载】收纳盒",
                    Enabled = true,
                    MinAgingDays = 0,
                    Extensions = new List<string> { ".exe", ".msi", ".zip", ".rar", ".7z", ".tar", ".gz" },
                    Action = JanitorActionType.MoveToTileBox,
                    TargetTileTitle = "安装包与下载",
                    MatchOnlyNonShortcuts = true
                },
                // 5. 分类归集: 图片与照片
                new JanitorRule
                {
                    Id = "rule_route_images",
                    Name = "图片与照片自动归集入盒",
                    Description = "将桌面上散落的图片文件归入【图片与照片】收纳盒",
                    Enabled = true,
                    MinAgingDays = 0,
                    Extensions = new List<string> { ".bmp", ".jpg", ".jpeg", ".png", ".gif", ".webp", ".tif", ".tiff", ".svg", ".heic" },
                    Action = JanitorActionType.MoveToTileBox,
                    TargetTileTitle = "图片与照片",
                    MatchOnlyNonShortcuts = true
                },
                // 6. 分类归集: 影音视频
                new JanitorRule
                {
                    Id = "rule_route_videos",
                    Name = "影音视频自动归集入盒",
                    Description = "将桌面上散落的视频文件归入【影音视频】收纳盒",
                    Enabled = false,
                    MinAgingDays = 0,
                    Extensions = new List<string> { ".mp4", ".3gp", ".avi", ".wmv", ".mkv", ".mov", ".flv", ".rmvb", ".webm" },
                    Action = JanitorActionType.MoveToTileBox,
                    TargetTileTitle = "影音视频",
                    MatchOnlyNonShortcuts = true
                },
                // 7. 网页快捷方式 (.url)
                new JanitorRule
                {
                    Id = "rule_route_urls",
                    Name = "网址快捷方式归集入盒",
                    Description = "将桌面上的 .url 网页快捷方式归入【常用网址】收纳盒",
                    Enabled = false,
                    MinAgingDays = 0,
                    Extensions = new List<string> { ".url" },
                    Action = JanitorActionType.MoveToTileBox,
                    TargetTileTitle = "常用网址",
                    MatchOnlyNonShortcuts = false
                },
                // 8. 文件夹(目录)归集：只收纳桌面上的文件夹，绝不碰文件
                new JanitorRule
                {
                    Id = "rule_route_dirs",
                    Name = "桌面文件夹归集入盒",
                    Description = "将桌面上散落的文件夹归入【文件夹】收纳盒（仅收纳目录，不碰任何文件）",
                    Enabled = true,
                    MinAgingDays = 0,
                    Extensions = new List<string>(),
                    Action = JanitorActionType.MoveToTileBox,
                    TargetTileTitle = "文件夹",
                    MatchOnlyNonShortcuts = true,
                    MatchFiles = false,
                    MatchDirectories = true
                }
            }
        };
        return config;
    }
}
