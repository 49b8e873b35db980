namespace VelteRix.Prototype.UI;

/// <summary>收纳方式（猫窝 / 贴边）改了之后，让工作区里的每个盒子按新方式重新落位。</summary>
internal sealed class BoxStowService
{
    private static BoxStowService? _current;
    private readonly WorkspaceManager _workspace;

    private BoxStowService(WorkspaceManager workspace) => _workspace = workspace;

    /// <summary>当前工作区的收纳服务；工作区还没建起来时为 null。</summary>
    public static BoxStowService? Current
    {
        get
        {
            var wm = WorkspaceManager.Current;
            if (wm == null) return null;
            if (_current?._workspace != wm) _current = new BoxStowService(wm);
            return _current;
        }
    }

    public void Reapply() => _workspace.ApplyBoxStowMode();
}
