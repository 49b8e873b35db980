using System;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services;

/// <summary>
/// The property initializers act as defaults: a missing file, unreadable JSON or a JSON object
/// lacking a property leaves those values in place.
/// </summary>
public class MascotConfig
{
    public bool IsEnabled { get; set; } = false;
    public int LocationX { get; set; } = -1;
    public int LocationY { get; set; } = -1;
    public float Scale { get; set; } = 0.8f;
    public bool IsTopmost { get; set; } = true;
    public bool IsClickThrough { get; set; } = false;
    public bool ShowSpeechBubbles { get; set; } = true;
    public string LastPose { get; set; } = "idle";
}

public static class DesktopMascotManager
{
    private static PrireNorMascotWindow? _window;
    private static MascotConfig _config = new();
    private static readonly string _configFilePath;
    private static bool _isShuttingDown;

    public static bool IsOpen => _window != null && !_window.IsDisposed && _window.Visible;
    public static MascotConfig Config => _config;

    public static event Action? OnStateChanged;

    /// <summary>
    /// Runs once before the first member use, so Config already holds the saved settings when
    /// InitializeOnStartup checks IsEnabled.
    /// </summary>
    static DesktopMascotManager()
    {
        _configFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Zenith", "mascot_config.json");
        LoadConfig();
    }

    private static void LoadConfig()
    {
        try
        {
            if (File.Exists(_configFilePath))
            {
                var json = File.ReadAllText(_configFilePath);
                var loaded = JsonSerializer.Deserialize<MascotConfig>(json);
                // A null result, as from the JSON literal null, keeps the default instance, and
                // any read or parse exception is swallowed the same way.
                if (loaded != null)
                {
                    _config = loaded;
                }
            }
        }
        catch { /* use default */ }
    }

    public static void SaveConfig()
    {
        try
        {
            // Position, scale and mode flags are copied only from a live window, so saving with no
            // window keeps the last stored values.
            if (_window != null && !_window.IsDisposed)
            {
                _config.LocationX = _window.Left;
                _config.LocationY = _window.Top;
                _config.Scale = _window.ScaleFactor;
                _config.IsTopmost = _window.IsTopmost;
                _config.IsClickThrough = _window.IsClickThrough;
            }

            // Recomputed from visibility, overriding what Show or Hide just set; it agrees with
            // them because each changes visibility before saving.
            _config.IsEnabled = IsOpen;

            // The path was built with Path.Combine from a folder, so a directory part is present;
            // it is created on the first save.
            var dir = Path.GetDirectoryName(_configFilePath)!;
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(_config, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_configFilePath, json);
        }
        catch { /* ignore */ }
    }

    public static void InitializeOnStartup()
    {
        if (_config.IsEnabled)
        {
            Show();
        }
    }

    public static void Show()
    {
        // The FormClosed handler is attached only when a new window is made, so each window gets
        // exactly one.
        if (_window == null || _window.IsDisposed)
        {
            _window = new PrireNorMascotWindow(_config);
            // Closing the window by any route other than Shutdown clears the reference before saving,
            // so IsOpen reads false and the saved IsEnabled is false.
            _window.FormClosed += (s, e) =>
            {
                _window = null;
                if (!_isShuttingDown) SaveConfig();
                OnStateChanged?.Invoke();
            };
        }

        if (!_window.Visible)
        {
            _window.Show();
        }
        // Activate runs even when the window was already visible, bringing an existing mascot to
        // the front.
        _window.Activate();

        _config.IsEnabled = true;
        SaveConfig();
        // Raised after saving, so subscribers reading IsOpen or Config see the new state.
        OnStateChanged?.Invoke();
    }

    public static void Hide()
    {
        if (_window != null && !_window.IsDisposed)
        {
            _window.Hide();
        }

        _config.IsEnabled = false;
        SaveConfig();
        OnStateChanged?.Invoke();
    }

    public static void Toggle()
    {
        // IsOpen needs visibility, so a hidden but live window goes through Show, which reuses it
        // rather than creating another.
        if (IsOpen)
        {
            Hide();
        }
        else
        {
            Show();
        }
    }

    public static void SetPose(string pose)
    {
        // Unlike the speech methods there is no IsOpen check: a hidden window still receives the
        // pose, and a missing one is skipped.
        _window?.SetPose(pose);
    }

    public static void ShowSpeech(string text, int durationMs = 3500)
    {
        if (!IsOpen) return;
        _window?.ShowSpeech(text, durationMs);
    }

    public static void NotifyTodoCompleted(string todoTitle)
    {
        if (!IsOpen) return;
        // Titles over 12 characters are cut to their first 10 plus an ellipsis; a 15-character
        // title shows 10 characters and ..., while a 12-character one stays whole.
        var displayTitle = todoTitle.Length > 12 ? todoTitle.Substring(0, 10) + "..." : todoTitle;
        _window?.SetPose("cheering");
        _window?.ShowSpeech($"太棒啦！已搞定待办: {displayTitle} 🎉", 4000);
    }

    public static void NotifyTodoAdded(string todoTitle)
    {
        if (!IsOpen) return;
        // Same truncation rule as NotifyTodoCompleted.
        var displayTitle = todoTitle.Length > 12 ? todoTitle.Substring(0, 10) + "..." : todoTitle;
        _window?.SetPose("holding_sign");
        _window?.ShowSpeech($"已为你记录备忘: {displayTitle} ✨", 4000);
    }

    public static void Shutdown()
    {
        // Saving happens first, while the window still exists, so its position and scale are
        // captured; closing then runs the FormClosed handler, which skips its own save. A second
        // Shutdown (RequestExit, then Cleanup) finds no window and saves nothing.
        if (_window != null) SaveConfig();
        // The FormClosed handler raised from Close reads this flag, and it is reset afterwards so
        // a later close by the user saves normally.
        _isShuttingDown = true;
        var window = _window;
        if (window != null && !window.IsDisposed)
        {
            window.Close();
            window.Dispose();
            // Clears the reference even if the closing handler did not run for this window.
            _window = null;
        }
        _isShuttingDown = false;
    }
}
