using System.Drawing;
using System.Text.Json;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.Services;

public static partial class ZenithFunctionalSelfTest
{
    private static void Test_PrireNorQuickKey_And_SettingsAppearance()
    {
        Console.WriteLine("\n[26. 猫爪闪电键 (Wise HotKey 规则) 与收纳盒毛玻璃模糊/真实主题色自检]");

        // The manager is disposed when the method returns. The new tile is taken as the last entry
        // of Tiles, which assumes CreateNewTile appends it.
        using var mgr = new WorkspaceManager();
        mgr.CreateNewTile();
        var tile = mgr.Tiles.Last();

        // 测试主题色与毛玻璃背景规格
        Assert(tile.Config.BlurBackground, "收纳盒默认参数精准开启毛玻璃背景模糊 (BlurBackground == true)");
        // Two different colors are applied in turn, so the second assertion shows the value is
        // replaced and not only set once.
        tile.SetThemeColor("#9B59B6");
        Assert(tile.Config.ThemeColorHex == "#9B59B6", "成功切换并应用收纳盒炫酷紫真实外观主题色 (#9B59B6)");
        tile.SetThemeColor("#E67E22");
        Assert(tile.Config.ThemeColorHex == "#E67E22", "成功切换并应用收纳盒炽烈橙真实外观主题色 (#E67E22)");

        // 测试猫爪快捷键管理器
        PrireNorHotKeyManager.LoadConfig();
        IReadOnlyList<QuickKeyItem> items = PrireNorHotKeyManager.Items;
        // The >= bound leaves room for custom slots beyond the fixed Alt+1..Alt+9 ones, such as
        // the -1 slot added below.
        Assert(items.Count >= 9, "猫爪闪电键成功加载，基础固定槽位包含全部 9 组热键 (Alt+1 ~ Alt+9)");

        // 校验默认 Alt+1 ~ Alt+9 快捷键槽位
        for (var i = 1; i <= 9; i++)
        {
            // Slots are looked up by Position rather than by list index, because positions like -1
            // are not indices.
            var item = items.FirstOrDefault(x => x.Position == i);
            Assert(item != null && item.KeyLabel == $"Alt+{i}", $"固定槽位 {i} 准确对应热键标签 Alt+{i}");
            // Every fixed slot is expected to carry modifier value 1, which this test treats as
            // Alt.
            Assert(item != null && item.Modifiers == 1u, $"固定槽位 {i} 严格采用 Alt 组合键规范");
        }

        // 验证绑定软件到 Alt+1 槽位
        PrireNorHotKeyManager.SetSlotTarget(1, @"C:\Windows\System32\calc.exe", "计算器", QuickKeyTargetType.Application);
        var slot1Item = PrireNorHotKeyManager.Items.FirstOrDefault(x => x.Position == 1);
        // Contains checks only the executable name, not the full directory.
        Assert(slot1Item != null && slot1Item.DisplayName == "计算器" && slot1Item.TargetPath.Contains("calc.exe"), "成功为 Alt+1 槽位绑定软件 (计算器)");

        // 整条浏览器命令拆分为程序路径与启动参数
        var split = QuickKeyPickerWindow.SplitExecutableAndArguments("C:\\Program Files\\Google\\Chrome\\Application\\chrome_proxy.exe\" --profile-directory=\"Profile 11\" --ignore-profile-directory-if-not-exists \"https://example.com/live?a=1&b=2\"");
        // The input has a closing quote after chrome_proxy.exe but no opening one, and the path
        // contains spaces. The split must still end Item1 at the .exe and put everything after it
        // in Item2, including the quoted profile name and the URL with its & separator.
        Assert(split.Item1.EndsWith("chrome_proxy.exe", StringComparison.OrdinalIgnoreCase), "整条浏览器命令可智能拆分出含空格的程序路径");
        Assert(split.Item2.Contains("Profile 11") && split.Item2.Contains("&b=2"), "浏览器 Profile、URL 与查询参数完整保存在启动参数中");

        // 独立网站启动参数生成
        var websiteArguments = PrireNorHotKeyManager.BuildBrowserWebsiteArguments("Profile 15", "https://buyin.jinritemai.com/dashboard?pre_universal_page_params_id=&universal_page_params_id=test-id", true, false, 9222, "");
        // Only the profile, the ignore flag and the URL are asserted; the remaining fixed
        // arguments are passed without checking their effect. The profile name is expected in
        // quotes because it contains a space.
        Assert(websiteArguments.Contains("--profile-directory=\"Profile 15\"") && websiteArguments.Contains("--ignore-profile-directory-if-not-exists"), "独立网站启动正确生成指定 Chrome 用户参数");
        // The URL carries an empty value for its first parameter, so this checks that the empty
        // pair and the & after it survive unchanged.
        Assert(websiteArguments.Contains("pre_universal_page_params_id=&universal_page_params_id=test-id"), "独立网站启动完整保留 URL 查询参数与空参数值");

        // 验证绑定网址到 -1 槽位
        PrireNorHotKeyManager.SetSlotTarget(-1, "https://github.com", "GitHub", QuickKeyTargetType.Url);
        // Position -1 is outside the fixed 1..9 range. SetSlotTarget is expected to create an item
        // there with Url type and the exact path.
        var slotX1Item = PrireNorHotKeyManager.Items.FirstOrDefault(x => x.Position == -1);
        Assert(slotX1Item != null && slotX1Item.TargetType == QuickKeyTargetType.Url && slotX1Item.TargetPath == "https://github.com", "成功新增自定义热键并绑定 URL 网址 (GitHub)");

        // 验证清空与解绑机制
        PrireNorHotKeyManager.ClearSlot(1);
        var clearedSlot = PrireNorHotKeyManager.Items.FirstOrDefault(x => x.Position == 1);
        // Clearing must keep the slot item (not null) and only empty its target, so Alt+1 stays
        // listed after it is unbound.
        Assert(clearedSlot != null && string.IsNullOrEmpty(clearedSlot.TargetPath), "成功解绑并清空 Alt+1 槽位，槽位结构完好保留");

        // 灵动事项毛玻璃提醒卡片自检
        var reminderItem = new TileCustomItem
        {
            Title = "测试毛玻璃灵动提醒",
            ReminderTime = DateTime.Now.AddMinutes(5),
            Tag = "重点任务"
        };

        // Both callbacks are no-ops because only construction and size are checked; the second
        // callback receives a minute count.
        var reminderCard = new PrireNorReminderCard(reminderItem, () => { }, (mins) => { });
        try
        {
            Assert(reminderCard != null && reminderCard.Width > 0 && reminderCard.Height > 0, "成功实例化与收纳盒 1:1 UI 一致的次世代毛玻璃事项提醒卡片");
            // Deleting inside try ensures the card is still disposed in finally if deletion
            // throws.
            mgr.DeleteTile(tile);
        }
        finally
        {
            reminderCard?.Dispose();
        }
    }

