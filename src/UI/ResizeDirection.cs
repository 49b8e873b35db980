/*
 * Edge hit result for resizing; None means no edge hit.
 */
namespace VelteRix.Prototype.UI;

/// <summary>收纳盒边缘拖拽缩放的方向（命中右边、下边或右下角）。</summary>
public enum ResizeDirection
{
    None,
    Right,
    Bottom,
    BottomRight
}
