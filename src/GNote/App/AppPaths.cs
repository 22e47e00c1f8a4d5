/*
 * Chooses the data folder: beside the executable in portable mode, otherwise under the user's
 * local application data.
 */
namespace GNote.App;

/// <summary>便携标记文件：放在可执行文件旁边。</summary>
internal static class AppPaths
{
    public const string PortableMarker = "GNote.portable";

    /// <summary>
    /// Checked once at type initialization, so creating or removing the marker afterwards has no
    /// effect until restart.
    /// </summary>
    public static bool IsPortable { get; } =
        File.Exists(Path.Combine(AppContext.BaseDirectory, PortableMarker));

    private static string? _dataDirectory;

    public static string DataDirectory => _dataDirectory ??= IsPortable
        ? Path.Combine(AppContext.BaseDirectory, "Data")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GNote");
}
