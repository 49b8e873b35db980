/*
 * Moves one file into a target directory by copying it to a uniquely named staging file beside the
 * destination, then checking that the staging file matches the source in length and SHA-256 hash.
 * It also confirms that the source did not change during the copy, and only then renames the
 * staging file into place and deletes the source. Every outcome, including exceptions, comes back
 * as a tuple of success flag, message and destination. The finally block removes any staging file
 * that was not renamed.
 */
using System.Security.Cryptography;

namespace VelteRix.Prototype.Services;

public static class NovaDiskFileMover
{
    public static async Task<(bool OK, string Message, string Destination)> MoveAsync(string source, string targetDirectory)
    {
        string staging = "";
        try
        {
            source = Path.GetFullPath(source);
            targetDirectory = Path.GetFullPath(targetDirectory);
            if (!File.Exists(source)) return (false, "源文件不存在。", "");
            // A reparse-point source is rejected before any directory or file is created.
            if (new FileInfo(source).Attributes.HasFlag(FileAttributes.ReparsePoint))
                return (false, "源文件是链接，请在资源管理器中检查实际位置。", "");
            if (!Directory.Exists(targetDirectory)) Directory.CreateDirectory(targetDirectory);
            var destination = Path.Combine(targetDirectory, Path.GetFileName(source));
            // The comparison ignores case, so moving C:\A\x.txt into C:\a is caught as the same
            // path.
            if (Path.GetFullPath(destination).Equals(source, StringComparison.OrdinalIgnoreCase))
                return (false, "源文件和目标文件是同一路径。", destination);
            if (File.Exists(destination) || Directory.Exists(destination))
                return (false, "目标目录已有同名文件，请先选择其他目录或处理重名文件。", destination);

            var sourceInfo = new FileInfo(source);
            var root = Path.GetPathRoot(destination)!;
            // UNC roots leave drive null, which skips the readiness and free-space check.
            DriveInfo? drive = root.StartsWith(@"\\") ? null : new DriveInfo(root);
            if (drive != null && (!drive.IsReady || drive.AvailableFreeSpace < sourceInfo.Length))
                return (false, "目标盘未就绪或剩余空间不足。", destination);

            // The GUID makes the staging name unique per call, and FileMode.CreateNew throws
            // rather than overwrite an existing file.
            staging = destination + ".novadisk-" + Guid.NewGuid().ToString("N") + ".partial";
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
            using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.SequentialScan))
                await input.CopyToAsync(output);

            if (new FileInfo(staging).Length != sourceInfo.Length)
                return (false, "复制后的文件大小不一致，源文件已保留。", destination);

            byte[] sourceHash;
            using (var sourceStream = File.OpenRead(source))
                sourceHash = await SHA256.HashDataAsync(sourceStream);
            byte[] targetHash;
            using (var targetStream = File.OpenRead(staging))
                targetHash = await SHA256.HashDataAsync(targetStream);
            if (!sourceHash.AsSpan().SequenceEqual(targetHash))
                return (false, "文件校验失败，源文件已保留。", destination);

            // A fresh FileInfo is compared with the one captured before copying, so a write during
            // the copy that changes length or last-write time aborts the move.
            var currentSource = new FileInfo(source);
            if (!currentSource.Exists || currentSource.Length != sourceInfo.Length || currentSource.LastWriteTimeUtc != sourceInfo.LastWriteTimeUtc)
                return (false, "复制过程中源文件发生变化，源文件已保留。", destination);

            File.Move(staging, destination);
            // Clearing staging stops the finally block from deleting a path that the rename has
            // already consumed.
            staging = "";
            try
            {
                // If setting the time or deleting the source throws, the verified destination
                // stays and both copies remain.
                File.SetLastWriteTimeUtc(destination, sourceInfo.LastWriteTimeUtc);
                File.Delete(source);
            }
            catch (Exception ex)
            {
                return (false, $"文件已复制并校验到 {destination}，但源文件删除失败：{ex.Message}。请核对后手动处理副本。", destination);
            }
            return (true, "文件已移动，内容校验通过。", destination);
        }
        catch (Exception ex) { return (false, "移动失败，源文件已保留：" + ex.Message, ""); }
        finally { if (staging.Length > 0) { try { File.Delete(staging); } catch { } } }
    }
}
