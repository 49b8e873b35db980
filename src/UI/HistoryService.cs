using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>空间雷达的搬家历史（novadisk_moves.json）：每个来源文件夹最新的一次搬迁记录。</summary>
internal static class HistoryService
{
    /// <summary>
    /// Passes NovaRecords.All through unchanged, with no filtering or sorting here.
    /// </summary>
    public static List<NovaRecords.Entry> LoadHistory() => NovaRecords.All();
}
