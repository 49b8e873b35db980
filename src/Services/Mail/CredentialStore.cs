/*
 * Keeps named secrets in one JSON file as a dictionary from name to user and base64 DPAPI
 * ciphertext. Every public call takes the same lock and loads the whole file. It then reads or
 * changes one entry, and for writes it saves the whole dictionary back through a temporary file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services.Mail;

/// <summary>
/// 授权码、refresh_token、API Key 这类秘密，按名字存在 Config Dir / credentials.json：
/// 每一条都用 CurrentUser 的 DPAPI 包一层（和 MsTokenCache 一样），文件里只有密文。
/// 换一个 Windows 账号或换一台电脑就解不开，按没存过处理，需要重新填。
/// </summary>
internal static class CredentialStore
{
    /// <summary>Protect 和 Unprotect 必须用同一份 entropy；改了它，已存的秘密就全读不出来了。</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VelteRix.Credentials.v1");
    /// <summary>
    /// Guards the load-modify-save sequence within this process, so two concurrent writes can't
    /// drop each other's entry.
    /// </summary>
    private static readonly object _file = new();

    private static string FilePath => Path.Combine(ConfigurationService.ConfigDir, "credentials.json");

    private sealed class Entry
    {
        public string User { get; set; } = "";
        public string Secret { get; set; } = "";   // base64(DPAPI 密文)
    }

    /// <summary>
    /// Any read or parse error is swallowed and yields an empty dictionary, just as a missing file
    /// does.
    /// </summary>
    private static Dictionary<string, Entry> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        return new();
    }

    private static void Save(Dictionary<string, Entry> all)
    {
        Directory.CreateDirectory(ConfigurationService.ConfigDir);
        // The JSON goes to a sibling .tmp file first and is then moved over the real file, so a
        // reader never sees a half-written file.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>没存过、或解不开（别的账号 / 别的电脑写的）都返回 null。</summary>
    public static string? Read(string target)
    {
        lock (_file)
        {
            // An entry whose Secret is empty is treated like a missing one.
            if (!Load().TryGetValue(target, out var e) || e.Secret.Length == 0) return null;
            try
            {
                // Bad base64 (FormatException) and ciphertext this user can't decrypt both come
                // back as null rather than as an exception.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(e.Secret), Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
        }
    }

    /// <summary>写入（覆盖同名）；写盘或加密失败返回 false。</summary>
    public static bool Write(string target, string user, string secret)
    {
        lock (_file)
        {
            try
            {
                var all = Load();
                // Replaces any existing entry of that name. A null user or secret is stored as an
                // empty string before encryption.
                all[target] = new Entry
                {
                    User = user ?? "",
                    Secret = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret ?? ""), Entropy, DataProtectionScope.CurrentUser)),
                };
                Save(all);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                UI.Notes.NoteStore.Log("credential write failed " + ex.GetType().Name);
                return false;
            }
        }
    }

    public static void Delete(string target)
    {
        lock (_file)
        {
            var all = Load();
            // Removing a name that isn't there returns without writing the file.
            if (!all.Remove(target)) return;
            try { Save(all); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { UI.Notes.NoteStore.Log("credential delete failed " + ex.GetType().Name); }
        }
    }
}
