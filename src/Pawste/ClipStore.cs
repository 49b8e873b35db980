/*
 * Keeps the clipboard history and its boards in a SQLite database, with an in-memory copy that
 * callers read and change through static methods. EnsureInit must run before anything else, and
 * every public method calls it first. On first use it creates the storage folders, opens one
 * shared connection and makes sure the schema exists. It moves an old JSON history into the
 * database once, then loads every row into the item and board lists. Later writes update the
 * in-memory object and the database row under one lock, and removing an item also deletes its
 * image, thumbnail and rich-text files once no remaining item points at them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.Pawste
{
    /// <summary>
    /// SQLite 驱动的 Pawste 剪贴板历史持久层。
    /// 同时内置一次性旧 JSON -> SQLite 自动迁移。
    /// 依赖: Microsoft.Data.Sqlite。
    /// </summary>
    public static class ClipStore
    {
        /// <summary>
        /// Root of all stored data under the user's local application data; every other folder and
        /// file path below is built from it, so changing it moves the whole store.
        /// </summary>
        public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace", "clipboard");
        public static string ImageFolder => Path.Combine(Folder, "images");
        public static string ThumbFolder => Path.Combine(Folder, "thumbs");
        public static string RichFolder => Path.Combine(Folder, "rich");
        public static string IconsFolder => Path.Combine(Folder, "icons");
        public static string DbPath => Path.Combine(Folder, "pawste.db");
        public static string OldHistoryFile => Path.Combine(Folder, "history.json");

        /// <summary>
        /// In-memory items, kept newest-used first: LoadData fills them in last_used DESC order,
        /// and Add and the re-add path insert at index 0.
        /// </summary>
        private static readonly List<ClipItem> _items = new();
        private static readonly List<ClipBoard> _boards = new();
        /// <summary>
        /// Single lock guarding both lists and the shared connection; C# locks are re-entrant, so
        /// methods that call Remove or SaveItem while already holding it do not deadlock.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// The one connection every method uses; it stays null if initialization failed, which is
        /// why most methods check it before issuing SQL.
        /// </summary>
        private static SqliteConnection _conn;
        private static bool _initialized;

        /// <summary>
        /// Returns the backing list itself, not a snapshot, so callers see later Add and Remove
        /// changes directly.
        /// </summary>
        public static List<ClipItem> Items
        {
            get
            {
                EnsureInit();
                lock (_lock)
                {
                    return _items;
                }
            }
        }

        /// <summary>
        /// Unlike Items, this builds a new list sorted by Sort on every read, so reordering or
        /// changing the result does not affect the stored boards.
        /// </summary>
        public static List<ClipBoard> Boards
        {
            get
            {
                EnsureInit();
                lock (_lock)
                {
                    return _boards.OrderBy(b => b.Sort).ToList();
                }
            }
        }

        /// <summary>
        /// Double-checked initialization: the unlocked check skips the lock on every call after the
        /// first success, and the second check inside the lock stops two racing threads from both
        /// opening the database.
        /// </summary>
        public static void EnsureInit()
        {
            if (_initialized)
            {
                return;
            }

            lock (_lock)
            {
                if (_initialized)
                {
                    return;
                }

                try
                {
                    Directory.CreateDirectory(Folder);
                    Directory.CreateDirectory(ImageFolder);
                    Directory.CreateDirectory(ThumbFolder);
                    Directory.CreateDirectory(RichFolder);
                    Directory.CreateDirectory(IconsFolder);

                    // True when the database file already exists; the old JSON is migrated only
                    // when it does not, so a history that is already in SQLite is never imported
                    // twice.
                    var dbCreated = File.Exists(DbPath);

                    // 程序里唯一打开 SQLite 的地方：第一次连接前装好 e_sqlite3 原生库。
                    SQLitePCL.Batteries_V2.Init();
                    _conn = new SqliteConnection(new SqliteConnectionStringBuilder
                    {
                        DataSource = DbPath,
                        Mode = SqliteOpenMode.ReadWriteCreate
                    }.ToString());
                    _conn.Open();

                    InitSchema();

                    // Migration runs after InitSchema because it inserts into the items table, and
                    // before LoadData so the migrated rows show up in the first load.
                    if (!dbCreated && File.Exists(OldHistoryFile))
                    {
                        MigrateOldJson();
                    }

                    LoadData();
                    // Set only after every step succeeds; if any step throws, the empty catch
                    // leaves this false and the next call to EnsureInit tries the whole setup
                    // again.
                    _initialized = true;
                }
#pragma warning disable CA1031
                catch (Exception)
                {
                }
#pragma warning restore CA1031
            }
        }

        /// <summary>
        /// Resetting _initialized lets the next EnsureInit open a new connection and reload both
        /// lists from disk.
        /// </summary>
        public static void Close()
        {
            lock (_lock)
            {
                try
                {
                    _conn?.Close();
                    _conn?.Dispose();
                    _conn = null;
                }
#pragma warning disable CA1031
                catch
                {
                }
#pragma warning restore CA1031
                _initialized = false;
            }
        }

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so this runs on each initialization without harm.
        /// WAL journaling is switched on for the file. The unique index on hash allows at most one
        /// row per content hash.
        /// </summary>
        private static void InitSchema()
        {
            if (_conn == null)
            {
                return;
            }

            using var cmd = _conn.CreateCommand();
            // kind holds the integer value of ClipKind, so changing the order or values of that
            // enum would change the meaning of rows already stored.
            cmd.CommandText = @"
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS items(
  id TEXT PRIMARY KEY,
  kind INTEGER NOT NULL,
  text TEXT NOT NULL DEFAULT '',
  files TEXT,
  image_file TEXT,
  thumb_file TEXT,
  image_w INTEGER,
  image_h INTEGER,
  html_file TEXT,
  rtf_file TEXT,
  hash TEXT NOT NULL,
  created TEXT NOT NULL,
  last_used TEXT NOT NULL,
  use_count INTEGER NOT NULL DEFAULT 0,
  pinned INTEGER NOT NULL DEFAULT 0,
  source TEXT,
  source_path TEXT,
  ocr_text TEXT,
  sensitive INTEGER NOT NULL DEFAULT 0,
  expires_at TEXT,
  language TEXT
);
CREATE UNIQUE INDEX IF NOT EXISTS ix_items_hash ON items(hash);
CREATE INDEX IF NOT EXISTS ix_items_last ON items(last_used DESC);

CREATE TABLE IF NOT EXISTS boards(
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  name TEXT NOT NULL,
  color TEXT NOT NULL,
  sort INTEGER NOT NULL,
  is_snippets INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS board_items(
  board_id INTEGER NOT NULL,
  item_id TEXT NOT NULL,
  sort INTEGER NOT NULL,
  title TEXT,
  PRIMARY KEY(board_id, item_id)
);

CREATE TABLE IF NOT EXISTS notes(
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  item_id TEXT NOT NULL,
  x INTEGER,
  y INTEGER,
  w INTEGER,
  h INTEGER,
  color TEXT
);

CREATE TABLE IF NOT EXISTS meta(
  key TEXT PRIMARY KEY,
  value TEXT
);
";
            cmd.ExecuteNonQuery();

            using var check = _conn.CreateCommand();
            check.CommandText = "SELECT COUNT(*) FROM boards WHERE is_snippets = 1;";
            // Seeds the built-in snippets board with sort 0 whenever no row is flagged
            // is_snippets, so that board always exists and sorts ahead of boards made by
            // CreateBoard.
            var snippetsCount = (long)(check.ExecuteScalar() ?? 0L);
            if (snippetsCount == 0)
            {
                using var add = _conn.CreateCommand();
                add.CommandText = "INSERT INTO boards(name, color, sort, is_snippets) VALUES ('常用语', '#FF9F0A', 0, 1);";
                add.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Imports the old JSON list inside one transaction. If anything throws before Commit,
        /// disposing the transaction rolls the inserts back and the error is only logged, so the
        /// JSON file is left in place.
        /// </summary>
        private static void MigrateOldJson()
        {
            try
            {
                if (!File.Exists(OldHistoryFile) || _conn == null)
                {
                    return;
                }

                var json = File.ReadAllText(OldHistoryFile);
                var list = JsonSerializer.Deserialize<List<ClipItem>>(json);
                if (list == null || list.Count == 0)
                {
                    return;
                }

                using var tx = _conn.BeginTransaction();
                foreach (var it in list)
                {
                    // Entries without a hash are skipped, since the hash column is NOT NULL and
                    // carries the unique index.
                    if (string.IsNullOrEmpty(it.Hash))
                    {
                        continue;
                    }

                    // last_used is seeded from the capture time so that last_used ordering matches
                    // the original order.
                    it.LastUsed = it.Time;
                    InsertItemCore(it, tx);
                }

                tx.Commit();

                var backup = OldHistoryFile + ".migrated";
                // The two-argument File.Move throws when the target exists, so an older .migrated
                // backup is deleted first.
                if (File.Exists(backup))
                {
                    File.Delete(backup);
                }

                File.Move(OldHistoryFile, backup);
                ClipboardHistoryService.Log($"成功从旧 history.json 迁移 {list.Count} 条记录至 pawste.db");
            }
            catch (Exception ex)
            {
                ClipboardHistoryService.Log($"迁移旧数据失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Rebuilds both in-memory lists from the database; it clears them first, so calling it
        /// again after Close does not duplicate entries.
        /// </summary>
        private static void LoadData()
        {
            if (_conn == null)
            {
                return;
            }

            _items.Clear();
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT id, kind, text, files, image_file, thumb_file, image_w, image_h,
                                   html_file, rtf_file, hash, created, last_used, use_count, pinned,
                                   source, source_path, ocr_text, sensitive, expires_at, language
                            FROM items ORDER BY last_used DESC;";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // NULL columns become defaults: 0 for image size, empty string for Source and
                    // SourcePath, null for the other optional text. Dates are parsed with
                    // RoundtripKind so the Kind written by ToString("o") comes back unchanged.
                    var it = new ClipItem
                    {
                        Id = reader.GetString(0),
                        Kind = (ClipKind)reader.GetInt32(1),
                        Text = reader.GetString(2),
                        Files = ParseFiles(reader.IsDBNull(3) ? null : reader.GetString(3)),
                        ImageFile = reader.IsDBNull(4) ? null : reader.GetString(4),
                        ThumbFile = reader.IsDBNull(5) ? null : reader.GetString(5),
                        ImageWidth = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                        ImageHeight = reader.IsDBNull(7) ? 0 : reader.GetInt32(7),
                        HtmlFile = reader.IsDBNull(8) ? null : reader.GetString(8),
                        RtfFile = reader.IsDBNull(9) ? null : reader.GetString(9),
                        Hash = reader.GetString(10),
                        Time = DateTime.Parse(reader.GetString(11), null, System.Globalization.DateTimeStyles.RoundtripKind),
                        LastUsed = DateTime.Parse(reader.GetString(12), null, System.Globalization.DateTimeStyles.RoundtripKind),
                        UseCount = reader.GetInt32(13),
                        Pinned = reader.GetInt32(14) != 0,
                        Source = reader.IsDBNull(15) ? "" : reader.GetString(15),
                        SourcePath = reader.IsDBNull(16) ? "" : reader.GetString(16),
                        OcrText = reader.IsDBNull(17) ? null : reader.GetString(17),
                        Sensitive = reader.GetInt32(18) != 0,
                        ExpiresAt = reader.IsDBNull(19) ? null : DateTime.Parse(reader.GetString(19), null, System.Globalization.DateTimeStyles.RoundtripKind),
                        Language = reader.IsDBNull(20) ? null : reader.GetString(20),
                    };
                    _items.Add(it);
                }
            }

            _boards.Clear();
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "SELECT id, name, color, sort, is_snippets FROM boards ORDER BY sort ASC, id ASC;";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    _boards.Add(new ClipBoard
                    {
                        Id = reader.GetInt64(0),
                        Name = reader.GetString(1),
                        Color = reader.GetString(2),
                        Sort = reader.GetInt32(3),
                        IsSnippets = reader.GetInt32(4) != 0,
                    });
                }
            }
        }

        /// <summary>
        /// Inverse of how InsertItemCore stores the file list: NULL, blank, a JSON null or
        /// malformed JSON all give an empty list, never null.
        /// </summary>
        private static List<string> ParseFiles(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<string>();
            }

            try
            {
                return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
            }
#pragma warning disable CA1031
            catch
            {
                return new List<string>();
            }
#pragma warning restore CA1031
        }

        /// <summary>
        /// INSERT OR REPLACE means a row with the same id, or the same hash because of the unique
        /// index, is replaced rather than raising an error. This is what lets SaveItem serve as
        /// both insert and full update.
        /// </summary>
        private static void InsertItemCore(ClipItem item, SqliteTransaction tx = null)
        {
            if (_conn == null)
            {
                return;
            }

            using var cmd = _conn.CreateCommand();
            // Microsoft.Data.Sqlite requires a command to be tied to the open transaction while
            // one is active, so the migration passes its transaction here.
            if (tx != null)
            {
                cmd.Transaction = tx;
            }

            cmd.CommandText = @"
INSERT OR REPLACE INTO items(
  id, kind, text, files, image_file, thumb_file, image_w, image_h,
  html_file, rtf_file, hash, created, last_used, use_count, pinned,
  source, source_path, ocr_text, sensitive, expires_at, language
) VALUES (
  $id, $kind, $text, $files, $image_file, $thumb_file, $image_w, $image_h,
  $html_file, $rtf_file, $hash, $created, $last_used, $use_count, $pinned,
  $source, $source_path, $ocr_text, $sensitive, $expires_at, $language
);";
            cmd.Parameters.AddWithValue("$id", item.Id);
            cmd.Parameters.AddWithValue("$kind", (int)item.Kind);
            cmd.Parameters.AddWithValue("$text", item.Text ?? "");
            // An empty or null file list is stored as NULL, and ParseFiles turns NULL back into an
            // empty list.
            cmd.Parameters.AddWithValue("$files", item.Files != null && item.Files.Count > 0 ? JsonSerializer.Serialize(item.Files) : DBNull.Value);
            cmd.Parameters.AddWithValue("$image_file", (object)item.ImageFile ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$thumb_file", (object)item.ThumbFile ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$image_w", item.ImageWidth);
            cmd.Parameters.AddWithValue("$image_h", item.ImageHeight);
            cmd.Parameters.AddWithValue("$html_file", (object)item.HtmlFile ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$rtf_file", (object)item.RtfFile ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hash", item.Hash ?? "");
            // Round-trip "o" format keeps full precision and the DateTimeKind, matching the
            // RoundtripKind parsing in LoadData.
            cmd.Parameters.AddWithValue("$created", item.Time.ToString("o"));
            cmd.Parameters.AddWithValue("$last_used", item.LastUsed.ToString("o"));
            cmd.Parameters.AddWithValue("$use_count", item.UseCount);
            cmd.Parameters.AddWithValue("$pinned", item.Pinned ? 1 : 0);
            cmd.Parameters.AddWithValue("$source", (object)item.Source ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$source_path", (object)item.SourcePath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ocr_text", (object)item.OcrText ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$sensitive", item.Sensitive ? 1 : 0);
            cmd.Parameters.AddWithValue("$expires_at", item.ExpiresAt == null ? DBNull.Value : item.ExpiresAt.Value.ToString("o"));
            cmd.Parameters.AddWithValue("$language", (object)item.Language ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        public static void SaveItem(ClipItem item)
        {
            EnsureInit();
            lock (_lock)
            {
                InsertItemCore(item);
            }
        }

        /// <summary>
        /// Deduplicates by content hash. A repeat copy updates the existing entry's LastUsed, use
        /// count and any non-empty source fields, then moves it to the front, and the new object is
        /// discarded. Otherwise the new item goes to the front. The entry that ends up at the front
        /// is written with SaveItem either way.
        /// </summary>
        public static void Add(ClipItem item)
        {
            EnsureInit();
            lock (_lock)
            {
                var existing = _items.FirstOrDefault(x => x.Hash == item.Hash);
                if (existing != null)
                {
                    existing.LastUsed = DateTime.Now;
                    existing.UseCount++;
                    if (!string.IsNullOrEmpty(item.Source))
                    {
                        existing.Source = item.Source;
                    }

                    if (!string.IsNullOrEmpty(item.SourcePath))
                    {
                        existing.SourcePath = item.SourcePath;
                    }

                    // Remove and reinsert at index 0 keeps _items in most-recently-used order
                    // without re-sorting the list.
                    _items.Remove(existing);
                    _items.Insert(0, existing);
                    SaveItem(existing);
                    return;
                }

                _items.Insert(0, item);
                SaveItem(item);
            }
        }

        /// <summary>
        /// Deletes the item row together with its board links and notes in one multi-statement
        /// command, then removes any attached files that no other item still uses.
        /// </summary>
        public static void Remove(ClipItem item)
        {
            EnsureInit();
            lock (_lock)
            {
                _items.Remove(item);
                if (_conn != null)
                {
                    using var cmd = _conn.CreateCommand();
                    cmd.CommandText = "DELETE FROM items WHERE id = $id; DELETE FROM board_items WHERE item_id = $id; DELETE FROM notes WHERE item_id = $id;";
                    cmd.Parameters.AddWithValue("$id", item.Id);
                    cmd.ExecuteNonQuery();
                }

                // Must run after the item leaves _items; otherwise the item would count as a user
                // of its own files and nothing would ever be deleted.
                CleanItemFilesIfOrphan(item);
            }
        }

        public static void TogglePin(ClipItem item)
        {
            EnsureInit();
            lock (_lock)
            {
                item.Pinned = !item.Pinned;
                if (_conn != null)
                {
                    using var cmd = _conn.CreateCommand();
                    cmd.CommandText = "UPDATE items SET pinned = $p WHERE id = $id;";
                    cmd.Parameters.AddWithValue("$p", item.Pinned ? 1 : 0);
                    cmd.Parameters.AddWithValue("$id", item.Id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Removes every item that is neither pinned nor on any board; the list is copied with
        /// ToList first because Remove changes _items during the loop.
        /// </summary>
        public static void ClearUnpinned()
        {
            EnsureInit();
            lock (_lock)
            {
                var boardItemIds = GetAllItemIdsInBoards();
                var toRemove = _items.Where(x => !x.Pinned && !boardItemIds.Contains(x.Id)).ToList();
                foreach (var x in toRemove)
                {
                    Remove(x);
                }
            }
        }

        /// <summary>
        /// An unknown id is a silent no-op; nothing is written.
        /// </summary>
        public static void UpdateOcrText(string itemId, string ocrText)
        {
            EnsureInit();
            lock (_lock)
            {
                var it = _items.FirstOrDefault(x => x.Id == itemId);
                if (it != null)
                {
                    it.OcrText = ocrText;
                    if (_conn != null)
                    {
                        using var cmd = _conn.CreateCommand();
                        cmd.CommandText = "UPDATE items SET ocr_text = $ocr WHERE id = $id;";
                        cmd.Parameters.AddWithValue("$ocr", ocrText);
                        cmd.Parameters.AddWithValue("$id", itemId);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Bumps recency and use count in memory and in the row; unlike Add, it does not move the
        /// item within _items.
        /// </summary>
        public static void TouchItemUsage(ClipItem item)
        {
            EnsureInit();
            lock (_lock)
            {
                item.LastUsed = DateTime.Now;
                item.UseCount++;
                if (_conn != null)
                {
                    using var cmd = _conn.CreateCommand();
                    cmd.CommandText = "UPDATE items SET last_used = $lu, use_count = $uc WHERE id = $id;";
                    cmd.Parameters.AddWithValue("$lu", item.LastUsed.ToString("o"));
                    cmd.Parameters.AddWithValue("$uc", item.UseCount);
                    cmd.Parameters.AddWithValue("$id", item.Id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the ids of items linked to any board; CleanUp and ClearUnpinned treat these
        /// items as protected from removal the same way as pinned ones.
        /// </summary>
        public static HashSet<string> GetAllItemIdsInBoards()
        {
            EnsureInit();
            var set = new HashSet<string>();
            if (_conn == null)
            {
                return set;
            }

            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT DISTINCT item_id FROM board_items;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                set.Add(reader.GetString(0));
            }

            return set;
        }

        /// <summary>
        /// Ids come back in the board's own sort order, not by recency.
        /// </summary>
        public static List<string> GetBoardItemIds(long boardId)
        {
            EnsureInit();
            var list = new List<string>();
            if (_conn == null)
            {
                return list;
            }

            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT item_id FROM board_items WHERE board_id = $bid ORDER BY sort ASC;";
            cmd.Parameters.AddWithValue("$bid", boardId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(reader.GetString(0));
            }

            return list;
        }

        /// <summary>
        /// Returns null both when the item is not on the board and when it has no title.
        /// </summary>
        public static string GetBoardItemTitle(long boardId, string itemId)
        {
            EnsureInit();
            if (_conn == null)
            {
                return null;
            }

            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT title FROM board_items WHERE board_id = $bid AND item_id = $iid;";
            cmd.Parameters.AddWithValue("$bid", boardId);
            cmd.Parameters.AddWithValue("$iid", itemId);
            var val = cmd.ExecuteScalar();
            return val == null || val == DBNull.Value ? null : (string)val;
        }

        /// <summary>
        /// Appends at the end of the board: sort becomes the current maximum plus one. Sorts 1, 2
        /// and 5 give 6, and an empty board gives 0 + 1 = 1. Because of INSERT OR REPLACE on the
        /// (board_id, item_id) key, adding an item already on the board moves it to the end and
        /// overwrites its title.
        /// </summary>
        public static void AddItemToBoard(long boardId, string itemId, string title = null)
        {
            EnsureInit();
            lock (_lock)
            {
                if (_conn == null)
                {
                    return;
                }

                using var getSort = _conn.CreateCommand();
                getSort.CommandText = "SELECT COALESCE(MAX(sort), 0) + 1 FROM board_items WHERE board_id = $bid;";
                getSort.Parameters.AddWithValue("$bid", boardId);
                var sort = Convert.ToInt32(getSort.ExecuteScalar());

                using var cmd = _conn.CreateCommand();
                cmd.CommandText = @"INSERT OR REPLACE INTO board_items(board_id, item_id, sort, title)
                                VALUES ($bid, $iid, $sort, $title);";
                cmd.Parameters.AddWithValue("$bid", boardId);
                cmd.Parameters.AddWithValue("$iid", itemId);
                cmd.Parameters.AddWithValue("$sort", sort);
                cmd.Parameters.AddWithValue("$title", (object)title ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only removes the link; the item stays in history and, if it is not pinned, becomes open
        /// to cleanup again.
        /// </summary>
        public static void RemoveItemFromBoard(long boardId, string itemId)
        {
            EnsureInit();
            lock (_lock)
            {
                if (_conn == null)
                {
                    return;
                }

                using var cmd = _conn.CreateCommand();
                cmd.CommandText = "DELETE FROM board_items WHERE board_id = $bid AND item_id = $iid;";
                cmd.Parameters.AddWithValue("$bid", boardId);
                cmd.Parameters.AddWithValue("$iid", itemId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// New boards go after all existing ones: sorts 0, 1 and 3 give 4. The trailing SELECT
        /// returns the row id of the insert, which becomes the board's Id in memory.
        /// </summary>
        public static ClipBoard CreateBoard(string name, string color)
        {
            EnsureInit();
            lock (_lock)
            {
                var sort = _boards.Count > 0 ? _boards.Max(b => b.Sort) + 1 : 1;
                using var cmd = _conn.CreateCommand();
                cmd.CommandText = "INSERT INTO boards(name, color, sort, is_snippets) VALUES ($name, $color, $sort, 0); SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("$name", name);
                cmd.Parameters.AddWithValue("$color", color);
                cmd.Parameters.AddWithValue("$sort", sort);
                var id = (long)cmd.ExecuteScalar();
                var board = new ClipBoard { Id = id, Name = name, Color = color, Sort = sort, IsSnippets = false };
                _boards.Add(board);
                return board;
            }
        }

        public static void UpdateBoard(long id, string name, string color)
        {
            EnsureInit();
            lock (_lock)
            {
                var b = _boards.FirstOrDefault(x => x.Id == id);
                if (b == null)
                {
                    return;
                }

                b.Name = name;
                b.Color = color;
                using var cmd = _conn.CreateCommand();
                cmd.CommandText = "UPDATE boards SET name = $name, color = $color WHERE id = $id;";
                cmd.Parameters.AddWithValue("$name", name);
                cmd.Parameters.AddWithValue("$color", color);
                cmd.Parameters.AddWithValue("$id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The snippets board is never deleted. Deleting any other board also drops its item links,
        /// but the items themselves remain in history.
        /// </summary>
        public static void DeleteBoard(long id)
        {
            EnsureInit();
            lock (_lock)
            {
                var b = _boards.FirstOrDefault(x => x.Id == id);
                if (b == null || b.IsSnippets)
                {
                    return;
                }

                _boards.Remove(b);
                using var cmd = _conn.CreateCommand();
                cmd.CommandText = "DELETE FROM boards WHERE id = $id; DELETE FROM board_items WHERE board_id = $id;";
                cmd.Parameters.AddWithValue("$id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Cleanup runs in four passes, in this order. Items whose expiry has passed are removed
        /// even if pinned or on a board. When RetentionDays is above 0, regular items not used
        /// since the cutoff are removed. Then the oldest-used regular items beyond MaxItems are
        /// removed. Last, unprotected images beyond MaxImages are removed. Here "regular" means not
        /// pinned and not on a board.
        /// </summary>
        public static void CleanUp(ClipSettings settings)
        {
            EnsureInit();
            lock (_lock)
            {
                var boardIds = GetAllItemIdsInBoards();
                var now = DateTime.Now;

                foreach (var x in _items.Where(x => x.ExpiresAt.HasValue && x.ExpiresAt.Value <= now).ToList())
                {
                    Remove(x);
                }

                if (settings.RetentionDays > 0)
                {
                    var cutoff = now.AddDays(-settings.RetentionDays);
                    foreach (var x in _items.Where(x => !x.Pinned && !boardIds.Contains(x.Id) && x.LastUsed < cutoff).ToList())
                    {
                        Remove(x);
                    }
                }

                var regular = _items.Where(x => !x.Pinned && !boardIds.Contains(x.Id)).ToList();
                // With MaxItems 100 and 130 regular items, the 30 with the oldest LastUsed are
                // removed.
                if (regular.Count > settings.MaxItems)
                {
                    foreach (var x in regular.OrderBy(x => x.LastUsed).Take(regular.Count - settings.MaxItems).ToList())
                    {
                        Remove(x);
                    }
                }

                var images = _items.Where(x => x.Kind == ClipKind.Image && !x.Pinned && !boardIds.Contains(x.Id)).ToList();
                if (images.Count > settings.MaxImages)
                {
                    foreach (var x in images.OrderBy(x => x.LastUsed).Take(images.Count - settings.MaxImages).ToList())
                    {
                        Remove(x);
                    }
                }
            }
        }

        /// <summary>
        /// A file is deleted only when no item left in _items refers to the same file name, so
        /// entries sharing a file keep it. Delete failures are ignored.
        /// </summary>
        private static void CleanItemFilesIfOrphan(ClipItem item)
        {
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(item.ImageFile) && !_items.Any(x => x.ImageFile == item.ImageFile))
                {
                    try { File.Delete(Path.Combine(ImageFolder, item.ImageFile)); } catch { }
                }

                if (!string.IsNullOrEmpty(item.ThumbFile) && !_items.Any(x => x.ThumbFile == item.ThumbFile))
                {
                    try { File.Delete(Path.Combine(ThumbFolder, item.ThumbFile)); } catch { }
                }

                if (!string.IsNullOrEmpty(item.HtmlFile) && !_items.Any(x => x.HtmlFile == item.HtmlFile))
                {
                    try { File.Delete(Path.Combine(RichFolder, item.HtmlFile)); } catch { }
                }

                if (!string.IsNullOrEmpty(item.RtfFile) && !_items.Any(x => x.RtfFile == item.RtfFile))
                {
                    try { File.Delete(Path.Combine(RichFolder, item.RtfFile)); } catch { }
                }
            }
        }
    }
}
