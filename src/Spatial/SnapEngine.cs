/*
 * Computes a snapped position for a moving rectangle, first against the screen bounds and then
 * against each other rectangle. For each axis it picks the candidate with the smallest distance
 * within SNAP_THRESHOLD. minDiffX and minDiffY carry the best distance so far, and the glow colour
 * shows whether either axis snapped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace VelteRix.Prototype.Spatial;

public record struct SnapResult(int AdjustedX, int AdjustedY, bool SnappedX, bool SnappedY, Color GlowColor);

public static class SnapEngine
{
    // 磁吸距离（重叠或紧邻时激活的吸力范围）
    private const int SNAP_THRESHOLD = 14;
    // 保持窗体视觉舒适的间隔距离（px）
    private const int GAP = 10;

    public static SnapResult CalculateSnap(Rectangle current, IEnumerable<Rectangle> others, Rectangle screenBounds)
    {
        int bestX = current.X;
        int bestY = current.Y;
        int minDiffX = SNAP_THRESHOLD + 1;
        int minDiffY = SNAP_THRESHOLD + 1;
        bool snappedX = false;
        bool snappedY = false;

        // 1. 检查是否吸附到屏幕工作区边框 (Screen Edge Magnetism)
        if (Math.Abs(current.Left - screenBounds.Left) <= SNAP_THRESHOLD)
        {
            // The test is against the bare screen edge, but the rectangle is placed GAP inside it.
            // The right edge is only tried when the left did not match.
            bestX = screenBounds.Left + GAP;
            // The recorded distance is to the screen edge, so a neighbour must be strictly closer
            // to override it. For example, Left = 8 snaps to 10 with distance 8; a neighbour whose
            // Right + GAP is 14 gives distance 6, wins, and moves X to 14.
            minDiffX = Math.Abs(current.Left - screenBounds.Left);
            snappedX = true;
        }
        else if (Math.Abs(current.Right - screenBounds.Right) <= SNAP_THRESHOLD)
        {
            bestX = screenBounds.Right - current.Width - GAP;
            minDiffX = Math.Abs(current.Right - screenBounds.Right);
            snappedX = true;
        }

        if (Math.Abs(current.Top - screenBounds.Top) <= SNAP_THRESHOLD)
        {
            bestY = screenBounds.Top + GAP;
            minDiffY = Math.Abs(current.Top - screenBounds.Top);
            snappedY = true;
        }
        else if (Math.Abs(current.Bottom - screenBounds.Bottom) <= SNAP_THRESHOLD)
        {
            bestY = screenBounds.Bottom - current.Height - GAP;
            minDiffY = Math.Abs(current.Bottom - screenBounds.Bottom);
            snappedY = true;
        }

        // 2. 检查是否吸附到其他窗体边缘 (Inter-Window Magnetism)
        foreach (var other in others)
        {
            // A. 横向匹配
            // 当前窗体左边贴靠其他窗体右边
            int dx1 = Math.Abs(current.Left - (other.Right + GAP));
            // Neighbour rules use strict <, so on an equal distance the screen edge or an earlier
            // neighbour keeps the position.
            if (dx1 <= SNAP_THRESHOLD && dx1 < minDiffX)
            {
                bestX = other.Right + GAP;
                minDiffX = dx1;
                snappedX = true;
            }

            // 当前窗体右边贴靠其他窗体左边
            int dx2 = Math.Abs(current.Right - (other.Left - GAP));
            if (dx2 <= SNAP_THRESHOLD && dx2 < minDiffX)
            {
                // Here X is derived from the width: other.Left 500, width 200 and GAP 10 give X =
                // 290.
                bestX = other.Left - current.Width - GAP;
                minDiffX = dx2;
                snappedX = true;
            }

            // 左边缘对齐
            int dx3 = Math.Abs(current.Left - other.Left);
            if (dx3 <= SNAP_THRESHOLD && dx3 < minDiffX)
            {
                bestX = other.Left;
                minDiffX = dx3;
                snappedX = true;
            }

            // B. 纵向匹配
            // 顶部对齐
            int dy1 = Math.Abs(current.Top - other.Top);
            // Vertically, only top alignment and sitting below a neighbour are offered, which is
            // fewer cases than the horizontal set.
            if (dy1 <= SNAP_THRESHOLD && dy1 < minDiffY)
            {
                bestY = other.Top;
                minDiffY = dy1;
                snappedY = true;
            }

            // 上方紧贴
            int dy2 = Math.Abs(current.Top - (other.Bottom + GAP));
            if (dy2 <= SNAP_THRESHOLD && dy2 < minDiffY)
            {
                bestY = other.Bottom + GAP;
                minDiffY = dy2;
                snappedY = true;
            }
        }

        Color glow = (snappedX || snappedY) ? Color.FromArgb(230, 0, 220, 160) : Color.FromArgb(70, 255, 255, 255);
        return new SnapResult(bestX, bestY, snappedX, snappedY, glow);
    }
}
