/*
 * Keeps a JSON log of desktop tidy batches so a batch can later be undone. RecordSession stores a
 * batch of moved or hidden items, and GetSessions reads the whole log back newest first.
 * RevertSession walks one batch, puts each item back on the desktop, takes it off its target tile,
 * marks the batch reverted and saves the log and the workspace. Every read-modify-write holds one
 * static lock. Callers learn of changes through OnHistoryChanged, which is raised after each
 * successful record, revert, delete or clear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services
{
    /// <summary>
    /// One item handled in a batch. StoredPath is where the item now lives, or the desktop path
    /// itself when it was only hidden. The tile id, title, FileName and Tag are how RevertSession
    /// later finds the item on a tile.
    /// </summary>
    public class TidyHistoryItem
    {
        public string OriginalDesktopPath { get; set; } = "";
        public string StoredPath { get; set; } = "";
        public string FileName { get; set; } = "";
        public string TargetTileId { get; set; } = "";
        public string TargetTileTitle { get; set; } = "";
        public string Action { get; set; } = nameof(DesktopDecisionAction.BoxRoute);
        public string Tag { get; set; } = "";
        public long FileSizeBytes { get; set; }
    }

    /// <summary>
    /// One tidy batch. FileCount is set from the item count when the batch is recorded. IsReverted
    /// and RevertedAt are set together, and only by a revert that had no failures.
    /// </summary>
    public class TidyHistorySession
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens. Ids are matched case-insensitively
        /// everywhere.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string Title { get; set; } = "桌面一键智能规整";
        public int FileCount { get; set; }
        public bool IsReverted { get; set; }
        public DateTime? RevertedAt { get; set; }
        public List<TidyHistoryItem> Items { get; set; } = new List<TidyHistoryItem>();
    }

    public class TidyHistoryData
    {
        public List<TidyHistorySession> Sessions { get; set; } = new List<TidyHistorySession>();
    }

    public static class TidyHistoryService
    {
        /// <summary>
        /// Handlers run on the caller's thread. Every raise is wrapped in an empty catch, so a
        /// throwing handler cannot fail the history operation.
        /// </summary>
        public static event Action? OnHistoryChanged;

        /// <summary>
        /// The file is always rewritten whole, so it always holds the full list of sessions.
        /// </summary>
        private static readonly string HistoryFilePath = Path.Combine(ConfigurationService.ConfigDir, "tidy_history.json");
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions 
        { 
            WriteIndented = true, 
            PropertyNameCaseInsensitive = true 
        };
        /// <summary>
        /// Guards every load-and-save sequence. Monitor locks are re-entrant, so the methods that
        /// already hold it can still call GetSessions, which takes it again.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Returns a fresh list sorted newest first, and callers may change it freely. A missing
        /// file, a read error, unparsable JSON or a null Sessions list all come back as an empty
        /// list. A damaged file therefore reads as empty, and the next save replaces it.
        /// </summary>
        public static List<TidyHistorySession> GetSessions()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(HistoryFilePath))
                    {
                        string json = File.ReadAllText(HistoryFilePath);
                        var data = JsonSerializer.Deserialize<TidyHistoryData>(json, JsonOpts);
                        if (data?.Sessions != null)
                            return data.Sessions.OrderByDescending(s => s.Timestamp).ToList();
                    }
                }
                catch (Exception) { }
                return new List<TidyHistorySession>();
            }
        }

        /// <summary>
        /// The enumerable is materialized once, so FileCount and Items always agree. The id and
        /// timestamp are always set fresh, whatever the property defaults held.
        /// </summary>
        public static TidyHistorySession RecordSession(string title, IEnumerable<TidyHistoryItem> items)
        {
            var itemList = items.ToList();
            var session = new TidyHistorySession
            {
                Id = Guid.NewGuid().ToString("N"),
                Timestamp = DateTime.Now,
                Title = title,
                FileCount = itemList.Count,
                IsReverted = false,
                Items = itemList
            };

            lock (_lock)
            {
                try
                {
                    var sessions = GetSessions();
                    // Index 0 is correct because GetSessions returns the list newest first.
                    sessions.Insert(0, session);
                    
                    // Only the newest 100 sessions are kept. With 100 stored, a new record pushes
                    // the oldest one out.
                    if (sessions.Count > 100)
                    {
                        sessions = sessions.Take(100).ToList();
                    }
                    
                    SaveSessionsInternal(sessions);
                }
                catch (Exception) { }
            }

            // Raised outside the lock and even if the save failed silently. The returned session
            // is not proof that it was stored.
            try { OnHistoryChanged?.Invoke(); } catch { }
            return session;
        }

        /// <summary>
        /// Returns Success, the number of items restored and a user-facing message. A session that
        /// is unknown or already reverted returns a failure and changes nothing.
        /// </summary>
        public static (bool Success, int FileCount, string Message) RevertSession(string sessionId, WorkspaceManager manager)
        {
            // Called before the lock is taken and before any item goes back to the desktop.
            DesktopInboxService.PauseFor(15000);

            lock (_lock)
            {
                var sessions = GetSessions();
                var session = sessions.FirstOrDefault(s => s.Id.Equals(sessionId, StringComparison.OrdinalIgnoreCase));
                if (session == null)
                {
                    return (false, 0, "未找到指定的整理记录。");
                }

                if (session.IsReverted)
                {
                    return (false, 0, "该批次整理记录此前已经执行过撤销还原。");
                }

                var desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                int restoredCount = 0;
                int failedCount = 0;

                // Each item is handled in its own try block. One failure is counted and the loop
                // goes on with the remaining items.
                foreach (var item in session.Items)
                {
                    try
                    {
                        string sourcePath = item.StoredPath;
                        
                        if (DesktopIconManager.IsDesktopFile(sourcePath))
                        {
                            // It was a desktop shortcut/file! Unhide it.
                            if (File.Exists(sourcePath) || Directory.Exists(sourcePath))
                            {
                                // A hidden desktop item stays hidden if any tile other than this
                                // batch's target tile still lists the same path. Such an item is
                                // not counted as restored, but it is still taken off the target
                                // tile below.
                                bool isInAnotherTile = manager.Tiles.Any(t => 
                                     !t.Config.Id.Equals(item.TargetTileId, StringComparison.OrdinalIgnoreCase) &&
                                     t.Config.Items.Any(i => string.Equals(i.FilePath, sourcePath, StringComparison.OrdinalIgnoreCase)));
                                
                                if (!isInAnotherTile)
                                {
                                    DesktopIconManager.UnhideDesktopItem(sourcePath);
                                    restoredCount++;
                                }
                            }
                        }
                        else if (File.Exists(sourcePath))
                        {
                            // It was a temp/stored file. Move back to Windows Desktop.
                            string fileName = Path.GetFileName(sourcePath);
                            string destPath = Path.Combine(desktopDir, fileName);

                            // Avoids overwriting a desktop file. If "report.pdf" is taken, it
                            // tries "report (2).pdf", then "report (3).pdf", and so on. Only
                            // existing files count as a clash.
                            int counter = 2;
                            string nameNoExt = Path.GetFileNameWithoutExtension(fileName);
                            string ext = Path.GetExtension(fileName);
                            while (File.Exists(destPath))
                            {
                                destPath = Path.Combine(desktopDir, $"{nameNoExt} ({counter++}){ext}");
                            }

                            File.Move(sourcePath, destPath);
                            DesktopIconManager.UnhideDesktopItem(destPath); 
                            restoredCount++;
                        }
                        else if (Directory.Exists(sourcePath))
                        {
                            // It was a temp/stored directory. Move back to Windows Desktop.
                            string dirName = Path.GetFileName(sourcePath);
                            string destPath = Path.Combine(desktopDir, dirName);

                            // Same numbering for folders, without an extension. Only existing
                            // directories count as a clash here.
                            int counter = 2;
                            while (Directory.Exists(destPath))
                            {
                                destPath = Path.Combine(desktopDir, $"{dirName} ({counter++})");
                            }

                            Directory.Move(sourcePath, destPath);
                            DesktopIconManager.UnhideDesktopItem(destPath);
                            restoredCount++;
                        }

                        // Remove from WorkspaceManager tile
                        var tile = manager.Tiles.FirstOrDefault(t => t.Config.Id.Equals(item.TargetTileId, StringComparison.OrdinalIgnoreCase) || 
                                                                     t.Config.Title.Equals(item.TargetTileTitle, StringComparison.OrdinalIgnoreCase));
                        if (tile != null)
                        {
                            // When StoredPath is set, tile entries match on full path. When it is
                            // empty, they match on file name plus Tag. Either way, every matching
                            // entry is removed, not just the first.
                            int removed = tile.Config.Items.RemoveAll(i => 
                                (!string.IsNullOrEmpty(i.FilePath) && !string.IsNullOrEmpty(item.StoredPath) && 
                                 i.FilePath.Equals(item.StoredPath, StringComparison.OrdinalIgnoreCase)) ||
                                (!string.IsNullOrEmpty(i.FilePath) && string.IsNullOrEmpty(item.StoredPath) && 
                                 Path.GetFileName(i.FilePath).Equals(item.FileName, StringComparison.OrdinalIgnoreCase) &&
                                 string.Equals(i.Tag, item.Tag, StringComparison.OrdinalIgnoreCase))
                            );
                            if (removed > 0)
                            {
                                // Only redrawn when something was actually removed.
                                tile.Render();
                            }
                        }
                    }
                    catch (Exception) { failedCount++; }
                }

                // A batch with any failure stays unreverted so it can be undone again. On a retry,
                // stored items already moved back no longer exist at StoredPath and are skipped,
                // so they are not moved twice.
                if (failedCount == 0)
                {
                    session.IsReverted = true;
                    session.RevertedAt = DateTime.Now;
                }

                // The history, the workspace state and the desktop refresh are all written even
                // after a partial failure. The modified session object is part of this list, so
                // its flags persist.
                SaveSessionsInternal(sessions);
                manager.SaveState();
                DesktopIconManager.NotifyDesktopChanged(null);

                try { OnHistoryChanged?.Invoke(); } catch { }
                if (failedCount > 0)
                {
                    return (false, restoredCount, $"有 {failedCount} 个文件还原失败，已还原 {restoredCount} 个，可稍后再次撤销。");
                }
                return (true, restoredCount, $"成功将 {restoredCount} 个文件原路撤销还原至 Windows 桌面！");
            }
        }

        public static bool DeleteSession(string sessionId)
        {
            lock (_lock)
            {
                var sessions = GetSessions();
                // Removes every session with that id, ignoring case. The file is saved and the
                // event raised only if at least one was found.
                int removed = sessions.RemoveAll(s => s.Id.Equals(sessionId, StringComparison.OrdinalIgnoreCase));
                if (removed > 0)
                {
                    SaveSessionsInternal(sessions);
                    try { OnHistoryChanged?.Invoke(); } catch { }
                    return true;
                }
                return false;
            }
        }

        public static void ClearAllSessions()
        {
            lock (_lock)
            {
                // Writes an empty list rather than deleting the file. The event fires even if the
                // log was already empty.
                SaveSessionsInternal(new List<TidyHistorySession>());
                try { OnHistoryChanged?.Invoke(); } catch { }
            }
        }

        /// <summary>
        /// Creates the config directory on demand, then replaces the file contents. Every error is
        /// swallowed, so callers cannot tell whether the write landed.
        /// </summary>
        private static void SaveSessionsInternal(List<TidyHistorySession> sessions)
        {
            try
            {
                string? dir = Path.GetDirectoryName(HistoryFilePath);
                if (dir != null && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                
                var data = new TidyHistoryData { Sessions = sessions };
                string json = JsonSerializer.Serialize(data, JsonOpts);
                File.WriteAllText(HistoryFilePath, json);
            }
            catch (Exception) { }
        }
    }
}
