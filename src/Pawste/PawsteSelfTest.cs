/*
 * Runs a fixed set of checks on the clip detectors, ID/card validators, text transforms and
 * snippet expansion. It collects one PASS or FAIL line per check, showing the expected and actual
 * values. The lines go to the out list and to selftest.log in the clip store folder, and the
 * result is true only if every check passed. A failure to write the log is ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VelteRix.Prototype.Pawste;

public static class PawsteSelfTest
{
    public static bool RunAll(out List<string> logLines)
    {
        var lines = new List<string>();
        bool allPass = true;

        // Uses the default equality comparer, so strings compare ordinally. One failed check sets
        // allPass to false for the rest of the run.
        void AssertEq<T>(string testName, T expected, T actual)
        {
            bool pass = EqualityComparer<T>.Default.Equals(expected, actual);
            if (!pass) allPass = false;
            string status = pass ? "PASS" : "FAIL";
            lines.Add($"{status} {testName} 期望:{expected} 实际:{actual}");
        }

        // 1. 颜色检测
        AssertEq("Color Hex", true, ClipCapture.LooksLikeColor("#FF6A5A"));
        AssertEq("Color RGB", true, ClipCapture.LooksLikeColor("rgb(1, 2, 3)"));
        AssertEq("Color RGBA", true, ClipCapture.LooksLikeColor("rgba(255, 106, 90, 0.8)"));

        // 2. 链接检测
        AssertEq("Link Http", true, ClipCapture.LooksLikeLink("https://a.com/x"));
        // A bare domain with no scheme is expected not to count as a link.
        AssertEq("Plain Text Not Link", false, ClipCapture.LooksLikeLink("a.com"));

        // 3. 代码检测
        string codeSample = "public class Test\n{\n    int a = 1;\n}";
        var isCode = ClipCapture.LooksLikeCode(codeSample, out var lang);
        AssertEq("Code Detection", true, isCode);
        AssertEq("Code Language Guess", "C#", lang);

        // 卡号与身份证校验
        AssertEq("Luhn Valid", true, ClipCapture.CheckLuhn("49927398716"));
        AssertEq("Luhn Invalid", false, ClipCapture.CheckLuhn("49927398717"));
        AssertEq("Chinese ID Valid", true, ClipCapture.CheckChineseIdCard("11010519491231002X"));
        // The two IDs differ only in the final check character, so this checks the check-digit
        // step.
        AssertEq("Chinese ID Invalid", false, ClipCapture.CheckChineseIdCard("110105194912310021"));

        // 4. 文本转换
        AssertEq("ToUpper", "HELLO WORLD", TextTransforms.ToUpper("hello world"));
        // Traced through RemoveNewlines: the \r\n\r\n run becomes one space, leaving three spaces,
        // which then collapse to one.
        AssertEq("RemoveNewlines", "Line 1 Line 2", TextTransforms.RemoveNewlines("Line 1\r\n\r\n  Line 2"));
        AssertEq("SimplifiedToTraditional", "剪貼板歷史", TextTransforms.SimplifiedToTraditional("剪贴板历史"));
        AssertEq("TraditionalToSimplified", "剪贴板历史", TextTransforms.TraditionalToSimplified("剪貼板歷史"));
        AssertEq("FullwidthToHalfwidth", "ABC123", TextTransforms.FullwidthToHalfwidth("ＡＢＣ１２３"));
        AssertEq("HalfwidthToFullwidth", "ＡＢＣ１２３", TextTransforms.HalfwidthToFullwidth("ABC123"));
        string b64 = TextTransforms.Base64Encode("猫抓板");
        // The round-trip checks compare only decode(encode(x)) with x, not the encoded text
        // itself.
        AssertEq("Base64 Roundtrip", "猫抓板", TextTransforms.Base64Decode(b64));
        string urlEncoded = TextTransforms.UrlEncode("猫抓板 2.27");
        AssertEq("Url Roundtrip", "猫抓板 2.27", TextTransforms.UrlDecode(urlEncoded));
        string jsonFmt = TextTransforms.JsonFormat("{\"name\":\"pawste\",\"version\":2}");
        // Only checks that the output has line breaks and keeps the value, not its exact layout.
        AssertEq("JsonFormat Valid", true, jsonFmt.Contains("\n") && jsonFmt.Contains("pawste"));

        // 5. Snippet 变量展开
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        string expanded = SnippetEngine.Expand("今天是{日期}，代码{abc}");
        // {abc} is not a known variable, so Expand leaves it as is. The doubled braces in the
        // interpolated string produce that literal {abc}.
        AssertEq("Snippet Date Expansion", $"今天是{today}，代码{{abc}}", expanded);

        try
        {
            Directory.CreateDirectory(ClipStore.Folder);
            // Overwrites the log on every run.
            File.WriteAllLines(Path.Combine(ClipStore.Folder, "selftest.log"), lines);
        }
        catch { }

        logLines = lines;
        return allPass;
    }
}
