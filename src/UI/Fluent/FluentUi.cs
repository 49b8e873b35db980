using System.Collections.Generic;
using System.Drawing;

namespace VelteRix.Prototype.UI.Fluent;

/// <summary>Fluent 品牌色板：会话消息取不到应用图标时，用应用自己的品牌色做字头底（灵动岛）。</summary>
internal static class FluentUi
{
    /// <summary>应用名（<see cref="Services.ImNotify.AppNames"/>）→ 品牌色。</summary>
    public static readonly IReadOnlyDictionary<string, Color> ImColors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
    {
        ["微信"] = Color.FromArgb(0x07, 0xC1, 0x60),
        ["QQ"] = Color.FromArgb(0x12, 0xB7, 0xF5),
        ["钉钉"] = Color.FromArgb(0x00, 0x89, 0xFF),
        ["企业微信"] = Color.FromArgb(0x24, 0x8D, 0xFF),
        ["飞书"] = Color.FromArgb(0x33, 0x70, 0xFF),
    };
}
