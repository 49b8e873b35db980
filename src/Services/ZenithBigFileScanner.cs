/*
 * Finds large files on a drive, labels each one by extension, marks files with identical content,
 * and deletes chosen files either through the shell recycle bin or permanently.
 * ScanDriveBigFilesAsync builds a list of starting folders and picks up large files at the drive
 * root. It then walks each folder in parallel with ScanDirectoryTree, which passes every file at
 * or above the threshold to AddFileItem; AddFileItem formats the sizes, takes the category from
 * ClassifyFile and adds the item to a shared ConcurrentBag. After the walk, files of equal size
 * are hashed with SHA-256 and matching groups are relabelled as duplicates. The two delete methods
 * do not depend on the scan and report the outcome as a flag plus message instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace VelteRix.Prototype.Services
{
    public static class ZenithBigFileScanner
    {
        /// <summary>
        /// ClassifyFile checks these sets in the order video, archive, installer, virtual, so that
        /// order decides the category; AddFileItem already lowercases the extension before the
        /// lookup.
        /// </summary>
        private static readonly HashSet<string> VideoExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".mkv", ".avi", ".mov", ".flv", ".wmv", ".rmvb", ".m4v", ".ts", ".webm"
        };

        private static readonly HashSet<string> ArchiveExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".iso", ".img", ".cab"
        };

        private static readonly HashSet<string> InstallerExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".msi", ".pkg", ".dmg", ".appx", ".msix", ".apk"
        };

        private static readonly HashSet<string> VirtualExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".vhdx", ".vhd", ".vmdk", ".vdi", ".qcow2", ".bin", ".dat", ".dmp", ".sqlite", ".db"
        };

        /// <summary>
        /// Runs the whole scan on a thread-pool thread and returns the items sorted largest first.
        /// The default threshold 52,428,800 is 50 × 1,048,576 bytes, i.e. 50 MB. driveLetter is a
        /// bare letter such as "D", which becomes the root "D:\"; a missing root gives an empty
        /// list.
        /// </summary>
        public static async Task<List<BigFileItem>> ScanDriveBigFilesAsync(string driveLetter, long minSizeBytes = 52_428_800L)
        {
            return await Task.Run(() =>
            {
                // A concurrent bag because up to four Parallel.ForEach workers add to it at the
                // same time.
                var found = new ConcurrentBag<BigFileItem>();
                string root = driveLetter + ":\\";
                if (!Directory.Exists(root)) return new List<BigFileItem>();

                var directoriesToScan = new List<string>();

                // 针对 C 盘只扫描用户目录与公共程序数据目录
                if (driveLetter.Equals("C", StringComparison.OrdinalIgnoreCase))
                {
                    // On drive C only the user profile and the machine-wide application data
                    // folder are walked, not the whole drive; each is added only if it exists.
                    string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    if (Directory.Exists(userProfile)) directoriesToScan.Add(userProfile);
                    
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    if (Directory.Exists(appData)) directoriesToScan.Add(appData);
                }
                else
                {
                    try
                    {
                        // On other drives each top-level folder that passes IsScannableDirectory
                        // becomes its own parallel work item; if listing the root fails the list
                        // stays empty, but root files are still checked below.
                        var subDirs = Directory.EnumerateDirectories(root).Where(d => IsScannableDirectory(d));
                        directoriesToScan.AddRange(subDirs);
                    }
                    catch { }
                }

                // 扫描盘符根部散落的文件
                try
                {
                    // Files lying directly in the root are read here because ScanDirectoryTree
                    // only starts inside the chosen folders; system-flagged files are skipped.
                    var rootFiles = new DirectoryInfo(root).GetFiles()
                        .Where(f => !f.Attributes.HasFlag(FileAttributes.System) && f.Length >= minSizeBytes);
                    foreach (var file in rootFiles)
                    {
                        AddFileItem(found, file);
                    }
                }
                catch { }

                // At most four top-level trees are walked at once, and an exception in one tree is
                // swallowed so the others still finish.
                Parallel.ForEach(directoriesToScan, new ParallelOptions { MaxDegreeOfParallelism = 4 }, dirPath =>
                {
                    try
                    {
                        ScanDirectoryTree(dirPath, minSizeBytes, found);
                    }
                    catch { }
                });

                // Sorting happens before the duplicate pass; that pass changes items in place, so
                // the list and its order stay as sorted here.
                var result = found
                    .OrderByDescending(f => f.SizeBytes)
                    .ToList();

                // 完全相同文件副本检测 (SHA256)
                var groupsLarge = result.GroupBy(f => f.SizeBytes).Where(g => g.Count() > 1);
                // Only sizes shared by two or more files are hashed, since files of different
                // lengths cannot be identical; e.g. three files of exactly 734,003,200 bytes are
                // each read and hashed, while a lone 2 GB file is never opened.
                foreach (var group in groupsLarge)
                {
                    // Buckets the items of one size by the hex SHA-256 digest of their content; a
                    // file that cannot be opened or read is left out and keeps its first category.
                    var hashMap = new Dictionary<string, List<BigFileItem>>(StringComparer.Ordinal);
                    foreach (var item in group)
                    {
                        try
                        {
                            using var stream = File.OpenRead(item.Path);
                            string hash = Convert.ToHexString(SHA256.HashData(stream));
                            if (!hashMap.TryGetValue(hash, out var list))
                            {
                                list = new List<BigFileItem>();
                                hashMap[hash] = list;
                            }
                            list.Add(item);
                        }
                        catch { }
                    }

                    // Every member of a matching bucket, the first one included, is relabelled.
                    // The group key joins the size with the Id of the bucket's first item, so e.g.
                    // two 104,857,600-byte copies share DUP_104857600_<first Id>, and two distinct
                    // same-size sets get different keys.
                    foreach (var dupGroup in hashMap.Values.Where(items => items.Count > 1))
                    {
                        foreach (var item in dupGroup)
                        {
                            item.IsDuplicate = true;
                            item.DuplicateGroup = $"DUP_{item.SizeBytes}_{dupGroup[0].Id}";
                            item.Category = "DUPLICATE";
                            item.CategoryName = "内容相同的副本";
                            item.CategoryColor = Color.FromArgb(245, 158, 11);
                            item.Icon = "📑";
                        }
                    }
                }

                return result;
            });
        }

        /// <summary>
        /// Walks one tree synchronously without the drive setup, sorting or duplicate pass, so
        /// items come back in no set order.
        /// </summary>
        public static List<BigFileItem> ScanDirectoryForTest(string path, long minSizeBytes)
        {
            var found = new ConcurrentBag<BigFileItem>();
            ScanDirectoryTree(path, minSizeBytes, found);
            return found.ToList();
        }

        /// <summary>
        /// Rejects reparse points, which keeps the walk out of links and junctions, as well as
        /// system-flagged folders, names starting with '$' and the volume information folder; any
        /// error reading attributes also counts as not scannable.
        /// </summary>
        private static bool IsScannableDirectory(string path)
        {
            try
            {
                var dir = new DirectoryInfo(path);
                var attrs = dir.Attributes;
                return !attrs.HasFlag(FileAttributes.ReparsePoint) &&
                       !attrs.HasFlag(FileAttributes.System) &&
                       !dir.Name.StartsWith('$') &&
                       !dir.Name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Depth-first walk with an explicit stack instead of recursion, so deep trees cannot
        /// overflow the call stack. Files and subfolders are listed in separate try blocks, so an
        /// access error on one still lets the other proceed.
        /// </summary>
        private static void ScanDirectoryTree(string path, long minSizeBytes, ConcurrentBag<BigFileItem> found)
        {
            var stack = new Stack<string>();
            stack.Push(path);

            while (stack.Count > 0)
            {
                var current = stack.Pop();
                // This covers the starting path; subfolders were already checked before being
                // pushed and are checked again here.
                if (!IsScannableDirectory(current)) continue;

                try
                {
                    foreach (string file in Directory.EnumerateFiles(current))
                    {
                        try
                        {
                            var info = new FileInfo(file);
                            // Linked files are skipped so their targets are not listed under a
                            // second path.
                            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                            if (info.Length >= minSizeBytes)
                            {
                                AddFileItem(found, info);
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                try
                {
                    foreach (string sub in Directory.EnumerateDirectories(current))
                    {
                        if (IsScannableDirectory(sub))
                        {
                            stack.Push(sub);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds one item and adds it to the shared bag; a failure reading any file property drops
        /// only this file.
        /// </summary>
        private static void AddFileItem(ConcurrentBag<BigFileItem> found, FileInfo file)
        {
            try
            {
                string ext = file.Extension.ToLowerInvariant();
                var (cat, catName, icon, color) = ClassifyFile(ext, file.Length);

                // Sizes use binary units, 1,048,576 bytes per MB and 1,073,741,824 per GB, and the
                // GB form is shown from 1.0 GB up. E.g. 1,610,612,736 bytes gives gb 1.5 and "1.5
                // GB", while 524,288,000 bytes gives gb 0.49, mb 500.0 and "500 MB".
                double mb = Math.Round(file.Length / 1_048_576.0, 1);
                double gb = Math.Round(file.Length / 1_073_741_824.0, 2);
                string formatted = gb >= 1.0 ? $"{gb:0.0} GB" : $"{mb:0} MB";

                found.Add(new BigFileItem
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = file.Name,
                    Path = file.FullName,
                    Extension = ext,
                    SizeBytes = file.Length,
                    SizeMB = mb,
                    SizeGB = gb,
                    SizeFormatted = formatted,
                    LastModified = file.LastWriteTime,
                    Category = cat,
                    CategoryName = catName,
                    Icon = icon,
                    CategoryColor = color
                });
            }
            catch { }
        }

        /// <summary>
        /// The category is chosen from the extension by checking the sets in order; anything
        /// unmatched, including a file with no extension, falls into OTHER.
        /// </summary>
        private static (string Category, string Name, string Icon, Color Color) ClassifyFile(string ext, long bytes)
        {
            if (VideoExts.Contains(ext)) return ("VIDEO", "超大高清影视视频", "🎬", Color.FromArgb(168, 85, 247));
            if (ArchiveExts.Contains(ext)) return ("ARCHIVE", "压缩包/光盘镜像", "📦", Color.FromArgb(14, 165, 233));
            if (InstallerExts.Contains(ext)) return ("INSTALLER", "应用安装包与程序", "💿", Color.FromArgb(245, 158, 11));
            if (VirtualExts.Contains(ext)) return ("VIRTUAL", "虚拟磁盘/数据库/镜像", "🖴", Color.FromArgb(239, 68, 68));

            return ("OTHER", "高体量散落文件", "📄", Color.FromArgb(0, 225, 255));
        }

        /// <summary>
        /// Shell file operation used by SendToRecycleBin; the struct below has to match the native
        /// layout field for field, in this order.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT FileOp);

        /// <summary>
        /// Delete operation code plus flags for undo (the recycle bin), no confirmation prompt and
        /// no progress window.
        /// </summary>
        private const uint FO_DELETE = 3;
        private const ushort FOF_ALLOWUNDO = 0x0040;
        private const ushort FOF_NOCONFIRMATION = 0x0010;
        private const ushort FOF_SILENT = 0x0004;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pFrom;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpszProgressTitle;
        }

        /// <summary>
        /// Sends one file to the recycle bin through the shell. pFrom is a path list that must end
        /// with two null characters, hence the appended "\0\0". A missing file fails before the
        /// native call, and a non-zero return is reported with its code.
        /// </summary>
        public static (bool Success, string Message) SendToRecycleBin(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return (false, "文件不存在");

                var op = new SHFILEOPSTRUCT
                {
                    wFunc = FO_DELETE,
                    fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT),
                    pFrom = filePath + "\0\0"
                };

                int result = SHFileOperation(ref op);
                return (result == 0, result == 0 ? "" : $"SHFileOperation 返回错误码: {result}");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Deletes without the recycle bin. Attributes are reset to Normal first so that a
        /// read-only file can still be removed; any exception becomes a false result carrying its
        /// message.
        /// </summary>
        public static (bool Success, string Message) PermanentDelete(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return (false, "文件不存在");
                File.SetAttributes(filePath, FileAttributes.Normal);
                File.Delete(filePath);
                return (true, "");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }
}
