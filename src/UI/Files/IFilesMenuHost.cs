using System.Collections.Generic;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 右键菜单（<see cref="FilesContextMenu"/>）的宿主：菜单只经这里读选中项、回调视图。
/// 列表、分栏、看板各有一份实现；测试用桩。
/// net48 的运行时不支持接口默认实现，所以不是每个宿主都用得上的成员（搜索模式、兄弟文件夹、
/// 移到/复制到、原生菜单前后、新建后、标签后、查看/排序项）由各实现自己写出空的那一份。
/// </summary>
internal interface IFilesMenuHost
{
    Control Owner { get; }
    string? CurrentFolder { get; }
    IReadOnlyList<string> SelectedPaths { get; }
    /// <summary>测试实例：菜单只记日志不弹，也不加猫窝联动项。</summary>
    bool IsTestInstance { get; }
    /// <summary>搜索结果里右键：多一项「在新标签中打开所在文件夹」。</summary>
    bool IsSearchMode { get; }
    /// <summary>「移到 ▸ / 复制到 ▸」可选的兄弟文件夹（路径, 标题）；null 或不足两项时不出这两个子菜单。</summary>
    IReadOnlyList<(string path, string title)>? SiblingFolders { get; }

    void OpenPaths(IReadOnlyList<string> paths);
    void OpenInNewTab(string folder);
    void BeginRename(string path);
    void NewFolder();
    void RefreshAfterChange();
    void Status(string message);
    void MoveTo(string folder);
    void CopyTo(string folder);
    void AfterTagChange();
    void AfterNewItem(string newPath);
    void BeforeShellMenu();
    void AfterShellMenu();
    /// <summary>空白处菜单里加「查看方式 / 排序方式」；加了返回 true。</summary>
    bool AddViewSortItems(ZenithContextMenuStrip menu);
}
