using System.Runtime.CompilerServices;

namespace GNote.Rendering;

/// <summary>
/// Control.DeviceDpi where the runtime has it, 96 where it has not (Mono's WinForms lacks the
/// member, and a method that reads it fails when compiled: the read sits alone here).
/// </summary>
internal static class DpiHelper
{
    private static bool _missing;

    public static int Of(Control control)
    {
        if (_missing) return 96;
        try { return Read(control); }
        catch (MissingMemberException) { _missing = true; return 96; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int Read(Control control) => control.DeviceDpi;
}