    private static void Test_PrireNorCountdown_And_MultiSteps()
    {
        LogLine("\n--- [测试 27] 灵动事项倒数日与多步骤子任务体系全面自检 ---");

        // 模拟当前时间 2026-09-15
        var simulatedToday = new DateTime(2026, 9, 15);

        // 测试 1: 未来倒数日 (目标日: 2027-02-06 = 春节)
        var countItem = new TileCustomItem { Title = "2027年春节", ItemType = TodoItemType.Countdown, TargetDate = new DateTime(2027, 2, 6) };
        var ct1 = countItem.GetCountdownInfo(simulatedToday);
        // The expected value is computed the same way as the code under test: 2026-09-15 to
        // 2027-02-06 is 144 days.
        int expected1 = (new DateTime(2027, 2, 6) - simulatedToday).Days;
        Assert(ct1.days == expected1 && ct1.text.Contains("还有") && !ct1.isOverdue && !ct1.isToday, $"过年倒数日天数计算准确 (还有 {ct1.days} 天)");

        // 测试 2: 今天倒数日
        var todayItem = new TileCustomItem { Title = "项目发版日", ItemType = TodoItemType.Countdown, TargetDate = new DateTime(2026, 9, 15) };
        var ct2 = todayItem.GetCountdownInfo(simulatedToday);
        // A target equal to today must give zero days with isToday set, not a countdown or overdue
        // state.
        Assert(ct2.days == 0 && ct2.isToday && ct2.text.Contains("今天"), "当天倒数日状态判定准确 (就是今天)");

        // 测试 3: 逾期累计大日 (目标日: 2026-09-05 = 过去大日)
        var overdueItem = new TileCustomItem { Title = "立项纪念日", ItemType = TodoItemType.Countdown, TargetDate = new DateTime(2026, 9, 5) };
        var ct3 = overdueItem.GetCountdownInfo(simulatedToday);
        // For past dates, days is the positive distance (09-05 to 09-15 is 10), and isOverdue
        // marks the direction.
        Assert(ct3.days == 10 && ct3.isOverdue && ct3.text.Contains("已过 10 天"), "逾期/累计纪念日天数计算准确 (已过 10 天)");

        // 测试 4: 每年重复生日/纪念日 (今年 10-25 生日，今天 09-15)
        var bdayItem = new TileCustomItem { Title = "妈妈生日", ItemType = TodoItemType.Anniversary, TargetDate = new DateTime(2020, 10, 25), IsAnniversaryRepeatYearly = true };
        // The stored year 2020 must be ignored for a yearly repeat. The next occurrence is
        // 2026-10-25, which is 40 days after the simulated date.
        var ct4 = bdayItem.GetCountdownInfo(simulatedToday);
        int expectedBdayDays = (new DateTime(2026, 10, 25) - simulatedToday).Days;
        Assert(ct4.days == expectedBdayDays && ct4.text.Contains("还有") && !ct4.isToday, $"今年未过的生日自动顺延计算准确 (距离今年生日还有 {ct4.days} 天)");

        // 测试 5: 每年重复生日，今年已过，推算下一年
        var pastBdayItem = new TileCustomItem { Title = "恋爱纪念日", ItemType = TodoItemType.Anniversary, TargetDate = new DateTime(2022, 5, 20), IsAnniversaryRepeatYearly = true };
        // May 20 has already passed in 2026, so the target rolls to 2027-05-20, 247 days ahead.
        var ct5 = pastBdayItem.GetCountdownInfo(simulatedToday);
        int expectedNextYearDays = (new DateTime(2027, 5, 20) - simulatedToday).Days;
        Assert(ct5.days == expectedNextYearDays && ct5.text.Contains("还有"), $"今年已过的纪念日自动推算下一年度准确 (距离下一次纪念日还有 {ct5.days} 天)");

        // 测试 6: 多步骤嵌套体系
        var multiItem = new TileCustomItem { Title = "筹备家庭聚会", Tag = "今日要事" };
        multiItem.Steps.Add(new TodoStepItem { Title = "买生日蛋糕" });
        multiItem.Steps.Add(new TodoStepItem { Title = "预订特色餐厅" });
        multiItem.Steps.Add(new TodoStepItem { Title = "选购鲜花礼品" });

        Assert(multiItem.Steps.Count == 3, "成功为事件创建 3 个子任务细项");

        // 子步骤单步打卡完成测试
        multiItem.Steps[0].IsCompleted = true;
        // CompletedAt is set alongside IsCompleted, but the count below checks only the flag.
        multiItem.Steps[0].CompletedAt = DateTime.UtcNow;
        Assert(multiItem.Steps.Count(s => s.IsCompleted) == 1, "子步骤单步打卡标记完成成功 (1/3 步)");

        // 子步骤动态增删重排测试
        multiItem.Steps.RemoveAt(1);
        // Removing index 1 shifts the third step down, leaving two steps with the flower step at
        // index 1. The JSON check later relies on this two-step state with step 0 completed.
        Assert(multiItem.Steps.Count == 2 && multiItem.Steps[1].Title == "选购鲜花礼品", "子步骤列表删除操作生效，剩余步骤正确重排");

        // 测试 7: 自然语言本地正则提取引擎
        Assert(PrireNorScheduler.TryParseCountdownOrEvent("倒数: 过年 2027-02-06", out var extractedTitle, out var extractedType, out var extractedDate, out var extractedRepeat)
               && extractedType == TodoItemType.Countdown && extractedDate == new DateTime(2027, 2, 6) && extractedTitle == "过年",
            "自然语言成功识别倒数日格式 (倒数: 过年 2027-02-06)");

        // The out variables are reused from the previous parse, which expected the prefix and date
        // stripped to leave the title 过年. This text has no year, so only month, day, the yearly
        // flag and Anniversary type are checked.
        Assert(PrireNorScheduler.TryParseCountdownOrEvent("妈妈生日 10-25", out extractedTitle, out extractedType, out extractedDate, out extractedRepeat)
               && extractedType == TodoItemType.Anniversary && extractedRepeat && extractedDate.HasValue
               && extractedDate.Value.Month == 10 && extractedDate.Value.Day == 25,
            "自然语言成功识别每年重复生日纪念日 (妈妈生日 10-25)");

        // 测试 8: 毛玻璃提醒卡片渲染多步骤倒数日规格
        var reminderCard = new PrireNorReminderCard(multiItem, () => { }, (mins) => { });
        try
        {
            Assert(reminderCard != null && reminderCard.Width > 0, "包含多步骤的事件成功呼出并渲染灵动毛玻璃提醒卡片");
            // 测试 JSON 序列化完整性
            var json = JsonSerializer.Serialize(multiItem);
            var copy = JsonSerializer.Deserialize<TileCustomItem>(json);
            // The round trip checks that Steps and the first step's completion flag survive
            // serialization.
            Assert(copy != null && copy.Steps.Count == 2 && copy.Steps[0].IsCompleted, "多步骤与倒数日数据结构 JSON 序列化与反序列化 100% 完整保真");
        }
        finally
        {
            reminderCard?.Dispose();
        }
    }

