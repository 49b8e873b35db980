using System.Drawing;

namespace VelteRix.Prototype.UI
{
    public partial class TileWindow
    {
        /// <summary>
        /// 呼吸皮肤下主页面板的一套墨色（深 / 浅各一份，由 BreatheColors 按系统深浅给出）。
        /// Seconds 是时钟秒针那种最淡的字，Live 是“进行中”的绿点，PanelBase 是面板底色。
        /// </summary>
        internal sealed record BreatheInk(
            bool Dark,
            Color Text,
            Color TextSecondary,
            Color Seconds,
            Color Fill,
            Color FillHover,
            Color Accent,
            Color OnAccent,
            Color Live,
            Color PanelBase);
    }
}
