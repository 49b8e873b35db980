namespace VelteRix.Prototype.UI;

/// <summary>收纳盒绘制的公共尺寸。</summary>
internal static class TileRenderer
{
    /// <summary>标题栏高度，也是收起后药丸的高度（逻辑像素）。</summary>
    public const int TITLE_H = 42;
}
