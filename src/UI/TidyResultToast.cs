/*
 * Builds and shows the toast that follows a desktop tidy, using a janitor execution result. It
 * counts the moved items and picks a headline and subtitle from them. It sorts the category counts
 * into chips and adds undo and view actions. Undo reverts the recorded history session and
 * rewrites the same toast in place. View finds the cluster tile whose title matches the target and
 * brings it to the front.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI
{
    /// <summary>
    /// 整理桌面完成后的结果提示：toast，动态标题 + 文件类型分布 chip，
    /// 带【撤销整理】【查看盒子】动作按钮。
    /// </summary>
    internal static class TidyResultToast
    {
        /// <summary>
        /// Fixed display order for category chips. Keys not listed get rank 99, so they sort after
        /// these and keep their original order, because OrderBy is stable.
        /// </summary>
        private static readonly string[] Order = new[]
            { "程序", "文件夹", "文档", "图片", "网站", "其他", "冷仓", "回收站" };

        public static void Show(WorkspaceManager manager, JanitorExecutionResult result)
        {
            // Routed, archived and recycled items all count as moved. For example, 3 + 1 + 0 = 4,
            // so changed is true.
            int moved = result.RoutedCount + result.ArchivedCount + result.RecycledCount;
            bool changed = moved > 0;
            // The warning style and headline apply only when nothing moved. Skips that happen
            // alongside moves still show in the subtitle.
            bool hasSkipped = !changed && result.Skipped.Count > 0;

            string headline = changed
                ? (!string.IsNullOrEmpty(result.Headline) ? result.Headline : "桌面整理好了")
                : (hasSkipped ? "有些图标没能整理" : "桌面已经很整洁了");

            var presentKinds = result.CategoryCounts
                .OrderBy(kv => { int i = Array.IndexOf(Order, kv.Key); return i < 0 ? 99 : i; })
                .Select(kv => (name: kv.Key, count: kv.Value))
                .ToList();

            string subtitle;
            if (changed)
            {
                // Reports at least one box even when there are no category counts. For example, 4
                // moved with empty counts gives 4 files in 1 box.
                int boxCount = Math.Max(1, presentKinds.Count);
                subtitle = $"{moved} 个文件放进了 {boxCount} 个盒子";
            }
            else
            {
                subtitle = hasSkipped ? "" : "没有需要收纳的图标或文件";
            }
            if (result.Skipped.Count > 0)
            {
                // Picks the most frequent skip reason. On a tie, the group met first wins, because
                // OrderByDescending is stable.
                var top = result.Skipped.GroupBy(s => s.reason).OrderByDescending(g => g.Count()).First();
                string skipPart = $"{result.Skipped.Count} 个没动（{top.Key}）";
                // The separator is added only when a subtitle already exists, so the skip-only
                // case shows just the skip part.
                subtitle = subtitle.Length > 0 ? subtitle + " · " + skipPart : skipPart;
            }

            // Declared before the actions so the undo lambda captures this variable and sees the
            // toast assigned below.
            GeniusNoticeToast? toast = null;
            var actions = new List<GeniusNoticeToast.Action2>();
            if (changed)
            {
                // Undo is offered only when a history session was recorded.
                if (!string.IsNullOrEmpty(result.HistorySessionId))
                    actions.Add(new GeniusNoticeToast.Action2("撤销整理", () => Undo(manager, result, toast), false, false));
                actions.Add(new GeniusNoticeToast.Action2("查看盒子", () => ViewBox(manager, result), true, true));
            }

            toast = GeniusNoticeToast.Show(
                kind: hasSkipped ? "bolt" : "sparkle",
                title: headline,
                message: subtitle,
                actions: actions,
                durationMs: 7000,
                accent: hasSkipped ? Color.FromArgb(0xFB, 0xBF, 0x24) : (Color?)null,
                chipKeyPrefix: "tidy_result",
                historyDateKey: null,
                variant: NoticeIsland.NoticeKind.Info,
                icon: null,
                chips: changed && presentKinds.Count > 0 ? presentKinds : null);
        }

        private static void Undo(WorkspaceManager manager, JanitorExecutionResult result, GeniusNoticeToast? toast)
        {
            if (string.IsNullOrEmpty(result.HistorySessionId)) return;
            string status; string message; NoticeIsland.NoticeKind variant;
            try
            {
                var (ok, undone, err) = TidyHistoryService.RevertSession(result.HistorySessionId, manager);
                status = ok ? "已撤销" : "撤销没成功";
                message = ok ? $"{undone} 个图标 / 文件已放回桌面" : err;
                variant = ok ? NoticeIsland.NoticeKind.Success : NoticeIsland.NoticeKind.Error;
                // Cleared after any revert call that returns without throwing, so later clicks
                // exit at the guard above.
                result.HistorySessionId = null;
            }
            catch (Exception ex)
            {
                status = "撤销没成功";
                message = ex.Message;
                variant = NoticeIsland.NoticeKind.Error;
            }
            // Rewrites the existing toast with the outcome for 2600 ms. The restore key is passed
            // only on success, and any exception from the toast is ignored.
            try { toast?.Complete(status, message, null, variant, null, 2600, variant == NoticeIsland.NoticeKind.Success ? "restore" : null); } catch { }
        }

        private static void ViewBox(WorkspaceManager manager, JanitorExecutionResult result)
        {
            try
            {
                // Takes the first cluster tile whose title equals the target title, ignoring case.
                // When nothing matches, nothing happens.
                var box = manager.Tiles.FirstOrDefault(t => t.Config.Type == TileType.Cluster &&
                    string.Equals(t.Config.Title, result.TargetTitle, StringComparison.OrdinalIgnoreCase));
                if (box != null)
                {
                    box.Reveal();
                    GeniusMenus.BringTileToFront(box);
                }
            }
            catch { }
        }
    }
}
