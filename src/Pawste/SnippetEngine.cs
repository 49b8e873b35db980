/*
 * Replaces {name} placeholders in snippet text with the clipboard text, the current date, time or
 * weekday, or a random number. The regex matches braces with no nested braces inside, and names
 * are trimmed before lookup. Unknown names keep their full braced text.
 */
using System;
using System.Text.RegularExpressions;

namespace VelteRix.Prototype.Pawste;

public static class SnippetEngine
{
    private static readonly Regex VarRegex = new(@"\{([^{}]+)\}", RegexOptions.Compiled);

    public static string Expand(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Text without both brace characters cannot match, so the regex is skipped.
        if (!text.Contains('{') || !text.Contains('}')) return text;

        return VarRegex.Replace(text, match =>
        {
            var varName = match.Groups[1].Value.Trim();
            switch (varName)
            {
                case "剪贴板":
                    try
                    {
                        // Clipboard access can throw, for example when it is called off an STA
                        // thread. The catch then falls through to an empty result.
                        if (System.Windows.Forms.Clipboard.ContainsText())
                            return System.Windows.Forms.Clipboard.GetText() ?? "";
                    }
                    catch { }
                    break;
                case "日期":
                    return DateTime.Now.ToString("yyyy-MM-dd");
                case "时间":
                    return DateTime.Now.ToString("HH:mm");
                case "日期时间":
                    return DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                case "星期":
                    // The weekday is always formatted with zh-CN culture, whatever the current
                    // culture is.
                    return DateTime.Now.ToString("dddd", new System.Globalization.CultureInfo("zh-CN"));
                case "随机数":
                    // The upper bound is exclusive, so the result is a 4-digit number from 1000 to
                    // 9999.
                    return Random.Shared.Next(1000, 10000).ToString();
                default:
                    return match.Value;
            }
            // Reached only from the clipboard case, when there is no text or reading failed.
            return "";
        });
    }
}
