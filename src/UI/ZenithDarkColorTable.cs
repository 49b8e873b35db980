/*
 * Supplies the colours a WinForms professional toolstrip renderer uses for dropdown menus, routing
 * the background, borders, hover and pressed fills, image margin, separators and check backgrounds
 * to the shared dark palette. Members left unoverridden fall back to the base table.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI
{
    // 深色工具栏菜单：弹出窗口为系统级窗体，
    // 不受父窗体深色模式影响，必须以显式配色表绘制，避免系统默认浅色背板。
    public class ZenithDarkColorTable : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground { get { return ZenithUiPalette.Surface; } }
        public override Color MenuBorder { get { return ZenithUiPalette.Border; } }
        public override Color MenuItemSelected { get { return ZenithUiPalette.SurfaceHover; } }
        public override Color MenuItemBorder { get { return ZenithUiPalette.Border; } }
        public override Color MenuItemSelectedGradientBegin { get { return ZenithUiPalette.SurfaceHover; } }
        public override Color MenuItemSelectedGradientEnd { get { return ZenithUiPalette.SurfaceHover; } }
        public override Color MenuItemPressedGradientBegin { get { return ZenithUiPalette.SurfacePressed; } }
        public override Color MenuItemPressedGradientEnd { get { return ZenithUiPalette.SurfacePressed; } }
        public override Color ImageMarginGradientBegin { get { return ZenithUiPalette.Surface; } }
        public override Color ImageMarginGradientMiddle { get { return ZenithUiPalette.Surface; } }
        public override Color ImageMarginGradientEnd { get { return ZenithUiPalette.Surface; } }
        /// <summary>
        /// Separators draw with the palette's divider colour; making the light half transparent
        /// leaves a single line.
        /// </summary>
        public override Color SeparatorDark { get { return ZenithUiPalette.Divider; } }
        public override Color SeparatorLight { get { return Color.Transparent; } }
        /// <summary>
        /// Check backgrounds use the accent colour at increasing alpha, 0x2E, 0x40 and 0x4E, for
        /// normal, selected and pressed states.
        /// </summary>
        public override Color CheckBackground { get { return Color.FromArgb(0x2E, ZenithUiPalette.Accent); } }
        public override Color CheckSelectedBackground { get { return Color.FromArgb(0x40, ZenithUiPalette.Accent); } }
        public override Color CheckPressedBackground { get { return Color.FromArgb(0x4E, ZenithUiPalette.Accent); } }
        public override Color ButtonCheckedHighlight { get { return Color.FromArgb(0x2E, ZenithUiPalette.Accent); } }
        public override Color ButtonCheckedHighlightBorder { get { return ZenithUiPalette.Accent; } }
    }

    // 设置页沿用的旧名：同一张深色菜单配色表。
    public class DarkMenuColorTable : ZenithDarkColorTable { }
}
