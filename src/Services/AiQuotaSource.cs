namespace VelteRix.Prototype.Services;

/// <summary>AI 用量查询的来源。</summary>
public enum AiQuotaSource
{
    DeepSeek,
    ChatGpt,
    ClaudeOAuth
}
