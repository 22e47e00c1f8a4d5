/*
 * Registers and removes per-user file associations under HKCU Software\Classes. Register writes
 * one ProgID per extension, made of the prefix plus the lowercased extension, with a display name,
 * a DefaultIcon and an open command, then lists that ProgID under the extension's OpenWithProgids.
 * Unregister deletes those entries. Both also remove the older shared ProgID and the Applications
 * entry for the executable, then broadcast an association change so Explorer refreshes.
 * IsRegistered reads OpenWithProgids back, and two helpers open the Windows default-apps settings
 * page or the shell's Open With dialog.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace GNote.App;

public static class FileAssociationService
{
    /// <summary>
    /// One ProgID shared by all extensions. Register and Unregister delete it, and IsRegistered
    /// still accepts it as a registration.
    /// </summary>
    private const string LegacyProgId = "GNote.Document";
    private const string ProgIdPrefix = "GNote";
    private const string AppExecutable = "GNote.exe";
    private const string IconFolder = "Icons";

    /// <summary>
    /// Maps an extension to the base name of its icon file under the Icons folder. The lookup
    /// ignores case, and several extensions share an icon, so ".yaml" and ".yml" both resolve to
    /// yml.ico.
    /// </summary>
    private static readonly Dictionary<string, string> IconKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        [".txt"] = "txt",
        [".log"] = "log",
        [".md"] = "md",
        [".markdown"] = "md",
        [".json"] = "json",
        [".xml"] = "xml",
        [".csv"] = "csv",
        [".tsv"] = "tsv",
        [".ini"] = "ini",
        [".cfg"] = "cfg",
        [".conf"] = "conf",
        [".config"] = "cfg",
        [".yml"] = "yml",
        [".yaml"] = "yml",
        [".sql"] = "sql",
        [".cs"] = "cs",
        [".js"] = "js",
        [".ts"] = "ts",
        [".py"] = "py",
        [".java"] = "java",
        [".c"] = "c",
        [".cpp"] = "cpp",
        [".h"] = "h",
        [".bat"] = "bat",
        [".cmd"] = "cmd",
        [".ps1"] = "ps1",
        [".html"] = "html",
        [".htm"] = "htm",
        [".css"] = "css",
        [".gitignore"] = "git"
    };

    /// <summary>
    /// Register removes the shared ProgID from these extensions' OpenWithProgids, and Unregister
    /// always cleans them whatever extensions the caller passes.
    /// </summary>
    public static readonly string[] CommonExtensions =
    [
        ".txt", ".log", ".md", ".markdown", ".json", ".xml", ".csv", ".tsv", ".ini",
        ".cfg", ".conf", ".config", ".yml", ".yaml", ".sql", ".cs", ".js", ".ts",
        ".py", ".java", ".c", ".cpp", ".h", ".bat", ".cmd", ".ps1", ".html", ".htm",
        ".css", ".gitignore"
    ];

    private const int OAIF_ALLOW_REGISTRATION = 0x00000001;
    private const int OAIF_EXEC = 0x00000004;

    /// <summary>
    /// Field order follows the shell's OPENASINFO. CharSet.Unicode marshals both strings as UTF-16
    /// pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OPENASINFO
    {
        public string pcszFile;
        public string? pcszClass;
        public int oaifInFlags;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHOpenWithDialog(nint hwndParent, ref OPENASINFO poainfo);

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, nint item1, nint item2);

    private static string ProgIdFor(string extension)
    {
        // The extension keeps its dot, so ".TXT" gives "GNote.txt".
        return ProgIdPrefix + extension.ToLowerInvariant();
    }

    private static string? IconPathFor(string exePath, string extension)
    {
        // Icons are looked up in the executable's own folder, falling back to the application base
        // directory only when exePath has no directory part.
        var dir = Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory;
        // Extensions missing from the table use their own name without the dot, so ".rs" looks for
        // rs.ico.
        var key = IconKeys.TryGetValue(extension, out var value) ? value : extension.TrimStart('.').ToLowerInvariant();
        var path = Path.Combine(dir, IconFolder, key + ".ico");
        // Null means there is no per-type icon, and Register then points DefaultIcon at the
        // executable's first icon resource.
        return File.Exists(path) ? path : null;
    }

    public static bool Register(string exePath, IEnumerable<string> extensions)
    {
        // The registry is not touched when the executable is missing.
        if (!File.Exists(exePath))
        {
            return false;
        }

        try
        {
            // Blank entries and entries without a leading dot are dropped silently. Lowercasing
            // before Distinct merges ".TXT" and ".txt" into one entry.
            var list = extensions
                .Where(extension => !string.IsNullOrWhiteSpace(extension) && extension.StartsWith('.'))
                .Select(extension => extension.ToLowerInvariant())
                .Distinct()
                .ToArray();

            using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes")!;
            // Quoting both the executable path and %1 keeps paths containing spaces as single
            // arguments.
            var command = $"\"{exePath}\" \"%1\"";

            // This cleanup covers CommonExtensions only, whatever list was passed. Extensions
            // outside that list lose the shared ProgID in the loop below.
            root.DeleteSubKeyTree(LegacyProgId, throwOnMissingSubKey: false);
            foreach (var extension in CommonExtensions)
            {
                using var oldOpenWith = root.OpenSubKey(extension + @"\OpenWithProgids", writable: true);
                oldOpenWith?.DeleteValue(LegacyProgId, throwOnMissingValue: false);
            }

            foreach (var extension in list)
            {
                var progId = ProgIdFor(extension);
                var iconPath = IconPathFor(exePath, extension);

                using (var progIdKey = root.CreateSubKey(progId)!)
                {
                    // The display name is built from the extension, so ".json" becomes "GNote
                    // JSON".
                    progIdKey.SetValue(null, "GNote " + extension.TrimStart('.').ToUpperInvariant());
                    using (var iconKey = progIdKey.CreateSubKey(@"DefaultIcon")!)
                    {
                        iconKey.SetValue(null, iconPath is null ? $"\"{exePath}\",0" : $"\"{iconPath}\"");
                    }

                    using (var openKey = progIdKey.CreateSubKey(@"shell\open\command")!)
                    {
                        openKey.SetValue(null, command);
                    }
                }

                using var openWith = root.CreateSubKey(extension + @"\OpenWithProgids")!;
                // Only the value name carries meaning here, and the data is an empty byte array.
                openWith.SetValue(progId, Array.Empty<byte>(), RegistryValueKind.Binary);
                openWith.DeleteValue(LegacyProgId, throwOnMissingValue: false);
            }

            // Deletes any Applications key for the executable, so the associations rest only on
            // the ProgIDs written above.
            root.DeleteSubKeyTree(@"Applications\" + AppExecutable, throwOnMissingSubKey: false);
            // This point is reached only after every write succeeds. An exception skips the
            // notification and returns false, and earlier writes are not rolled back.
            NotifyShell();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool Unregister(IEnumerable<string> extensions)
    {
        try
        {
            // The key is opened without being created. If Software\Classes is missing there is
            // nothing to remove, and that counts as success.
            using var root = Registry.CurrentUser.OpenSubKey(@"Software\Classes", writable: true);
            if (root is null)
            {
                return true;
            }

            // Unlike Register, entries are not required to start with a dot, and CommonExtensions
            // is always included.
            var list = CommonExtensions
                .Concat(extensions)
                .Where(extension => !string.IsNullOrWhiteSpace(extension))
                .Select(extension => extension.ToLowerInvariant())
                .Distinct()
                .ToArray();

            foreach (var extension in list)
            {
                using var openWith = root.OpenSubKey(extension + @"\OpenWithProgids", writable: true);
                if (openWith is null)
                {
                    continue;
                }

                openWith.DeleteValue(ProgIdFor(extension), throwOnMissingValue: false);
                openWith.DeleteValue(LegacyProgId, throwOnMissingValue: false);
            }

            // The ProgID trees are deleted only after every OpenWithProgids reference to them has
            // been removed above.
            foreach (var extension in list)
            {
                root.DeleteSubKeyTree(ProgIdFor(extension), throwOnMissingSubKey: false);
            }

            root.DeleteSubKeyTree(LegacyProgId, throwOnMissingSubKey: false);
            root.DeleteSubKeyTree(@"Applications\" + AppExecutable, throwOnMissingSubKey: false);

            NotifyShell();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true when either the per-extension ProgID or the shared one is listed. A missing key
    /// or a read error gives false.
    /// </summary>
    public static bool IsRegistered(string extension)
    {
        try
        {
            using var openWith = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{extension}\OpenWithProgids");
            return openWith?.GetValue(ProgIdFor(extension)) is not null ||
                   openWith?.GetValue(LegacyProgId) is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Opens the settings page through a shell URI, and any failure to launch is ignored.
    /// </summary>
    public static void OpenDefaultAppsSettings()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "ms-settings:defaultapps",
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does nothing when the file is missing. The flags let the user register the chosen program
    /// and open the file with it, and the call's return value is discarded.
    /// </summary>
    public static void ShowOpenWithDialog(nint owner, string file)
    {
        if (!File.Exists(file))
        {
            return;
        }

        var info = new OPENASINFO
        {
            pcszFile = file,
            pcszClass = null,
            oaifInFlags = OAIF_ALLOW_REGISTRATION | OAIF_EXEC
        };

        SHOpenWithDialog(owner, ref info);
    }

    private static void NotifyShell()
    {
        // Flags of 0 and null item pointers send a global "associations changed" notice.
        const int SHCNE_ASSOCCHANGED = 0x08000000;
        SHChangeNotify(SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero);
    }
}
