/*
 * Provides three ready-made workspace layouts, each a named set of tiles with fixed positions,
 * sizes and colors. Every call to GetPredefinedProfiles builds new profile objects, so callers can
 * change the result without affecting later calls. One profile mirrors the default layout from
 * CreateDefaultConfig but with 15 percent opacity and blur on every tile. The other two pair icon
 * boxes with folder portals.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace VelteRix.Prototype.Storage
{
    /// <summary>
    /// A named layout. Only Tiles carries layout data; Id, Name and Description identify and
    /// describe it.
    /// </summary>
    public class WorkspaceProfile
    {
        /// <summary>
        /// Each new instance gets a random 32-character hex Id unless one is assigned. The
        /// predefined profiles below assign fixed Ids instead.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "默认模式";
        public string Description { get; set; } = "";
        public List<TileConfig> Tiles { get; set; } = new List<TileConfig>();
    }

    public static class ProfileManager
    {
        /// <summary>
        /// Returns the profiles in the order general, dev, finance. None of the icon boxes is
        /// filled from the disk here, unlike CreateDefaultConfig.
        /// </summary>
        public static List<WorkspaceProfile> GetPredefinedProfiles()
        {
            // Read on each call and used only as the finance profile's folder portal path.
            var userDesktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            var p1 = new WorkspaceProfile
            {
                Id = "general",
                Name = "综合办公模式",
                Description = "软件快捷方式与办公文件收纳",
                Tiles = new List<TileConfig>
                {
                    new TileConfig
                    {
                        Title = "🐱 天才猫桌面",
                        Subtitle = "待办事项与效率主控",
                        Type = TileType.TodoBox,
                        ViewMode = TileViewMode.Grid,
                        X = 80, Y = 100, Width = 360, Height = 430,
                        OpacityPercent = 15,
                        BlurBackground = true,
                        ThemeColorHex = "#0078D4",
                        ActiveTodoTag = "主页",
                        HasDesktopAssistantHome = true,
                        IsCollapsed = false,
                        Items = new List<TileCustomItem>
                        {
                            new TileCustomItem { Title = "🐾 欢迎使用天才猫灵动事项！点击肉垫打卡", Tag = "今日要事", PriorityColor = "#0078D4", CreatedAt = DateTime.UtcNow },
                            new TileCustomItem { Title = "⏰ 支持自然语言识别时间，如“下午3点开会”", Tag = "日程提醒", ReminderTime = DateTime.Today.AddHours(15), ReminderEnabled = true, PriorityColor = "#FAAD14", CreatedAt = DateTime.UtcNow },
                            new TileCustomItem { Title = "💡 双击或右上角可切换彩色便利贴便签模式", Tag = "灵感便签", PriorityColor = "#722ED1", CreatedAt = DateTime.UtcNow }
                        }
                    },
                    new TileConfig
                    {
                        Title = "常用软件",
                        Subtitle = "桌面应用快捷方式",
                        Type = TileType.IconBox,
                        ViewMode = TileViewMode.Grid,
                        X = 460, Y = 100, Width = 360, Height = 490,
                        OpacityPercent = 15,
                        BlurBackground = true,
                        ThemeColorHex = "#0078D4"
                    },
                    new TileConfig
                    {
                        Title = "办公文档",
                        Subtitle = "报表与资料整理",
                        Type = TileType.IconBox,
                        ViewMode = TileViewMode.Grid,
                        X = 840, Y = 100, Width = 360, Height = 490,
                        OpacityPercent = 15,
                        BlurBackground = true,
                        ThemeColorHex = "#0078D4"
                    },
                    new TileConfig
                    {
                        Title = "新建收纳盒",
                        Subtitle = "拖拽图标即可收纳",
                        Type = TileType.IconBox,
                        ViewMode = TileViewMode.Grid,
                        X = 1220, Y = 100, Width = 360, Height = 490,
                        OpacityPercent = 15,
                        BlurBackground = true,
                        ThemeColorHex = "#0078D4"
                    }
                }
            };

            // Two tiles: an empty icon box and a List-mode folder portal whose FolderPath and
            // subtitle are a fixed literal path.
            var p2 = new WorkspaceProfile
            {
                Id = "dev",
                Name = "极客开发冲刺",
                Description = "代码库、开发工具与工程目录",
                Tiles = new List<TileConfig>
                {
                    new TileConfig
                    {
                        Title = "开发工具",
                        Subtitle = "IDE与终端工具",
                        Type = TileType.IconBox,
                        ViewMode = TileViewMode.Grid,
                        X = 120, Y = 100, Width = 400, Height = 500,
                        OpacityPercent = 15,
                        BlurBackground = true,
                        ThemeColorHex = "#0078D4"
                    },
                    new TileConfig
                    {
                        Title = "本地工程目录",
                        Subtitle = "e:\\AI\\桌面",
                        Type = TileType.FolderPortal,
                        ViewMode = TileViewMode.List,
                        X = 540, Y = 100, Width = 380, Height = 500,
                        OpacityPercent = 15,
                        BlurBackground = true,
                        ThemeColorHex = "#B57EDC",
                        FolderPath = "e:\\AI\\桌面"
                    }
                }
            };

            // Two tiles: an empty icon box and a List-mode folder portal showing the current
            // user's desktop.
            var p3 = new WorkspaceProfile
            {
                Id = "finance",
                Name = "财务与报表审计",
                Description = "报表目录透视与单据分类",
                Tiles = new List<TileConfig>
                {
                    new TileConfig
                    {
                        Title = "财务凭证与表格",
                        Subtitle = "Excel与PDF文档",
                        Type = TileType.IconBox,
                        ViewMode = TileViewMode.Grid,
                        X = 160, Y = 120, Width = 400, Height = 460,
                        OpacityPercent = 15,
                        BlurBackground = true,
                        ThemeColorHex = "#FF9A3C"
                    },
                    new TileConfig
                    {
                        Title = "电子账单目录",
                        Subtitle = "物理桌面镜像",
                        Type = TileType.FolderPortal,
                        ViewMode = TileViewMode.List,
                        X = 580, Y = 120, Width = 380, Height = 460,
                        OpacityPercent = 15,
                        BlurBackground = true,
                        ThemeColorHex = "#4EA1FF",
                        FolderPath = userDesktop
                    }
                }
            };

            return new List<WorkspaceProfile> { p1, p2, p3 };
        }
    }
}
