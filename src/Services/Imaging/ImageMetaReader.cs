/*
 * Reads metadata embedded in an image file without writing to it, and caches each result per path
 * under a version built from the last-write time and length. Get fills basic file facts and the
 * Zone.Identifier stream, then, for files up to MaxBytes, loads every byte and dispatches on the
 * file signature to a JPEG, PNG or WEBP walker. Those walkers pass Exif blocks to the TIFF reader,
 * ICC data to IccDescription and PNG text chunks into a dictionary, which ApplyAi turns into
 * prompt and parameter fields through the A1111 or ComfyUI parsers. Histogram is independent: it
 * downsamples the image and counts channel values under its own cache. Errors are swallowed
 * throughout, so callers get partial results rather than exceptions.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace VelteRix.Prototype.Services.Imaging;

/// <summary>
/// 图片自身持有的元数据读取器——纯 .NET、绝不修改源文件。
/// 解析 JPEG/PNG/WEBP 的 Exif(含 GPS/镜头/ISO/对焦/用户注释...)、ICC 配色方案、
/// Adobe XMP(AIGC 标记)、C2PA 清单标记、PNG 文本块,并识别 AI 生成参数:
/// A1111/WebUI 的 parameters 块、ComfyUI 的 prompt(API 节点图)与 workflow(图形节点)。
/// </summary>
internal static class ImageMetaReader
{
    /// <summary>
    /// Keys compare without case. An entry is reused only while its stored ver equals the file's
    /// current ver. A cache hit hands back the same ImageMetaInfo object, so any later change a
    /// caller makes to it is seen by every caller.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long ver, ImageMetaInfo info)> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Histogram results, keyed and versioned the same way as _cache but kept separately, so
    /// reading metadata and computing histograms don't invalidate each other.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long ver, int[][] h)> _hist = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// 300L &lt;&lt; 20 is 314,572,800 bytes. Inflate also uses it as the limit on decompressed
    /// output.
    /// </summary>
    private const long MaxBytes = 300L << 20; // 超 300 MB 跳过深读,只做基础信息

    public static ImageMetaInfo Get(string path)
    {
        var fi = new FileInfo(path);
        // XOR of the UTC write ticks and the byte length. A rewrite that changes either value
        // usually produces a different ver, which forces a fresh parse.
        var ver = fi.LastWriteTimeUtc.Ticks ^ fi.Length;
        if (_cache.TryGetValue(path, out var c) && c.ver == ver) return c.info;

        var info = new ImageMetaInfo
        {
            Path = path,
            Format = Path_Ext(path),
            FileSize = fi.Length,
            Modified = fi.LastWriteTime,
            Created = fi.CreationTime,
        };

        // Reading the alternate stream throws when it doesn't exist; that case and any other
        // failure just leave HostUrl and ReferrerUrl unset.
        try { ReadZone(path, info); } catch { }

        try
        {
            // Oversized files skip deep parsing but are still cached with the basic fields, so
            // they are not reopened until their ver changes.
            if (fi.Length <= MaxBytes)
            {
                var bytes = File.ReadAllBytes(path);
                // Only the PNG walker adds entries here. For JPEG and WEBP the dictionary stays
                // empty, and ApplyAi can then work only from the Exif UserComment.
                var texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Parse(bytes, info, texts);
                ApplyAi(texts, info);
            }
        }
        catch { }

        // Applied after parsing, so a missing ICC profile and a profile whose description comes
        // back empty both end up as "sRGB".
        if (info.ColorProfile.Length == 0) info.ColorProfile = "sRGB";
        _cache[path] = (ver, info);
        return info;
    }

    private static string Path_Ext(string p)
    {
        var e = Path.GetExtension(p).TrimStart('.').ToUpperInvariant();
        // "a.jpg" gives "JPEG", "b.Png" gives "PNG", and a path with no extension gives "".
        return e == "JPG" ? "JPEG" : e;
    }

    // ───── NTFS 附属流 ─────

    private static void ReadZone(string path, ImageMetaInfo info)
    {
        // Reads the NTFS alternate data stream as text. Splitting on '\n' and trimming each line
        // also removes a trailing '\r'.
        foreach (var line in File.ReadAllText(path + ":Zone.Identifier").Split('\n'))
        {
            var l = line.Trim();
            // 8 and 12 are the lengths of the "HostUrl=" and "ReferrerUrl=" prefixes, so only the
            // value after '=' is kept.
            if (l.StartsWith("HostUrl=", StringComparison.Ordinal)) info.HostUrl = l[8..];
            else if (l.StartsWith("ReferrerUrl=", StringComparison.Ordinal)) info.ReferrerUrl = l[12..];
        }
    }

    // ───── 总入口 ─────

    private static void Parse(byte[] d, ImageMetaInfo info, Dictionary<string, string> texts)
    {
        // JPEG is matched by FF D8, PNG by 0x89 'P', and WEBP by a RIFF header with "WEBP" at
        // offset 8. Any other content leaves info untouched.
        if (d.Length > 3 && d[0] == 0xFF && d[1] == 0xD8) { ParseJpeg(d, info); return; }
        if (d.Length > 8 && d[0] == 0x89 && d[1] == 0x50) { ParsePng(d, info, texts); return; }
        if (d.Length > 12 && Ascii(d, 0, 4) == "RIFF" && Ascii(d, 8, 4) == "WEBP") { ParseWebp(d, info); return; }
    }

    // ───── JPEG ─────

    private static void ParseJpeg(byte[] d, ImageMetaInfo info)
    {
        // An ICC profile can span several APP2 segments. Keying each piece by its sequence byte
        // lets the sorted dictionary rejoin them in order even if they appear out of order.
        var iccChunks = new SortedDictionary<int, byte[]>();
        // Starts just after the two-byte start marker.
        int i = 2;
        while (i + 4 <= d.Length)
        {
            // Bytes outside a marker are stepped over one at a time until the next 0xFF.
            if (d[i] != 0xFF) { i++; continue; }
            var m = d[i + 1];
            // A run of 0xFF bytes is fill padding, so the scan moves to the last one before
            // reading the marker code.
            if (m == 0xFF) { i++; continue; }
            // Stops at end-of-image or start-of-scan. Metadata segments come before the scan, so
            // compressed image data is never walked.
            if (m == 0xD9 || m == 0xDA) break;
            // These markers have no length field, only their two marker bytes.
            if (m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { i += 2; continue; }
            // The big-endian length counts its own two bytes. For example, len 16 means a 14-byte
            // payload at i+4, and the next marker is at i+18.
            var len = (d[i + 2] << 8) | d[i + 3];
            // Stops instead of reading past a truncated or malformed segment.
            if (len < 2 || i + 2 + len > d.Length) break;
            var po = i + 4;
            var pl = len - 2;
            // APP1 carries Exif or an XMP packet. APP2 carries ICC pieces after a 12-byte
            // identifier plus a sequence byte and a count byte, which is why data starts at po+14.
            // APP11 segments containing "jumb" set C2pa.
            if (m == 0xE1)
            {
                // The 6-byte "Exif\0\0" header is skipped so the TIFF reader starts at the
                // byte-order mark.
                if (StartsWith(d, po, pl, "Exif\0\0")) ParseTiff(d, po + 6, pl - 6, info);
                else if (StartsWith(d, po, pl, "http://ns.adobe.com/xap/1.0/"))
                {
                    // The XMP is not parsed as XML. Any occurrence of the bytes "AIGC" sets the
                    // marker.
                    if (IndexOf(d, po, pl, "AIGC") >= 0) info.AiMarker = true;
                }
            }
            else if (m == 0xE2 && StartsWith(d, po, pl, "ICC_PROFILE\0") && pl > 14)
                iccChunks[d[po + 12]] = d[(po + 14)..(po + pl)];
            else if (m == 0xEB && IndexOf(d, po, pl, "jumb") >= 0) info.C2pa = true;
            // Jumps past the two marker bytes plus the whole segment.
            i += 2 + len;
        }
        if (iccChunks.Count > 0)
        {
            var all = new List<byte>();
            foreach (var ch in iccChunks.Values) all.AddRange(ch);
            // Pieces are concatenated in sequence order before the description is looked up.
            info.ColorProfile = IccDescription(all.ToArray());
        }
    }

    // ───── PNG ─────

    private static void ParsePng(byte[] d, ImageMetaInfo info, Dictionary<string, string> texts)
    {
        // Skips the 8-byte PNG signature.
        int p = 8;
        // Each chunk has 12 bytes of overhead: a 4-byte length, a 4-byte type and a trailing
        // 4-byte CRC, which is not checked.
        while (p + 12 <= d.Length)
        {
            var rawLen = U32(d, p);
            var type = Ascii(d, p + 4, 4);
            var po = p + 8;
            // rawLen is unsigned, so po + rawLen is computed as a long and a huge length cannot
            // wrap. Passing this check makes the int cast below fit.
            if (po + rawLen > d.Length) break;
            var len = (int)rawLen;
            // The try is per chunk, so a corrupt chunk such as bad zlib data only skips that chunk
            // and the walk continues.
            try
            {
                switch (type)
                {
                    case "eXIf":
                        // Handles eXIf data both with and without the "Exif\0\0" prefix.
                        ParseTiff(d, StartsWith(d, po, len, "Exif\0\0") ? po + 6 : po, StartsWith(d, po, len, "Exif\0\0") ? len - 6 : len, info);
                        break;
                    case "iCCP":
                        {
                            var nul = Array.IndexOf(d, (byte)0, po, len);
                            // iCCP layout is profile name, NUL, one compression-method byte, then
                            // zlib data, hence nul+2. nul is an absolute index into d.
                            if (nul > 0) info.ColorProfile = IccDescription(Inflate(d, nul + 2, po + len - (nul + 2)));
                            break;
                        }
                    case "tEXt":
                        {
                            var nul = Array.IndexOf(d, (byte)0, po, len);
                            // Keyword and value are read as Latin-1. A repeated keyword overwrites
                            // the earlier value.
                            if (nul > 0) texts[Encoding.Latin1.GetString(d, po, nul - po)] = Encoding.Latin1.GetString(d, nul + 1, po + len - nul - 1);
                            break;
                        }
                    case "zTXt":
                        {
                            var nul = Array.IndexOf(d, (byte)0, po, len);
                            // The value starts after the NUL and the method byte, is inflated and
                            // is decoded as UTF-8.
                            if (nul > 0 && nul + 2 <= po + len)
                                texts[Encoding.Latin1.GetString(d, po, nul - po)] = Encoding.UTF8.GetString(Inflate(d, nul + 2, po + len - (nul + 2)));
                            break;
                        }
                    case "iTXt":
                        {
                            var nul = Array.IndexOf(d, (byte)0, po, len);
                            // iTXt layout is keyword, NUL, compression flag, compression method,
                            // language tag, NUL, translated keyword, NUL, then the text.
                            if (nul <= 0 || nul + 3 > po + len) break;
                            var key = Encoding.UTF8.GetString(d, po, nul - po);
                            bool comp = d[nul + 1] == 1;
                            // q ends the language tag, which starts at nul+3 after the two flag
                            // bytes, and q2 ends the translated keyword.
                            var q = Array.IndexOf(d, (byte)0, nul + 3, po + len - (nul + 3));
                            if (q < 0) break;
                            var q2 = Array.IndexOf(d, (byte)0, q + 1, po + len - (q + 1));
                            if (q2 < 0) break;
                            var vs = q2 + 1;
                            var ve = po + len;
                            // The text is inflated only when the compression flag is 1.
                            var raw = comp ? Inflate(d, vs, ve - vs) : d[vs..ve];
                            var val = Encoding.UTF8.GetString(raw);
                            texts[key] = val;
                            // XMP stored in iTXt gets the same plain "AIGC" substring test as JPEG
                            // XMP.
                            if (key.Equals("XML:com.adobe.xmp", StringComparison.OrdinalIgnoreCase) && val.Contains("AIGC", StringComparison.Ordinal))
                                info.AiMarker = true;
                            break;
                        }
                    // The mere presence of a caBX chunk sets C2pa.
                    case "caBX":
                        info.C2pa = true;
                        break;
                }
            }
            catch { }
            // Chunks after IEND are ignored.
            if (type == "IEND") break;
            // Skips the data and the 4-byte CRC.
            p = po + len + 4;
        }
    }

    // ───── WEBP ─────

    private static void ParseWebp(byte[] d, ImageMetaInfo info)
    {
        // Skips the 12-byte RIFF/WEBP header.
        int p = 12;
        while (p + 8 <= d.Length)
        {
            var id = Ascii(d, p, 4);
            // RIFF sizes are little-endian. A size of 2^31 or more becomes negative after the
            // cast, which the next check rejects.
            int size = (int)U32le(d, p + 4);
            int po = p + 8;
            if (size < 0 || po + size > d.Length) break;
            // EXIF may or may not carry the "Exif\0\0" prefix. ICCP holds the raw profile. XMP is
            // only searched for "AIGC".
            if (id == "EXIF")
            {
                var off = po; var len = size;
                if (StartsWith(d, po, size, "Exif\0\0")) { off += 6; len -= 6; }
                ParseTiff(d, off, len, info);
            }
            else if (id == "ICCP") info.ColorProfile = IccDescription(d[po..(po + size)]);
            else if (id == "XMP " && IndexOf(d, po, size, "AIGC") >= 0) info.AiMarker = true;
            // RIFF chunks are padded to an even length. A size of 7, for example, moves the walk
            // to po+8.
            p = po + size + (size & 1);
        }
    }

    // ───── AI 参数识别 ─────

    private static void ApplyAi(Dictionary<string, string> t, ImageMetaInfo info)
    {
        // These lookups ignore case because of the dictionary's comparer.
        t.TryGetValue("prompt", out var comfyPrompt);
        t.TryGetValue("workflow", out var comfyWf);
        t.TryGetValue("parameters", out var sdParams);
        comfyPrompt ??= ""; comfyWf ??= ""; sdParams ??= "";

        // Exif UserComment is used only when no PNG "parameters" text exists and the comment
        // contains "Steps:".
        if (sdParams.Length == 0 && info.UserComment.Contains("Steps:", StringComparison.Ordinal))
            sdParams = info.UserComment; // 某些 A1111 版本把参数放进 UserComment

        // ComfyUI data wins. When both ComfyUI keys and "parameters" exist, the parameters text is
        // not parsed.
        if (comfyPrompt.Length > 0 || comfyWf.Length > 0)
        {
            ParseComfy(comfyPrompt, comfyWf, info);
            return;
        }
        if (sdParams.Length > 0)
            ParseSd(sdParams, info);
    }

    // A1111 参数块:
    // "prompt\nNegative prompt: ...\nSteps: 20, Sampler: ..., Seed: 1234, Size: 1024x1024, Model: ..."
    private static void ParseSd(string text, ImageMetaInfo info)
    {
        info.AiRaw = text;
        // The source label depends only on whether "Steps:" appears anywhere in the text.
        info.AiSource = text.Contains("Steps:", StringComparison.Ordinal) ? "Stable Diffusion WebUI" : "AI 参数";
        var t = text.Replace("\r\n", "\n");
        // For "cat\nNegative prompt: blurry\nSteps: 20, Seed: 5": pos is "cat", neg is "blurry",
        // and the params line yields Steps=20 and Seed=5.
        var negIdx = t.IndexOf("\nNegative prompt:", StringComparison.Ordinal);
        // LastIndexOf picks the final "\nSteps:" line, so an earlier match inside the prompt does
        // not cut the prompt short.
        var paramsIdx = t.LastIndexOf("\nSteps:", StringComparison.Ordinal);
        string pos, neg = "";
        if (negIdx >= 0)
        {
            pos = t[..negIdx];
            // The negative prompt runs to the parameter line if it follows, otherwise to the end
            // of the text.
            var negEnd = paramsIdx > negIdx ? paramsIdx : t.Length;
            neg = t[(negIdx + 17)..negEnd]; // "\nNegative prompt:" 长度 17
        }
        else
        {
            // With no negative section, everything before the parameter line is the prompt.
            pos = paramsIdx >= 0 ? t[..paramsIdx] : t;
        }
        info.AiPrompt = pos.Trim();
        info.AiNegative = neg.Trim();

        if (paramsIdx >= 0)
        {
            // The +1 skips the newline, and only this one line is split into key/value pairs.
            var line = t[(paramsIdx + 1)..];
            var nl = line.IndexOf('\n');
            if (nl >= 0) line = line[..nl];
            // A value that itself contains ", " is split into fragments. Fragments without ": "
            // are dropped, and c > 0 requires a non-empty key.
            foreach (var kv in line.Split(", "))
            {
                int c = kv.IndexOf(": ", StringComparison.Ordinal);
                if (c > 0) Add(info, kv[..c].Trim(), kv[(c + 2)..].Trim());
            }
        }
    }

    /// <summary>
    /// AiRaw prefers the API prompt graph and AiWorkflowJson prefers the UI workflow, each falling
    /// back to the other. Only one graph is parsed, with the API graph preferred. Bad JSON leaves
    /// only the source and the raw text set.
    /// </summary>
    private static void ParseComfy(string prompt, string wf, ImageMetaInfo info)
    {
        info.AiSource = "ComfyUI";
        info.AiRaw = prompt.Length > 0 ? prompt : wf;
        info.AiWorkflowJson = wf.Length > 0 ? wf : prompt;
        try
        {
            if (prompt.Length > 0) ParseComfyApi(prompt, info);
            else ParseComfyUi(wf, info);
        }
        catch { }
    }

    /// <summary>
    /// The root maps node ids to objects holding class_type and inputs. The first KSampler* node in
    /// JSON order supplies prompts and settings. Prompts fall back to the first string "text"
    /// input, and the model to AnyModel when none was found. The size comes from the first
    /// EmptyLatentImage or EmptySD3LatentImage node.
    /// </summary>
    private static void ParseComfyApi(string json, ImageMetaInfo info)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return;
        JsonElement? samp = null;
        foreach (var node in root.EnumerateObject())
        {
            if (node.Value.ValueKind != JsonValueKind.Object) continue;
            if (node.Value.TryGetProperty("class_type", out var ct) && (ct.GetString() ?? "").StartsWith("KSampler", StringComparison.Ordinal))
            { samp = node.Value; break; }
        }
        // Linked inputs are arrays whose first element is the source node id. TextOf resolves only
        // a direct link to a node that has a string text input.
        if (samp is { } s && s.TryGetProperty("inputs", out var ins))
        {
            info.AiPrompt = TextOf(root, Link(ins, "positive"));
            info.AiNegative = TextOf(root, Link(ins, "negative"));
            // Uses "seed", or "noise_seed" when "seed" is absent.
            Add(info, "种子", NumOrStr(ins, "seed", "noise_seed"));
            Add(info, "步数", NumOrStr(ins, "steps"));
            Add(info, "CFG", NumOrStr(ins, "cfg"));
            Add(info, "采样", NumOrStr(ins, "sampler_name"));
            Add(info, "调度", NumOrStr(ins, "scheduler"));
            Add(info, "模型", ModelOf(root, Link(ins, "model")));
        }
        if (info.AiPrompt.Length == 0)
        {
            // 兜底:取第一个字符串 text 输入
            foreach (var node in root.EnumerateObject())
                if (node.Value.TryGetProperty("inputs", out var nins) && nins.TryGetProperty("text", out var tt) && tt.ValueKind == JsonValueKind.String)
                { info.AiPrompt = tt.GetString() ?? ""; break; }
        }
        // Add ignores empty strings, so nothing is recorded when AnyModel finds no loader.
        if (info.AiParams.Count == 0 || !info.AiParams.Exists(x => x.Key == "模型")) Add(info, "模型", AnyModel(root));
        // 尺寸
        foreach (var node in root.EnumerateObject())
            if (node.Value.TryGetProperty("class_type", out var nct) && (nct.GetString() ?? "").Contains("EmptyLatentImage", StringComparison.Ordinal) || node.Value.TryGetProperty("class_type", out nct) && (nct.GetString() ?? "").Contains("EmptySD3LatentImage", StringComparison.Ordinal))
                if (node.Value.TryGetProperty("inputs", out var nins)) { Add(info, "尺寸", NumOrStr(nins, "width") + "×" + NumOrStr(nins, "height")); break; }
    }

    /// <summary>
    /// Workflow nodes keep their settings as positional widgets_values. For KSampler* nodes, index
    /// 0 is read as the seed and indexes 2–5 as steps, CFG, sampler and scheduler, while index 1 is
    /// skipped. An EmptyLatentImage node's first two values form the size.
    /// </summary>
    private static void ParseComfyUi(string wf, ImageMetaInfo info)
    {
        using var doc = JsonDocument.Parse(wf);
        if (!doc.RootElement.TryGetProperty("nodes", out var nodes)) return;
        // Prompts are assigned by array order, not by links. The first CLIPTextEncode becomes the
        // prompt and the next one the negative.
        bool first = true;
        foreach (var n in nodes.EnumerateArray())
        {
            var type = n.TryGetProperty("type", out var tt) ? tt.GetString() ?? "" : "";
            if (!n.TryGetProperty("widgets_values", out var w) || w.ValueKind != JsonValueKind.Array) continue;
            var vals = ToList(w.EnumerateArray());
            if (type.StartsWith("KSampler", StringComparison.Ordinal) && vals.Count >= 6)
            {
                Add(info, "种子", vals[0].ToString());
                Add(info, "步数", vals[2].ToString());
                Add(info, "CFG", vals[3].ToString());
                Add(info, "采样", vals[4].ToString());
                Add(info, "调度", vals[5].ToString());
            }
            else if (type == "CLIPTextEncode" && vals.Count >= 1 && vals[0].ValueKind == JsonValueKind.String)
            {
                if (first) { info.AiPrompt = vals[0].GetString() ?? ""; first = false; }
                else if (info.AiNegative.Length == 0) info.AiNegative = vals[0].GetString() ?? "";
            }
            else if ((type == "CheckpointLoaderSimple" || type == "UNETLoader") && vals.Count >= 1 && vals[0].ValueKind == JsonValueKind.String)
            {
                // Each loader adds its own 模型 entry, so several loaders give several entries.
                Add(info, "模型", vals[0].GetString() ?? "");
            }
            else if (type.Contains("EmptyLatentImage", StringComparison.Ordinal) && vals.Count >= 2)
                Add(info, "尺寸", $"{vals[0]}×{vals[1]}");
        }
    }

    /// <summary>
    /// Copies the elements into a list so widget values can be read by index.
    /// </summary>
    private static List<JsonElement> ToList(JsonElement.ArrayEnumerator e) { var l = new List<JsonElement>(); foreach (var x in e) l.Add(x); return l; }
    /// <summary>
    /// Blank values are dropped and others are trimmed. Duplicate keys are not merged.
    /// </summary>
    private static void Add(ImageMetaInfo info, string key, string value) { if (!string.IsNullOrWhiteSpace(value)) info.AiParams.Add(new(key, value.Trim())); }
    /// <summary>
    /// JsonElement.ToString returns a string's text or a number's raw text, so the id "5" and the
    /// id 5 both give "5".
    /// </summary>
    private static string? Link(JsonElement ins, string name) => ins.TryGetProperty(name, out var l) && l.ValueKind == JsonValueKind.Array && l.GetArrayLength() >= 1 ? l[0].ToString() : null;
    /// <summary>
    /// Returns "" when the id is null, the node is missing, or its text input is not a string.
    /// </summary>
    private static string TextOf(JsonElement root, string? id) => id != null && root.TryGetProperty(id, out var n) && n.TryGetProperty("inputs", out var ins) && ins.TryGetProperty("text", out var tt) && tt.ValueKind == JsonValueKind.String ? tt.GetString() ?? "" : "";
    private static string ModelOf(JsonElement root, string? id)
    {
        // Follows "model" links for up to 8 hops, which bounds a looping graph. For example,
        // sampler → LoRA node with no name → checkpoint node whose ckpt_name is returned on the
        // second hop.
        for (int guard = 0; id != null && guard < 8; guard++)
        {
            if (!root.TryGetProperty(id, out var n) || !n.TryGetProperty("inputs", out var ins)) return "";
            foreach (var key in new[] { "ckpt_name", "unet_name", "model_name" })
                if (ins.TryGetProperty(key, out var nm) && nm.ValueKind == JsonValueKind.String) return nm.GetString() ?? "";
            id = Link(ins, "model");
        }
        return "";
    }
    /// <summary>
    /// Takes the first ckpt_name or unet_name in JSON order. Unlike ModelOf, it does not check
    /// model_name.
    /// </summary>
    private static string AnyModel(JsonElement root)
    {
        foreach (var node in root.EnumerateObject())
            if (node.Value.TryGetProperty("inputs", out var ins))
                foreach (var key in new[] { "ckpt_name", "unet_name" })
                    if (ins.TryGetProperty(key, out var nm) && nm.ValueKind == JsonValueKind.String) return nm.GetString() ?? "";
        return "";
    }
    /// <summary>
    /// The first listed name holding a number or string wins. Numbers keep their raw JSON text, so
    /// 7.5 becomes "7.5".
    /// </summary>
    private static string NumOrStr(JsonElement ins, params string[] names)
    {
        foreach (var k in names)
            if (ins.TryGetProperty(k, out var v))
            {
                if (v.ValueKind == JsonValueKind.Number) return v.ToString();
                if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
            }
        return "";
    }

    // ───── TIFF/Exif ─────

    private sealed class Tiff
    {
        /// <summary>
        /// _b is the offset of the TIFF header in d. Every IFD and value offset is relative to it,
        /// and _le records the byte order.
        /// </summary>
        private readonly byte[] _d; private readonly int _b; private readonly bool _le;
        public Tiff(byte[] d, int b, bool le) { _d = d; _b = b; _le = le; }
        public int U16(int p) => _le ? (_d[p] | _d[p + 1] << 8) : (_d[p] << 8 | _d[p + 1]);
        /// <summary>
        /// The little-endian form is cast through uint, so a set high bit yields a large positive
        /// long rather than a negative one.
        /// </summary>
        public long U32(int p) => _le ? (uint)(_d[p] | _d[p + 1] << 8 | _d[p + 2] << 16 | _d[p + 3] << 24) : ((long)_d[p] << 24 | (long)_d[p + 1] << 16 | (long)_d[p + 2] << 8 | _d[p + 3]);
        /// <summary>
        /// Bytes per value for each TIFF field type. Unknown types count as 1 byte.
        /// </summary>
        public static int TypeSize(int t) => t switch { 1 or 2 or 6 or 7 => 1, 3 or 8 => 2, 4 or 9 or 11 => 4, 5 or 10 or 12 => 8, _ => 1 };
        /// <summary>
        /// Maps tag to (type, count, absolute value position). Entries are 12 bytes each: tag,
        /// type, count, then the value or its offset. A later duplicate tag overwrites an earlier
        /// one.
        /// </summary>
        public Dictionary<int, (int type, int cnt, int pos)> Ifd(long rel)
        {
            var d = new Dictionary<int, (int, int, int)>();
            var o = _b + rel;
            if (o < 0 || o + 2 > _d.Length) return d;
            int n = U16((int)o);
            int p = (int)o + 2;
            for (int i = 0; i < n; i++, p += 12)
            {
                if (p + 12 > _d.Length) break;
                int tag = U16(p);
                int type = U16(p + 2);
                long cnt = U32(p + 4);
                // Entries with a zero count or more than a million values are skipped.
                if (cnt <= 0 || cnt > 1_000_000) continue;
                long bytes = cnt * TypeSize(type);
                // Values of 4 bytes or fewer sit inline at p+8. For example, one SHORT takes 2
                // bytes and stays inline, while a 20-char ASCII string is read from the offset.
                int pos = bytes <= 4 ? p + 8 : _b + (int)U32(p + 8);
                if (pos < 0 || pos + bytes > _d.Length) continue;
                d[tag] = (type, (int)cnt, pos);
            }
            return d;
        }
        /// <summary>
        /// The length is clamped to the buffer, and trailing NULs and spaces are removed.
        /// </summary>
        public string Ascii((int type, int cnt, int pos) e) => Encoding.Latin1.GetString(_d, e.pos, Math.Max(0, Math.Min(e.cnt, _d.Length - e.pos))).TrimEnd('\0', ' ').Trim();
        /// <summary>
        /// Reads the i-th value. Signed LONGs are reinterpreted through an int cast, and for signed
        /// rationals a denominator below 1 becomes 1. Unlisted types give 0.
        /// </summary>
        public double Num((int type, int cnt, int pos) e, int i = 0) => e.type switch
        {
            1 => _d[e.pos + i],
            3 => U16(e.pos + 2 * i),
            4 => U32(e.pos + 4 * i),
            9 => (int)U32(e.pos + 4 * i),
            5 => Rat(e, i),
            10 => (int)U32(e.pos + 8 * i) / (double)Math.Max(1, (int)U32(e.pos + 8 * i + 4)),
            _ => 0,
        };
        public double Rat((int type, int cnt, int pos) e, int i)
        {
            // A SHORT entry is read as two 16-bit halves. Otherwise the value is an unsigned
            // 32-bit pair, and a zero denominator yields 0.
            if (e.type is 3) { int n = U16(e.pos + 4 * i), d2 = U16(e.pos + 4 * i + 2); return d2 == 0 ? 0 : (double)n / d2; }
            long n2 = U32(e.pos + 8 * i), d3 = U32(e.pos + 8 * i + 4);
            return d3 == 0 ? 0 : (double)n2 / d3;
        }
        /// <summary>
        /// The first 8 bytes name the character code. "UNICODE" text is decoded as UTF-16 in the
        /// TIFF's byte order, and anything else as UTF-8.
        /// </summary>
        public string UserComment((int type, int cnt, int pos) e)
        {
            if (e.cnt < 8) return "";
            var enc = Encoding.Latin1.GetString(_d, e.pos, 8);
            int start = e.pos + 8, len = e.cnt - 8;
            var txt = enc.StartsWith("UNICODE", StringComparison.Ordinal) ? (_le ? Encoding.Unicode : Encoding.BigEndianUnicode).GetString(_d, start, len) : Encoding.UTF8.GetString(_d, start, len);
            return txt.TrimEnd('\0');
        }
    }

    /// <summary>
    /// off points at the TIFF header, whose first two bytes give the byte order ("II" or "MM") and
    /// whose bytes 4–7 hold the IFD0 offset. IFD0 provides Make and Model plus pointers to the Exif
    /// and GPS sub-IFDs.
    /// </summary>
    private static void ParseTiff(byte[] d, int off, int len, ImageMetaInfo info)
    {
        try
        {
            if (len < 8 || off < 0 || off + 8 > d.Length) return;
            bool le = d[off] == 'I' && d[off + 1] == 'I';
            if (!le && !(d[off] == 'M' && d[off + 1] == 'M')) return;
            var t = new Tiff(d, off, le);
            var ifd0 = t.Ifd(t.U32(off + 4));
            if (ifd0.TryGetValue(0x010F, out var e)) info.Make = t.Ascii(e);
            if (ifd0.TryGetValue(0x0110, out e)) info.Model = t.Ascii(e);
            if (ifd0.TryGetValue(0x8769, out e)) ReadExif(t, t.Ifd((long)t.Num(e)), info);
            if (ifd0.TryGetValue(0x8825, out e)) ReadGps(t, t.Ifd((long)t.Num(e)), info);
        }
        catch { }
    }

    /// <summary>
    /// Each tag is applied only if present, so missing tags leave the defaults in info.
    /// </summary>
    private static void ReadExif(Tiff t, Dictionary<int, (int type, int cnt, int pos)> x, ImageMetaInfo info)
    {
        if (x.TryGetValue(0x829A, out var e)) info.ExposureSec = t.Rat(e, 0);
        if (x.TryGetValue(0x829D, out e)) info.FNumber = t.Rat(e, 0);
        // F-numbers outside 0.5–128 are reset to 0. A 0 value then allows the aperture fallback,
        // where av 4 gives 2^(4/2) = f/4.
        if (info.FNumber < 0.5 || info.FNumber > 128) info.FNumber = 0;
        if (info.FNumber == 0 && x.TryGetValue(0x9202, out e)) { var av = t.Rat(e, 0); if (av is > 0 and < 40) info.FNumber = Math.Pow(2, av / 2); }
        if (x.TryGetValue(0x8827, out e)) info.Iso = (int)t.Num(e);
        // The Exif date has no time zone, and DateTimeStyles.None keeps the result's Kind as
        // Unspecified.
        if (x.TryGetValue(0x9003, out e) && DateTime.TryParseExact(t.Ascii(e), "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) info.Taken = dt;
        // HasBias marks that the tag existed, so a real 0 bias can be told apart from an absent
        // one.
        if (x.TryGetValue(0x9204, out e)) { info.ExposureBias = t.Num(e); info.HasBias = true; }
        if (x.TryGetValue(0x9207, out e)) info.Metering = (int)t.Num(e);
        if (x.TryGetValue(0x920A, out e)) info.FocalMm = t.Rat(e, 0);
        if (x.TryGetValue(0x9286, out e)) info.UserComment = t.UserComment(e);
        if (x.TryGetValue(0xA403, out e)) info.WhiteBalance = (int)t.Num(e);
        if (x.TryGetValue(0xA434, out e)) info.Lens = t.Ascii(e);
    }

    private static void ReadGps(Tiff t, Dictionary<int, (int type, int cnt, int pos)> g, ImageMetaInfo info)
    {
        string latRef = "", lonRef = "";
        double lat = double.NaN, lon = double.NaN;
        if (g.TryGetValue(1, out var e)) latRef = t.Ascii(e);
        if (g.TryGetValue(3, out e)) lonRef = t.Ascii(e);
        // Degrees, minutes and seconds become decimal degrees. For example, 31, 14, 24 gives 31 +
        // 14/60 + 24/3600 = 31.24.
        if (g.TryGetValue(2, out e) && e.cnt >= 3) lat = t.Rat(e, 0) + t.Rat(e, 1) / 60 + t.Rat(e, 2) / 3600;
        if (g.TryGetValue(4, out e) && e.cnt >= 3) lon = t.Rat(e, 0) + t.Rat(e, 1) / 60 + t.Rat(e, 2) / 3600;
        // Lat and Lon are written only when both coordinates were read. An "S" or "W" reference
        // negates the value.
        if (!double.IsNaN(lat) && !double.IsNaN(lon))
        {
            info.Lat = latRef == "S" ? -lat : lat;
            info.Lon = lonRef == "W" ? -lon : lon;
        }
    }

    // ───── ICC 配色方案描述 ─────

    private static string IccDescription(byte[] icc)
    {
        try
        {
            // The 128-byte header is followed by a tag count and then 12-byte entries of
            // signature, offset and size.
            if (icc.Length < 132) return "";
            int count = (int)U32(icc, 128);
            for (int i = 0; i < count && 132 + 12 * i + 12 <= icc.Length; i++)
            {
                int e = 132 + 12 * i;
                if (Ascii(icc, e, 4) != "desc") continue;
                int off = (int)U32(icc, e + 4);
                if (off < 0 || off + 12 > icc.Length) continue;
                var sig = Ascii(icc, off, 4);
                // A v2 "desc" type keeps an ASCII byte count at +8 and the text at +12.
                if (sig == "desc")
                {
                    int len = (int)U32(icc, off + 8);
                    if (len <= 0 || off + 12 + len > icc.Length) continue;
                    return Encoding.ASCII.GetString(icc, off + 12, len).TrimEnd('\0', ' ');
                }
                if (sig == "mluc") // v4 profile
                {
                    // An "mluc" tag needs at least one record. Only the first record is used: its
                    // length at +20 and its offset from the tag start at +24, in UTF-16BE.
                    if ((int)U32(icc, off + 8) <= 0 || off + 28 > icc.Length) continue;
                    int len = (int)U32(icc, off + 20);
                    int pos = off + (int)U32(icc, off + 24);
                    if (len > 0 && pos >= 0 && pos + len <= icc.Length)
                        return Encoding.BigEndianUnicode.GetString(icc, pos, len).TrimEnd('\0');
                }
            }
        }
        catch { }
        return "";
    }

    private static byte[] Inflate(byte[] d, int off, int len)
    {
        // ZLibStream expects zlib-wrapped data, which is what PNG compressed chunks hold.
        using var ms = new MemoryStream(d, off, len);
        using var z = new System.IO.Compression.ZLibStream(ms, System.IO.Compression.CompressionMode.Decompress);
        using var o = new MemoryStream();
        var buf = new byte[81920];
        int n;
        while ((n = z.Read(buf, 0, buf.Length)) > 0)
        {
            // Caps output at MaxBytes so highly compressible input cannot exhaust memory. The
            // thrown exception is caught by the caller's per-chunk handler.
            if (o.Length + n > MaxBytes) throw new InvalidDataException();
            o.Write(buf, 0, n);
        }
        return o.ToArray();
    }

    // ───── 实时直方图(降采样 + 内存缓存) ─────

    public static int[][]? Histogram(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            var ver = fi.LastWriteTimeUtc.Ticks ^ fi.Length;
            if (_hist.TryGetValue(path, out var c) && c.ver == ver) return c.h;

            // The share flags let other processes keep writing to or deleting the file while it is
            // read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
            using var img = Image.FromStream(fs, false, false);
            // The height follows the aspect ratio and is at least 1. Dividing by Math.Max(1,
            // Width) avoids division by zero.
            int w = 160, hgt = Math.Max(1, (int)Math.Round((double)w * img.Height / Math.Max(1, img.Width)));
            using var bmp = new Bitmap(w, hgt, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                g.DrawImage(img, 0, 0, w, hgt);
            }
            // In memory, Format32bppArgb pixels are stored as B, G, R, A, which explains the +2,
            // +1 and +0 offsets below.
            var data = bmp.LockBits(new Rectangle(0, 0, w, hgt), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var hist = new int[3][] { new int[256], new int[256], new int[256] };
            var buf = new byte[data.Stride * hgt];
            // The buffer covers Stride × height bytes, and UnlockBits runs even if the copy fails.
            try { System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buf, 0, buf.Length); }
            finally { bmp.UnlockBits(data); }
            for (int y = 0; y < hgt; y++)
            {
                // Rows start at multiples of Stride, which can exceed w×4, so row padding is never
                // counted.
                int o = y * data.Stride;
                for (int x = 0; x < w; x++)
                {
                    int p = o + x * 4;
                    hist[0][buf[p + 2]]++;
                    hist[1][buf[p + 1]]++;
                    hist[2][buf[p]]++;
                }
            }
            _hist[path] = (ver, hist);
            return hist;
        }
        catch { return null; }
    }

    // ───── 字节工具 ─────

    private static uint U32(byte[] d, int p) => (uint)d[p] << 24 | (uint)d[p + 1] << 16 | (uint)d[p + 2] << 8 | d[p + 3];
    /// <summary>
    /// Little-endian reader for RIFF sizes. The big-endian U32 above serves PNG and ICC fields.
    /// </summary>
    private static uint U32le(byte[] d, int p) => (uint)(d[p] | d[p + 1] << 8 | d[p + 2] << 16 | d[p + 3] << 24);

    private static string Ascii(byte[] d, int p, int n)
    {
        // Returns "" for a range past the end, so signature comparisons fail instead of throwing.
        if (p + n > d.Length) return "";
        return Encoding.Latin1.GetString(d, p, n);
    }

    private static bool StartsWith(byte[] d, int s, int n, string ascii)
    {
        // n is the segment length, so the pattern must fit both the segment and the array.
        if (n < ascii.Length || s < 0 || s + ascii.Length > d.Length) return false;
        for (int i = 0; i < ascii.Length; i++) if (d[s + i] != ascii[i]) return false;
        return true;
    }

    private static int IndexOf(byte[] d, int start, int len, string s)
    {
        // Searches only within [start, start+len) clipped to d, and returns an absolute index or
        // -1.
        int end = Math.Min(d.Length, start + len) - s.Length;
        for (int i = Math.Max(0, start); i <= end; i++)
        {
            bool ok = true;
            for (int j = 0; j < s.Length; j++) if (d[i + j] != s[j]) { ok = false; break; }
            if (ok) return i;
        }
        return -1;
    }
}
