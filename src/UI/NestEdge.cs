namespace VelteRix.Prototype.UI;

/// <summary>猫窝把手位置（<see cref="Storage.ZenithConfig.NestEdge"/> 的取值）。</summary>
internal static class NestEdge
{
    /// <summary>不显示把手，顶部灵动岛也关掉。</summary>
    public const string None = "off";
}
