/*
 * Picks a one-time verification code out of a mail's subject and body. Extract flattens HTML to
 * single-spaced text, then tries each keyword in list order and each of its occurrences. For each
 * occurrence it searches up to 60 characters after the keyword, then 30 characters before it.
 * FindCode ranks digit and alphanumeric tokens by position, and each token must pass Excluded and
 * Accept. The first accepted token is returned with a source label from the subject, sender name
 * or domain, and a validity time parsed from the text. SelfTest runs fixed cases, including folder
 * names for MailFolders.IsJunkName, and returns a PASS/FAIL report.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace VelteRix.Prototype.Services.Mail;

internal static class MailCodeExtractor
{
    /// <summary>
    /// Order matters because Extract returns on the first keyword that yields a code, so the
    /// specific phrases are tried before the bare "code".
    /// </summary>
    private static readonly string[] Keywords =
    [
        "验证代码", "验证码", "校验码", "动态密码", "动态码", "确认码",
        "安全码", "登录码", "激活码", "认证码",
        "verification code", "one-time code", "one time code", "security code",
        "sign-in code", "login code", "passcode", "OTP", "code"
    ];
    /// <summary>
    /// A code found next to one of these must be 4 to 8 unseparated digits, and the text must also
    /// contain a signal word or a validity phrase.
    /// </summary>
    private static readonly string[] WeakKeywords = ["code", "OTP"];
    /// <summary>
    /// These are searched across the whole cleaned text, not just near the keyword.
    /// </summary>
    private static readonly string[] Signals = ["verify", "verification", "sign in", "log in", "login", "confirm", "authenticate", "验证", "登录", "确认", "身份"];
    /// <summary>
    /// A hit in the 12 characters left of a candidate, or within 8 characters around the keyword,
    /// drops the candidate, e.g. "您的优惠码 834921".
    /// </summary>
    private static readonly string[] Excludes =
    [
        "优惠码", "折扣码", "兑换码", "券码", "邀请码", "推荐码", "订单号", "订单编号", "单号", "快递", "物流", "运单", "发票",
        "promo", "coupon", "discount", "voucher", "gift card", "referral", "order", "tracking", "invoice", "zip code", "postal code"
    ];
    /// <summary>
    /// The rules are tried in this order, the first successful match wins, and group n is the
    /// number of minutes.
    /// </summary>
    private static readonly Regex[] ValidRules =
    [
        new(@"(?<n>\d+)\s*分钟(内)?有效", RegexOptions.Compiled),
        new(@"有效期\s*(为)?\s*(?<n>\d+)\s*分钟", RegexOptions.Compiled),
        new(@"valid for (?<n>\d+) min", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new(@"expires? in (?<n>\d+) min", RegexOptions.IgnoreCase | RegexOptions.Compiled)
    ];
    /// <summary>
    /// This is the fallback, and it counts only when "valid" or "expire" appears within 25
    /// characters on either side.
    /// </summary>
    private static readonly Regex AnyMinutes = new(@"(?<n>\d+)\s*minutes?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex StyleScript = new(@"<(script|style)\b[^>]*>.*?</\1\s*>", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex Tags = new(@"<[^>]+>", RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Matches 4 to 8 digits that may be split by single spaces or hyphens, such as "123 456",
    /// "7731-20" or "6 6 8 1 2 0". The lookarounds stop a match from starting or ending inside a
    /// longer digit run, so "13800138000" and "138-0013-8000" yield no token.
    /// </summary>
    private static readonly Regex DigitTok = new(@"(?<![A-Za-z0-9])(?<![0-9][ -])[0-9](?:[ -]?[0-9]){3,7}(?![A-Za-z0-9])(?![ -]?[0-9])", RegexOptions.Compiled);
    /// <summary>
    /// Only 6 to 8 uppercase letters or digits; Accept later requires a mix of both.
    /// </summary>
    private static readonly Regex AlnumTok = new(@"(?<![A-Za-z0-9])[A-Z0-9]{6,8}(?![A-Za-z0-9])", RegexOptions.Compiled);
    /// <summary>
    /// A letter or digit, a dot, then at least two letters, e.g. "x.com".
    /// </summary>
    private static readonly Regex DomainLike = new(@"[A-Za-z0-9]\.[A-Za-z]{2,}", RegexOptions.Compiled);

    internal static MailCode? Extract(string? subject, string? fromName, string? fromAddress, string? body, bool listUnsubscribe = false)
    {
        string subj = subject ?? string.Empty;
        // Mail carrying List-Unsubscribe is only considered when the subject holds a non-weak
        // keyword.
        if (listUnsubscribe && !HasStrongKeyword(subj)) return null;
        // The subject is joined to the body so a keyword in the subject can pair with a code at
        // the start of the body, e.g. "验证码" plus "20261105".
        string text = CleanText(subj + "\n" + (body ?? string.Empty));
        if (text.Length == 0) return null;
        bool signal = HasSignal(text) || FindValidMinutes(text) is not null;
        foreach (string kw in Keywords)
        {
            bool weak = Array.IndexOf(WeakKeywords, kw) >= 0;
            int start = 0;
            while (start < text.Length)
            {
                int idx = text.IndexOf(kw, start, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) break;
                int kwEnd = idx + kw.Length;
                // This window of 8 characters on each side of the keyword is what Excluded checks,
                // besides the candidate's own left side.
                var ctx = new Ctx(weak, signal, Math.Max(0, idx - 8), Math.Min(text.Length, kwEnd + 8));
                // The forward window is searched first. The backward one catches layouts like
                // "507712 为您的验证码".
                string? code = FindCode(text, kwEnd, Math.Min(text.Length, kwEnd + 60), ctx) ?? FindCode(text, Math.Max(0, idx - 30), idx, ctx);
                if (code is not null) return new MailCode(code, ResolveSource(subject, fromName, fromAddress), ResolveValid(text));
                // The search resumes after this occurrence, so later repeats of the same keyword
                // still get a chance.
                start = kwEnd;
            }
        }
        return null;
    }

    private static bool HasStrongKeyword(string s) => Keywords.Any(k => Array.IndexOf(WeakKeywords, k) < 0 && s.Contains(k, StringComparison.OrdinalIgnoreCase));
    private static bool HasSignal(string text) => Signals.Any(sig => text.Contains(sig, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Defaults to 10 minutes and is clamped to between 1 and 30, so "expires in 45 minutes" gives
    /// 30 minutes.
    /// </summary>
    private static TimeSpan ResolveValid(string text) => TimeSpan.FromMinutes(Math.Clamp(FindValidMinutes(text) ?? 10, 1, 30));

    private static int? FindValidMinutes(string text)
    {
        foreach (Regex rule in ValidRules)
        {
            Match m = rule.Match(text);
            // If the number overflows int, TryParse fails and the next rule is tried.
            if (m.Success && int.TryParse(m.Groups["n"].Value, out int n)) return n;
        }
        foreach (Match m in AnyMinutes.Matches(text))
        {
            int s = Math.Max(0, m.Index - 25), e = Math.Min(text.Length, m.Index + m.Length + 25);
            string win = text.Substring(s, e - s);
            if (win.Contains("valid", StringComparison.OrdinalIgnoreCase) || win.Contains("expire", StringComparison.OrdinalIgnoreCase))
                if (int.TryParse(m.Groups["n"].Value, out int n)) return n;
        }
        return null;
    }

    private static string CleanText(string raw)
    {
        // Script and style blocks go first so their contents, such as ".x{color:red}", never reach
        // the candidate search.
        string s = StyleScript.Replace(raw, " ");
        s = Tags.Replace(s, " ");
        // Decoding runs after tag removal so an encoded "&lt;" in text is not mistaken for a tag;
        // &nbsp; turns into whitespace that the next step collapses.
        s = System.Net.WebUtility.HtmlDecode(s);
        // Collapsing whitespace keeps the fixed-width character windows used elsewhere
        // predictable.
        return Spaces.Replace(s, " ").Trim();
    }

    // ── 区段内按出现位置取候选 ──
    private static string? FindCode(string text, int from, int to, Ctx ctx)
    {
        if (to <= from) return null;
        var toks = new List<(Match M, bool Digit)>();
        // The full text is passed so the lookbehinds still see characters before from. Tokens must
        // end by to, and the loop stops once a match starts past it.
        foreach (Match m in DigitTok.Matches(text, from)) { if (m.Index >= to) break; if (m.Index + m.Length <= to) toks.Add((m, true)); }
        foreach (Match m in AlnumTok.Matches(text, from)) { if (m.Index >= to) break; if (m.Index + m.Length <= to) toks.Add((m, false)); }
        // OrderBy is stable, so if a digit token and an alphanumeric token start at the same
        // index, the digit token is tried first.
        foreach (var (m, digit) in toks.OrderBy(t => t.M.Index))
        {
            if (Excluded(text, m.Index, ctx)) continue;
            string? code = Accept(text, m, digit, ctx);
            if (code is not null) return code;
        }
        return null;
    }

    // 候选左侧 12 字符或关键词上下文命中排除词即丢弃
    private static bool Excluded(string text, int s, Ctx ctx)
    {
        int from = Math.Max(0, s - 12);
        string left = text.Substring(from, s - from);
        string kw = text.Substring(ctx.KwFrom, ctx.KwTo - ctx.KwFrom);
        foreach (string ex in Excludes)
            if (left.Contains(ex, StringComparison.OrdinalIgnoreCase) || kw.Contains(ex, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static string? Accept(string text, Match m, bool digit, Ctx ctx)
    {
        int s = m.Index, e = s + m.Length;
        // Separators are stripped, so "7731-20" becomes "773120".
        string compact = digit ? new string(m.Value.Where(char.IsAsciiDigit).ToArray()) : m.Value;
        if (ctx.Weak)
        {
            // Requiring m.Value to be all digits means spaced or hyphenated groups are rejected
            // under a weak keyword, and so are alphanumeric codes such as "SAVE20".
            if (!digit || m.Value.Any(c => !char.IsAsciiDigit(c)) || compact.Length < 4 || compact.Length > 8) return null;
            if (!ctx.Signal) return null;
        }
        if (digit)
        {
            if (compact.Length == 11) return null;                                // 视为手机号
            // A year from 1900 to 2099 is rejected only if followed, after spaces, by 年, '-' or
            // '.', or if preceded by ©. For example, "2026年" is rejected.
            if (compact.Length == 4 && int.TryParse(compact, out int y) && y is >= 1900 and <= 2099)
            {
                int r = e; while (r < text.Length && text[r] == ' ') r++;         // 「2026年」「2026-」「2026.」
                if (r < text.Length && "年-.".IndexOf(text[r]) >= 0) return null;
                int l = s - 1; while (l >= 0 && text[l] == ' ') l--;              // 「© 2026」版权年份
                if (l >= 0 && text[l] == '©') return null;
            }
            // A digit run directly after "d:" or before ":d" is treated as a clock time, e.g.
            // "12:30".
            if (s >= 2 && text[s - 1] == ':' && char.IsAsciiDigit(text[s - 2])) return null;                       // 「…:30」时间
            if (e + 1 < text.Length && text[e] == ':' && char.IsAsciiDigit(text[e + 1])) return null;             // 「12:45…」时间
        }
        else if (!compact.Any(char.IsAsciiDigit) || !compact.Any(char.IsAsciiLetter)) return null;   // 字母数字码必须数字字母混合
        if (IsInUrlOrEmail(text, s, e)) return null;
        return compact;
    }

    private static bool IsInUrlOrEmail(string text, int s, int e)
    {
        int b = s, en = e;
        while (b > 0 && IsUrlChar(text[b - 1])) b--;
        while (en < text.Length && IsUrlChar(text[en])) en++;
        string tok = text.Substring(b, en - b);
        return tok.Contains("://", StringComparison.Ordinal)
            || tok.Contains("www.", StringComparison.OrdinalIgnoreCase)
            || tok.Contains('@')
            || DomainLike.IsMatch(tok);
    }

    private static bool IsUrlChar(char c) => char.IsAsciiLetterOrDigit(c) || "._:/@-?=&%+#~".IndexOf(c) >= 0;

    private static string ResolveSource(string? subject, string? fromName, string? fromAddress)
    {
        // 1. 标题开头的 【xx】 / [xx] 品牌标识
        if (!string.IsNullOrWhiteSpace(subject))
        {
            // A leading 【淘宝】 or [12306] in the subject gives "淘宝" or "12306".
            Match m = Regex.Match(subject.Trim(), @"^[【\[]([^】\]]+)[】\]]");
            if (m.Success) return Clip(m.Groups[1].Value);
        }
        // 2. 发件人显示名
        if (!string.IsNullOrWhiteSpace(fromName))
        {
            string clean = Regex.Replace(fromName, @"<[^>]*>", "").Trim().Trim('"', '\'', '“', '”', '‘', '’', '「', '」').Trim();
            if (clean.Length > 0) return Clip(clean);
        }
        // 3. 发件人域名的品牌名部分
        if (!string.IsNullOrWhiteSpace(fromAddress))
        {
            int at = fromAddress.LastIndexOf('@');
            string host = (at >= 0 ? fromAddress[(at + 1)..] : fromAddress).Trim(' ', '<', '>').ToLowerInvariant();
            string[] parts = host.Split('.', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                int idx = parts.Length - 2;
                // For a host like "mail.shop.com.cn", the two-letter last label after "com" moves
                // the pick one label left, giving "shop". "mail.taobao.com" gives "taobao".
                if (parts.Length >= 3 && parts[^1].Length == 2 && parts[^2] is "com" or "net" or "org" or "gov" or "edu" or "ac")
                    idx = parts.Length - 3;
                return Clip(parts[idx]);
            }
            if (parts.Length == 1) return Clip(parts[0]);
        }
        return string.Empty;
    }

    private static string Clip(string s)
    {
        s = s.Trim();
        // The label is cut to 12 UTF-16 characters.
        return s.Length <= 12 ? s : s[..12];
    }

    /// <summary>
    /// Weak and Signal drive the checks in Accept, and KwFrom and KwTo bound the keyword window
    /// used by Excluded.
    /// </summary>
    private readonly record struct Ctx(bool Weak, bool Signal, int KwFrom, int KwTo);

    // ── 自测 ──
    internal static string SelfTest()
    {
        var sb = new StringBuilder(); int pass = 0, total = 0;

        void Check(string label, string? subject, string? fromName, string? fromAddress, string? body, string? expectCode, string? expectSource = null, int? expectValidMin = null, bool listUnsub = false)
        {
            total++;
            MailCode? r = Extract(subject, fromName, fromAddress, body, listUnsub);
            string got = r?.Code ?? "null", want = expectCode ?? "null";
            // Source and validity are compared only when the case supplies an expected value.
            bool ok = got == want && (expectSource is null || r?.Source == expectSource)
                      && (expectValidMin is null || (r is not null && r.Valid == TimeSpan.FromMinutes(expectValidMin.Value)));
            if (ok) pass++;
            sb.Append(ok ? "PASS " : "FAIL ").Append(label).Append(" → ").Append(got);
            if (r is not null && expectSource is not null) sb.Append(" [").Append(r.Source).Append(']');
            if (r is not null && expectValidMin is not null) sb.Append(" valid=").Append((int)r.Valid.TotalMinutes).Append("min");
            if (!ok)
            {
                sb.Append("  (expected ").Append(want);
                if (expectSource is not null) sb.Append(" [").Append(expectSource).Append(']');
                if (expectValidMin is not null) sb.Append(" valid=").Append(expectValidMin.Value).Append("min");
                sb.Append(')');
            }
            sb.AppendLine();
        }

        Check("中文 标题来源", "【淘宝】验证码", null, null, "您的验证码是 384625，5分钟内有效。", "384625", "淘宝");
        Check("中文 正文 登录验证码", "通知", null, null, "尊敬的用户，您的登录验证码为：907153，请勿泄露。", "907153");
        Check("中文 动态密码 带空格", "动态密码", null, null, "您的动态密码为 123 456，有效期10分钟", "123456");
        Check("英文 verification code", null, null, null, "Your verification code is 482913. Do not share.", "482913");
        Check("英文 one-time code 带短横线", "Login", null, null, "Use this one-time code: 7731-20 to finish.", "773120");
        Check("HTML 去标签与样式", "Sign in", null, null, "<html><head><style>.x{color:red}</style></head><body><p>Your <b>login code</b> is <span>558 210</span>.</p></body></html>", "558210");
        Check("HTML 实体 nbsp", "提醒", null, null, "验证码&nbsp;&nbsp;264517", "264517");
        Check("字母数字码 A7K9Q2", "Security code", null, null, "Your security code is A7K9Q2 for Acme.", "A7K9Q2");
        Check("年份 2026年 不匹配", "账户提醒", null, null, "您的验证码 2026年 有效", null);
        Check("11 位手机号 不匹配", null, null, null, "验证码将发送至 13800138000，请注意查收", null);
        Check("无验证码的邮件 返回 null", "Welcome", null, "hello@example.com", "Thanks for signing up. Visit https://example.com/?ref=12345678 today.", null);
        Check("链接里的数字 不匹配", "Notice", null, null, "Your code: https://x.com/abc?id=483920", null);
        Check("时间 12:30 不匹配", "Notice", null, null, "验证码有效期至 12:30 前使用", null);
        Check("发件人名称 作来源", "Your code", "\"京东商城\" <noreply@jd.com>", null, "验证码 615307", "615307", "京东商城");
        Check("发件人域名 二级域名作来源", null, null, "no-reply@mail.taobao.com", "验证码 908877", "908877", "taobao");
        Check("带连字符的 11 位号 不匹配", null, null, null, "验证码 138-0013-8000", null);
        Check("只有字母的串 不匹配", "Alert", null, null, "security code ABCDEFGH only", null);
        Check("标题里的关键词 + 8 位数字", "验证码", null, null, "20261105", "20261105");
        Check("单字符空格分隔 6 位", "【12306】验证码", null, null, "您的验证码为 6 6 8 1 2 0", "668120", "12306");
        Check("关键词在后面 向前找", "Code", null, null, "文本 507712 为您的验证码", "507712");
        Check("空正文", "验证码", null, null, "", null);
        Check("全部为空", null, null, null, null, null);
        Check("排除 优惠码 SAVE20（弱关键词 + 字母码）", null, null, null, "Use code SAVE20 for 20% off", null);
        Check("排除 您的优惠码 834921", null, null, null, "您的优惠码 834921", null);
        Check("排除 订单号 20261105123", null, null, null, "订单号 20261105123", null);
        Check("排除 order code 553201", null, null, null, "Your order code 553201 has shipped", null);
        Check("弱关键词 code + 确认信号 Sign in", null, null, null, "Your code is 482913. Sign in to continue", "482913");
        Check("中文 验证码 5 分钟有效", null, null, null, "验证码 384625，5分钟内有效", "384625", null, 5);
        Check("英文 expires in 15 minutes", null, null, null, "This code expires in 15 minutes: 771204", "771204", null, 15);
        Check("OTP 6655 + 标题 Login", "Login", null, null, "OTP 6655", "6655");
        Check("List-Unsubscribe 周报 不认", "周报", null, null, "本周 code 123456 请查收", null, null, null, listUnsub: true);
        // Each pair is a folder name and whether IsJunkName should report it as junk.
        foreach ((string name, bool junk) in new[] { ("Junk", true), ("Spam", true), ("垃圾邮件", true), ("垃圾箱", true), ("[Gmail]/Spam", true), ("&V4NXPpCuTvY-", true),
            ("INBOX", false), ("Sent", false), ("Junk mail archive", false), ("", false), ("[Gmail]/Drafts", false) })
        {
            total++;
            bool got = MailFolders.IsJunkName(name);
            bool ok = got == junk;
            if (ok) pass++;
            sb.Append(ok ? "PASS" : "FAIL").Append(" 垃圾箱名 [").Append(name).Append("] → ").Append(got ? "junk" : "not junk").AppendLine();
        }
        sb.AppendLine($"Summary: {pass}/{total} passed");
        return sb.ToString();
    }
}
