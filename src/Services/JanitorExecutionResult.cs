using System.Collections.Generic;
using System;

namespace VelteRix.Prototype.Services
{
    /// <summary>
    /// Janitor 桌面自洁任务的执行结果载体
    /// </summary>
    public class JanitorExecutionResult
    {
        /// <summary>
        /// 扫描的总文件数
        /// </summary>
        public int TotalScanned { get; set; }

        /// <summary>
        /// 归档至冷沉淀文件夹 (Quarantine) 的文件数量
        /// </summary>
        public int ArchivedCount { get; set; }

        /// <summary>
        /// 自动分类入盒 (Boxes) 的文件数量
        /// </summary>
        public int RoutedCount { get; set; }

        /// <summary>
        /// 安全移入回收站 (Recycle Bin) 的文件数量
        /// </summary>
        public int RecycledCount { get; set; }

        /// <summary>
        /// Category keys compare case-insensitively, so keys differing only in letter case share
        /// one count. A missing key is absent rather than zero.
        /// </summary>
        public Dictionary<string, int> CategoryCounts { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each entry pairs a skipped file's path with the reason it was not moved; the list is
        /// never replaced, only filled.
        /// </summary>
        public List<(string Path, string reason)> Skipped { get; } = new();

        /// <summary>
        /// 本次清理会话在历史记录数据库中的唯一流水号
        /// </summary>
        public string? HistorySessionId { get; set; }

        public string? TargetTitle { get; set; }

        /// <summary>
        /// 具有人机交互感、直观直白的清理成果头条
        /// </summary>
        public string? Headline { get; set; }

        /// <summary>
        /// 详细的自洁操作明细条目（支持在气泡流中逐一展示给用户）
        /// </summary>
        public List<string> Details { get; set; } = new List<string>();

        /// <summary>
        /// Set to local time when the result object is constructed, not when the run ends.
        /// </summary>
        public DateTime ExecutionTime { get; set; } = DateTime.Now;

        /// <summary>
        /// 构建一段富有人机感、直白直观的清理成果总结文本
        /// </summary>
        public string SummaryText
        {
            get
            {
                // Computed on every read from the four counters; category counts and skipped files
                // are not included.
                return $"桌面自洁完成：已扫描 {TotalScanned} 个文件 | 冷沉淀归档 {ArchivedCount} 个 | 自动分类入盒 {RoutedCount} 个 | 安全移入回收站 {RecycledCount} 个。";
            }
        }
    }
}
