/*
 * Resolves the Feishu developer-app credentials and offers authorize, disconnect and connection
 * checks on top of ExternalTodoHub. AppConfig prefers a JSON file in the roaming application-data
 * folder. It falls back to the App ID saved on the hub's Feishu provider. Authorize passes the
 * result to the provider's ConnectAsync and then lets the hub run its post-connect step.
 */
using System.Text.Json;

namespace VelteRix.Prototype.Services.ExternalTodo;

/// <summary>
/// 设置页「待办来源 → 飞书」用的入口：开发者应用的凭证从哪来、授权、断开、是否已连上。
/// 凭证两处都认：用户按提示填的 %APPDATA%\VelteRix\external_feishu.json（{"AppId","AppSecret"}），
/// 或上一次连接时存下的 App ID + 凭据里的 App Secret（重新授权时 Secret 留空即沿用）。
/// </summary>
internal static class FeishuClient
{
    private static string ConfigFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelteRix", "external_feishu.json");

    private static (string AppId, string Secret)? AppConfig()
    {
        try
        {
            if (File.Exists(ConfigFile))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(ConfigFile));
                var id = (FeishuApi.Str(doc.RootElement, "AppId") ?? "").Trim();
                var secret = (FeishuApi.Str(doc.RootElement, "AppSecret") ?? "").Trim();
                // The file is used only with a well-formed App ID and a non-empty secret.
                // Otherwise, or if reading fails, the provider's saved values are tried next.
                if (FeishuApi.IsValidAppId(id) && secret.Length > 0) return (id, secret);
            }
        }
        catch (Exception ex) { UI.Notes.NoteStore.Log("feishu app config unreadable " + ex.GetType().Name); }
        var p = ExternalTodoHub.Feishu;
        // The fallback needs both a saved App ID and a stored secret. Without them the result is
        // null, which Authorize reports as missing credentials.
        return p.AppId.Length > 0 && p.HasSecret ? (p.AppId, "") : null;
    }

    public static bool HasAppConfig => AppConfig() != null;

    /// <summary>已连上（授权有效）。</summary>
    public static bool Enabled() => ExternalTodoHub.State == FeishuState.Connected;

    /// <summary>
    /// 打开浏览器走一遍授权并等结果（最多 5 分钟，在后台线程上调用）。成功就开始第一次同步。
    /// </summary>
    public static bool Authorize(out string err)
    {
        var cfg = AppConfig();
        if (cfg is not { } c) { err = "还没有飞书开发者应用的 App ID / App Secret"; return false; }
        // This blocks the calling thread until ConnectAsync completes. A null result means
        // success; any string is the error text.
        var r = ExternalTodoHub.Feishu.ConnectAsync(c.AppId, c.Secret, CancellationToken.None).GetAwaiter().GetResult();
        err = r ?? "";
        if (r != null) return false;
        ExternalTodoHub.AfterConnect();
        return true;
    }

    public static void Disconnect()
    {
        // The provider is disconnected first, and only then does the hub run its own follow-up
        // step.
        ExternalTodoHub.Feishu.Disconnect();
        ExternalTodoHub.AfterDisconnect();
    }
}
