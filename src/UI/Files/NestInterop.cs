using VelteRix.Prototype.Services.Files;

namespace VelteRix.Prototype.UI.Files;

/// <summary>天才猫文件 → 猫窝：右键菜单里的「添加到猫窝 ▸ 分组」/「从猫窝移除」（猫窝收藏，与本窗口的收藏互不影响）。</summary>
internal static class NestInterop
{
    public static void AddMenuItem(ZenithContextMenuStrip menu, string path, Action<string>? status = null)
    {
        if (FavStore.IsFavorite(path))
        {
            FilesContextMenu.AddMenuItem(menu, "从猫窝移除", () =>
            {
                FavStore.Remove(path);
                status?.Invoke("已从猫窝移除");
            });
            return;
        }

        var add = FilesContextMenu.AddMenuItem(menu, "添加到猫窝", () => { });
        if (menu.Is360LightMode) ZenithContextMenuStrip.Apply360LightThemeToDropDown(add.DropDown);
        else ZenithContextMenuStrip.ApplyDarkThemeToDropDown(add.DropDown);
        foreach (var g in FavStore.GetGroups())
            add.DropDownItems.Add(ZenithContextMenuStrip.CreateSubMenuItem(g, () =>
            {
                FavStore.Add(path, group: g);
                status?.Invoke($"已添加到猫窝「{g}」");
            }));
    }
}
