/*
 * Builds and draws the entries listed in a nest box. Of maps a tile to NestItem values. Ordinary
 * tiles give their configured custom items. Portal tiles give the portal's cached scan, or null
 * before any scan has been cached. LoadAsync fills that cache on a worker thread and then calls
 * back on the UI thread, so the caller can call Of again. DrawIcon chooses a folder glyph, a shell
 * file icon, a custom bitmap, or a first-letter placeholder. Bitmaps 32 px or wider fill the
 * rounded slot; smaller ones are centered on a translucent plate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.FileSystem;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.UI.Nest;

internal static class NestItems
{
    public static List<NestItem> Of(TileWindow tile)
    {
        // Null titles become ""; Path stays null and Custom holds the source item.
        if (tile.Config.Type != TileType.FolderPortal)
            return tile.Config.Items.Select(i => new NestItem(i.Title ?? "", null, false, i)).ToList();
        var portal = tile.Portal;
        // A portal tile without a portal object gives an empty list, unlike the null below.
        if (portal is null) return new List<NestItem>();
        var cached = portal.PeekCachedItems();
        if (cached is null)
        {
            // Null means "not scanned yet"; callers must check for it, for example by starting
            // LoadAsync.
            return null!;
        }

        return cached.Select(p => new NestItem(p.Name, p.FullPath, p.IsDirectory, null)).ToList();
    }

    /// <summary>后台跑 <see cref="FolderPortal.GetItems"/> 刷新传送门缓存，完成后回 UI 线程调用 onLoaded；
    ///   同一传送门同时只加载一次。</summary>
    private static readonly HashSet<FolderPortal> _loading = new();
    private static readonly object _gate = new();

    public static void LoadAsync(FolderPortal portal, Control ui, Action onLoaded)
    {
        lock (_gate)
        {
            // If this portal is already loading, the call does nothing and its onLoaded is never
            // invoked.
            if (!_loading.Add(portal)) return;
        }

        _ = System.Threading.Tasks.Task.Run(() =>
        {
            // Scan errors are swallowed; the removal and the callback still run, so a later call
            // can retry.
            try { portal.GetItems(); } catch { }

            lock (_gate)
            {
                _loading.Remove(portal);
            }

            try
            {
                // Queued onto the UI thread and skipped when the control has no handle or is
                // disposed; races with disposal are swallowed.
                if (ui.IsHandleCreated && !ui.IsDisposed) ui.BeginInvoke(onLoaded);
            }
            catch { }
        });
    }

    /// <summary>搜索过滤 = 不区分大小写的包含匹配。</summary>
    public static bool Contains(string? text, string q) =>
        !string.IsNullOrEmpty(text) && text!.Contains(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>药丸名：交给 <see cref="NestDisplayName"/> 处理。</summary>
    public static string DisplayName(string title) => NestDisplayName.For(title, null);

    private static void DrawFileIconSlot(Graphics g, int idx, Rectangle slot, int radius)
    {
        int nSize = ShellIcons.GetNativeIconSize(idx);
        // A native size of 0 leaves the slot empty.
        if (nSize == 0) return;

        // Icons of 32 px or more fill the slot clipped to its corners; smaller ones sit on a plate
        // at the inner size.
        if (nSize >= 32)
        {
            var b = ShellIcons.GetIconBitmap(idx, slot.Width);
            if (b is not null) DrawSlotBitmap(g, b, slot, radius);
        }
        else
        {
            FinderTheme.FillRound(g, slot, radius, PlateColor());
            var b = ShellIcons.GetIconBitmap(idx, InnerSize(slot));
            if (b is not null) DrawCenteredIn(g, b, slot, InnerSize(slot));
        }
    }

    private static Color PlateColor() => NestTokens.Dark
        ? Color.FromArgb(31, 0xFF, 0xFF, 0xFF)
        : Color.FromArgb(179, 0xFF, 0xFF, 0xFF);

    /// <summary>
    /// A 34 px slot gives 21; 40 gives round(24.7) = 25.
    /// </summary>
    private static int InnerSize(Rectangle slot) => (int)Math.Round(slot.Width * 21.0 / 34.0);

    private static void DrawCenteredIn(Graphics g, Bitmap bmp, Rectangle slot, int size)
    {
        // Integer halving: slot 34, size 21 gives an offset of 6.
        int ix = slot.X + (slot.Width - size) / 2;
        int iy = slot.Y + (slot.Height - size) / 2;
        // The interpolation mode is restored so the caller's Graphics is unchanged.
        var old = g.InterpolationMode;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(bmp, new Rectangle(ix, iy, size, size));
        g.InterpolationMode = old;
    }

    private static void DrawSlotBitmap(Graphics g, Bitmap bmp, Rectangle slot, int radius)
    {
        // Save/Restore undoes the clip set below.
        var st = g.Save();
        using var gp = FinderTheme.Round(new RectangleF(slot.X, slot.Y, slot.Width, slot.Height), radius);
        g.SetClip(gp);
        var old = g.InterpolationMode;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(bmp, slot);
        g.InterpolationMode = old;
        g.Restore(st);
    }

    /// <summary>图标槽：传送门子项 = 文件图标或带目录颜色的文件夹；普通格子 = 自定义图标或灰底首字。</summary>
    public static void DrawIcon(Graphics g, TileWindow tile, NestItem item, Rectangle rect, int radius,
        Control host)
    {
        if (item.Custom is null && item.Path is not null)
        {
            if (item.IsDir)
            {
                // Uses the folder's stored color or the fixed default hex, with
                // FinderTheme.FolderDefault passed as ParseColor's fallback argument.
                var custom = FolderColors.GetColor(item.Path) ?? "#F2C14E";
                var col = FolderColors.ParseColor(custom, FinderTheme.FolderDefault);
                // The glyph is 17/21 of the width and vertically centered: a 21×21 rect gives
                // height 17 at y+2.
                int folderSize = (int)Math.Round(rect.Width * 17.0 / 21.0);
                FolderGlyph.Draw(g, new Rectangle(rect.X, rect.Y + (rect.Height - folderSize) / 2, rect.Width, folderSize),
                    col, selected: false);
            }
            else
            {
                // The icon is looked up by the item's title, not its full path; Item1 is the shell
                // icon index.
                int idx = ShellIcons.GetFileIconAndType(item.Title).Item1;
                DrawFileIconSlot(g, idx, rect, radius);
            }
            return;
        }
        Bitmap? bmp = null;
        // Exceptions from NestIcon count as having no custom icon.
        if (item.Custom is not null) { try { bmp = tile.NestIcon(item.Custom, out _); } catch { bmp = null; } }
        if (bmp is not null)
        {
            if (bmp.Width >= 32) DrawSlotBitmap(g, bmp, rect, radius);
            else
            {
                FinderTheme.FillRound(g, rect, radius, PlateColor());
                DrawCenteredIn(g, bmp, rect, InnerSize(rect));
            }
            return;
        }
        FinderTheme.FillRound(g, rect, radius, NestTokens.Fill);
        // Final fallback: the title's first character, or "?" when the title is empty, drawn on
        // the fill color.
        var ch = string.IsNullOrEmpty(item.Title) ? "?" : item.Title[..1];
        TextRenderer.DrawText(g, ch, NestTokens.NestFont(13, true, NestTokens.FontK(host)), rect,
            NestTokens.TextSecondary,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}
