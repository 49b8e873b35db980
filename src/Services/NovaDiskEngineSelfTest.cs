/*
 * Runs a headless self-test of the disk engine and writes a pass/fail report to logPath. RunAsync
 * first checks the guard rules against known system and user paths, then exercises the cleaner on
 * a scratch folder under LocalAppData. Only when a second ready fixed drive exists does it go on
 * to relocate, restore and reject folders against a target on that drive, including a user
 * environment variable rewrite and the out-of-process job path. Every check goes through the local
 * ok helper, which updates shared pass/fail counters and appends to one StringBuilder. The summary
 * header is inserted only after the finally block has removed the scratch folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 天才猫 · NovaDisk 引擎自测，后台无界面，结果写到 logPath。
/// 只动临时目录和另一个盘上的临时目录，跑完全部删掉；
/// 注册表只碰自测自己建的一个用户变量，用完就删。
/// </summary>
internal static class NovaDiskEngineSelfTest
{
    /// <summary>
    /// Never throws for a failing check. An exception in the test body is logged and counted as one
    /// extra fail, cleanup still runs, and a failed log write is swallowed, so the caller learns
    /// the outcome only by reading logPath.
    /// </summary>
    public static async Task RunAsync(string logPath)
    {
        var log = new StringBuilder();
        int pass = 0, fail = 0;
        // Records one check: true increments pass and false increments fail. A non-empty detail
        // follows an em dash, so ok(false, "x", "d") appends "FAIL  x  — d" and adds one to fail.
        void ok(bool pass1, string name, string? detail = null)
        {
            if (pass1) pass++; else fail++;
            log.AppendLine($"{(pass1 ? "PASS" : "FAIL")}  {name}{(string.IsNullOrEmpty(detail) ? "" : "  — " + detail)}");
        }
        // Informational lines are indented six spaces so they sit under the labels of the
        // PASS/FAIL lines and never touch the counters.
        void line(string s) => log.AppendLine("      " + s);

        // The HHmmss stamp keeps scratch and target folder names distinct between runs started at
        // different seconds of the day.
        var stamp = DateTime.Now.ToString("HHmmss");
        var localAppData = NovaGuard.LocalAppData;
        // Scratch root for every local fixture; the finally block deletes it whether or not the
        // body succeeded.
        var baseDir = Path.Combine(localAppData, "NovaDiskSelfTest_" + stamp);
        // Stays null unless a second drive is found; the finally block uses null to skip all
        // target-side cleanup.
        string? targetRoot = null;

        try
        {
            // ── 守门 ──
            var userProfile = NovaGuard.UserProfile;
            var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // WhyNotRelocate returns a reason string when a move is refused and null when it is
            // allowed, so refusal checks test != null and allowed cases test == null.
            ok(NovaGuard.WhyNotRelocate(@"C:\") != null, "guard: 整个磁盘");
            // GetDirectoryName of the user profile gives the folder that holds all user profiles,
            // which must be refused as a whole.
            ok(NovaGuard.WhyNotRelocate(Path.GetDirectoryName(userProfile)!) != null, "guard: C:\\Users");
            ok(NovaGuard.WhyNotRelocate(userProfile) != null, "guard: 用户主目录");
            ok(NovaGuard.WhyNotRelocate(Path.Combine(userProfile, "AppData")) != null, "guard: AppData");
            ok(NovaGuard.WhyNotRelocate(localAppData) != null, "guard: AppData\\Local");
            ok(NovaGuard.WhyNotRelocate(Path.Combine(localAppData, "Packages")) != null, "guard: Packages");
            ok(NovaGuard.WhyNotRelocate(Path.Combine(localAppData, "Packages", "SomeApp")) != null, "guard: Packages 里面");
            ok(NovaGuard.WhyNotRelocate(Path.Combine(localAppData, "Microsoft")) != null, "guard: Local\\Microsoft");
            // Local\Microsoft 整个不让搬，但里面的 Edge 用户数据可以单独搬
            ok(NovaGuard.WhyNotRelocate(Path.Combine(localAppData, "Microsoft", "Edge", "User Data")) == null,
                "guard: Edge 用户数据可以搬");
            ok(NovaGuard.WhyNotRelocate(Path.GetTempPath()) != null, "guard: Temp");
            ok(NovaGuard.WhyNotRelocate(AppContext.BaseDirectory) != null, "guard: 天才猫程序目录");
            // BaseDirectory ends with a separator, so it is trimmed first; without the trim
            // GetDirectoryName would return the program folder itself rather than its parent.
            var parentOfApp = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('\\'));
            // GetDirectoryName returns null for a drive root, so when the program runs from a root
            // this check is skipped instead of failing.
            if (parentOfApp != null)
                ok(NovaGuard.WhyNotRelocate(parentOfApp) != null, "guard: 程序目录的上级", parentOfApp);
            ok(NovaGuard.WhyNotRelocate(winDir) != null, "guard: Windows");
            ok(NovaGuard.WhyNotRelocate(Path.Combine(winDir, "System32")) != null, "guard: System32");
            ok(NovaGuard.WhyNotRelocate(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)) != null, "guard: Program Files");
            ok(NovaGuard.WhyNotRelocate(Path.Combine(localAppData, "ZenithWorkspace")) != null, "guard: ZenithWorkspace");
            // 普通软件的数据文件夹可以搬
            ok(NovaGuard.WhyNotRelocate(Path.Combine(localAppData, "SomeVendorApp")) == null,
                "guard: 普通软件数据可以搬");
            // Documents may be relocated, but the next guard check expects it cannot be deleted
            // whole, so relocate and delete rules are tested apart.
            ok(NovaGuard.WhyNotRelocate(Path.Combine(userProfile, "Documents")) == null,
                "guard: 文档可以搬");
            // 桌面不让搬
            ok(NovaGuard.WhyNotRelocate(Path.Combine(userProfile, "Desktop")) != null, "guard: 桌面不搬");
            ok(NovaGuard.WhyNotDelete(Path.Combine(userProfile, "Documents")) != null, "guard: 文档不能整个删");
            // WhyNotClean acts as an allow list. The two temp folders and a known browser cache
            // path pass, while an unknown vendor folder, a folder merely named cache inside
            // Documents, Downloads and the global npm folder are refused.
            ok(NovaGuard.WhyNotClean(Path.GetTempPath()) == null, "guard: Temp 可以清理");
            ok(NovaGuard.WhyNotClean(Path.Combine(winDir, "Temp")) == null, "guard: Windows\\Temp 可以清理");
            ok(NovaGuard.WhyNotClean(Path.Combine(winDir, "System32")) != null, "guard: System32 不能清理");
            ok(NovaGuard.WhyNotClean(userProfile) != null, "guard: 用户目录不能清空");
            ok(NovaGuard.WhyNotClean(Path.Combine(localAppData, "SomeVendorApp")) != null,
                "guard: 不认识的文件夹不能清空（白名单）");
            // 真实的缓存名却放行
            ok(NovaGuard.WhyNotClean(Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Cache")) == null,
                "guard: 浏览器缓存可以清理");
            ok(NovaGuard.WhyNotClean(Path.Combine(userProfile, "Documents", "proj", "cache")) != null,
                "guard: 文档里叫 cache 的也不清");
            ok(NovaGuard.WhyNotClean(Path.Combine(NovaGuard.RoamingAppData, "npm")) != null,
                "guard: 全局 npm 工具不是缓存");
            ok(NovaGuard.WhyNotRelocate(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft")) != null,
                "guard: Program Files (x86)\\Microsoft");
            ok(NovaGuard.WhyNotRelocate(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet")) != null,
                "guard: dotnet 运行库");
            ok(NovaGuard.WhyNotClean(Path.Combine(userProfile, "Downloads")) != null,
                "guard: 下载不能一键清空");
            // WhyNotMoveFile covers single files: both the page file and a virtual disk image are
            // expected to be refused.
            ok(NovaGuard.WhyNotMoveFile("C:\\pagefile.sys") != null, "guard: pagefile.sys");
            ok(NovaGuard.WhyNotMoveFile(Path.Combine(localAppData, "Docker", "wsl", "data", "ext4.vhdx")) != null,
                "guard: WSL 虚拟硬盘");
            // A bare drive letter must normalise to its root with a trailing separator; the actual
            // result is logged as detail so a FAIL shows what came back.
            ok(NovaGuard.Norm("C:") == @"C:\", "norm: C:", NovaGuard.Norm("C:"));
            // A drive root must contain everything under it, while the next check needs
            // whole-segment comparison: C:\Users2 is not inside C:\Users even though its text
            // starts with it.
            ok(NovaGuard.IsInside(@"C:\Users\a", @"C:\"), "inside: 根目录");
            ok(!NovaGuard.IsInside(@"C:\Users2", @"C:\Users"), "inside: 前缀相同不算");
            // With a parent folder chosen, the source's last segment is appended, so F:\bf becomes
            // F:\bf\ followed by the source folder's name.
            ok(NovaRelocator.ResolveFinalTarget(@"C:\x\Claude-3p", @"F:\bf") == @"F:\bf\Claude-3p", "target: 选父文件夹", NovaRelocator.ResolveFinalTarget(@"C:\x\Claude-3p", @"F:\bf"));
            // When only a drive is chosen, the folder goes under PrireNor_Relocated instead of
            // straight into the drive root.
            ok(NovaRelocator.ResolveFinalTarget(@"C:\x\Claude-3p", @"F:") == @"F:\PrireNor_Relocated\Claude-3p", "target: 只选盘符", NovaRelocator.ResolveFinalTarget(@"C:\x\Claude-3p", @"F:"));
            // When the chosen path already ends in the source folder name, it is returned
            // unchanged rather than nested a second time.
            ok(NovaRelocator.ResolveFinalTarget(@"C:\x\Claude-3p", @"F:\PrireNor_Relocated\Claude-3p") == @"F:\PrireNor_Relocated\Claude-3p", "target: 完整路径");

            // Created here because everything below writes real files; the path-only checks above
            // need no disk state.
            Directory.CreateDirectory(baseDir);

            // ── 清理 ──
            var cleanDir = Path.Combine(baseDir, "cleanme");
            // The fixture is 20 top-level files of 10 KB plus 5 files of 2 KB two levels down, so
            // pruning of emptied subfolders can be checked.
            Directory.CreateDirectory(Path.Combine(cleanDir, "sub", "deeper"));
            for (int i = 0; i < 20; i++) File.WriteAllBytes(Path.Combine(cleanDir, $"f{i}.tmp"), new byte[10 * 1024]);
            for (int i = 0; i < 5; i++) File.WriteAllBytes(Path.Combine(cleanDir, "sub", "deeper", $"g{i}.tmp"), new byte[2 * 1024]);
            // 只读文件也要能删掉
            var readonlyFile = Path.Combine(cleanDir, "readonly.tmp");
            File.WriteAllText(readonlyFile, "x");
            File.SetAttributes(readonlyFile, FileAttributes.ReadOnly);
            // All files get a write time three days back; locked.tmp is created after this step
            // and keeps the current time.
            foreach (var f in Directory.GetFiles(cleanDir, "*", SearchOption.AllDirectories))
                File.SetLastWriteTime(f, DateTime.Now.AddDays(-3));
            // FileShare.None holds an exclusive handle for the whole block, so the cleaner meets
            // one file it cannot delete. The asserts stay inside because disposing the stream
            // releases the lock.
            using (var lockedFs = new FileStream(Path.Combine(cleanDir, "locked.tmp"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                lockedFs.Write(new byte[4096]);
                lockedFs.Flush();
                var r = NovaCleaner.CleanContents(cleanDir, TimeSpan.Zero, CancellationToken.None);
                // 20 个 + 5 个 + 1 个只读 = 26 个删掉，被占用的那个跳过
                ok(r.Skipped == 1, "clean: 跳过被占用的文件", $"deleted={r.Deleted} skipped={r.Skipped} freed={r.FreedBytes}");
                // 26 is 20 plus 5 plus readonly.tmp; locked.tmp is the single skipped file.
                ok(r.Deleted == 26, "clean: 其余文件都删了（含只读）", $"deleted={r.Deleted}");
                // The cleaner empties the folder it is given but keeps the folder itself, while
                // sub must disappear once its files are gone.
                ok(Directory.Exists(cleanDir), "clean: 根目录保留");
                ok(!Directory.Exists(Path.Combine(cleanDir, "sub")), "clean: 空子目录删掉");
            }
            // fresh.tmp is written just now, so with a one-hour window it must be counted in
            // Recent and kept. Recent may exceed one because locked.tmp, skipped earlier, is also
            // recent.
            File.WriteAllText(Path.Combine(cleanDir, "fresh.tmp"), "new");
            var r2 = NovaCleaner.CleanContents(cleanDir, TimeSpan.FromHours(1), CancellationToken.None);
            ok(r2.Recent >= 1 && File.Exists(Path.Combine(cleanDir, "fresh.tmp")),
                "clean: 最近一小时的文件先留着", $"recent={r2.Recent}");

            // ── 搬迁：先找一块不是系统盘的固定盘当目标 ──
            var sysRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
            // IsReady and DriveType can throw on some drives, so each probe is wrapped and a throw
            // means unusable. Among fixed non-system drives, the one with most free space wins.
            var target = DriveInfo.GetDrives()
                .Where(d => { try { return d.IsReady && d.DriveType == DriveType.Fixed && !d.Name.Equals(sysRoot, StringComparison.OrdinalIgnoreCase); } catch { return false; } })
                .OrderByDescending(d => d.AvailableFreeSpace)
                .FirstOrDefault();
            // Without a second drive every relocation, restore, lock, cancel and job check is
            // skipped and only logged, so the pass count shrinks instead of fails appearing.
            if (target == null)
            {
                line("没有第二块硬盘，跳过搬迁测试");
            }
            else
            {
                // The test target lies under PrireNor_Relocated. If that parent folder ends up
                // empty, finally removes it as well.
                targetRoot = Path.Combine(target.Name, "PrireNor_Relocated", "_selftest_" + stamp);
                line("目标盘：" + target.Name + "  测试目录：" + targetRoot);

                // dir is the folder to relocate and outside is a sibling that stays put. Junctions
                // link_in (into dir) and link_out (to outside) test that internal links are
                // re-pointed and external ones left alone.
                var dir = Path.Combine(baseDir, "AppDataLike");
                var outside = Path.Combine(baseDir, "outside");
                Directory.CreateDirectory(Path.Combine(dir, "sub", "deep"));
                // An empty folder checks that the copy keeps directories that contain no files.
                Directory.CreateDirectory(Path.Combine(dir, "empty"));
                Directory.CreateDirectory(outside);
                File.WriteAllText(Path.Combine(outside, "o.txt"), "outside");

                File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
                File.WriteAllText(Path.Combine(dir, "sub", "deep", "c.txt"), "deep");
                // Seed 7 makes the random megabyte repeatable; writing it 40 times gives a 40 MB
                // file whose hash is compared after both relocate and restore.
                var rnd = new Random(7);
                var bytes = new byte[1024 * 1024];
                rnd.NextBytes(bytes);
                File.WriteAllBytes(Path.Combine(dir, "sub", "b.bin"), bytes);
                var bigFile = Path.Combine(dir, "big.bin"); // 40 MB
                using (var fs = new FileStream(bigFile, FileMode.Create))
                    for (int i = 0; i < 40; i++) fs.Write(bytes, 0, bytes.Length);
                var ro = Path.Combine(dir, "r.txt");
                File.WriteAllText(ro, "readonly");
                File.SetAttributes(ro, FileAttributes.ReadOnly);
                var hid = Path.Combine(dir, "h.txt");
                File.WriteAllText(hid, "hidden");
                File.SetAttributes(hid, FileAttributes.Hidden);

                NovaJunction.Create(Path.Combine(dir, "link_in"), Path.Combine(dir, "sub"));
                NovaJunction.Create(Path.Combine(dir, "link_out"), outside);

                // Hashed before relocation so the later comparisons measure the copy, not a fresh
                // read of the same data.
                var bigHash = Hash(bigFile);
                var finalTarget = NovaRelocator.ResolveFinalTarget(dir, targetRoot);

                // 用户环境变量里有一项指到要搬的文件夹，搬走后应改到新位置。
                // 用完就删。
                const string envName = "ZENITH_NOVA_SELFTEST";
                // Two entries: an unexpanded %SystemRoot% path that must stay untouched and a
                // quoted dir\sub path that should be rewritten. This proves only the matching item
                // changes and its quotes survive.
                var oldValue = @"%SystemRoot%\System32" + ";\"" + Path.Combine(dir, "sub") + "\"";
                // Written as ExpandString so the kind check can prove the rewrite keeps
                // REG_EXPAND_SZ. If the key cannot be opened, ?. skips the write and the env
                // checks fail rather than throw.
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Environment", true))
                    k?.SetValue(envName, oldValue, Microsoft.Win32.RegistryValueKind.ExpandString);

                // The progress callback keeps only the last percentage reported; the check expects
                // that final report to be 100.
                int lastPct = 0;
                var r = NovaRelocator.Relocate(dir, finalTarget, (p, _) => lastPct = p, CancellationToken.None);
                // Read back without expanding %…% so the raw stored text can be compared with the
                // expected string.
                var got = ReadEnv(out var kindAfter);
                ok(got == @"%SystemRoot%\System32" + ";\"" + Path.Combine(finalTarget, "sub") + "\"",
                    "env: 搬走后变量里那一项改到新位置（其它项、引号原样）", got);
                ok(kindAfter == Microsoft.Win32.RegistryValueKind.ExpandString, "env: 值类型保持 REG_EXPAND_SZ", kindAfter.ToString());
                ok(!string.IsNullOrEmpty(r.EnvNote) && r.EnvNote!.Contains(envName), "env: 结果里说明改了哪个变量", r.EnvNote);
                ok(r.Ok, "relocate: 成功", r.Message);
                ok(lastPct == 100, "relocate: 进度走到 100", lastPct.ToString());
                // After success the original path must be a junction to finalTarget, and files
                // must read correctly through it.
                ok(NovaJunction.IsLink(dir), "relocate: 原位置变成入口");
                ok(NovaGuard.SamePath(NovaJunction.GetTarget(dir), finalTarget), "relocate: 入口指向目标", NovaJunction.GetTarget(dir));
                ok(SafeRead(Path.Combine(dir, "a.txt")) == "hello", "relocate: 透过入口能读文件");
                ok(SafeRead(Path.Combine(dir, "sub", "deep", "c.txt")) == "deep", "relocate: 深层文件");
                ok(Hash(Path.Combine(dir, "big.bin")) == bigHash, "relocate: 40MB 文件内容一致");
                // Attributes are read on the target copy directly rather than through the
                // junction.
                ok((File.GetAttributes(Path.Combine(finalTarget, "r.txt")) & FileAttributes.ReadOnly) != 0, "relocate: 只读属性保留");
                ok((File.GetAttributes(Path.Combine(finalTarget, "h.txt")) & FileAttributes.Hidden) != 0, "relocate: 隐藏属性保留");
                ok(Directory.Exists(Path.Combine(finalTarget, "empty")), "relocate: 空文件夹保留");
                ok(NovaGuard.SamePath(NovaJunction.GetTarget(Path.Combine(finalTarget, "link_in")), Path.Combine(finalTarget, "sub")),
                    "relocate: 内部链接改指新位置", NovaJunction.GetTarget(Path.Combine(finalTarget, "link_in")));
                ok(NovaGuard.SamePath(NovaJunction.GetTarget(Path.Combine(finalTarget, "link_out")), outside),
                    "relocate: 外部链接保持不变");
                // A successful move is expected to leave no dir + ".novadisk_bak" folder behind.
                ok(!Directory.Exists(dir + ".novadisk_bak"), "relocate: 备份已删除");
                ok(Directory.Exists(outside) && File.Exists(Path.Combine(outside, "o.txt")),
                    "relocate: 外部链接指向的内容没被碰");

                // The path is now a junction, so a second relocation must be refused with a
                // message saying it was already moved.
                var r2b = NovaRelocator.Relocate(dir, finalTarget, null, CancellationToken.None);
                ok(!r2b.Ok && r2b.Message.Contains("搬过"), "relocate: 已搬过的拒绝再搬", r2b.Message);

                // Only the junction path is passed; the engine is expected to find the target
                // itself and undo the environment rewrite.
                var back = NovaRelocator.Restore(dir, null, CancellationToken.None);
                ok(back.Ok, "restore: 成功", back.Message);
                var restored = ReadEnv(out var kindRestored);
                ok(restored == @"%SystemRoot%\System32" + ";\"" + Path.Combine(dir, "sub") + "\"",
                    "env: 搬回后变量改回原位置", restored);
                // Removed once the registry checks are done; passing false makes the call a no-op
                // if the value is absent.
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Environment", true))
                    k?.DeleteValue(envName, false);
                // RewriteValue works on text alone: C:\A\bin becomes E:\R\A\bin, D:\B is
                // untouched, and C:\AB\x stays because it shares only a prefix, not a segment.
                ok(NovaEnv.RewriteValue(@"C:\A\bin;D:\B;C:\AB\x", @"C:\A", @"E:\R\A") == @"E:\R\A\bin;D:\B;C:\AB\x",
                    "env: 只改在文件夹里面的项（C:\\AB 不算 C:\\A 里面）");
                // With no item inside the moved folder the result is null, not the unchanged
                // string.
                ok(NovaEnv.RewriteValue(@"D:\B;%NOPE_VAR%\x", @"C:\A", @"E:\R\A") == null, "env: 没有相关项不改");
                ok(Directory.Exists(dir) && !NovaJunction.IsLink(dir), "restore: 变回普通文件夹");
                ok(SafeRead(Path.Combine(dir, "a.txt")) == "hello" && Hash(Path.Combine(dir, "big.bin")) == bigHash, "restore: 内容一致");
                ok(!Directory.Exists(finalTarget), "restore: 另一个盘上的那份已删除");
                ok(NovaGuard.SamePath(NovaJunction.GetTarget(Path.Combine(dir, "link_in")), Path.Combine(dir, "sub")),
                    "restore: 内部链接改指回来", NovaJunction.GetTarget(Path.Combine(dir, "link_in")));
                ok(Directory.Exists(outside) && File.Exists(Path.Combine(outside, "o.txt")), "restore: 外部内容没被碰");

                // ── 搬迁被占用：必须拒绝并且什么都不动 ──
                var src2 = Path.Combine(baseDir, "LockedApp");
                Directory.CreateDirectory(src2);
                File.WriteAllText(Path.Combine(src2, "x.txt"), "x");
                var t2 = NovaRelocator.ResolveFinalTarget(src2, targetRoot);
                // FileShare.Read keeps x.txt open for writing by this process. Relocate must
                // report Locked and list the current program among LockerNames, and afterwards
                // neither source nor target may show partial work.
                using (var fs = new FileStream(Path.Combine(src2, "x.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    var r3 = NovaRelocator.Relocate(src2, t2, null, CancellationToken.None);
                    ok(!r3.Ok && r3.Locked, "locked: 探测到被占用", r3.Message);
                    ok(r3.LockerNames.Any(n => n.Contains("天才猫")), "locked: 能说出是谁占用", string.Join("、", r3.LockerNames));
                }
                ok(Directory.Exists(src2) && !NovaJunction.IsLink(src2), "locked: 原文件夹没动");
                ok(!Directory.Exists(t2), "locked: 目标没有留下半截");

                // ── 取消 ──
                var src3 = Path.Combine(baseDir, "CancelApp");
                Directory.CreateDirectory(src3);
                File.WriteAllText(Path.Combine(src3, "y.txt"), "y");
                var t3 = NovaRelocator.ResolveFinalTarget(src3, targetRoot);
                using (var cts = new CancellationTokenSource())
                {
                    // The token is cancelled before Relocate starts, so the engine must report
                    // Cancelled and create nothing.
                    cts.Cancel();
                    var rc = NovaRelocator.Relocate(src3, t3, null, cts.Token);
                    ok(!rc.Ok && rc.Cancelled, "cancel: 识别为取消", rc.Message);
                }
                ok(Directory.Exists(src3) && !NovaJunction.IsLink(src3) && !Directory.Exists(t3), "cancel: 原样不动、不留半截");

                // ── 同盘拒绝 ──
                var rs = NovaRelocator.Relocate(src3, Path.Combine(baseDir, "same_drive_target"), null, CancellationToken.None);
                ok(!rs.Ok && rs.Message.Contains("同一个盘"), "relocate: 同盘拒绝", rs.Message);

                // ── 有虚拟硬盘就拒绝 ──
                var vmDir = Path.Combine(baseDir, "VmApp");
                Directory.CreateDirectory(vmDir);
                // A single .vhdx file, here 1 KB of zeros, is expected to be enough for refusal,
                // with the source left a plain folder.
                File.WriteAllBytes(Path.Combine(vmDir, "disk.vhdx"), new byte[1024]);
                var rv = NovaRelocator.Relocate(vmDir, NovaRelocator.ResolveFinalTarget(vmDir, targetRoot), null, CancellationToken.None);
                ok(!rv.Ok && rv.Message.Contains("虚拟硬盘") && !NovaJunction.IsLink(vmDir), "relocate: 有虚拟硬盘的拒绝", rv.Message);

                // ── restore 不碰别人的目标 ──
                var foreignTarget = Path.Combine(target.Name, "NovaDiskForeignTest_" + stamp);
                Directory.CreateDirectory(foreignTarget);
                File.WriteAllText(Path.Combine(foreignTarget, "keep.txt"), "keep");
                var foreignLink = Path.Combine(baseDir, "ForeignLink");
                NovaJunction.Create(foreignLink, foreignTarget);
                var rf = NovaRelocator.Restore(foreignLink, null, CancellationToken.None);
                ok(!rf.Ok && File.Exists(Path.Combine(foreignTarget, "keep.txt")) && NovaJunction.IsLink(foreignLink),
                    "restore: 别人建的入口不动", rf.Message);
                // 收尾：删掉测试用的别人目标
                try { Directory.Delete(foreignLink, false); } catch { }
                NovaCleaner.DeleteTree(foreignTarget, out _);

                // ── 正式引擎的互斥锁：有搬迁 / 清理在进行时，另开就拒绝 ──
                using (var holding = new ManualResetEventSlim())
                using (var release = new ManualResetEventSlim())
                {
                    // The background thread holds BeginExclusive until release is set, and holding
                    // signals that the lock is taken. Relocate on the main thread must then fail
                    // with the exact busy message and leave src3 alone.
                    var thread = new Thread(() =>
                    {
                        using (NovaRelocator.BeginExclusive())
                        {
                            holding.Set();
                            // Bounded to 10 seconds so the lock cannot stay held indefinitely;
                            // IsBackground keeps this thread from blocking process exit.
                            release.Wait(10000);
                        }
                    }) { IsBackground = true };
                    thread.Start();
                    // Continues after 5 seconds even if the thread never signals.
                    holding.Wait(5000);
                    var rl = NovaRelocator.Relocate(src3, t3, null, CancellationToken.None);
                    ok(!rl.Ok && rl.Message == "另一个搬迁 / 清理正在进行，请等它完成再试。" && !NovaJunction.IsLink(src3),
                        "lock: 有操作进行中时拒绝", rl.Message);
                    // Frees the holder first; Join then waits up to 5 seconds so the thread exits
                    // before the events are disposed.
                    release.Set();
                    thread.Join(5000);
                }

                // ── 子进程：--nova-job 搬迁、搬回、清理 ──
                {
                    var src4 = Path.Combine(baseDir, "JobApp");
                    Directory.CreateDirectory(src4);
                    File.WriteAllText(Path.Combine(src4, "j.txt"), "job");
                    var t4 = NovaRelocator.ResolveFinalTarget(src4, targetRoot);
                    int jobPct = 0;
                    // RunJobProcessAsync takes an operation, a source and a third string: the
                    // target for relocate, empty for restore and "0" for clean. Math.Max keeps the
                    // highest progress seen, and the check asks only for 90 or more.
                    var jr = await NovaRelocator.RunJobProcessAsync("relocate", src4, t4,
                        (p, _) => jobPct = Math.Max(jobPct, p), false);
                    ok(jr.Ok && NovaJunction.IsLink(src4), "job: --nova-job 搬迁", jr.Message);
                    ok(jobPct >= 90, "job: 进度能传回来", jobPct.ToString());
                    var backJr = await NovaRelocator.RunJobProcessAsync("restore", src4, "", null, false);
                    ok(backJr.Ok && Directory.Exists(src4) && !NovaJunction.IsLink(src4), "job: --nova-job 搬回", backJr.Message);

                    // The folder is named cache, and the check looks only at its top-level files
                    // after the clean job.
                    var jobClean = Path.Combine(baseDir, "jobclean", "cache");
                    Directory.CreateDirectory(jobClean);
                    for (int i = 0; i < 3; i++) File.WriteAllText(Path.Combine(jobClean, $"t{i}.tmp"), "t");
                    var cr = await NovaRelocator.RunJobProcessAsync("clean", jobClean, "0", null, false);
                    ok(cr.Ok && Directory.GetFiles(jobClean).Length == 0, "job: --nova-job 清理", cr.Message);
                }
            }

            // 回收站：只读，能查就报个数字
            var (rbBytes, rbItems) = NovaScanner.QueryRecycleBin(sysRoot);
            line($"回收站：{NovaSizer.Format(rbBytes)}，{rbItems} 项");
        }
        catch (Exception ex)
        {
            // An unexpected exception counts as a fail so an aborted run never reports fail=0.
            fail++;
            log.AppendLine("EXCEPTION  " + ex);
        }
        finally
        {
            try
            {
                // 先摘掉 baseDir 下的链接再删，不沿链接递归
                if (Directory.Exists(baseDir))
                {
                    // Only direct children of baseDir are inspected, such as ForeignLink or a
                    // source still left as a junction after a failed restore.
                    foreach (var child in Directory.GetDirectories(baseDir))
                        if (NovaJunction.IsLink(child))
                            try { Directory.Delete(child, false); } catch { }
                    NovaCleaner.DeleteTree(baseDir, out _);
                }
                if (targetRoot != null && Directory.Exists(targetRoot))
                    NovaCleaner.DeleteTree(targetRoot, out _);
                // 顺手把自己可能新建的父目录收掉（只收空的）
                var parent = targetRoot == null ? null : Path.GetDirectoryName(targetRoot);
                // Deleted only when empty, so other relocated folders already under the same
                // parent keep it in place.
                if (parent != null && Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any())
                    try { Directory.Delete(parent, false); } catch { }
                // Reports whether either folder survived, so any leftover shows up in the log.
                log.AppendLine("cleanup: baseDir exists=" + Directory.Exists(baseDir) + " target exists=" + (targetRoot != null && Directory.Exists(targetRoot)));
            }
            catch (Exception ex)
            {
                log.AppendLine("cleanup failed: " + ex.Message);
            }
        }

        // Inserted at position 0 after cleanup so the header comes first and its counts include
        // the exception case.
        log.Insert(0, $"NovaDisk engine self-test {DateTime.Now:yyyy-MM-dd HH:mm:ss}  pass={pass} fail={fail}  elevated={NovaGuard.IsElevated}{Environment.NewLine}");
        // UTF-8 keeps the Chinese labels readable; a write failure is swallowed and leaves no log.
        try { File.WriteAllText(logPath, log.ToString(), Encoding.UTF8); } catch { }
    }

    /// <summary>
    /// Returns the text, or "ERR " plus the message, so a failed read compares unequal to the
    /// expected content instead of throwing.
    /// </summary>
    private static string SafeRead(string path)
    {
        try { return File.ReadAllText(path); } catch (Exception ex) { return "ERR " + ex.Message; }
    }

    /// <summary>
    /// SHA-256 of the whole file as uppercase hex; errors come back as "ERR ..." strings in the
    /// same way as SafeRead.
    /// </summary>
    private static string Hash(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
        }
        catch (Exception ex) { return "ERR " + ex.Message; }
    }

    /// <summary>
    /// 读回自测自己建的用户变量 ZENITH_NOVA_SELFTEST（不展开 %…%），连同它的值类型。
    /// </summary>
    internal static string? ReadEnv(out Microsoft.Win32.RegistryValueKind kind)
    {
        // Kind stays Unknown whenever the value is missing or not a string.
        kind = Microsoft.Win32.RegistryValueKind.Unknown;
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Environment");
        // Opened read-only; a missing key, a missing value or a non-string value all yield null.
        if (k?.GetValue("ZENITH_NOVA_SELFTEST", null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) is not string v)
            return null;
        kind = k.GetValueKind("ZENITH_NOVA_SELFTEST");
        return v;
    }
}
