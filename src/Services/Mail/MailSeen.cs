/*
 * Remembers the 50 most recent message IDs, shared across threads, so a repeated ID can be
 * recognised. The queue keeps arrival order and the set gives fast lookup.
 */
using System.Collections.Generic;

namespace VelteRix.Prototype.Services.Mail;

internal static class MailSeen
{
    private static readonly object _gate = new();
    private static readonly Queue<string> _order = new();
    private static readonly HashSet<string> _set = new(StringComparer.Ordinal);
    private const int Max = 50;

    /// <summary>最近已处理过的邮件 ID 再次出现时返回 true。</summary>
    public static bool SeenBefore(string messageId)
    {
        // Blank IDs are never recorded and always report false.
        if (string.IsNullOrWhiteSpace(messageId)) return false;
        string id = messageId.Trim();
        lock (_gate)
        {
            if (_set.Contains(id)) return true;
            _set.Add(id);
            _order.Enqueue(id);
            while (_order.Count > Max) _set.Remove(_order.Dequeue());
            return false;
        }
    }
}
