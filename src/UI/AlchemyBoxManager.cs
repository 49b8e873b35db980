using System.Drawing.Imaging;
using System.Text.Json;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 桌面上所有炼金盒：开机按 alchemy_boxes.json 摆回来，菜单里「放一个炼金盒」新建，
/// 从桌面拖文件松手在哪个盒子上就交给它；位置、配方改了就存。
/// </summary>
internal static class AlchemyBoxManager
{
    private static readonly List<AlchemyBoxWindow> _boxes = new();
    private static bool _initialized;

    private static string FilePath => Path.Combine(ConfigurationService.ConfigDir, "alchemy_boxes.json");

    public static IReadOnlyList<AlchemyBoxWindow> All => _boxes;

    public static void Initialize(WorkspaceManager wm)
    {
        Shutdown();
        _initialized = true;
        List<AlchemyBoxState>? states = null;
        try { if (File.Exists(FilePath)) states = JsonSerializer.Deserialize<List<AlchemyBoxState>>(File.ReadAllText(FilePath)); }
        catch { }
        foreach (var s in states ?? new List<AlchemyBoxState>()) Open(s);
    }

    /// <summary>「放一个炼金盒」的子菜单：每个配方一项。</summary>
    public static List<GeniusMenuItem> BuildCreateMenu()
        => AlchemyEngine.Recipes.Select(r => new GeniusMenuItem(r.Name, r.Icon, () => Create(r.Key)) { Hint = r.Hint }).ToList();

    /// <summary>在鼠标附近放一个新盒子。</summary>
    public static AlchemyBoxWindow Create(string recipeKey)
    {
        var at = Cursor.Position;
        var box = Open(new AlchemyBoxState { Recipe = recipeKey, X = at.X - 116, Y = at.Y - 40 });
        Save();
        return box;
    }

    private static AlchemyBoxWindow Open(AlchemyBoxState state)
    {
        var box = new AlchemyBoxWindow(state);
        var wa = Screen.FromPoint(new Point(state.X, state.Y)).WorkingArea;
        bool onScreen = Screen.AllScreens.Any(s => s.WorkingArea.Contains(new Point(state.X + 20, state.Y + 20)));
        box.Location = onScreen
            ? new Point(Math.Min(state.X, wa.Right - box.Width), Math.Min(state.Y, wa.Bottom - box.Height))
            : new Point(wa.Right - box.Width - 40 - _boxes.Count * 24, wa.Bottom - box.Height - 40 - _boxes.Count * 24);
        _boxes.Add(box);
        box.Show();
        return box;
    }

    public static void Remove(AlchemyBoxWindow box)
    {
        _boxes.Remove(box);
        if (!box.IsDisposed) box.Close();
        Save();
    }

    /// <summary>从桌面拖过来的文件在 screenPt 松手：落在哪个盒子上就交给它。</summary>
    public static bool TryHandleExternalDrop(Point screenPt, List<string> files)
    {
        var box = _boxes.LastOrDefault(b => !b.IsDisposed && b.Visible && b.Bounds.Contains(screenPt));
        if (box == null) return false;
        box.RunOn(files);
        return true;
    }

    /// <summary>每个盒子当前的样子存一张 snapshot_alchemy_N.png。</summary>
    public static void SaveLiveSnapshots(string dir)
    {
        int n = 0;
        foreach (var box in _boxes.Where(b => !b.IsDisposed))
        {
            using var bmp = box.RenderCard();
            bmp.Save(Path.Combine(dir, $"snapshot_alchemy_{++n}.png"), ImageFormat.Png);
        }
    }

    internal static void Save()
    {
        if (!_initialized) return;
        try
        {
            Directory.CreateDirectory(ConfigurationService.ConfigDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_boxes.Where(b => !b.IsDisposed).Select(b => b.State).ToList(), new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>退出：存一次位置，再收掉所有盒子。</summary>
    public static void Shutdown()
    {
        Save();
        foreach (var box in _boxes.ToList())
            if (!box.IsDisposed) box.Close();
        _boxes.Clear();
        _initialized = false;
    }
}
