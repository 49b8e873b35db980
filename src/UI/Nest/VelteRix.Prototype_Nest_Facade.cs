/*
 * Builds a favourite path for a box by putting the prefix before its config id, and turns such a
 * path back into a box by searching the boxes that still exist. Title and colour fall back to
 * fixed values when no box matches.
 */
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>盒子收藏：以 "zenith-box:&lt;ConfigId&gt;" 形式的路径指向一个盒子；
/// 盒子删除后该收藏失效。</summary>
internal static class BoxFav
{
    public const string Prefix = "zenith-box:";
    public static bool IsBoxPath(string path) => path != null && path.StartsWith(Prefix, StringComparison.Ordinal);
    public static string PathFor(TileWindow tile) => Prefix + tile.Config.Id;
    /// <summary>按 path 里的 ConfigId 找仍存在的盒子，找不到返回 null</summary>
    public static TileWindow? Find(string path)
    {
        if (!IsBoxPath(path)) return null;
        string id = path.Substring(Prefix.Length);
        // The id is everything after the prefix. The comparison is ordinal, so ids that differ
        // only in case are different boxes; if ids repeat, the first box in NestBoxes.All() wins.
        return NestBoxes.All().FirstOrDefault(t => string.Equals(t.Config.Id, id, StringComparison.Ordinal));
    }
    public static string TitleOf(TileWindow? tile) => tile?.Config.Title ?? "已删除的盒子";
    public static Color ColorOf(TileWindow? tile)
    {
        if (tile == null) return Color.FromArgb(176, 176, 184);
        // A theme colour that ColorTranslator cannot parse gives a fixed grey instead of an
        // exception.
        try { return ColorTranslator.FromHtml(tile.Config.ThemeColorHex); } catch { return Color.FromArgb(142, 142, 147); }
    }
}
