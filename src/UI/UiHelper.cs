using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>快捷键页顶栏的“备份 / 导入配置”：以当前活动窗口为父窗弹出对应对话框。</summary>
internal static class UiHelper
{
    public static void CreateBackup() => PrireNorHotKeyManager.PromptBackupConfig(Form.ActiveForm);

    public static void ImportConfig() => PrireNorHotKeyManager.PromptImportConfig(Form.ActiveForm, () => { });
}
