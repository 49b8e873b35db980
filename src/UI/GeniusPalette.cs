/*
 * Supplies the colors the UI draws with. Panel and accent colors are read from the active skin in
 * GeniusSkins on every access, so they follow skin and accent changes. Card, text, status, widget
 * and folder colors are fixed values. PickFolderColor maps a key to one of six top/bottom gradient
 * pairs.
 */
namespace VelteRix.Prototype.UI;

internal static class GeniusPalette
{
    /// <summary>
    /// These are getters, not stored fields, so a skin switch made through GeniusSkins.Set is seen
    /// on the next read without refreshing this class.
    /// </summary>
    public static Color PanelTint   => GeniusSkins.Current.Tint;
    public static Color PanelTop    => GeniusSkins.Current.Top;
    public static Color PanelBottom => GeniusSkins.Current.Bottom;
    public static Color PanelBorder => GeniusSkins.Current.BorderTop;
    public static Color PanelSheen  => GeniusSkins.Current.BorderTop;   // 与边框高光同色

    public static Color Accent       => GeniusSkins.AccentColor;        // 受强调色覆盖影响
    public static Color AccentStrong => GeniusSkins.AccentStrongColor;

    /// <summary>
    /// Card states are white at rising alpha (30, 54, 70), so they lighten the glass beneath them
    /// rather than hiding it.
    /// </summary>
    public static readonly Color Card            = Color.FromArgb( 30, 255, 255, 255);
    public static readonly Color CardHover       = Color.FromArgb( 54, 255, 255, 255);
    public static readonly Color CardPressed     = Color.FromArgb( 70, 255, 255, 255);
    public static readonly Color CardBorder      = Color.FromArgb( 46, 255, 255, 255);
    public static readonly Color CardBorderHover = Color.FromArgb(110, 255, 255, 255);

    public static readonly Color Text          = Color.FromArgb(255, 255, 255, 255);
    public static readonly Color TextSecondary = Color.FromArgb(236, 241, 250);
    public static readonly Color TextMuted     = Color.FromArgb(196, 206, 224);

    public static readonly Color Success = Color.FromArgb(52, 211, 153);
    public static readonly Color Warn    = Color.FromArgb(251, 191, 36);
    public static readonly Color Danger  = Color.FromArgb(248, 113, 113);
    public static readonly Color Pink    = Color.FromArgb(244, 114, 182);
    public static readonly Color Purple  = Color.FromArgb(167, 139, 250);

    public static readonly Color WidgetTop    = Color.FromArgb( 92, 255, 255, 255);
    public static readonly Color WidgetBottom = Color.FromArgb( 46, 226, 234, 255);
    public static readonly Color WidgetBorder = Color.FromArgb(110, 255, 255, 255);

    public static readonly (Color Top, Color Bottom)[] FolderColors =
    [
        (Color.FromArgb( 96, 165, 250), Color.FromArgb( 37, 99, 235)),   // 蓝
        (Color.FromArgb(196, 181, 253), Color.FromArgb(139,  92, 246)),  // 紫
        (Color.FromArgb(253, 224,  71), Color.FromArgb(245, 158,  11)),  // 黄
        (Color.FromArgb(110, 231, 183), Color.FromArgb( 16, 185, 129)),  // 绿
        (Color.FromArgb(249, 168, 212), Color.FromArgb(236,  72, 153)),  // 粉
        (Color.FromArgb(125, 211, 252), Color.FromArgb( 14, 165, 233))   // 青
    ];

    public static (Color Top, Color Bottom) PickFolderColor(string? key, int fallbackIndex = 0)
    {
        // A null or empty key picks by fallbackIndex modulo six, so a fallbackIndex of 7 gives
        // index 1; any other key is hashed.
        if (string.IsNullOrEmpty(key))
            return FolderColors[Math.Abs(fallbackIndex) % FolderColors.Length];

        var h = 17;
        // The hash depends only on the key's characters, so a key keeps its color across runs. For
        // "a", h = 17 * 31 + 97 = 624, and 624 % 6 = 0 selects the first pair.
        foreach (var ch in key) h = unchecked(h * 31 + ch);
        // Casting to uint before the modulo keeps the index non-negative after the hash overflows
        // into negative values.
        var idx = (int)((uint)h % (uint)FolderColors.Length);
        return FolderColors[idx];
    }
}
