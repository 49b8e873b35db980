using System;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 「选一个文件 / 文件夹」对话框：设置页用它挑路径。属性与系统打开对话框同名，
/// ShowDialog 时交给系统对话框，确定后把选中的路径留在 <see cref="FileName"/>。
/// </summary>
internal sealed class ZenithOpenFileDialog : IDisposable
{
    private readonly OpenFileDialog _dlg = new() { RestoreDirectory = true, ValidateNames = false };

    public string Title { get => _dlg.Title; set => _dlg.Title = value; }
    public string InitialDirectory { get => _dlg.InitialDirectory; set => _dlg.InitialDirectory = value; }
    /// <summary>关掉时可以直接敲一个不存在的名字（用来「选这个文件夹本身」）。</summary>
    public bool CheckFileExists { get => _dlg.CheckFileExists; set => _dlg.CheckFileExists = value; }
    public string Filter { get => _dlg.Filter; set => _dlg.Filter = value; }
    public string FileName { get => _dlg.FileName; set => _dlg.FileName = value; }

    public DialogResult ShowDialog(IWin32Window? owner = null) => owner != null ? _dlg.ShowDialog(owner) : _dlg.ShowDialog();

    public void Dispose() => _dlg.Dispose();
}
