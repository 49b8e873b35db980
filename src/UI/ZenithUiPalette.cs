/*
 * Holds the fixed colours and sizes of the dark glass windows as static read-only values that
 * drawing code reads directly, so changing one here changes every window that reads it. Most
 * colours are opaque RGB. Those built with four arguments carry an alpha first and are meant to be
 * layered over other fills. The one computed colour, GeniusAppearance.CardSurface, blends the
 * current glass skin's tint into a fixed dark base each time it is read.
 */
using System.Drawing;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 深色玻璃工具窗的统一配色（快捷键编辑、网站启动编辑、设置卡片、深色菜单）。
/// 底色是深空蓝黑，卡片是叠在其上的半透白玻璃，强调色为极光青。
/// Workspace* 一组是主页浅色工作台卡片用的玻璃色。
/// </summary>
public static class ZenithUiPalette
{
    // 窗体 / 顶栏：由上到下渐深
    public static readonly Color WindowTop = Color.FromArgb(30, 36, 50);
    public static readonly Color Window = Color.FromArgb(18, 22, 32);
    public static readonly Color HeaderTop = Color.FromArgb(36, 44, 62);
    public static readonly Color Header = Color.FromArgb(24, 30, 44);

    // 输入框、菜单底板
    public static readonly Color Surface = Color.FromArgb(30, 35, 48);
    public static readonly Color SurfaceHover = Color.FromArgb(44, 51, 68);
    public static readonly Color SurfacePressed = Color.FromArgb(54, 63, 84);
    public static readonly Color Border = Color.FromArgb(56, 64, 84);
    public static readonly Color Divider = Color.FromArgb(48, 55, 72);
    public static readonly Color CardBorder = Color.FromArgb(60, 70, 92);

    // 玻璃卡片
    public static readonly Color GlassCardBg = Color.FromArgb(38, 45, 62);
    public static readonly Color GlassCardHover = Color.FromArgb(50, 60, 82);
    public static readonly Color GlassBorder = Color.FromArgb(64, 76, 100);
    public static readonly Color GlassBorderHover = Color.FromArgb(0, 170, 135);
    /// <summary>
    /// Alpha comes first in the four-argument FromArgb, so 40 of 255 gives a faint white layer over
    /// the card.
    /// </summary>
    public static readonly Color GlassSheen = Color.FromArgb(40, 255, 255, 255);

    // 强调色：极光青
    public static readonly Color Accent = Color.FromArgb(0, 220, 160);
    public static readonly Color AccentStrong = Color.FromArgb(0, 184, 132);

    // 文字
    public static readonly Color TextPrimary = Color.FromArgb(236, 240, 246);
    public static readonly Color TextSecondary = Color.FromArgb(160, 172, 192);
    public static readonly Color TextMuted = Color.FromArgb(112, 122, 140);

    // 主页浅色工作台卡片
    public static readonly Color WorkspaceGlass = Color.FromArgb(150, 255, 255, 255);
    /// <summary>
    /// Hover raises the white glass's alpha from 150 to 190, so a hovered card reads as more opaque
    /// over the same background.
    /// </summary>
    public static readonly Color WorkspaceGlassHover = Color.FromArgb(190, 255, 255, 255);
    public static readonly Color WorkspaceGlassSelected = Color.FromArgb(72, 137, 158, 232);
    public static readonly Color WorkspaceBorder = Color.FromArgb(60, 148, 163, 184);
    public static readonly Color WorkspaceBorderHover = Color.FromArgb(150, 99, 130, 230);
    public static readonly Color WorkspaceAccent = Color.FromArgb(79, 110, 222);
    public static readonly Color WorkspaceShadow = Color.FromArgb(40, 30, 41, 59);
}

/// <summary>深色设置页里文字的主色（与 <see cref="ZenithUiPalette"/> 同一套）。</summary>
public static class ZenithTextPalette
{
    /// <summary>
    /// Forwards to the main palette on each read, so the two text colours stay equal.
    /// </summary>
    public static Color TextPrimary => ZenithUiPalette.TextPrimary;
}

/// <summary>空间管家等深色窗口的点缀色。</summary>
public static class ZenithTheme
{
    public static readonly Color Cyan = Color.FromArgb(34, 211, 238);
}

/// <summary>天才猫外观：设置卡片的表面色跟随当前玻璃皮肤的底色。</summary>
internal static class GeniusAppearance
{
    /// <summary>
    /// Computed on every read from GeniusSkins.Current, so a skin change shows up without any
    /// cached value to reset.
    /// </summary>
    public static Color CardSurface
    {
        get
        {
            // 皮肤底色是半透明的；菜单需要不透明底，把它压在深色底上。
            var tint = GeniusSkins.Current.Tint;
            // The tint's alpha is left out of the colour and used only as the mix weight, scaled
            // to at most 0.5. For example, A = 255 gives 0.5 and A = 102 gives 0.2, so the dark
            // base keeps at least half the weight.
            return GeniusDraw.Mix(Color.FromArgb(24, 26, 34), Color.FromArgb(tint.R, tint.G, tint.B), tint.A / 255f * 0.5f);
        }
    }
}

/// <summary>快捷键工作台的按钮与顶栏尺寸。</summary>
public static class QuickUiMetrics
{
    public const int WorkbenchHeaderHeight = 48;
    public const int ActionHeight = 30;
    public const int PrimaryActionWidth = 96;
    public const int SecondaryActionWidth = 104;
}

/// <summary>GlassPanel 可套用的玻璃皮肤。</summary>
public enum GlassSkinKey
{
    /// <summary>白夜：深蓝夜色底上一层白色磨砂。</summary>
    WhiteNight,
}
