/*
 * Tests the settings center and quick keys in two ways. Some tests run the program's preview and
 * test switches, or a resident instance driven by --action settings, quick and exit. The others
 * work in process against the static PrireNorHotKeyManager, inside WithQuickKeyData, which points
 * ZENITH_DATA_DIR at a fresh temporary folder and reloads the config before the body runs.
 * PickFromCardMenu builds one of SettingsCenterWindow's cards on UiThread, clicks an entry of its
 * context menu, and answers the picker that opens by calling the picker's _onSelected callback.
 * The tests find slot n as the item whose Position is -n.
 */
using System.Reflection;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsPreviewWritesItsEightPngs()
    {
        using var run = new ProgramRun();
        string dir = Path.Combine(run.Home, "out");
        var (code, output) = run.Run(120000, "--settings-preview", dir);
        // The program's output is the failure message, so a failing run shows what it printed.
        Assert.True(code == 0, output);
        string[] names = { "settings_general_preview", "settings_desktop_tidy_preview", "settings_appearance_preview", "settings_backup_preview",
            "settings_about_us_preview", "settings_about_us_expanded", "settings_tools_preview", "quick_actions_window_preview" };
        foreach (var n in names) Assert.True(File.Exists(Path.Combine(dir, n + ".png")), n + "\n" + output);
    }

    [Fact]
    public void QuickKeyCapturePreviewWritesTheDialogPng()
    {
        using var run = new ProgramRun();
        string png = Path.Combine(run.Home, "qk.png");
        var (code, output) = run.Run(60000, "--quickkey-capture-preview", png);
        Assert.True(code == 0, output);
        Assert.Contains("Saved QuickKeyCapture preview to: " + png, output);
        Assert.True(File.Exists(png));
    }

    [Fact]
    public void QuickKeyTestPassesEveryCheck()
    {
        using var run = new ProgramRun();
        var (code, output) = run.Run(60000, "--quickkey-test");
        Assert.True(code == 0, output);
        // The pass count must be a positive number without a leading zero, and the failure count
        // must be 0.
        Assert.Matches(@"快捷键专项验证：通过 [1-9]\d*，失败 0", output);
    }

    [Fact]
    public void ResidentOpensSettingsAndQuickActionsFromSecondStarts()
    {
        using var run = new ProgramRun();
        var resident = run.Start();
        run.WaitForPump();
        // WaitForPump does not fail on timeout, so this assertion is what stops the test when the
        // pump was never reached.
        Assert.Contains("Entering message pump", run.ReadBootLog());
        Assert.Equal(0, run.Run(30000, "--action", "settings").ExitCode);
        Assert.Equal(0, run.Run(30000, "--action", "quick").ExitCode);
        // The pause gives the resident program time to open both windows and to end if opening
        // them fails.
        Thread.Sleep(2000);
        Assert.False(resident.HasExited, "the resident program ended after opening the settings center");
        Assert.Equal(0, run.Run(30000, "--action", "exit").ExitCode);
        var (code, output) = run.Wait(resident, 30000);
        Assert.True(code == 0, output);
        // Any "Exception" text in the resident program's output fails the test, even when its exit
        // code is 0.
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void QuickSlotsAreSetSwappedRemovedAndConflictsFound()
    {
        WithQuickKeyData(dir =>
        {
            // Slot 1 gets a URL and slot 2 a folder (the temporary data folder), and the target
            // type is expected to follow from the target.
            PrireNorHotKeyManager.SetQuickSlot(1, "https://example.com/a", "A");
            PrireNorHotKeyManager.SetQuickSlot(2, dir, "B");
            QuickKeyItem Slot(int n) => PrireNorHotKeyManager.Items.First(x => x.Position == -n);
            Assert.Equal(QuickKeyTargetType.Url, Slot(1).TargetType);
            Assert.Equal(QuickKeyTargetType.Folder, Slot(2).TargetType);

            PrireNorHotKeyManager.SwapQuickSlots(1, 2);
            Assert.Equal("B", Slot(1).DisplayName);
            Assert.Equal("A", Slot(2).DisplayName);
            Assert.True(File.Exists(PrireNorHotKeyManager.ConfigFilePath));

            // 同一组合键：另一张有目标的卡片算冲突，自己不算
            uint mod = Slot(1).Modifiers, vk = Slot(1).VirtualKey;
            // Slot 1 is checked against its own key only when it has one (vk not 0); its own
            // position is excluded, so it finds no conflict.
            if (vk != 0) Assert.Null(PrireNorHotKeyManager.FindConflictingItem(Slot(1).Position, mod, vk));
            // Slot 2 gets Alt + Q (modifier 1, key 0x51); searching that combination while
            // excluding slot 1 must return slot 2 itself.
            PrireNorHotKeyManager.UpdateSlotHotKey(Slot(2).Position, "Alt + Q", 1, 0x51);
            Assert.Same(Slot(2), PrireNorHotKeyManager.FindConflictingItem(Slot(1).Position, 1, 0x51));

            PrireNorHotKeyManager.RemoveQuickSlot(2);
            Assert.DoesNotContain(PrireNorHotKeyManager.Items, x => x.Position == -2 && !string.IsNullOrEmpty(x.TargetPath));
            Assert.Null(PrireNorHotKeyManager.FindConflictingItem(Slot(1).Position, 1, 0x51));

            // 主配置只写了一半：卡片从 .bak 读回，不是九个空位
            File.WriteAllText(PrireNorHotKeyManager.ConfigFilePath, "[{\"Position\": -1, \"Disp");
            PrireNorHotKeyManager.LoadConfig();
            // Slot 1 held "B" in every save after the swap, so "B" is expected once the config is
            // loaded again.
            Assert.Equal("B", Slot(1).DisplayName);
        });
    }

    [Fact]
    public void CustomCardPickerKeepsTheKeyCombination()
    {
        WithQuickKeyData(dir =>
        {
            // The card is given the label "Ctrl+Alt+K" with modifiers 3 and key 0x4B, so the next
            // step can check that picking a new target keeps that combination.
            PrireNorHotKeyManager.SetSlotTarget(-1, Path.Combine(dir, "a.exe"), "A", QuickKeyTargetType.Application, "", "Ctrl+Alt+K", 3, 0x4B);
            var item = PrireNorHotKeyManager.Items.First(x => x.Position == -1);
            PickFromCardMenu("CreateCustomKeyCard", new object[] { item, (Action)(() => { }) }, "更换/录入快捷键…", Path.Combine(dir, "b.exe"), "B", QuickKeyTargetType.Application, "");
            Assert.Equal("B", item.DisplayName);
            Assert.Equal("Ctrl+Alt+K", item.KeyLabel);
        });
    }

    [Fact]
    public void SlotCardPickerSavesTypeAndArguments()
    {
        WithQuickKeyData(dir =>
        {
            PrireNorHotKeyManager.SetQuickSlot(-1, Path.Combine(dir, "a.exe"), "A");
            var item = PrireNorHotKeyManager.Items.First(x => x.Position == 1);
            // The slot card takes the slot number, the item and a refresh callback; the picker
            // returns a Command target with the argument "-x".
            PickFromCardMenu("CreateQuickKeySlotCard", new object[] { 1, item, (Action)(() => { }) }, "配置网站与 CDP 启动…", "mycmd", "C", QuickKeyTargetType.Command, "-x");
            Assert.Equal(QuickKeyTargetType.Command, item.TargetType);
            Assert.Equal("-x", item.CustomArgs);

            // The custom card starts with the argument "-old", so the check below shows that the
            // picker's "-y" replaces it.
            PrireNorHotKeyManager.SetSlotTarget(-1, Path.Combine(dir, "a.exe"), "A", QuickKeyTargetType.Application, "-old");
            var custom = PrireNorHotKeyManager.Items.First(x => x.Position == -1);
            PickFromCardMenu("CreateCustomKeyCard", new object[] { custom, (Action)(() => { }) }, "更换/录入快捷键…", "mycmd", "C", QuickKeyTargetType.Command, "-y");
            Assert.Equal("-y", custom.CustomArgs);
        });
    }

    static void WithQuickKeyData(Action<string> body)
    {
        string dir = Path.Combine(Path.GetTempPath(), "vrx-qk-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        // The previous value is restored in finally, even when body throws; a null value removes
        // the variable again.
        string? before = Environment.GetEnvironmentVariable("ZENITH_DATA_DIR");
        Environment.SetEnvironmentVariable("ZENITH_DATA_DIR", dir);
        // LoadConfig runs after the variable is set, so the static manager starts from the empty
        // temporary folder, not from earlier data.
        try { PrireNorHotKeyManager.LoadConfig(); body(dir); }
        finally
        {
            Environment.SetEnvironmentVariable("ZENITH_DATA_DIR", before);
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    // 点卡片右键菜单的一项，在它打开的选择器里按“保存”交回给定目标（保存按钮调用的正是 _onSelected）
    static void PickFromCardMenu(string cardMethod, object[] args, string entry, string target, string name, QuickKeyTargetType type, string launchArgs)
    {
        UiThread.Run(() =>
        {
            using var win = new SettingsCenterWindow(null!);
            // Parameter types come from the arguments' runtime types to select the overload, so
            // callers must pass exactly the declared types (a boxed int, a QuickKeyItem, an
            // Action).
            var card = (Panel)typeof(SettingsCenterWindow).GetMethod(cardMethod, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType()).ToArray(), null)!.Invoke(win, args)!;
            // The timer polls every 50 ms for the picker and stops at the first one it finds, so
            // _onSelected is called only once.
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                var picker = Application.OpenForms.OfType<QuickKeyPickerWindow>().FirstOrDefault();
                if (picker == null) return;
                timer.Stop();
                ((Action<string, string, QuickKeyTargetType, string>)typeof(QuickKeyPickerWindow).GetField("_onSelected", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(picker)!)(target, name, type, launchArgs);
                picker.Close();
            };
            timer.Start();
            // The menu entry is found by its exact text and clicked without showing the menu.
            card.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().First(i => i.Text == entry).PerformClick();
            Application.DoEvents();   // 菜单动作在菜单关闭后 BeginInvoke 执行
        });
    }
}
