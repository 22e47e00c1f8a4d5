using System.Text.Json;
using GNote.App;
using GNote.Document;

namespace GNote.Services;

/// <summary>
/// Session data of a tab: where it stands, how it is saved and where its content
/// resides.
/// </summary>
public sealed class SessionTabState
{
    /// <summary>Disk path of the file (null for a document without a file).</summary>
    public string? Path { get; set; }

    public long Line { get; set; }
    public int Column { get; set; }
    public long FirstVisibleLine { get; set; }
    public int HorizontalOffset { get; set; }

    /// <summary>Encoding of the disk file (the name of its TextEncodingKind).</summary>
    public string Encoding { get; set; } = "Utf8";

    public string Eol { get; set; } = "\r\n";

    /// <summary>
    /// File in the session directory with the unsaved content; null when the content
    /// equals the disk file.
    /// </summary>
    public string? SnapshotFile { get; set; }
}

/// <summary>Session state from session.json: the open editor tabs.</summary>
public sealed class SessionState
{
    public List<SessionTabState> Tabs { get; set; } = new List<SessionTabState>();

    /// <summary>Index of the active tab.</summary>
    public int ActiveIndex { get; set; }

    public bool DarkMode { get; set; }
    public float FontPixels { get; set; } = 14f;
}

/// <summary>
/// Session persistence: state as JSON in <c>session.json</c> in the app data directory,
/// snapshots of unsaved content as files in its <c>session</c> subdirectory.
/// </summary>
public static class SessionStore
{
    /// <summary>
    /// Load and Save share these options, so property names are written and read the same way.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false
    };

    private static string RootDirectory
    {
        get { return AppPaths.DataDirectory; }
    }

    private static string StateFile
    {
        get { return Path.Combine(RootDirectory, "session.json"); }
    }

    /// <summary>Directory of the content snapshots.</summary>
    public static string SnapshotDirectory
    {
        get { return Path.Combine(RootDirectory, "session"); }
    }

    /// <summary>Loads the session; null on first start or invalid file.</summary>
    public static SessionState? Load()
    {
        try
        {
            if (!File.Exists(StateFile))
            {
                return null;
            }
            string json = File.ReadAllText(StateFile);
            // A literal "null" JSON also yields null, so callers treat it like a missing or
            // corrupt file.
            return JsonSerializer.Deserialize<SessionState>(json, Options);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void Save(SessionState state)
    {
        try
        {
            // WriteAllText does not create missing directories.
            Directory.CreateDirectory(RootDirectory);
            string json = JsonSerializer.Serialize(state, Options);
            File.WriteAllText(StateFile, json);
        }
        catch (Exception)
        {
            // A failed session write is ignored.
        }
    }

    /// <summary>
    /// Writes the content snapshot of the tab at <paramref name="index"/> into the
    /// session directory and returns the file name (relative to the snapshot directory).
    /// </summary>
    public static string WriteSnapshot(int index, TextDocument document)
    {
        // Unlike Load and Save, this method catches nothing, so directory and write errors reach
        // the caller.
        Directory.CreateDirectory(SnapshotDirectory);
        // The name depends only on the tab index, so index 2 always gives "snapshot-2.txt" and a
        // later write for that index overwrites the earlier file. Resolve the returned name with
        // SnapshotPath.
        string path = Path.Combine(SnapshotDirectory, "snapshot-" + index + ".txt");
        document.WriteTo(path);
        return Path.GetFileName(path);
    }

    /// <summary>Absolute path of a snapshot file.</summary>
    public static string SnapshotPath(string fileName)
    {
        return Path.Combine(SnapshotDirectory, fileName);
    }

    /// <summary>Removes all snapshot files.</summary>
    public static void ClearSnapshots()
    {
        try
        {
            if (!Directory.Exists(SnapshotDirectory))
            {
                return;
            }
            // Only names of the WriteSnapshot form are deleted; other files in the session
            // directory are kept.
            foreach (string file in Directory.EnumerateFiles(SnapshotDirectory, "snapshot-*.txt"))
            {
                // If one delete throws, the loop stops and the remaining snapshots stay on disk.
                File.Delete(file);
            }
        }
        catch (Exception)
        {
            // Snapshots are rewritten on the next session; no UI error.
        }
    }
}
