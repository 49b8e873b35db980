/*
 * Decides whether an IMAP folder is a junk folder by comparing the final path segment,
 * case-insensitively, against known names.
 */
namespace VelteRix.Prototype.Services.Mail;

/// <summary>
/// IMAP 垃圾箱识别：按文件夹名最后一段与常见垃圾箱名比较（不区分大小写）。
/// </summary>
internal static class MailFolders
{
    private static readonly string[] JunkNames = ["junk", "spam", "垃圾邮件", "垃圾箱", "&V4NXPpCuTvY-"];

    public static bool IsJunkName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Both '/' and '.' split segments, so "[Gmail]/Spam" gives "Spam", while "Junk mail
        // archive" stays whole and fails.
        string last = name.Trim().Split('/', '.')[^1].Trim();
        return JunkNames.Any(j => last.Equals(j, StringComparison.OrdinalIgnoreCase));
    }
}
