// Stand-in for members of .NET 6+ WinForms that .NET Framework 4.8 (and Mono) lack;
// compiled into GNote. See README, "stubs/".
namespace System.Windows.Forms;

/// <summary>.NET 6+ enum for Application.SetHighDpiMode.</summary>
public enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}

internal static class ApplicationCompat
{
    extension(Application)
    {
        /// <summary>net48 takes its DPI awareness from the app manifest: nothing to act on here.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;

        /// <summary>net48 has no process-wide default font: nothing to act on here
        /// (each window sets its own Font).</summary>
        public static void SetDefaultFont(Font font)
        {
        }
    }

    extension(TextRenderer)
    {
        /// <summary>The span overload of .NET 6+, measured through the string overload.</summary>
        public static Size MeasureText(ReadOnlySpan<char> text, Font? font, Size proposedSize, TextFormatFlags flags)
            => TextRenderer.MeasureText(text.ToString(), font, proposedSize, flags);
    }
}
