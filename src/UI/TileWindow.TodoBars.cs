using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Assets;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI
{
    public partial class TileWindow : IDisposable
    {
        private void RenderTodoCapsuleTagBar(Graphics g)
        {
            // Returning here also means no tag hit areas are added in the anniversary section.
            if (IsAnniversarySection) return;

            var allTags = new[] { "全部", "今日要事", "日程提醒", "工作", "灵感便签", "已完成" };
            // Each count has its own rule. 全部 skips items where IsEvent() is true. 今日要事 and 工作
            // count only unfinished items whose Tag matches exactly. 日程提醒 counts unfinished items
            // that have a reminder or a due date, whatever their tag. 灵感便签 includes finished
            // notes, and 已完成 counts every completed item.
            int totalAll = Config.Items.Count(it => !it.IsEvent());
            int todayCount = Config.Items.Count(it => it.Tag == "今日要事" && !it.IsCompleted);
            int reminderCount = Config.Items.Count(it => (it.ReminderTime.HasValue || it.DueDate.HasValue) && !it.IsCompleted);
            int workCount = Config.Items.Count(it => it.Tag == "工作" && !it.IsCompleted);
            int noteCount = Config.Items.Count(it => it.Tag == "灵感便签");
            int completedCount = Config.Items.Count(it => it.IsCompleted);

            var tags = new List<(string Tag, int Count, string Display)>();
            foreach (var tag in allTags)
            {
                int c = tag switch
                {
                    "全部" => totalAll,
                    "今日要事" => todayCount,
                    "日程提醒" => reminderCount,
                    "工作" => workCount,
                    "灵感便签" => noteCount,
                    "已完成" => completedCount,
                    _ => 0
                };
                // A null or empty ActiveTodoTag counts as 全部 being selected.
                bool isActive = (string.IsNullOrEmpty(Config.ActiveTodoTag) && tag == "全部") || Config.ActiveTodoTag == tag;
                // A tag with a zero count is hidden unless it is active, so a selected filter
                // stays visible after its last item leaves it. 全部 is always kept.
                if (tag == "全部" || isActive || c > 0)
                {
                    // Labels use a shorter name plus the count, so 今日要事 with 3 items reads 要事(3).
                    string display = tag switch
                    {
                        "全部" => $"全部({c})",
                        "今日要事" => $"要事({c})",
                        "日程提醒" => $"日程({c})",
                        "工作" => $"工作({c})",
                        "灵感便签" => $"便签({c})",
                        "已完成" => $"完成({c})",
                        _ => tag
                    };
                    tags.Add((tag, c, display));
                }
            }

            if (tags.Count == 0)
            {
                tags.Add(("全部", totalAll, $"全部({totalAll})"));
            }

            // The 26-pixel row starting at y=78 ends at 104, and the quick-add bar at 109 sits 5
            // pixels below it.
            int startY = 78;
            int height = 26;
            int available = Config.Width - 20;
            int gap = 6;

            // Each pill is at least 48 wide and at most 96 wide. With many tags the
            // 48 minimum can make the row wider than the available width, and then no centering is
            // applied.
            int itemW = Math.Max(48, Math.Min(96, (available - (tags.Count - 1) * gap) / tags.Count));
            int startX = 10;
            // For example, with Width 300 the available width is 280. Two tags give (280-6)/2=137,
            // clamped to 96, so totalUsed is 198 and startX is 10+41=51. Six tags give 41, clamped
            // to 48, so totalUsed is 318 and the row starts at 10 and runs past the right margin.
            int totalUsed = tags.Count * itemW + (tags.Count - 1) * gap;
            if (totalUsed < available)
            {
                startX = 10 + (available - totalUsed) / 2;
            }

            var themeColor = ColorTranslator.FromHtml(Config.ThemeColorHex);
            using var font = ZenithFontManager.Create(8f, FontStyle.Regular);
            using var boldFont = ZenithFontManager.Create(8f, FontStyle.Bold);
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };

            for (int i = 0; i < tags.Count; i++)
            {
                var (tag, _, display) = tags[i];
                int x = startX + i * (itemW + gap);
                var r = new Rectangle(x, startY, itemW, height);
                // Each rectangle is stored with its tag key so a pointer position can be mapped
                // back to a filter.
                _todoTagRects.Add((r, tag));

                // This repeats the test at the tag filter because the tuple does not carry the
                // active flag.
                bool isActive = (string.IsNullOrEmpty(Config.ActiveTodoTag) && tag == "全部") || Config.ActiveTodoTag == tag;
                bool hover = r.Contains(_lastHoverPoint);

                // A radius of 13 is half the 26-pixel pill height.
                using var pill = ZenithGlassRenderer.CreateRoundedPath(r, 13);
                if (isActive)
                {
                    using var brush = new LinearGradientBrush(r,
                        Color.FromArgb(230, themeColor), Color.FromArgb(170, themeColor), 45f);
                    g.FillPath(brush, pill);
                    using var pen = new Pen(Color.FromArgb(255, 255, 255), 1.0f);
                    g.DrawPath(pen, pill);
                    // Text colour comes from weighted brightness. For #FFD700 that is
                    // 255*0.299+215*0.587 ≈ 202, which is above 150, so the text is black.
                    var textBrush = themeColor.R * 0.299 + themeColor.G * 0.587 + themeColor.B * 0.114 > 150 ? Brushes.Black : Brushes.White;
                    g.DrawString(display, boldFont, textBrush, r, sf);
                }
                else if (hover)
                {
                    using var hoverBrush = new SolidBrush(Color.FromArgb(50, 255, 255, 255));
                    using var hoverPen = new Pen(Color.FromArgb(120, 255, 255, 255), 1f);
                    g.FillPath(hoverBrush, pill);
                    g.DrawPath(hoverPen, pill);
                    g.DrawString(display, font, Brushes.White, r, sf);
                }
                else
                {
                    using var unactiveBrush = new SolidBrush(Color.FromArgb(20, 255, 255, 255));
                    using var unactivePen = new Pen(Color.FromArgb(45, 255, 255, 255), 1f);
                    g.FillPath(unactiveBrush, pill);
                    g.DrawPath(unactivePen, pill);
                    using var unactiveText = new SolidBrush(Color.FromArgb(180, 205, 225));
                    g.DrawString(display, font, unactiveText, r, sf);
                }
            }
        }

        private void RenderTodoQuickAddBar(Graphics g)
        {
            // Without the tag row this bar takes its place at y=78.
            int addY = IsAnniversarySection ? 78 : 109;
            int addH = 30;
            int available = Config.Width - 20;
            // The input ends at Width-100 and the button starts at Width-95, leaving a 5-pixel
            // gap. The button ends at Width-10, matching the 10-pixel left margin.
            _todoQuickAddRect = new Rectangle(10, addY, available - 90, addH);
            _todoAdvancedPlanRect = new Rectangle(Config.Width - 95, addY, 85, addH);

            bool addHover = _todoQuickAddRect.Contains(_lastHoverPoint);
            bool advHover = _todoAdvancedPlanRect.Contains(_lastHoverPoint);

            var themeColor = ColorTranslator.FromHtml(Config.ThemeColorHex);

            using var path = ZenithGlassRenderer.CreateRoundedPath(_todoQuickAddRect, 6);
            using var addBrush = new SolidBrush(addHover ? Color.FromArgb(45, 255, 255, 255) : Color.FromArgb(22, 255, 255, 255));
            using var addPen = new Pen(addHover ? Color.FromArgb(180, themeColor) : Color.FromArgb(55, 255, 255, 255), 1.0f);
            g.FillPath(addBrush, path);
            g.DrawPath(addPen, path);

            // The 16-pixel icon is centred vertically in the 30-pixel box, and the placeholder
            // text starts at X+28, just past it.
            var pawRect = new Rectangle(_todoQuickAddRect.X + 8, _todoQuickAddRect.Y + 7, 16, 16);
            PrireNorIconBuilder.DrawCatPaw(g, pawRect, false, addHover, themeColor);

            using var addFont = ZenithFontManager.Create(8.5f, FontStyle.Regular);
            using var textBrush = new SolidBrush(Color.FromArgb(170, 205, 225));
            string placeholder = IsAnniversarySection ? "新建纪念日、生日或目标倒数..." : "快速记录提醒，支持“下午3点开会”...";
            // Only the placeholder is drawn here, whatever the hover state.
            g.DrawString(placeholder, addFont, textBrush, new PointF(_todoQuickAddRect.X + 28, addY + 6));

            using var advPath = ZenithGlassRenderer.CreateRoundedPath(_todoAdvancedPlanRect, 6);
            using var advBrush = new SolidBrush(advHover ? Color.FromArgb(150, themeColor) : Color.FromArgb(70, themeColor));
            using var advPen = new Pen(Color.FromArgb(200, themeColor), 1.0f);
            g.FillPath(advBrush, advPath);
            g.DrawPath(advPen, advPath);

            using var advBoldFont = ZenithFontManager.Create(8f, FontStyle.Bold);
            using var advSf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            // The button caption switches with the section, matching the placeholder choice.
            g.DrawString(IsAnniversarySection ? "＋ 新建" : "✨ 详细规划", advBoldFont, Brushes.White, _todoAdvancedPlanRect, advSf);
        }
    }
}
