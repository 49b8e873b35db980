namespace VelteRix.Prototype.Services.Mail;

/// <summary>微软身份的登录会话需要重新登录。</summary>
internal sealed class MsReloginException() : Exception("需要重新登录");

/// <summary>登录结果。</summary>
internal sealed record MsLoginResult(string Error, bool Cancelled, string HomeId, string Username);
