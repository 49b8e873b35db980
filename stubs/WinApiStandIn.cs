// Stand-in for Windows itself, managed half (README "Stand-ins"): off Windows it hands the native stand-in in
// stubs/native a callback, so that its GetMessage loop keeps Mono's Windows Forms windows and timers pumped, and, while a
// window listens for clipboard changes, it watches Mono's clipboard and has WM_CLIPBOARDUPDATE posted on a change.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace VelteRix.Prototype.Stubs;

static class WinApiStandIn
{
    delegate void Pump();

    static Pump? _pump;

    [DllImport("libwinapi.so")]
    static extern void winapi_standin_set_pump(Pump pump);

    [DllImport("libwinapi.so")]
    static extern void winapi_standin_shutdown();

    [DllImport("libwinapi.so")]
    static extern int winapi_standin_clipboard_listeners();

    [DllImport("libwinapi.so")]
    static extern void winapi_standin_clipboard_changed();

    static long _nextClipboardLook;
    static string? _clipboardSeen;

    [ModuleInitializer]
    internal static void Init()
    {
        if (Environment.OSVersion.Platform != PlatformID.Unix) return;
        _pump = PumpOnce;
        try { winapi_standin_set_pump(_pump); }
        catch (DllNotFoundException) { return; }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => winapi_standin_shutdown();
        Application.AddMessageFilter(new KeyPreprocess());
    }

    // Mono's Application.DoEvents dispatches key messages without PreProcessControlMessage (its Application.Run does it),
    // so PreviewKeyDown, ProcessCmdKey and ProcessDialogKey never ran under the program's own GetMessage loop; run it here
    // as Run does.
    sealed class KeyPreprocess : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m) =>
            (m.Msg == 0x0100 || m.Msg == 0x0104) && Control.FromChildHandle(m.HWnd) is { } c
            && c.PreProcessControlMessage(ref m) == PreProcessControlState.MessageProcessed;
    }

    static void PumpOnce()
    {
        Application.DoEvents();
        long now = Environment.TickCount;
        if (now < _nextClipboardLook || winapi_standin_clipboard_listeners() == 0) return;
        _nextClipboardLook = now + 500;
        string seen;
        try
        {
            var data = Clipboard.GetDataObject();
            seen = data == null ? "" : string.Join("\u0001", data.GetFormats()) + "\u0002" + (data.GetData(DataFormats.UnicodeText) as string
                ?? string.Join("\n", (data.GetData(DataFormats.FileDrop) as string[]) ?? Array.Empty<string>()));
        }
        catch (ExternalException) { return; }
        // Another program's image: Mono reads every format the owner answers, the image's bytes too, as text, and fails;
        // it has no image format for another owner's clipboard, so the image is not read and the change is not posted.
        catch (ExecutionEngineException) { return; }
        catch (System.Runtime.Serialization.SerializationException)
        {
            // Mono marks the formats of what the program put on the clipboard (its paste-back: "System.String") as
            // serializable and then reads another owner's answer for them through BinaryFormatter; xclip answers every
            // format with its text, so this read, and every later one, failed. Unmark them: the next look reads the text.
            var format = typeof(DataFormats.Format);
            const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic;
            for (object? f = format.GetField("formats", Any)?.GetValue(null); f != null; f = format.GetField("next", Any)!.GetValue(f))
                format.GetField("is_serializable", Any)!.SetValue(f, false);
            return;
        }
        if (_clipboardSeen != null && seen != _clipboardSeen) winapi_standin_clipboard_changed();
        _clipboardSeen = seen;
    }
}
