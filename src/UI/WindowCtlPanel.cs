namespace VelteRix.Prototype.UI;

/// <summary>窗口控制面板：同一时刻只留一个。</summary>
internal sealed class WindowCtlPanel : Panel
{
    private static readonly List<WindowCtlPanel> Live = new();

    public WindowCtlPanel()
    {
        Live.Add(this);
        Disposed += (_, _) => Live.Remove(this);
    }

    /// <summary>关掉多出来的面板，只留最早建的那个。</summary>
    public static void EnsureSingleInstance()
    {
        foreach (var extra in Live.Skip(1).ToList()) extra.Dispose();
    }
}
