// Stand-in for Windows itself, managed half (README "Stand-ins"): off Windows it hands the native stand-in in
// stubs/native a callback, so that its GetMessage loop keeps Mono's Windows Forms windows and timers pumped.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace VelteRix.Prototype.Stubs;

static class WinApiStandIn
{
    delegate void Pump();

    static Pump? _pump;

    [DllImport("libwinapi.so")]
    static extern void winapi_standin_set_pump(Pump pump);

    [ModuleInitializer]
    internal static void Init()
    {
        if (Environment.OSVersion.Platform != PlatformID.Unix) return;
        _pump = Application.DoEvents;
        try { winapi_standin_set_pump(_pump); }
        catch (DllNotFoundException) { }
    }
}
