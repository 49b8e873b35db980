namespace VelteRix.Prototype.Services.Mail;

/// <summary>一封邮件里认出的验证码：Code 码本身，Source 来源（标题里的【xx】、发件人名或域名），Valid 有效期。</summary>
internal sealed record MailCode(string Code, string Source, TimeSpan Valid);
