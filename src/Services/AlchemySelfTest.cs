/*
 * Exercises the AlchemyEngine actions end to end against real files it generates in a fresh temp
 * folder, recording every check as a PASS, FAIL or WARN line. RunAsync builds sample images, a
 * text file and a small folder tree, then for each scenario calls CountAccepted or RunAsync,
 * inspects the returned result (Ok, Created, CreatedDirs, Skipped, Error, ClipboardText) and calls
 * Undo so the next scenario starts from the original files. Checks that depend on system OCR or on
 * the network are logged as warnings instead of failures. The temp folder is removed in a finally
 * block, and the tallies and log are written to logPath.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace VelteRix.Prototype.Services;

/// <summary>炼金盒的批量自检：在临时目录里造真文件，把各个动作走一遍，连撤销一起验。</summary>
internal static class AlchemySelfTest
{
    /// <summary>
    /// An exception anywhere in the scenarios becomes a single FAIL entry and skips the remaining
    /// checks, but cleanup and writing the log still happen.
    /// </summary>
    public static async Task RunAsync(string logPath)
    {
        var log = new StringBuilder();
        int pass = 0, fail = 0, warn = 0;
        void Pass(string m) { pass++; log.AppendLine("PASS " + m); }
        void Fail(string m) { fail++; log.AppendLine("FAIL " + m); }
        void Warn(string m) { warn++; log.AppendLine("WARN " + m); }
        // D is used where the outcome depends only on the generated files; OCR and translation
        // checks call Pass and Warn directly so that an environment problem is not counted as a
        // failure.
        void D(bool ok, string m) { if (ok) Pass(m); else Fail(m); }

        // The first 8 hex characters of a GUID in "N" form keep separate runs from sharing a
        // folder; everything the test makes lives under this root, so one recursive delete cleans
        // it all up.
        string root = Path.Combine(Path.GetTempPath(), "zenith-alchemy-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(root);
        log.AppendLine($"[{DateTime.Now}] 炼金盒自检，临时目录 {root}");
        try
        {
            // These base names matter, because later checks match derived output names such as
            // "big_瘦身.jpg", "logo.jpg" and "photo1 (2).png".
            string photo = Path.Combine(root, "photo1.jpg");
            string alphaPng = Path.Combine(root, "logo.png");
            string big = Path.Combine(root, "big.png");
            string notes = Path.Combine(root, "notes.txt");
            string docs = Path.Combine(root, "docs");

            // 一张「照片」：白底 + 黑字，存成 jpg，好 OCR。
            MakeTextImage(photo, 900, 420, "Hello Zenith 2024", ImageFormat.Jpeg, transparent: false);
            // 一张带透明的图标：存成 png。
            MakeTextImage(alphaPng, 400, 300, "LOGO", ImageFormat.Png, transparent: true);
            // 一张很大的 png（3200×2200）：瘦身最长边 1920。
            MakeGradient(big, 3200, 2200);
            // Written as UTF-8 without a byte order mark, so the file holds only the plain text.
            File.WriteAllText(notes, "Hello world.\nThis is a small test file.\n", new UTF8Encoding(false));
            Directory.CreateDirectory(docs);
            File.WriteAllText(Path.Combine(docs, "a.txt"), "aaa");
            File.WriteAllText(Path.Combine(docs, "b.txt"), "bbb");
            // The empty subfolder lets the zip check confirm that an empty directory is kept as a
            // "docs/empty/" entry.
            Directory.CreateDirectory(Path.Combine(docs, "empty"));

            // ----- 各个动作认哪些文件 -----
            D(AlchemyEngine.CountAccepted("slim", new[] { notes, photo }) == 1, "图片瘦身只认图片");
            // Zip should accept both the file and the folder (2); in the next check translate sees
            // three inputs but rejects the folder, so 2 is expected there too.
            D(AlchemyEngine.CountAccepted("zip", new[] { notes, docs }) == 2, "打包压缩认文件和文件夹");
            D(AlchemyEngine.CountAccepted("translate", new[] { notes, photo, docs }) == 2, "翻译认图片和文本、不认文件夹");
            // OCR is given only a text file, which it should not accept: expected is not Ok, an
            // error message, and nothing created.
            var ignored = await AlchemyEngine.RunAsync("ocr", null, new[] { notes });
            D(!ignored.Ok && ignored.Error != null && ignored.Created.Count == 0, "不认的文件给出提示、不生成东西");

            // ----- 打包压缩：把图片和文件夹打成一个 zip，原文件一个不动 -----
            var zip = await AlchemyEngine.RunAsync("zip", null, new[] { photo, docs });
            // Created can be empty when the run fails; FirstOrDefault with ?. yields null instead
            // of throwing.
            string? zipPath = zip.Created.FirstOrDefault()?.Path;
            D(zip.Ok && zipPath != null && File.Exists(zipPath), $"打包压缩生成 zip：{Path.GetFileName(zipPath ?? "?")}");
            if (zipPath != null && File.Exists(zipPath))
            {
                // The archive is opened in its own block so it is closed again before Undo tries
                // to move the zip away.
                using (var zipFile = System.IO.Compression.ZipFile.OpenRead(zipPath))
                {
                    var entryNames = zipFile.Entries.Select(e => e.FullName).ToList();
                    // Zip entry names use forward slashes and directory entries end in "/", which
                    // is the form expected for "docs/empty/".
                    D(entryNames.Contains("photo1.jpg") && entryNames.Contains("docs/a.txt") && entryNames.Contains("docs/b.txt") && entryNames.Contains("docs/empty/"),
                        "zip 里有文件、子文件夹和空文件夹：" + string.Join(",", entryNames));
                }
                // Undo is expected to change the same result object, so Undone and CanUndo are
                // read from zip after the call.
                D(AlchemyEngine.Undo(zip).Problems.Count == 0 && !File.Exists(zipPath) && zip.Undone && !zip.CanUndo,
                    "撤销打包：zip 进回收站");
            }
            // Runs even when no zip was produced, so the originals are checked in every case.
            D(File.Exists(photo) && Directory.Exists(docs), "打包不动原文件");

            // ----- 瘦身：大图缩小、透明图保持 PNG -----
            var slim = await AlchemyEngine.RunAsync("slim", "1920", new[] { big, alphaPng });
            // "1920" is the longest-edge target; big is 3200×2200, so scaling by 0.6 should give
            // 1920×1320, though only the longest side is asserted.
            var slimPaths = slim.Created.Select(c => c.Path).ToList();
            D(slim.Ok && slimPaths.Any(p => p.EndsWith("big_瘦身.jpg", StringComparison.Ordinal)), "大 PNG 瘦身成 JPG");
            string? slimmedBig = slimPaths.FirstOrDefault(p => p.EndsWith("big_瘦身.jpg", StringComparison.Ordinal));
            if (slimmedBig != null)
            {
                using var img = Image.FromFile(slimmedBig);
                D(Math.Max(img.Width, img.Height) == 1920, $"瘦身后最长边 1920（实际 {img.Width}×{img.Height}）");
                // The resized JPG should take fewer bytes than the lossless PNG source.
                D(new FileInfo(slimmedBig).Length < new FileInfo(big).Length, "瘦身后变小了");
            }
            // The transparent logo passes either by producing a PNG or by appearing in Skipped
            // with an entry that starts with its file name.
            D(slimPaths.Any(p => p.EndsWith("logo_瘦身.png", StringComparison.Ordinal)) ||
              slim.Skipped.Any(s => s.StartsWith("logo.png", StringComparison.Ordinal)),
              "透明 PNG 瘦身保留 PNG（或太小跳过）");
            var undo = AlchemyEngine.Undo(slim);
            // Each path the slim run created must be gone after Undo.
            D(undo.Problems.Count == 0 && slimPaths.All(p => !File.Exists(p)), "撤销瘦身");

            // ----- 转换格式 -----
            var toJpg = await AlchemyEngine.RunAsync("convert", "jpg", new[] { alphaPng, photo });
            // The photo is already a JPG, so exactly one output (from the logo) and one skipped
            // entry are expected.
            D(toJpg.Ok && toJpg.Created.Count == 1 && toJpg.Created[0].Path.EndsWith("logo.jpg", StringComparison.Ordinal) && toJpg.Skipped.Count == 1,
                "PNG 转 JPG；本来就是 JPG 的跳过");
            // The Undo result is ignored here; the call only restores the folder for the next
            // scenario.
            AlchemyEngine.Undo(toJpg);

            var toPng = await AlchemyEngine.RunAsync("convert", "png", new[] { photo });
            D(toPng.Ok && toPng.Created.Count == 1 && File.Exists(toPng.Created[0].Path), "JPG 转 PNG");
            AlchemyEngine.Undo(toPng);

            // ----- 图片合成 PDF：两张图合成一份两页 PDF -----
            var toPdf = await AlchemyEngine.RunAsync("convert", "pdf", new[] { photo, alphaPng });
            // pdfPath is still needed by the pdfimg and bad-PDF scenarios below; its own Undo
            // happens only after them.
            string? pdfPath = toPdf.Created.FirstOrDefault()?.Path;
            if (toPdf.Ok && pdfPath != null && File.Exists(pdfPath))
            {
                var pdfBytes = File.ReadAllBytes(pdfPath);
                // Reading 8 bytes from a shorter file would throw, and the outer catch would
                // record that as a failure.
                string pdfHead = Encoding.ASCII.GetString(pdfBytes, 0, 8);
                string pdfText = Encoding.ASCII.GetString(pdfBytes);
                // "/Count 2" is the page count of the PDF page tree, so this confirms two pages.
                D(pdfHead.StartsWith("%PDF-1.4", StringComparison.Ordinal)
                  && pdfText.TrimEnd().EndsWith("%%EOF", StringComparison.Ordinal)
                  && pdfText.Contains("/Count 2"),
                  $"两张图合成 2 页 PDF（{pdfBytes.Length / 1024} KB）");
                // 交叉引用表的偏移手算：开头得是「n 0 obj」才算对
                D(XrefLooksRight(pdfBytes), "PDF 交叉引用表的偏移都对得上");
            }
            else Fail("合成 PDF：" + toPdf.Error);

            // ----- PDF 转图片：和图片合成互为镜像 -----
            if (pdfPath != null && File.Exists(pdfPath))
            {
                D(AlchemyEngine.CountAccepted("pdfimg", new[] { pdfPath, photo }) == 1, "PDF 转图片只认 PDF");
                // The optional third argument is the target format: converting to jpg takes the
                // PDF, but combining into pdf must not take a PDF.
                D(AlchemyEngine.CountAccepted("convert", new[] { pdfPath }, "jpg") == 1
                    && AlchemyEngine.CountAccepted("convert", new[] { pdfPath }, "pdf") == 0, "转 JPG 收 PDF；合成 PDF 不收 PDF");

                // With more than one page, the images are expected in a new folder that is listed
                // in CreatedDirs, with both PNGs directly inside it.
                var toImgs = await AlchemyEngine.RunAsync("pdfimg", "png", new[] { pdfPath });
                string? outDir = toImgs.CreatedDirs.FirstOrDefault();
                D(toImgs.Ok && toImgs.Created.Count == 2
                    && outDir != null && Directory.Exists(outDir)
                    && toImgs.Created.All(c => c.Path.EndsWith(".png", StringComparison.Ordinal)
                                               && Path.GetDirectoryName(c.Path) == outDir),
                  "2 页 PDF 转成 2 张 PNG，放进新文件夹「" + Path.GetFileName(outDir ?? "?") + "」：" + toImgs.Summary);
                if (toImgs.Created.Count > 0)
                {
                    using var p1 = Image.FromFile(toImgs.Created[0].Path);
                    int longest = Math.Max(p1.Width, p1.Height);
                    // Assumes A4 pages: 297 mm is about 11.69 in, and at 200 dpi that is about
                    // 2339 px, so a window of 2250–2450 allows for rounding.
                    D(longest > 2250 && longest < 2450, $"200 dpi 渲染 A4（最长边 {p1.Width}×{p1.Height}）");
                    // Page numbers are expected as a two-digit suffix, so the first page ends in
                    // "_01".
                    D(Path.GetFileName(toImgs.Created[0].Path).EndsWith("_01.png", StringComparison.Ordinal),
                        "按页码命名：" + Path.GetFileName(toImgs.Created[0].Path));
                }
                var undoImgs = AlchemyEngine.Undo(toImgs);
                // Undo should recycle the output folder itself, so outDir must appear in
                // RecycledPaths and no longer exist.
                D(undoImgs.Problems.Count == 0 && toImgs.Undone && outDir != null && !Directory.Exists(outDir)
                  && undoImgs.RecycledPaths.Contains(outDir),
                  "撤销：图进回收站，空文件夹删掉");

                // 混选：图片照旧转，PDF 也每页一张
                var mixed = await AlchemyEngine.RunAsync("convert", "jpg", new[] { pdfPath, alphaPng });
                // Two PDF pages plus the converted logo make 3 JPGs, and only the PDF pages get a
                // folder.
                D(mixed.Ok && mixed.Created.Count(c => c.Path.EndsWith(".jpg", StringComparison.Ordinal)) == 3
                  && mixed.CreatedDirs.Count == 1,
                  "转 JPG 里混一个 PDF：图片照转，PDF 每页一张：" + mixed.Summary);
                AlchemyEngine.Undo(mixed);
                // Undo is expected to clear the result's CreatedDirs list in place.
                D(mixed.CreatedDirs.Count == 0, "撤销后文件夹也没了");
            }

            // 一页的 PDF：直接在旁边出一张图，不多一层文件夹
            var onePage = await AlchemyEngine.RunAsync("convert", "pdf", new[] { photo });
            string? onePagePdf = onePage.Created.FirstOrDefault()?.Path;
            if (onePagePdf != null)
            {
                var oneOut = await AlchemyEngine.RunAsync("pdfimg", "jpg", new[] { onePagePdf });
                // With a single page there is no extra folder, and the image is written into root
                // next to the PDF.
                D(oneOut.Ok && oneOut.Created.Count == 1 && oneOut.CreatedDirs.Count == 0
                  && Path.GetDirectoryName(oneOut.Created[0].Path) == root
                  && oneOut.Created[0].Path.EndsWith(".jpg", StringComparison.Ordinal),
                  "一页的 PDF：直接在旁边出一张图（" + Path.GetFileName(oneOut.Created.FirstOrDefault()?.Path ?? "?") + "）");
                // The derived image is undone before the PDF it came from.
                AlchemyEngine.Undo(oneOut);
                AlchemyEngine.Undo(onePage);
            }

            // 坏 PDF：提示打不开，不留空文件夹
            string badPdf = Path.Combine(root, "坏的.pdf");
            File.WriteAllText(badPdf, "this is not a pdf");
            var badPdfRun = await AlchemyEngine.RunAsync("pdfimg", "png", new[] { badPdf });
            // A text file with a .pdf name must fail with an error containing "打不开", and the run
            // must not leave a half-made output folder.
            D(!badPdfRun.Ok && badPdfRun.Created.Count == 0 && badPdfRun.CreatedDirs.Count == 0
              && (badPdfRun.Error ?? "").Contains("打不开", StringComparison.Ordinal),
              "坏 PDF：提示打不开，不留东西：" + badPdfRun.Error);

            // 撤销合成的 PDF
            AlchemyEngine.Undo(toPdf);

            // ----- 提取文字 -----
            var ocr = await AlchemyEngine.RunAsync("ocr", null, new[] { photo });
            // Recognition depends on the system OCR and its installed languages, so a miss is only
            // a warning.
            if (ocr.Ok && ocr.ClipboardText != null && ocr.ClipboardText.Contains("Hello", StringComparison.OrdinalIgnoreCase))
                Pass("提取文字认出 Hello：" + ocr.ClipboardText.Replace("\n", " ").Trim());
            else Warn("提取文字没认出预期内容（系统 OCR 语言包？）：" + (ocr.Error ?? ocr.ClipboardText ?? ""));
            AlchemyEngine.Undo(ocr);

            // ----- 提取文字：PDF（扫描件）-----
            // 用两张图造一个两页的 PDF，喂给 OCR：
            // 两页都得认出来，并且每页之间有「第 N 页」的分隔。
            var scan = await AlchemyEngine.RunAsync("convert", "pdf", new[] { photo, alphaPng });
            string? scanPdf = scan.Created.FirstOrDefault()?.Path;
            if (scanPdf != null)
            {
                // OCR should accept the PDF but not the text file (1), while translate should take
                // the PDF, the text file and the image (3).
                D(AlchemyEngine.CountAccepted("ocr", new[] { scanPdf, notes }) == 1
                  && AlchemyEngine.CountAccepted("translate", new[] { scanPdf, notes, photo }) == 3,
                    "提取文字收 PDF；翻译收图片、文本和 PDF");

                var scanOcr = await AlchemyEngine.RunAsync("ocr", null, new[] { scanPdf });
                string scanText = scanOcr.ClipboardText ?? "";
                // Pages are expected to be separated by "第 N 页" markers, so both markers and the
                // recognized word must be present.
                if (scanOcr.Ok && scanText.Contains("第 1 页", StringComparison.Ordinal)
                    && scanText.Contains("第 2 页", StringComparison.Ordinal)
                    && scanText.Contains("Hello", StringComparison.OrdinalIgnoreCase))
                    Pass("PDF 提取文字：两页都认了、按页码标好：" + scanText.Replace("\r", "").Replace("\n", " ").Trim());
                else Warn("PDF 提取文字没认出预期内容：" + (scanOcr.Error ?? scanText));
                // 写成 txt、照原名命名
                D(scanOcr.Created.Count == 1 && scanOcr.Created[0].Path.EndsWith("_文字.txt", StringComparison.Ordinal),
                    "PDF 的文字存成一个 txt");
                AlchemyEngine.Undo(scanOcr);

                var scanTr = await AlchemyEngine.RunAsync("translate", "zh-Hans", new[] { scanPdf });
                // Passes only if the translated file still has the second page marker; the online
                // service can fail, so a failure is a warning.
                if (scanTr.Ok && scanTr.Created.Count == 1 && File.ReadAllText(scanTr.Created[0].Path).Contains("第 2 页", StringComparison.Ordinal))
                    Pass("PDF 翻译：" + File.ReadAllText(scanTr.Created[0].Path).Replace("\r", "").Replace("\n", " ").Trim());
                else Warn("PDF 翻译没成功（需要联网）：" + scanTr.Error);
                AlchemyEngine.Undo(scanTr);
                // The translation and the scan PDF it was based on are undone in that order.
                AlchemyEngine.Undo(scan);
            }
            else Fail("造测试用 PDF 失败：" + scan.Error);

            // ----- 翻译文本（联网）-----
            var tr = await AlchemyEngine.RunAsync("translate", "zh-Hans", new[] { notes });
            if (tr.Ok && tr.Created.Count == 1 && File.Exists(tr.Created[0].Path))
                Pass("翻译文本：" + File.ReadAllText(tr.Created[0].Path).Replace("\r\n", " ").Trim());
            else Warn("翻译没成功（需要联网）：" + tr.Error);
            AlchemyEngine.Undo(tr);

            // ----- 按日期改名 -----
            string renameMe = Path.Combine(root, "旅行.txt");
            File.WriteAllText(renameMe, "x");
            // The rename prefix is expected to come from the last-write time, formatted as
            // year-month-day with dashes before the original name.
            File.SetLastWriteTime(renameMe, new DateTime(2023, 5, 3, 14, 22, 5));
            var rename = await AlchemyEngine.RunAsync("rename", "prefix", new[] { renameMe });
            string expected = Path.Combine(root, "2023-05-03_旅行.txt");
            D(rename.Ok && File.Exists(expected) && !File.Exists(renameMe), "按日期改名：旅行.txt → 2023-05-03_旅行.txt");
            // 再跑一次（已经有日期了）：不应该叠成 2023-05-03_2023-05-03_旅行.txt
            var again = await AlchemyEngine.RunAsync("rename", "prefix", new[] { expected });
            // A name that already has the date prefix must be skipped, not prefixed a second time,
            // and the run reports not Ok.
            D(!again.Ok && again.Skipped.Count == 1, "已经带日期的不再加");
            D(AlchemyEngine.Undo(rename).Problems.Count == 0 && File.Exists(renameMe) && !File.Exists(expected), "撤销改名：改回原名");

            // ----- 收进新文件夹 -----
            string f1 = Path.Combine(root, "收据1.txt"), f2 = Path.Combine(root, "收据2.txt");
            File.WriteAllText(f1, "1"); File.WriteAllText(f2, "2");
            var newBox = await AlchemyEngine.RunAsync("folder", "发票", new[] { f1, f2 });
            string boxDir = Path.Combine(root, "发票");
            // "folder" takes the new folder name as its argument and moves the files into it under
            // root.
            D(newBox.Ok && Directory.Exists(boxDir) && File.Exists(Path.Combine(boxDir, "收据1.txt")) && !File.Exists(f1), "收进新文件夹「发票」");
            // Undo must move both files back and remove the folder once it is empty.
            D(AlchemyEngine.Undo(newBox).Problems.Count == 0 && File.Exists(f1) && File.Exists(f2) && !Directory.Exists(boxDir),
              "撤销：搬回原处、删掉空文件夹");

            // ----- 用户在那之后改过的文件，撤销的时候不动它 -----
            var changes = await AlchemyEngine.RunAsync("convert", "png", new[] { photo });
            string producedLater = changes.Created[0].Path;
            // Changing the output after it was produced makes Undo see it as edited, so it should
            // leave it alone and report exactly one problem.
            File.AppendAllText(producedLater, "用户改过");
            var undoLater = AlchemyEngine.Undo(changes);
            D(File.Exists(producedLater) && undoLater.Problems.Count == 1 && undoLater.RecycledPaths.Count == 0,
                "生成后被用户改过的文件，撤销时不动它");
            // Undo left the edited file in place, so it is deleted here by hand.
            File.Delete(producedLater);

            // ----- 改名：原名被新文件占了，撤销跳过；腾出来再撤一次就成 -----
            string lockedName = Path.Combine(root, "锁住.txt");
            File.WriteAllText(lockedName, "x");
            File.SetLastWriteTime(lockedName, new DateTime(2022, 1, 2));
            var rn = await AlchemyEngine.RunAsync("rename", "prefix", new[] { lockedName });
            // Recreating a file at the original name blocks the rename undo; it must not overwrite
            // that file and must keep CanUndo true.
            File.WriteAllText(lockedName, "新文件占了原名字");
            var undoRn = AlchemyEngine.Undo(rn);
            D(undoRn.Problems.Count == 1 && rn.CanUndo && File.ReadAllText(lockedName) == "新文件占了原名字",
                "原名被新文件占了：不覆盖，记录保留可再撤销");
            File.Delete(lockedName);
            // The same result object is undone a second time; once the name is free, the undo
            // succeeds and clears CanUndo.
            D(AlchemyEngine.Undo(rn).Problems.Count == 0 && !rn.CanUndo && File.Exists(lockedName),
                "腾出名字后再撤销一次就成功");

            // ----- 坏文件：跳过、不中断 -----
            string broken = Path.Combine(root, "坏图.png");
            // Five arbitrary bytes are not a valid image; only this file should be skipped, and
            // the logo should still convert.
            File.WriteAllBytes(broken, new byte[] { 1, 2, 3, 4, 5 });
            var mixedRun = await AlchemyEngine.RunAsync("convert", "jpg", new[] { broken, alphaPng });
            D(mixedRun.Ok && mixedRun.Created.Count == 1 && mixedRun.Skipped.Any(s => s.StartsWith("坏图.png", StringComparison.Ordinal)),
                "一张坏图只跳过它自己，别的照样转好");
            AlchemyEngine.Undo(mixedRun);

            // ----- Windows 自带解码器这条路能解图 -----
            using (var winrtBmp = AlchemyEngine.LoadWithWinRtForTest(photo))
                D(winrtBmp != null && winrtBmp.Width == 900 && winrtBmp.Height == 420,
                    "系统解码器读图（webp / heic 走这条路）");

            // ----- 几处不处理：整个盘 / Windows 目录 -----
            D(AlchemyEngine.CountAccepted("zip", new[] { Path.GetPathRoot(root)! }) == 0, "整个磁盘不处理");
            // A non-null reason string means the engine refuses to rename or move the file in
            // place.
            D(AlchemyEngine.WhyNotTouchInPlace(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "notepad.exe"), false) != null,
                "Windows 目录里的文件不改名不挪");

            // ----- 同名冲突：转换不覆盖、加序号 -----
            string dup = Path.Combine(root, "photo1.png");
            // A placeholder with the expected output name forces a " (2)" suffix, and its content
            // must stay unchanged.
            File.WriteAllText(dup, "占位");
            var conv = await AlchemyEngine.RunAsync("convert", "png", new[] { photo });
            D(conv.Ok && conv.Created[0].Path.EndsWith("photo1 (2).png", StringComparison.Ordinal) && File.ReadAllText(dup) == "占位",
                "同名时另起名字 (2)，不覆盖");
            AlchemyEngine.Undo(conv);
        }
        catch (Exception ex)
        {
            // ex.ToString() adds the exception type and stack trace to the log line.
            Fail("自检异常：" + ex);
        }
        finally
        {
            // Any error during the recursive delete, for example from a file still held open, is
            // ignored and leaves the folder behind.
            try { Directory.Delete(root, true); } catch { }
        }
        log.AppendLine($"结果：{pass} 通过，{fail} 失败，{warn} 提醒");
        // The log is written with a UTF-8 byte order mark; a write failure is silently ignored.
        try { File.WriteAllText(logPath, log.ToString(), new UTF8Encoding(true)); } catch { }
    }

    /// <summary>PDF（纯 ASCII 的这份）的交叉引用表对不对：按 startxref 找到表、按表里记的偏移去原文件里一个一个对 n 0 obj。</summary>
    private static bool XrefLooksRight(byte[] pdf)
    {
        try
        {
            // Latin1 maps each byte to exactly one char, so string indexes equal the byte offsets
            // stored in the xref table.
            string text = Encoding.Latin1.GetString(pdf);
            int sx = text.LastIndexOf("startxref", StringComparison.Ordinal);
            // Skips the 9-character "startxref" keyword and its line break, and reads the next
            // non-empty line as the byte offset of the xref table.
            long xrefAt = long.Parse(text[(sx + 10)..].Split('\n', StringSplitOptions.RemoveEmptyEntries)[0].Trim());
            string[] lines = text[(int)xrefAt..].Split('\n');
            if (!lines[0].StartsWith("xref", StringComparison.Ordinal)) return false;
            // The subsection header reads "0 N"; N counts the entries including object 0.
            int count = int.Parse(lines[1].Split(' ')[1]);
            // Starts at 1 because entry 0 is the head of the free list and points to no object.
            for (int i = 1; i < count; i++)
            {
                // Each entry begins with a zero-padded 10-digit offset, so "0000000015 00000 n"
                // gives 15.
                long off = long.Parse(lines[2 + i][..10]);
                // Assumes objects are numbered 1 to N−1 in table order, all with generation 0.
                if (!text.AsSpan((int)off).StartsWith($"{i} 0 obj", StringComparison.Ordinal)) return false;
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Font height is a sixth of the image height in pixels: 70 px for the 420-high photo, 50 px
    /// for the 300-high logo.
    /// </summary>
    private static void MakeTextImage(string path, int w, int h, string text, ImageFormat format, bool transparent)
    {
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            // A transparent clear leaves the background at alpha zero, so the PNG logo keeps real
            // transparency.
            g.Clear(transparent ? Color.Transparent : Color.White);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            using var font = new Font("Arial", h / 6f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(transparent ? Color.FromArgb(220, 40, 90, 200) : Color.Black);
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(text, font, brush, new RectangleF(0, 0, w, h), sf);
        }
        // Formats are compared by Guid, since a different ImageFormat instance for JPEG would not
        // be equal as a reference.
        if (format.Guid == ImageFormat.Jpeg.Guid)
        {
            // JPEG 没有透明通道：垫白底再存
            using var flat = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            // Drawing the ARGB bitmap onto white fills any transparent pixels with white before
            // the JPEG encoder drops alpha.
            using (var g = Graphics.FromImage(flat)) { g.Clear(Color.White); g.DrawImage(bmp, 0, 0); }
            flat.Save(path, ImageFormat.Jpeg);
        }
        else bmp.Save(path, format);
    }

    private static void MakeGradient(string path, int w, int h)
    {
        // 24 bpp with no alpha channel, so nothing in this image needs transparency, and the slim
        // check expects it to come out as a JPG.
        using var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bmp))
        {
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, 0, w, h), Color.FromArgb(40, 90, 160), Color.FromArgb(240, 170, 90), 35f);
            g.FillRectangle(brush, 0, 0, w, h);
            // 一点细节，让压缩有活儿干
            var rnd = new Random(7);
            for (int i = 0; i < 400; i++)
            {
                // Random.Next's upper bound is exclusive, so pen widths range from 1 to 5.
                using var pen = new Pen(Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256)), rnd.Next(1, 6));
                g.DrawLine(pen, rnd.Next(w), rnd.Next(h), rnd.Next(w), rnd.Next(h));
            }
        }
        // Saved as lossless PNG, which makes the source large next to the resized JPG in the size
        // check.
        bmp.Save(path, ImageFormat.Png);
    }
}
