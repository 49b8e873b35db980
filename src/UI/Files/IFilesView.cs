using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 文件窗口里可以换上的「另一种视图」（分栏、看板）：窗口只通过这组成员驱动它们，
/// 它们也只通过这组事件告诉窗口去导航、打开、预览。
/// </summary>
internal interface IFilesView
{
    Control AsControl { get; }
    string CurrentFolder { get; }
    string StatusText { get; }

    void SetFolder(string path, string selectFile = null);
    void RefreshNow();
    IReadOnlyList<string> GetSelectedPaths();
    bool BeginRename();
    void FocusView();
    void ApplyTheme();

    event Action<string> FolderChanged;
    event Action<string> NavigateRequested;
    event Action<string> OpenFileRequested;
    event Action<IReadOnlyList<string>, int> PreviewRequested;
    event Action SelectionChanged;
}
