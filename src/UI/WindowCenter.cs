using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Nest;

namespace VelteRix.Prototype.UI;

/// <summary>屏幕顶部正中的灵动岛：设置里「在屏幕顶部显示灵动岛」改了之后按配置打开或收起。</summary>
internal static class WindowCenter
{
    public static void Apply(ZenithConfig cfg) => NestTopHandle.Refresh(cfg.NestEdge == "top");
}
