/*
 * Maps an email address to a preset IMAP server record by its domain. ForAddress takes the text
 * after the last '@', trims spaces and trailing dots, and looks it up case-insensitively in
 * ByDomain. IsMicrosoft reuses that lookup and compares the provider name with OutlookName. All
 * lists the providers offered for picking, and it leaves out Outlook.
 */
namespace VelteRix.Prototype.Services.Mail;

/// <summary>一个第三方邮箱的 IMAP 参数。</summary>
internal sealed record MailProvider(string Name, string Host, int Port, string Hint);

/// <summary>
/// 用邮箱域名带出 IMAP 服务器。
///
/// 第三方邮箱填的是授权码，不是登录密码；这里留的是「在哪儿开」的提示。
/// </summary>
internal static class MailProviders
{
    private const string GenericHint = "网页版 → 设置 → POP3/SMTP/IMAP → 开启 IMAP，生成授权码";

    /// <summary>
    /// IsMicrosoft compares against this name, so it must stay equal to the Name of the Outlook
    /// record.
    /// </summary>
    internal const string OutlookName = "Outlook";
    internal const string OutlookHost = "outlook.office365.com";

    private static readonly MailProvider Qq = new(
        "QQ邮箱", "imap.qq.com", 993,
        "QQ邮箱网页版 → 设置 → 账号 → 开启 IMAP/SMTP 服务，按提示生成「授权码」，填在这里（不是 QQ 密码）");

    private static readonly MailProvider NetEase163 = new("163 邮箱", "imap.163.com", 993, GenericHint);
    private static readonly MailProvider NetEase126 = new("126 邮箱", "imap.126.com", 993, GenericHint);
    private static readonly MailProvider Yeah       = new("Yeah 邮箱", "imap.yeah.net", 993, GenericHint);
    private static readonly MailProvider Sina       = new("新浪邮箱", "imap.sina.com", 993, GenericHint);
    private static readonly MailProvider Aliyun     = new("阿里邮箱", "imap.aliyun.com", 993, GenericHint);

    private static readonly MailProvider ExMail = new(
        "腾讯企业邮", "imap.exmail.qq.com", 993,
        "企业邮 → 设置 → 客户端设置 → 开启 IMAP，用「客户端专用密码」");

    private static readonly MailProvider Gmail = new(
        "Gmail", "imap.gmail.com", 993,
        "需要开启两步验证，然后在 Google 账号 → 安全 → 应用专用密码 生成一个");

    private static readonly MailProvider ICloud = new(
        "iCloud 邮件", "imap.mail.me.com", 993,
        "appleid.apple.com → 登录与安全 → App 专用密码");

    /// <summary>微软邮箱：用微软账号登录，不需要授权码。</summary>
    private static readonly MailProvider Outlook = new(
        "Outlook", "outlook.office365.com", 993,
        "用微软账号登录，不需要授权码。第一次要先填微软应用的 Client ID（只需一次）");

    /// <summary>这个地址是不是微软邮箱。</summary>
    internal static bool IsMicrosoft(string email) =>
        ForAddress(email ?? "")?.Name == OutlookName;

    /// <summary>
    /// Holds nine entries; Outlook is reachable only through domain lookup, never from this list.
    /// </summary>
    internal static IReadOnlyList<MailProvider> All { get; } =
        [Qq, NetEase163, NetEase126, Yeah, Sina, Aliyun, ExMail, Gmail, ICloud];

    internal static MailProvider? ForAddress(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        // Using the last '@' still finds the domain when the local part itself contains '@'.
        var at = email.LastIndexOf('@');
        // An address with no '@' or ending in '@' has no domain, so it yields null.
        if (at < 0 || at == email.Length - 1) return null;
        var domain = email[(at + 1)..].Trim().TrimEnd('.');
        return ByDomain.TryGetValue(domain, out var p) ? p : null;
    }

    /// <summary>
    /// Static initializers run in text order, so the provider fields above must come first or this
    /// table would hold nulls. Only exact domains match, so "mail.qq.com" finds nothing.
    /// </summary>
    private static readonly Dictionary<string, MailProvider> ByDomain = new(StringComparer.OrdinalIgnoreCase)
    {
        ["qq.com"]          = Qq,
        ["foxmail.com"]     = Qq,
        ["163.com"]         = NetEase163,
        ["126.com"]         = NetEase126,
        ["yeah.net"]        = Yeah,
        ["sina.com"]        = Sina,
        ["sina.cn"]         = Sina,
        ["aliyun.com"]      = Aliyun,
        ["gmail.com"]       = Gmail,
        ["googlemail.com"]  = Gmail,
        ["icloud.com"]      = ICloud,
        ["me.com"]          = ICloud,
        ["mac.com"]         = ICloud,
        // 微软的消费者邮箱域名都归到 Outlook 这一行 —— 不需要授权码。
        ["outlook.com"]     = Outlook,
        ["hotmail.com"]     = Outlook,
        ["live.com"]        = Outlook,
        ["msn.com"]         = Outlook,
        ["outlook.cn"]      = Outlook,
    };
}
