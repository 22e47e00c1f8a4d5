/*
 * Starts the program: command-line switches pick a self-test or check routine, and with no
 * matching switch the main editor window opens with every argument passed to it. When SelfTest
 * recognises the first argument, a shared running flag is set before any branch runs. Each check
 * switch except "--selftest" configures WinForms first and takes an optional second argument. The
 * routine's return value becomes the process exit code.
 */
using GNote.App;
using GNote.UI;

namespace GNote;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length >= 1 && SelfTest.IsSelfTestArgument(args[0]))
        {
            // The flag is set ahead of every branch, so it is already set when the chosen routine
            // or MainForm starts.
            SelfTest.IsRunning = true;
        }
        // A bare "--selftest" with no second argument skips this branch, matches none of the later
        // switches, and opens MainForm.
        if (args.Length >= 2 && args[0] == "--selftest")
        {
            // Unlike the other switches, this path returns without calling Initialize.
            return SelfTest.Run(args[1]);
        }

        if (args.Length >= 1 && args[0] == "--wrapcheck")
        {
            ApplicationConfiguration.Initialize();
            // A missing second argument is passed on as null.
            return SelfTest.RunWrapCheck(args.Length >= 2 ? args[1] : null);
        }

        if (args.Length >= 1 && args[0] == "--mdcheck")
        {
            ApplicationConfiguration.Initialize();
            return SelfTest.RunMarkdownCheck(args.Length >= 2 ? args[1] : null);
        }

        if (args.Length >= 1 && args[0] == "--uishot")
        {
            ApplicationConfiguration.Initialize();
            return SelfTest.RunUiShot(args.Length >= 2 ? args[1] : null);
        }

        if (args.Length >= 1 && args[0] == "--fmtcheck")
        {
            ApplicationConfiguration.Initialize();
            return SelfTest.RunFormatCheck();
        }

        if (args.Length >= 1 && args[0] == "--loccheck")
        {
            ApplicationConfiguration.Initialize();
            return SelfTest.RunLocalizationCheck(args.Length >= 2 ? args[1] : null);
        }

        ApplicationConfiguration.Initialize();
        // Application.Run blocks until the form closes, so this path always exits with 0.
        Application.Run(new MainForm(args));
        return 0;
    }

}

internal static class ApplicationConfiguration
{
    /// <summary>
    /// These settings must be applied before the first window is created, which is why every branch
    /// that builds UI calls this first.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        // The 9-point font becomes the default for every control that does not set its own.
        Application.SetDefaultFont(new Font("Microsoft YaHei UI", 9f, FontStyle.Regular, GraphicsUnit.Point));
    }
}
