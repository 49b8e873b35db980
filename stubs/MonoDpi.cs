// Stand-in for Control.DeviceDpi where Mono's Windows Forms lacks it (README "Stand-ins"): Mono 6.8 has no DeviceDpi, and
// a method that names it fails to compile at run time (MissingMethodException). Elsewhere the real property answers.
using System.Runtime.CompilerServices;

namespace VelteRix.Prototype;

static class MonoDpi
{
    static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;
    static int _screenDpi;

    public static int Of(Control c)
    {
        if (!OnMono) return Real(c);
        if (_screenDpi == 0)
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            _screenDpi = (int)Math.Round(g.DpiX);
        }
        return _screenDpi;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static int Real(Control c) => c.DeviceDpi;
}
