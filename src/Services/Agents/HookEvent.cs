namespace VelteRix.Prototype.Services.Agents;

/// <summary>Structured data from a Claude Code hook event.</summary>
internal sealed record HookEvent(
    string Event,       // "PreToolUse", "PostToolUse", "Notification", "Stop"
    string SessionId,
    string Cwd,         // Claude's current working directory
    string Tool,        // Tool name (PreToolUse/PostToolUse)
    string Detail,      // File path / command detail
    string Message,     // Notification message
    string NotifType    // "idle_prompt", "permission_prompt", etc.
);
