/*
 * Tests whether a keyword appears in text as a whole token, after dropping every line that starts
 * with "gal" once leading whitespace is trimmed.
 */
using System;
using System.Text;

namespace VelteRix.Prototype
{
    // 关键词按词边界匹配: 以 "gal" 开头的行不参与匹配; 以 '=' 结尾的关键词只检查左边界
    internal static class SnapshotKeywords
    {
        internal static bool Has(string text, string kw)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(kw))
                return false;

            var sb = new StringBuilder(text.Length);
            foreach (var line in text.Split('\n', StringSplitOptions.None))
            {
                // The check is ordinal and case-sensitive, so a line starting with "Gal" is kept.
                if (!line.TrimStart().StartsWith("gal", StringComparison.Ordinal))
                    sb.Append(line).Append('\n');
            }

            var body = sb.ToString();
            bool openRight = kw.EndsWith('=');
            int from = 0;
            while (from <= body.Length)
            {
                int idx = body.IndexOf(kw, from, StringComparison.Ordinal);
                if (idx < 0)
                    return false;

                int end = idx + kw.Length;
                bool leftOk = idx == 0 || !IsWordChar(body[idx - 1]);
                // For example, kw "max=" in "max=5" matches at index 0 without a right check,
                // while kw "ax" in "max" is rejected because 'm' precedes it.
                bool rightOk = openRight || end >= body.Length || !IsWordChar(body[end]);
                if (leftOk && rightOk)
                    return true;

                // Advance by one character so that overlapping occurrences are still tried.
                from = idx + 1;
            }
            return false;
        }

        private static bool IsWordChar(char c)
        {
            // Only ASCII letters and digits count, so underscore and non-ASCII letters act as
            // boundaries.
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
        }
    }
}
