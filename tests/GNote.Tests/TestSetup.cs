// Windows created by the tests need one thread at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GNote.Tests;

internal static class TestSetup
{
    /// <summary>Settings, recent list and session of the tests live in a fresh folder, never in the user's own.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseFreshDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "gnote-tests-" + Guid.NewGuid().ToString("N")));
}