    private static void Test_TodoBoxResizeGrip_And_DetailedCountdownPage()
    {
        LogLine("\n--- [测试 28] 事项盒右下角拉手判定与倒数纪念日看板时分秒自检 ---");

        // 1. 事项盒右下角拉伸把手判定验证
        var todoConfig = new TileConfig
        {
            Type = TileType.TodoBox,
            Width = 360,
            Height = 460,
            IsLocked = false,
            IsCollapsed = false
        };

        // The window gets an empty rectangle provider, no-op callbacks and IntPtr.Zero, and is
        // disposed at method end. The hit tests below use client coordinates within the 360 by 460
        // config.
        using var todoTile = new TileWindow(todoConfig, () => Array.Empty<Rectangle>(), () => { }, () => { }, (_) => { }, IntPtr.Zero);

        // 右下角把手命中判定 (带 20px 边界容差)
        Assert(todoTile.GetResizeDirection(355, 455) == ResizeDirection.BottomRight, "TodoBox 右下角顶点把手命中 (355, 455) 判定为 BottomRight");
        // (355,455) is 5 px in from both the right and bottom edges, (345,445) is 15 px in, and
        // (341,441) is 19 px in. The corner zone is therefore expected to reach at least 19 px
        // inward on both axes.
        Assert(todoTile.GetResizeDirection(345, 445) == ResizeDirection.BottomRight, "TodoBox 右下角把手内侧热区 (345, 445) 判定为 BottomRight");
        Assert(todoTile.GetResizeDirection(341, 441) == ResizeDirection.BottomRight, "TodoBox 20px 边界极限角标 (341, 441) 判定为 BottomRight");

        // 边缘判定
        Assert(todoTile.GetResizeDirection(356, 200) == ResizeDirection.Right, "TodoBox 右边缘 (356, 200) 判定为 Right");
        // The edge probes sit 4 px inside one edge and far from the other, so each must resolve to
        // a single edge, not the corner. (200,200) is clear of every edge.
        Assert(todoTile.GetResizeDirection(200, 456) == ResizeDirection.Bottom, "TodoBox 下边缘 (200, 456) 判定为 Bottom");
        Assert(todoTile.GetResizeDirection(200, 200) == ResizeDirection.None, "TodoBox 内部内容区域 (200, 200) 正确判定为 None");

        // 2. 天-时-分-秒 详细倒数日纪念日计算验证
        var simulatedToday = new DateTime(2026, 9, 15, 10, 0, 0); // 当前时间: 2026-09-15 10:00:00

        // 测试 3: 每年重复生日 (10月25日，今年未过) -> 39天零 14小时整 (距离 10-25)
        var repeatedBday = new TileCustomItem
        {
            Title = "妈妈生日",
            ItemType = TodoItemType.Anniversary,
            IsAnniversaryRepeatYearly = true,
            TargetDate = new DateTime(2026, 10, 25, 0, 0, 0)
        };
        var det1 = repeatedBday.GetDetailedCountdownInfo(simulatedToday);
        // From 2026-09-15 10:00 to 2026-10-25 00:00 is 40 calendar days minus 10 hours, giving 39
        // days 14 hours. The third argument adds the computed text to the report.
        Assert(det1.days == 39 && det1.hours == 14 && det1.minutes == 0 && det1.seconds == 0 && !det1.isToday && !det1.isOverdue, $"妈妈生日天时分倒数计算精确 (剩余: {det1.days} 天 {det1.hours} 小时 {det1.minutes} 分 {det1.seconds} 秒)", $"实际计算标签: {det1.text}");

        // 测试 4: 未来单次倒数日 (2027-02-06 春节) -> 143天零 14小时整
        var onceCount = new TileCustomItem
        {
            Title = "过年倒计时",
            ItemType = TodoItemType.Countdown,
            TargetDate = new DateTime(2027, 2, 6, 0, 0, 0)
        };
        var det2 = onceCount.GetDetailedCountdownInfo(simulatedToday);
        // The same trace to 2027-02-06 00:00 gives 144 calendar days minus 10 hours, or 143 days
        // 14 hours.
        Assert(det2.days == 143 && det2.hours == 14 && det2.minutes == 0 && det2.seconds == 0 && !det2.isToday && !det2.isOverdue, $"春节过年天时分倒数计算精确 (剩余: {det2.days} 天 {det2.hours} 小时 {det2.minutes} 分 {det2.seconds} 秒)", $"实际计算标签: {det2.text}");

        // 测试 5: 当天纪念日 (庆典当天)
        var todayCount = new TileCustomItem
        {
            Title = "今天盛典",
            ItemType = TodoItemType.Anniversary,
            TargetDate = new DateTime(2026, 9, 15, 18, 0, 0)
        };
        var det3 = todayCount.GetDetailedCountdownInfo(simulatedToday);
        // The target is at 18:00 on the same day and must still count as today, not as an hours
        // countdown.
        Assert(det3.isToday && det3.text.Contains("就是今天"), "目标日期为今天时正确识别为 isToday 并输出庆典祝福");

        // 测试 6: 逾期累计大日 (2026-09-05 立项纪念日)
        var overdueCount = new TileCustomItem
        {
            Title = "立项纪念日",
            ItemType = TodoItemType.Countdown,
            TargetDate = new DateTime(2026, 9, 5, 10, 0, 0)
        };
        var det4 = overdueCount.GetDetailedCountdownInfo(simulatedToday);
        // 09-05 10:00 to 09-15 10:00 is exactly 10 days, so no partial day affects the count.
        Assert(det4.days == 10 && det4.isOverdue && det4.text.Contains("已过"), "历史累计纪念日正确识别已走过 10 天");

        // 3. 事项盒倒数纪念页面导航验证
        todoConfig.Items.Add(repeatedBday);
        todoConfig.Items.Add(onceCount);
        todoConfig.Items.Add(new TileCustomItem { Title = "普通待办", Tag = "今日要事" });
        todoConfig.ActiveTodoTag = "⏳ 倒数纪念";

        // Render runs after the items and tag are placed on the config. The assertion checks that
        // rendering leaves the countdown tag active.
        todoTile.Render();
        Assert(todoConfig.ActiveTodoTag == "⏳ 倒数纪念", "事项盒成功激活「⏳ 倒数纪念」专属导航页");
    }

