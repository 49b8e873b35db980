/*
 * Signs Microsoft mail accounts in through MSAL as a public client and hands out IMAP access
 * tokens for them. The client id is read from a JSON file in the config directory on every GetApp
 * call, and the built MSAL app is cached under a lock until that id changes or SaveClientId clears
 * it. LoginAsync tries the system browser first and falls back to a device code unless the user
 * cancelled or the error points at the app registration. GetTokenAsync later finds the stored
 * account and renews tokens silently, turning "needs UI" into MsReloginException. MsTokenCache
 * hooks the MSAL cache so it is loaded from and saved to a DPAPI-protected file around every
 * access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace VelteRix.Prototype.Services.Mail;

/// <summary>
/// 微软（Outlook.com / Hotmail / Live）的 OAuth 登录。
/// 用 MSAL 走微软公共客户端（不借别的客户端 id，是这台电脑自己注册的一个微软应用）。
/// 先试「打开浏览器登录」，打不开换「到这里：网址 + 代码」（设备代码）。
///
/// 注意：本机已缓存的令牌跟着这个应用的 id 走——改了 id 以后，要重新登录一次那个账号。
/// </summary>
internal static class MsOAuth
{
    /// <summary>
    /// Passed to the builder with authority validation switched on; the same authority and redirect
    /// serve every flow this app object runs.
    /// </summary>
    private const string Authority = "https://login.microsoftonline.com/common";
    private const string RedirectUri = "http://localhost";

    /// <summary>
    /// Shared by the interactive, device-code and silent calls; offline_access is what gets MSAL a
    /// refresh token, which GetTokenAsync relies on to renew without a browser.
    /// </summary>
    internal static readonly string[] Scopes =
    {
        "https://outlook.office.com/IMAP.AccessAsUser.All",
        "offline_access",
        "email",
        "openid",
    };

    /// <summary>
    /// _gate covers _app and _appClientId as a pair; _appClientId records which id _app was built
    /// with, so GetApp can tell when the stored id has changed.
    /// </summary>
    private static readonly object _gate = new();
    private static IPublicClientApplication? _app;
    private static string? _appClientId;

    /// <summary>
    /// Holds a JSON object whose "ClientId" string property LoadClientId reads and SaveClientId
    /// writes.
    /// </summary>
    private static string AppFile => System.IO.Path.Combine(Storage.ConfigurationService.ConfigDir, "mail_ms_app.json");
    private static string CacheFile => System.IO.Path.Combine(Storage.ConfigurationService.ConfigDir, "mail_ms_cache.bin");
    /// <summary>
    /// Captures the digits after the first "AADSTS" in an error message; IsConfigError, CodeOf and
    /// Explain all key off this one match.
    /// </summary>
    private static readonly Regex AadRe = new(@"AADSTS(\d+)", RegexOptions.Compiled);

    internal static bool IsValidClientId(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        // Format "D" demands 32 hex digits in 8-4-4-4-12 hyphen groups, in either case; the
        // all-zero GUID is refused, and one missing digit is enough to fail.
        return Guid.TryParseExact(s.Trim(), "D", out var g) && g != Guid.Empty;
    }

    internal static string? LoadClientId()
    {
        // A missing file, bad JSON, a non-string value or an invalid id all end as null, which
        // GetApp treats as "not configured".
        try
        {
            if (!System.IO.File.Exists(AppFile)) return null;
            var txt = System.IO.File.ReadAllText(AppFile);
            using var doc = JsonDocument.Parse(txt);
            if (doc.RootElement.TryGetProperty("ClientId", out var el) && el.ValueKind == JsonValueKind.String)
            {
                var s = el.GetString()?.Trim();
                return IsValidClientId(s) ? s : null;
            }
        }
        catch { }
        return null;
    }

    internal static bool SaveClientId(string? clientId)
    {
        // A null or invalid id returns false before the file is touched.
        var id = (clientId ?? "").Trim();
        if (!IsValidClientId(id)) return false;
        try
        {
            // Writing to a temp file and moving it over the real one means a reader never sees
            // half-written JSON.
            var tmp = AppFile + ".tmp";
            System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["ClientId"] = id,
            }, new JsonSerializerOptions { WriteIndented = true }));
            System.IO.File.Move(tmp, AppFile, overwrite: true);
            // Dropping the cached app makes the next GetApp rebuild it with the new id.
            lock (_gate) { _app = null; _appClientId = null; }
            return true;
        }
        catch { return false; }
    }

    private static IPublicClientApplication? GetApp()
    {
        // Read outside the lock on every call, so a changed file takes effect without a restart.
        var id = LoadClientId();
        if (id == null) return null;
        lock (_gate)
        {
            // Compared case-insensitively, because the same GUID written in different case must
            // not trigger a rebuild.
            if (_app != null && string.Equals(_appClientId, id, StringComparison.OrdinalIgnoreCase))
                return _app;
            var app = PublicClientApplicationBuilder.Create(id)
                .WithAuthority(Authority, true)
                .WithRedirectUri(RedirectUri)
                .Build();
            // The disk hooks are attached before the app is published, so every token call on it
            // goes through the file.
            MsTokenCache.Attach(app.UserTokenCache);
            _app = app;
            _appClientId = id;
            return app;
        }
    }

    /// <summary>按微软账号的邮箱，登录一次。</summary>
    internal static async Task<MsLoginResult> LoginAsync(string address, Action<string, string>? onDeviceCode, CancellationToken ct)
    {
        var app = GetApp();
        if (app == null)
            return new MsLoginResult("先填微软应用的 Client ID", false, null, null);

        try
        {
            // Uses the system browser rather than an embedded view, prefilled with the address;
            // the two HTML pages are what the browser shows after the redirect.
            var r = await app.AcquireTokenInteractive(Scopes)
                .WithUseEmbeddedWebView(false)
                .WithLoginHint(address)
                .WithSystemWebViewOptions(new SystemWebViewOptions
                {
                    HtmlMessageSuccess = "<html><head><meta charset=\"utf-8\"><title>天才猫</title></head><body style=\"font-family:sans-serif;text-align:center;margin-top:20vh\"><h2>登录成功</h2><p>可以回到天才猫了，这个页面可以关掉。</p></body></html>",
                    HtmlMessageError = "<html><head><meta charset=\"utf-8\"><title>天才猫</title></head><body style=\"font-family:sans-serif;text-align:center;margin-top:20vh\"><h2>登录没成功</h2><p>回到天才猫看看提示。</p></body></html>",
                })
                .ExecuteAsync(ct);
            // The home account id returned here is what FindAccountAsync matches first through
            // MailAccount.MsHomeId.
            return new MsLoginResult(null, false, r.Account?.HomeAccountId?.Identifier, r.Account?.Username);
        }
        catch (Exception ex)
        {
            // A cancellation returns at once; configuration errors (70002, 7000218, 700016) also
            // stop here, since a device code would use the same registration; every other failure
            // falls through to the device-code flow.
            var cancelled = IsCancel(ex, ct);
            var reason = Explain(ex.Message, (ex as MsalException)?.ErrorCode, cancelled);
            var code = CodeOf(ex.Message, (ex as MsalException)?.ErrorCode, ex.GetType().Name);
            UI.Notes.NoteStore.Log($"mail ms interactive {(cancelled ? "cancelled" : "fail " + code)}");
            if (cancelled) return new MsLoginResult(reason, true, null, null);
            if (IsConfigError(ex.Message)) return new MsLoginResult(reason, false, null, null);
        }

        try
        {
            var r = await app.AcquireTokenWithDeviceCode(Scopes,
                    dc =>
                    {
                        // Exceptions from the caller's callback are swallowed so a UI fault cannot
                        // abort the login; MSAL then waits for the user to enter the code or for
                        // ct to cancel.
                        try { onDeviceCode?.Invoke(dc.UserCode, dc.VerificationUrl); } catch { }
                        return Task.CompletedTask;
                    })
                .ExecuteAsync(ct);
            return new MsLoginResult(null, false, r.Account?.HomeAccountId?.Identifier, r.Account?.Username);
        }
        catch (Exception ex)
        {
            var cancelled = IsCancel(ex, ct);
            var code = CodeOf(ex.Message, (ex as MsalException)?.ErrorCode, ex.GetType().Name);
            UI.Notes.NoteStore.Log($"mail ms devicecode {(cancelled ? "cancelled" : "fail " + code)}");
            var reason = Explain(ex.Message, (ex as MsalException)?.ErrorCode, cancelled);
            // This second failure is final, and the result carries the reason and the cancelled
            // flag.
            return new MsLoginResult(reason, cancelled, null, null);
        }
    }

    /// <summary>
    /// An exact match on the stored home id wins; otherwise the username is compared to the address
    /// ignoring case; null when the cache holds neither, for example after the cache file is lost.
    /// </summary>
    private static async Task<IAccount?> FindAccountAsync(IPublicClientApplication app, MailAccount acc)
    {
        var all = (await app.GetAccountsAsync()).ToList();
        IAccount? acct = null;
        if (!string.IsNullOrEmpty(acc.MsHomeId))
            acct = all.FirstOrDefault(x => x.HomeAccountId?.Identifier == acc.MsHomeId);
        acct ??= all.FirstOrDefault(x => string.Equals(x.Username, acc.Address, StringComparison.OrdinalIgnoreCase));
        return acct;
    }

    /// <summary>
    /// Throws MsReloginException when no client id is set, no cached account matches, or MSAL
    /// requires UI; other errors propagate. forceRefresh makes MSAL skip any cached access token.
    /// </summary>
    internal static async Task<string> GetTokenAsync(MailAccount acc, bool forceRefresh, CancellationToken ct)
    {
        var app = GetApp();
        if (app == null) throw new MsReloginException();
        var account = await FindAccountAsync(app, acc);
        if (account == null) throw new MsReloginException();
        try
        {
            var r = await app.AcquireTokenSilent(Scopes, account)
                .WithForceRefresh(forceRefresh)
                .ExecuteAsync(ct);
            return r.AccessToken;
        }
        catch (MsalUiRequiredException) { throw new MsReloginException(); }
    }

    /// <summary>把这一条微软账号从缓存里摘掉（点登出用）。</summary>
    internal static async Task RemoveAccountAsync(MailAccount acc)
    {
        // Every failure is swallowed, and no app or no matching account simply means nothing to
        // remove; a removal changes the cache, so the after-access hook rewrites the file.
        try
        {
            var app = GetApp();
            if (app == null) return;
            var account = await FindAccountAsync(app, acc);
            if (account != null) await app.RemoveAsync(account);
        }
        catch { }
    }

    private static bool IsCancel(Exception ex, CancellationToken ct)
    {
        // The caller's token being cancelled counts even when the exception is of another kind.
        if (ex is OperationCanceledException || ct.IsCancellationRequested) return true;
        return ex is MsalException m && string.Equals(m.ErrorCode, "authentication_canceled", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsConfigError(string message)
    {
        var m = AadRe.Match(message ?? "");
        var code = m.Success ? m.Groups[1].Value : null;
        // 50011 (redirect) is deliberately not here, so a redirect mismatch still falls back to
        // the device code.
        return code == "70002" || code == "7000218" || code == "700016";
    }

    /// <summary>
    /// "AADSTS50076: …" gives "AADSTS50076"; "boom" with MSAL code "no_network" gives "no_network";
    /// with neither, the fallback is returned (exception type name in LoginAsync, "unknown" in
    /// Explain).
    /// </summary>
    private static string CodeOf(string message, string? msalCode, string fallback)
    {
        var m = AadRe.Match(message ?? "");
        if (m.Success) return "AADSTS" + m.Groups[1].Value;
        return string.IsNullOrWhiteSpace(msalCode) ? fallback : msalCode!;
    }

    internal static string Explain(string message, string? msalCode, bool cancelled)
    {
        // Cancellation overrides any error code in the message.
        if (cancelled) return "已取消";
        var m = AadRe.Match(message ?? "");
        var code = m.Success ? m.Groups[1].Value : null;
        if (code == "70002" || code == "7000218") return "Azure 里没有打开「允许公共客户端流」";
        if (code == "50011") return "重定向地址不对，需要在 Azure 里加 http://localhost";
        if (code == "700016") return "Client ID 不对";
        return $"登录没成功：{CodeOf(message, msalCode, "unknown")}";
    }

    // --------------------------------------------------------------------
    // 纯逻辑自检
    // --------------------------------------------------------------------
    internal static string SelfTest()
    {
        // Each check adds one PASS or FAIL line, and the last line reports pass/total.
        var sb = new StringBuilder();
        var total = 0; var pass = 0;
        void Check(string name, bool ok, string detail)
        {
            total++; if (ok) pass++;
            sb.AppendLine((ok ? "PASS " : "FAIL ") + name + " -> " + detail);
        }
        void CheckExplain(string label, string msg, bool cancelled, string expect)
        {
            var r = Explain(msg, null, cancelled);
            Check(label, r == expect, r);
        }

        sb.AppendLine("selftest=msoauth  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine("[Client ID 格式]");
        foreach (var (s, ok) in new[] {
            ("1a2b3c4d-1234-5678-9abc-def012345678", true),
            ("9F8E7D6C-5B4A-3210-FEDC-BA9876543210", true), // 大小写都行
            ("not-a-guid", false),
            ("1a2b3c4d-1234-5678-9abc-def01234567", false), // 少一位
        })
            Check($"guid '{s}'", IsValidClientId(s) == ok, IsValidClientId(s) ? "valid" : "invalid");

        sb.AppendLine("[错误码映射]");
        CheckExplain("AADSTS70002", "AADSTS70002: The provided client is not supported for this feature.",
            false, "Azure 里没有打开「允许公共客户端流」");
        CheckExplain("AADSTS7000218", "AADSTS7000218: The request body must contain 'client_assertion' or 'client_secret'.",
            false, "Azure 里没有打开「允许公共客户端流」");
        CheckExplain("AADSTS50011", "AADSTS50011: The redirect URI 'http://localhost' does not match.",
            false, "重定向地址不对，需要在 Azure 里加 http://localhost");
        CheckExplain("AADSTS700016", "AADSTS700016: Application with identifier was not found in the directory.",
            false, "Client ID 不对");
        CheckExplain("用户取消", "authentication_canceled", true, "已取消");
        CheckExplain("其它 AADSTS50076", "AADSTS50076: Due to a configuration change, you must use multi-factor authentication.",
            false, "登录没成功：AADSTS50076");
        var other = Explain("boom", "no_network", false);
        Check("其它 无 AADSTS（MSAL 错误码）", other == "登录没成功：no_network", other);

        sb.AppendLine("[令牌缓存 DPAPI 往返（假数据，只在内存里）]");
        try
        {
            // The round trip runs on made-up bytes in memory only and never touches the cache
            // file.
            var plain = Encoding.UTF8.GetBytes("fake-cache-data-0123456789-不是真令牌");
            var cipher = MsTokenCache.Protect(plain);
            var back = MsTokenCache.Unprotect(cipher);
            Check("加密后和原文不同", !cipher.AsSpan().SequenceEqual(plain), $"cipher {cipher.Length} bytes, plain {plain.Length} bytes");
            Check("密文里找不到原文", IndexOf(cipher, Encoding.UTF8.GetBytes("fake-cache-data")) < 0, "ok");
            Check("解密后和原文一致", back.AsSpan().SequenceEqual(plain), back.AsSpan().SequenceEqual(plain) ? "match" : "mismatch");
        }
        catch (Exception ex) { Check("DPAPI 往返", false, ex.GetType().Name); }

        sb.AppendLine("RESULT " + pass + "/" + total + (pass == total ? " ALL PASS" : " HAS FAIL"));
        return sb.ToString();
    }

    /// <summary>
    /// Plain byte-by-byte search returning the first index or -1; an empty needle returns 0.
    /// </summary>
    private static int IndexOf(byte[] hay, byte[] needle)
    {
        for (var i = 0; i + needle.Length <= hay.Length; i++)
        {
            var j = 0; while (j < needle.Length && hay[i + j] == needle[j]) j++;
            if (j == needle.Length) return i;
        }
        return -1;
    }
}

/// <summary>
/// MSAL 的令牌缓存写在磁盘上（Config Dir / mail_ms_cache.bin），用 CurrentUser 的 DPAPI 包一层。
/// 写成一次完整替换（tmp + Move），不会写一半就关掉。
/// 这里存的是「能替人收邮件」的令牌，任何试图把它摊开的路都不开。
/// </summary>
internal static class MsTokenCache
{
    /// <summary>
    /// Extra DPAPI input; Unprotect needs the same bytes, so changing it leaves an existing cache
    /// file unreadable, and the swallowed error means the user has to sign in again.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VelteRix.MailMs.v1");
    /// <summary>
    /// Serializes reading and writing of the cache file within this process.
    /// </summary>
    private static readonly object _file = new();

    private static string CacheFile => System.IO.Path.Combine(Storage.ConfigurationService.ConfigDir, "mail_ms_cache.bin");

    /// <summary>
    /// CurrentUser scope ties the ciphertext to the current Windows user.
    /// </summary>
    internal static byte[] Protect(byte[] data) =>
        System.Security.Cryptography.ProtectedData.Protect(data, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);

    internal static byte[] Unprotect(byte[] data) =>
        System.Security.Cryptography.ProtectedData.Unprotect(data, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);

    internal static void Attach(ITokenCache cache)
    {
        // Before each MSAL cache access the file is decrypted and loaded; a missing file leaves
        // the in-memory cache as it is, and read, decrypt or parse errors are ignored.
        cache.SetBeforeAccess(args =>
        {
            lock (_file)
            {
                try
                {
                    if (System.IO.File.Exists(CacheFile))
                        args.TokenCache.DeserializeMsalV3(Unprotect(System.IO.File.ReadAllBytes(CacheFile)));
                }
                catch { }
            }
        });
        cache.SetAfterAccess(args =>
        {
            // The file is written only when MSAL reports that the cache changed.
            if (!args.HasStateChanged) return;
            lock (_file)
            {
                try
                {
                    // The data is encrypted before it reaches disk, then written to a temp file
                    // and moved over the old one.
                    var data = Protect(args.TokenCache.SerializeMsalV3());
                    var tmp = CacheFile + ".tmp";
                    System.IO.File.WriteAllBytes(tmp, data);
                    System.IO.File.Move(tmp, CacheFile, overwrite: true);
                }
                catch { }
            }
        });
    }
}
