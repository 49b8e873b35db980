namespace VelteRix.Prototype.UI;

/// <summary>桌宠管理窗：同一时刻只留一个。</summary>
internal sealed class GeniusPetManagerWindow : Form
{
    /// <summary>关掉多开的管理窗，只留最早打开的那个。</summary>
    public static void EnsureSingleInstance()
    {
        foreach (var extra in Application.OpenForms.OfType<GeniusPetManagerWindow>().Skip(1).ToList()) extra.Close();
    }
}