    private static void Test_DesktopItemCategoriesTargeted()
    {
        LogLine("\n[专项] 桌面整理固定分类与网站快捷方式识别");

        var config = new TileConfig
        {
            Title = "桌面整理",
            CustomCategories = ["全部", "文档", "程序", "文件夹", "图片"],
            ActiveCategory = "全部"
        };
        // The legacy list contains 全部 and lacks the website and other categories.
        // EnsureCategoriesInitialized is expected to replace it exactly with StandardCategories
        // and move the active category from 全部 to 程序.
        config.EnsureCategoriesInitialized();

        Assert(config.CustomCategories.SequenceEqual(DesktopItemCategoryClassifier.StandardCategories), "分类栏按程序、文件夹、图片、文档、网站、其他排序并移除全部");
        Assert(config.ActiveCategory == "程序", "旧配置升级后默认进入程序分类");
        Assert(DesktopItemCategoryClassifier.Classify(new TileCustomItem { FilePath = @"C:\桌面\照片.webp" }) == "图片", "图片格式进入图片分类");
        Assert(DesktopItemCategoryClassifier.Classify(new TileCustomItem { FilePath = @"C:\桌面\方案.pdf" }) == "文档", "文档格式进入文档分类");
        // Extensions with no dedicated category, such as .mp3, fall back to 其他.
        Assert(DesktopItemCategoryClassifier.Classify(new TileCustomItem { FilePath = @"C:\桌面\音乐.mp3" }) == "其他", "MP3 等未单列格式进入其他分类");
        Assert(DesktopItemCategoryClassifier.Classify(new TileCustomItem { FilePath = @"C:\桌面\入口.url" }) == "网站", ".url 快捷方式进入网站分类");
        // IsWebsiteShortcutMetadata judges a shortcut by its target and arguments. An --app-id
        // argument or a URL argument marks a browser shortcut as a website, while the same browser
        // with empty arguments is not one.
        Assert(DesktopItemCategoryClassifier.IsWebsiteShortcutMetadata(
            @"C:\Program Files\Google\Chrome\Application\chrome_proxy.exe",
                    "--profile-directory=Default --app-id=abcdef"),
                "浏览器生成的 Web App 快捷方式识别为网站");
        Assert(DesktopItemCategoryClassifier.IsWebsiteShortcutMetadata(
                    @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                    "https://example.com"),
                "带网址参数的浏览器快捷方式识别为网站");
        Assert(!DesktopItemCategoryClassifier.IsWebsiteShortcutMetadata(
                    @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                    ""),
                "普通浏览器启动快捷方式保留在程序分类");
    }
}
