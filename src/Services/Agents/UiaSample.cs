namespace VelteRix.Prototype.Services.Agents;

/// <summary>
/// One UI Automation reading of the watched app window.
/// </summary>
internal sealed record UiaSample(
    string App,
    bool Present,
    bool Readable,
    bool Working,
    nint Hwnd,
    string ExePath,
    string Title,
    int Ms);
