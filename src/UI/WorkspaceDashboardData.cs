using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI;

/// <summary>工作台仪表盘的一次数据快照：悬停重画时复用，过期（2.5 秒）或切换分区 / 收纳盒时重建。</summary>
internal sealed class WorkspaceDashboardData
{
    public DateTime CachedAt { get; set; }
    public string Section { get; set; } = "";
    public string SelectedBoxId { get; set; } = "";
    public List<TileWindow> BoxTiles { get; set; } = new();
    public List<TileWindow> Mapped { get; set; } = new();
    public List<(TileWindow tile, TileCustomItem item, string category, bool isFile)> Stored { get; set; } = new();
    public List<(string name, int count)> Categories { get; set; } = new();
    public List<(TileWindow tile, TileCustomItem item, string category, bool isFile)> MappedEntries { get; set; } = new();
    public List<(TileWindow tile, TileCustomItem item, string category, bool isFile)> BoxEntries { get; set; } = new();
    public List<(TileWindow tile, TileCustomItem item, string category, bool isFile)> FixedItems { get; set; } = new();
    public List<(TileWindow tile, TileCustomItem item, string category, bool isFile)> CollectionEntries { get; set; } = new();
    public TileWindow? SelectedBox { get; set; }
}
