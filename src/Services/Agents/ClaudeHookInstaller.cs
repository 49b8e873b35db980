namespace VelteRix.Prototype.Services.Agents;

/// <summary>设置页「接入 Claude Code」按钮：把事件通知写进 Claude Code 的设置；没成功就把原因告诉用户。</summary>
internal static class ClaudeHookInstaller
{
    public static bool Apply()
    {
        var (ok, message) = AgentWatch.InstallClaudeCode();
        AgentWatch.Log("hook apply " + (ok ? "ok" : "fail"));
        if (!ok) MessageBox.Show(message, "接入 Claude Code", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return ok;
    }
}
