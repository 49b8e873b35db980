/*
 * Computes where a dragged rectangle should move so that it sits a standard gap from the work-area
 * edges or from nearby rectangles, or lines up with their edges. Every candidate goes through the
 * local CheckX or CheckY. These keep, per axis, the closest candidate within SNAP_DISTANCE in
 * shared locals, so X and Y are decided independently.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace VelteRix.Prototype.Spatial;

public record struct FancySnapResult(int AdjustedX, int AdjustedY, bool SnappedX, bool SnappedY, Color GlowColor, string SnapGuidance);

// 增强型高精度动态多组件吸附与空间智能管理系统
public static class FancySnapEngine
{
    public const int SNAP_DISTANCE = 16; // 高精度磁吸动态射程：16 像素
    public const int STANDARD_GAP = 12;  // 智能排版推荐标准微距：12 像素

    public static FancySnapResult ComputeSnap(Rectangle current, IEnumerable<Rectangle> siblings, Rectangle workArea)
    {
        int targetX = current.X;
        int targetY = current.Y;
        // Starting one past the range marks an axis as not snapped. A candidate must then be
        // within 16 px and strictly closer, so on ties the earlier check wins, and work-area edges
        // are checked first.
        int bestX = SNAP_DISTANCE + 1;
        int bestY = SNAP_DISTANCE + 1;
        string guidanceX = "";
        string guidanceY = "";

        // 1. 屏幕工作区边界动态吸附
        CheckX(workArea.Left + STANDARD_GAP, "贴靠屏幕左侧");
        CheckX(workArea.Right - current.Width - STANDARD_GAP, "贴靠屏幕右侧");
        CheckY(workArea.Top + STANDARD_GAP, "贴靠屏幕顶部");
        CheckY(workArea.Bottom - current.Height - STANDARD_GAP, "贴靠屏幕底部");

        // 2. 邻组件（Sibling Components）高精度动态对齐与容器磁吸
        foreach (var sib in siblings)
        {
            // Empty or zero-size siblings are skipped so they cannot pull the rectangle.
            if (sib.IsEmpty || sib.Width <= 0 || sib.Height <= 0) continue;

            // The overlap tests widen the sibling by STANDARD_GAP on each side, so side-by-side
            // snapping also works for rectangles just above or below its span.
            bool yOverlap = current.Top < sib.Bottom + STANDARD_GAP && current.Bottom > sib.Top - STANDARD_GAP;
            bool xOverlap = current.Left < sib.Right + STANDARD_GAP && current.Right > sib.Left - STANDARD_GAP;

            // Separation is the gap between the two rectangles on that axis and is negative when
            // they overlap. Edge alignment is only offered within 36 px.
            int sepX = Math.Max(sib.Left - current.Right, current.Left - sib.Right);
            int sepY = Math.Max(sib.Top - current.Bottom, current.Top - sib.Bottom);

            // A. 左右邻侧贴靠
            if (yOverlap)
            {
                CheckX(sib.Right + STANDARD_GAP, "磁吸紧邻");
                CheckX(sib.Left - current.Width - STANDARD_GAP, "磁吸紧邻");
            }

            // B. 上下邻侧贴靠
            if (xOverlap)
            {
                CheckY(sib.Bottom + STANDARD_GAP, "垂直紧邻贴靠");
                CheckY(sib.Top - current.Height - STANDARD_GAP, "垂直紧邻贴靠");
            }

            // C. 左右边缘纵向对齐 (Left/Right edges alignment)
            if (sepY <= 36)
            {
                CheckX(sib.Left, "左边缘对齐");
                CheckX(sib.Right - current.Width, "右边缘对齐");
            }

            // D. 上下水平线对齐 (Top/Bottom edges alignment)
            if (sepX <= 36)
            {
                CheckY(sib.Top, "顶边水平对齐");
                CheckY(sib.Bottom - current.Height, "底边水平对齐");
            }
        }

        bool snappedX = bestX <= SNAP_DISTANCE;
        bool snappedY = bestY <= SNAP_DISTANCE;

        // 综合动态辉光反馈
        Color glow = (snappedX || snappedY) ? Color.FromArgb(240, 0, 220, 160) : Color.FromArgb(60, 255, 255, 255);
        // When both axes snap, only the X guidance is reported.
        string guidance = guidanceX.Length > 0 ? guidanceX : guidanceY;

        return new FancySnapResult(targetX, targetY, snappedX, snappedY, glow, guidance);

        void CheckX(int candidateX, string why)
        {
            // Distances run from the current left edge to the candidate left edge. With current.X
            // = 25 and a candidate of 12 the diff is 13, which is within 16, so X snaps to 12. At
            // X = 30 the diff is 18 and the candidate is rejected.
            int diff = Math.Abs(current.X - candidateX); // 基准值为 current.X
            if (diff <= SNAP_DISTANCE && diff < bestX)
            {
                bestX = diff;
                targetX = candidateX;
                guidanceX = why;
            }
        }

        void CheckY(int candidateY, string why)
        {
            int diff = Math.Abs(current.Y - candidateY);
            if (diff <= SNAP_DISTANCE && diff < bestY)
            {
                bestY = diff;
                targetY = candidateY;
                guidanceY = why;
            }
        }
    }
}
