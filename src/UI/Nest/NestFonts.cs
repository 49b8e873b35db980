/*
 * Lazily builds and caches two 9pt regular fonts from the theme body font family, one for box
 * names and one for pills; each is created on first access and then reused.
 */
using System.Drawing;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>盒子的字体：名字(Name)与药丸(Pill)共用 <see cref="FinderTheme"/> 正文字体家族，
///   大小 9pt / 不加粗。</summary>
internal static class NestFonts
{
    private static Font? _name;
    private static Font? _pill;

    public static Font Name => _name ??= new Font(FinderTheme.Body.FontFamily, 9f, FontStyle.Regular, GraphicsUnit.Point);
    public static Font Pill => _pill ??= new Font(FinderTheme.Body.FontFamily, 9f, FontStyle.Regular, GraphicsUnit.Point);
}
