/*
 * Colour themes for the full-screen edge glow alert. They are stored by name, and names that
 * cannot be parsed fall back to Amber.
 */
namespace VelteRix.Prototype.UI;

/// <summary>全屏边缘光提醒的配色（以名字存进 ZenithConfig.ScreenGlowTheme）。</summary>
public enum ScreenGlowTheme
{
    Amber,
    Cyan,
    Rose,
    Emerald,
    Purple,
    AmberGlow,
    AbyssPurple,
    FarewellMagenta,
    OceanBlue,
    EmeraldArc,
    SlateUltra
}
