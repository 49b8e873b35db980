namespace VelteRix.Prototype.UI;

/// <summary>顶栏标签下方弹出的速览卡片（文件夹速览、文件速览）：顶栏只需要知道它还在不在屏幕上。</summary>
internal interface IPeekCard
{
    /// <summary>
    /// Only visibility is exposed, so callers cannot move or close a card through this interface.
    /// </summary>
    bool Visible { get; }
}
