/*
 * Defines the two failures that Feishu calls raise: an HTTP or business-code error carrying both
 * codes, and a lost authorization that needs the user to reconnect.
 */
namespace VelteRix.Prototype.Services.ExternalTodo;

/// <summary>飞书接口返回了非 2xx，或业务码不是 0。Status = HTTP 状态码，Code = 飞书业务码。</summary>
internal sealed class FeishuApiException(int status, int code) : Exception($"feishu api failed status={status} code={code}")
{
    public int Status { get; } = status;
    public int Code { get; } = code;
}

/// <summary>凭证没了或被拒：只能让用户重新授权（状态已置为 NeedReauth）。</summary>
internal sealed class FeishuAuthException(string message) : Exception(message);
