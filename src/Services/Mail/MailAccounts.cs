/*
 * Stores mail account settings as an indented JSON list in the config directory. Load gives an
 * empty list when the file is missing, unreadable or holds JSON null, and Save swallows every
 * error, so neither method throws.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services.Mail;

internal sealed class MailAccount
{
    public string Address { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 993;
    /// false = 明文 IMAP、不加 TLS（只给本机的替身服务器 stubs/MailStandIn 用）；旧文件无此键即按 true
    public bool Ssl { get; set; } = true;
    public bool Enabled { get; set; } = true;
    /// 认证方式：password=普通 IMAP 密码（默认，旧文件无此键即按此）；oauth-ms=微软 OAuth 登录
    public string Auth { get; set; } = "password";
    /// oauth-ms 的微软账号 home account id
    public string MsHomeId { get; set; } = "";
    /// <summary>
    /// Derived from Auth and compared case-insensitively, so "OAuth-MS" also counts; JsonIgnore
    /// keeps it out of the saved file.
    /// </summary>
    [JsonIgnore]
    public bool IsMs => string.Equals(Auth, "oauth-ms", StringComparison.OrdinalIgnoreCase);
}

internal static class MailAccounts
{
    private static string FilePath => Path.Combine(ConfigurationService.ConfigDir, "mail_accounts.json");

    public static List<MailAccount> Load()
    {
        try { if (File.Exists(FilePath)) return JsonSerializer.Deserialize<List<MailAccount>>(File.ReadAllText(FilePath)) ?? new(); }
        catch { }
        return new();
    }

    public static void Save(List<MailAccount> list)
    {
        try
        {
            string tmp = FilePath + ".tmp";
            // Writing to a side file and then moving it over the target means a write that fails
            // partway leaves the previous file in place.
            File.WriteAllText(tmp, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, true);
        }
        catch { }
    }

    public static string KeyOf(string address) => address.Trim().ToLowerInvariant();
}
