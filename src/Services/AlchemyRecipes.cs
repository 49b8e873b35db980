/*
 * Describes file-alchemy recipes and their sub-options, and builds the display strings (result
 * card title, drop hint, option label) from a recipe key plus a chosen option. ResolveOption
 * normalises the choice first, so an unknown or null option falls back to the recipe's first
 * option. The "folder" recipe is the exception: its option is free text used as a folder name.
 * AlchemyProgress carries done and total counts for progress updates.
 */
namespace VelteRix.Prototype.Services;

/// <summary>一个子操作(各配方自有)。</summary>
public sealed record AlchemyOption(string Key, string Label);

/// <summary>
/// 文件炼金术的一个配方:名称、图标、提示、效果、接受什么,以及可选的子操作。
/// </summary>
public sealed class AlchemyRecipe
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string Icon { get; init; } = "sparkle";
    public string Hint { get; init; } = "";
    /// <summary>「效果说明」区块。</summary>
    public string Effect { get; init; } = "";
    /// <summary>「接受什么」区块。</summary>
    public string Accepts { get; init; } = "any";
    public bool AcceptsFolders { get; init; }
    /// <summary>是否会动到源文件。</summary>
    public bool TouchesOriginals { get; init; }
    public AlchemyOption[] Options { get; init; } = [];
    /// <summary>
    /// Empty string when the recipe lists no options.
    /// </summary>
    public string DefaultOption => Options.Length > 0 ? Options[0].Key : "";
    /// <summary>结果卡标题。</summary>
    public string Title(string option)
    {
        string opt = ResolveOption(option);
        // Matches on the resolved option, so convert with "webp" gives the convert prefix plus
        // "WEBP". Any key not listed here falls back to Name.
        return Key switch
        {
            "convert" when opt == "pdf" => "合成 PDF",
            "convert" => "转成 " + opt.ToUpperInvariant(),
            "translate" when opt == "zh-Hans" => "翻译成中文",
            "translate" when opt == "en" => "翻译成英文",
            "translate" when opt == "ja" => "翻译成日文",
            "translate" when opt == "ko" => "翻译成韩文",
            "translate" => "翻译",
            "pdfimg" when opt == "jpg" => "PDF 转 JPG",
            "pdfimg" when opt == "png300" => "PDF 转超清图",
            "pdfimg" => "PDF 转图片",
            _ => Name
        };
    }
    /// <summary>拖放区的提示。</summary>
    public string HintFor(string option)
        => Key switch
        {
            "convert" when ResolveOption(option) != "pdf" => "拖图片或 PDF，换格式",
            "convert" => "拖图片进来，合成 PDF",
            _ => Hint
        };

    /// <summary>
    /// For "folder" the raw option passes through, with null becoming "". Otherwise, options [png,
    /// jpg] with "gif" or null resolve to "png", and an empty option list yields "".
    /// </summary>
    public string ResolveOption(string option)
        => Key == "folder"
            ? option ?? ""
            : Options.Length == 0 || !Options.Any(o => o.Key == option) ? DefaultOption : option;
    /// <summary>
    /// For "folder", a trimmed non-empty name is shown after the prefix, otherwise the fixed
    /// default wording. For other recipes this is the resolved option's label, or "" when there are
    /// no options.
    /// </summary>
    public string OptionLabel(string option)
        => Key == "folder"
            ? (option ?? "").Trim() is { Length: > 0 } name
                ? "文件夹名：" + name
                : "文件夹名：日期 + 整理"
        : (Options.FirstOrDefault(o => o.Key == ResolveOption(option))?.Label ?? "");
}

/// <summary>进度事件:已完成 N / 共 M。</summary>
public sealed class AlchemyProgress
{
    public int Done { get; init; }
    public int Total { get; init; }
    public string Current { get; init; } = "";
}
