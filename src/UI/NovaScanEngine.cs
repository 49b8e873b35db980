using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>扫描出的列表显示后，在后台逐项复查它在磁盘上的现状：还在不在、是不是已经搬走成了入口。</summary>
internal static class NovaScanEngine
{
    public static void Probe(NovaDiskItem item)
    {
        item.PathExists = Directory.Exists(item.Path) || File.Exists(item.Path);
        // A missing path or a non-link returns without clearing relocation fields set earlier.
        if (!item.PathExists || !NovaJunction.IsLink(item.Path)) return;
        item.IsRelocated = true;
        item.Badge = "已在从盘软链";
        item.ActionTitle = "✅ 软链接已正常运行";
    }
}
