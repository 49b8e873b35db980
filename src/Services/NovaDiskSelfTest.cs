/*
 * Runs an end-to-end check of the disk tools inside a uniquely named temp tree. It confirms that
 * the scanner finds a file nested five folders deep. It then confirms that moving onto an existing
 * file of the same name is refused, leaving both files intact, and that a clean second move
 * delivers all 4096 bytes. Both test roots are removed in the finally block whatever the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VelteRix.Prototype;

namespace VelteRix.Prototype.Services;

public static class NovaDiskSelfTest
{
    public static async Task RunAsync()
    {
        string id = "novadisk-test-" + Guid.NewGuid().ToString("N");
        string sourceRoot = Path.Combine(Path.GetTempPath(), id);
        // Prefers a different ready fixed drive with over 10 MiB free so the move crosses volumes;
        // otherwise the target falls back to the temp folder on the same volume.
        var otherDrive = DriveInfo.GetDrives().FirstOrDefault(d =>
            d.IsReady && d.DriveType == DriveType.Fixed && d.AvailableFreeSpace > 10L * 1024L * 1024L && !d.RootDirectory.FullName.Equals(Path.GetPathRoot(sourceRoot), StringComparison.OrdinalIgnoreCase));
        string targetRoot = Path.Combine((otherDrive?.RootDirectory.FullName ?? Path.GetTempPath()), id + "-target");
        try
        {
            Directory.CreateDirectory(sourceRoot);
            Directory.CreateDirectory(targetRoot);
            string deep = Path.Combine(sourceRoot, "one", "two", "three", "four", "five"); Directory.CreateDirectory(deep);
            string source = Path.Combine(deep, "sample.bin");
            await File.WriteAllBytesAsync(source, Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray());
            if (!ZenithBigFileScanner.ScanDirectoryForTest(sourceRoot, 1024).Any(f => f.Path == source)) throw new Exception("Deep folder scan missed the test file.");
            string collision = Path.Combine(targetRoot, "sample.bin"); await File.WriteAllTextAsync(collision, "existing");
            // The first move must be refused: this is true if the mover reported success or the
            // source vanished, and the next line also flags an overwritten existing file.
            bool collisionHandled = (await NovaDiskFileMover.MoveAsync(source, targetRoot)).OK || !File.Exists(source);
            if (!collisionHandled) collisionHandled = await File.ReadAllTextAsync(collision) != "existing";
            if (collisionHandled) throw new Exception("Collision handling damaged a file.");
            File.Delete(collision);
            var moved = await NovaDiskFileMover.MoveAsync(source, targetRoot);
            if (!moved.OK || File.Exists(source) || !File.Exists(collision) || new FileInfo(collision).Length != 4096) throw new Exception("Verified file move failed: " + moved.Message);
            Console.WriteLine($"NovaDisk tests passed: deep scan, collision protection, verified file move ({Path.GetPathRoot(sourceRoot)} -> {Path.GetPathRoot(targetRoot)}).");
        }
        finally
        {
            foreach (string root in new[] { sourceRoot, targetRoot })
            {
                string full = Path.GetFullPath(root);
                // Deletes only a folder named with this run's id that is not a drive root; a throw
                // here replaces any exception from the try block.
                if (!Path.GetFileName(full).StartsWith(id, StringComparison.Ordinal) || full.Equals(Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Unsafe test cleanup path: " + full);
                if (Directory.Exists(full)) Directory.Delete(full, true);
            }
        }
    }
}
