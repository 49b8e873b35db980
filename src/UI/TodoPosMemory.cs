using System;
using System.Collections.Generic;
using System.Drawing;

namespace VelteRix.Prototype.UI;

/// <summary>
/// Device-scoped todo-list geometry: convert work-area physical coords to
/// work-area-relative DIPs in the monitor's scale, and resolve them back against
/// the current monitor in its current scale.
///
/// Same-device same-scale restore is exact, while every other accepted case resolves
/// to a position clamped inside the work area (pure unit: work area and scale are
/// passed in, no globals).
/// </summary>
internal static class TodoPosMemory
{
    /// <summary>Physical point → work-area-relative DIPs in the monitor's scale.</summary>
    internal static (double relX, double relY) FromPoint(Point p, Rectangle area, double scale)
        => ((p.X - area.X) / scale, (p.Y - area.Y) / scale);

    /// <summary>
    /// Resolve a device remembered position against the current monitor: apply only when the
    /// device tag matches; the relative DIPs are scaled into the current work area, then
    /// clamped inside it. Null = no/mismatched device memory → caller falls back to the
    /// absolute position.
    /// </summary>
    internal static Point? Resolve(double? relX, double? relY, string? savedDevice, string curDevice,
        Rectangle area, double scale, int w, int h)
    {
        // Partial memory (only one axis stored) counts as no memory, and an empty saved tag never
        // matches, even an empty current tag.
        if (!relX.HasValue || !relY.HasValue || string.IsNullOrEmpty(savedDevice) || savedDevice != curDevice)
            return null;
        // Rounding, not truncation, keeps the round trip exact: 480 DIPs at 1.25 is 600.0, yet at
        // fractional scales a truncated product can land one pixel short.
        int x = area.X + (int)Math.Round(relX.Value * scale);
        int y = area.Y + (int)Math.Round(relY.Value * scale);
        // The clamp gets only this monitor's work area, so the panel cannot drift onto a
        // neighbour; the 13-DIP margin is scaled into physical pixels, 26 at 200%.
        return GeniusDesktopWidget.TodoClampPoint(x, y, w, h, new[] { area }, (int)Math.Round(13 * scale));
    }

    // ---- pure self-test (no WinForms/GDI/global state) ------------------------------------
    private static bool Inside(Point p, Rectangle area, int w, int h)
        => p.X >= area.X && p.Y >= area.Y && p.X + w <= area.Right && p.Y + h <= area.Bottom;

    /// <summary>
    /// Returns one PASS/FAIL line per case instead of throwing, so callers can log or show every
    /// result.
    /// </summary>
    internal static List<string> SelfTest()
    {
        var lines = new List<string>();
        void Check(string name, Point? got, Point? want)
        {
            // Two nulls match; a null against a value fails without dereferencing either side.
            bool ok = got.HasValue == want.HasValue && (!got.HasValue || got!.Value == want!.Value);
            lines.Add((ok ? "PASS " : "FAIL ") + name + " got=" + Fmt(got) + " want=" + Fmt(want));
        }
        // Both areas start at the origin, so these cases do not exercise the work-area offset;
        // case E does.
        var primary = new Rectangle(0, 0, 1920, 1040);   // 100% work area
        var hdr     = new Rectangle(0, 0, 3840, 2080);   // 200% work area (physical)

        // A. same device, same scale: restore exactly the old position.
        Check("same device 100% (1216,40)",
            Resolve(1216, 40, "DISPLAY1", "DISPLAY1", primary, 1.0, 340, 300), new Point(1216, 40));
        // A'. same device at 200%: DIPs scale to the same physical spot.
        Check("same device 200% keeps dip (2432,80)",
            Resolve(1216, 40, "DISPLAY1", "DISPLAY1", hdr, 2.0, 680, 600), new Point(2432, 80));
        // B. device mismatch → absolute fallback (null).
        Check("other device -> null (absolute fallback)",
            Resolve(1216, 40, "DISPLAY1", "DISPLAY2", primary, 1.0, 340, 300), null);
        // C. never / partial memory → null.
        Check("no memory -> null", Resolve(null, null, null, "DISPLAY1", primary, 1.0, 340, 300), null);
        // D. position beyond the work area: valid, clamped inside the area.
        var r = Resolve(5000, 40, "DISPLAY1", "DISPLAY1", primary, 1.0, 340, 300);
        // The exact clamped spot depends on the clamp margin, so this case only checks that the
        // panel lies fully inside.
        lines.Add((r.HasValue && Inside(r.Value, primary, 340, 300) ? "PASS " : "FAIL ")
            + "off-area clamped inside work area got=" + Fmt(r));

        // E. round trip: FromPoint + Resolve must return the same physical point.
        var area = new Rectangle(100, 50, 1600, 1000);
        // (700-100)/1.25 = 480 and (300-50)/1.25 = 200; resolving adds 600 and 250 back onto the
        // area origin.
        var (fx, fy) = FromPoint(new Point(700, 300), area, 1.25);
        Check("round trip 125% (700,300)",
            Resolve(fx, fy, "D", "D", area, 1.25, 340, 300), new Point(700, 300));
        return lines;
    }

    /// <summary>
    /// Shared by both kinds of check, so a missing result prints as "null" instead of throwing.
    /// </summary>
    private static string Fmt(Point? p) => p.HasValue ? p.Value.X + "," + p.Value.Y : "null";
}
