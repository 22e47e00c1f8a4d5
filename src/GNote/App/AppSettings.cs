/*
 * Stores editor and window preferences as indented JSON in settings.json under the data directory,
 * with enums written as names. Load reads the file and falls back to defaults when it is absent,
 * throws, or deserializes to null, then runs Migrate before returning. A missing file is treated
 * as a first run and seeds AssociatedExtensions from the common extensions list, while a failed
 * read yields plain defaults with an empty list. Save writes the whole object and swallows any I/O
 * or serialization error. Clone copies every property and gives the extension list its own List.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GNote.Document;

namespace GNote.App;

/// <summary>持久化到数据目录下 settings.json 的偏好设置。</summary>
public sealed class AppSettings
{
    public const string DefaultFontFamily = "Microsoft YaHei UI";
    public const float DefaultFontPixels = 17f;
    /// <summary>
    /// Files with no Version field deserialize with Version 0, so they go through Migrate, while
    /// files already at 2 are left as stored.
    /// </summary>
    private const int CurrentVersion = 2; // v1 默认字号 14 / 无 FontFamily 字段，旧用户自动并入新默认

    public int Version { get; set; }
    public float FontPixels { get; set; } = DefaultFontPixels; // 编辑器字号
    public string FontFamily { get; set; } = DefaultFontFamily; // 编辑器字体
    public bool DarkMode { get; set; }
    public bool ShowLineNumbers { get; set; } = true;
    public bool WordWrap { get; set; }
    public bool AutoPreviewMarkdown { get; set; } = true;
    public string Language { get; set; } = string.Empty;
    public int TabSize { get; set; } = 4;
    public bool RestoreSession { get; set; } = true;
    public bool SaveSessionOnExit { get; set; } = true;
    public int RecentFileCount { get; set; } = 12;
    public TextEncodingKind DefaultEncoding { get; set; }
    public List<string> AssociatedExtensions { get; set; } = new();
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
    public bool HasAskedAssociation { get; set; }

    /// <summary>数据目录（见 <see cref="AppPaths"/>）。</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public static string SettingsDirectory => AppPaths.DataDirectory;

    [System.Text.Json.Serialization.JsonIgnore]
    public static string SettingsFile => Path.Combine(SettingsDirectory, "settings.json");

    /// <summary>
    /// The same options are used by Load and Save, so enum values such as DefaultEncoding are
    /// written and read back by name.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    private void Migrate()
    {
        if (Version >= CurrentVersion) return;
        if (string.IsNullOrWhiteSpace(FontFamily)) FontFamily = DefaultFontFamily;
        // Only exactly 14 is replaced. A v1 file with 14 becomes 17, and one with 16 keeps 16.
        // Once Version is 2, a user who chooses 14 again keeps it.
        if (FontPixels == 14f) FontPixels = DefaultFontPixels; // 曾经的默认值 → 新默认
        Version = CurrentVersion;
    }

    public static AppSettings Load()
    {
        AppSettings settings;
        try
        {
            if (!File.Exists(SettingsFile))
                settings = new AppSettings { AssociatedExtensions = FileAssociationService.CommonExtensions.ToList() };
            else
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile), Options) ?? new AppSettings();
        }
        catch
        {
            settings = new AppSettings();
        }
        // The fallback objects also pass through here. They already hold the new defaults, so only
        // their Version is raised to 2.
        settings.Migrate();
        return settings;
    }

    public void Save()
    {
        try
        {
            // The directory is created on the first save, and this does nothing if it already
            // exists.
            Directory.CreateDirectory(SettingsDirectory);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(this, Options));
        }
        catch
        {
            // 设置保存失败不阻塞使用。
        }
    }

    public AppSettings Clone() => new()
    {
        FontPixels = FontPixels,
        FontFamily = FontFamily,
        Version = Version,
        DarkMode = DarkMode,
        ShowLineNumbers = ShowLineNumbers,
        WordWrap = WordWrap,
        AutoPreviewMarkdown = AutoPreviewMarkdown,
        Language = Language,
        TabSize = TabSize,
        RestoreSession = RestoreSession,
        SaveSessionOnExit = SaveSessionOnExit,
        RecentFileCount = RecentFileCount,
        DefaultEncoding = DefaultEncoding,
        AssociatedExtensions = new List<string>(AssociatedExtensions),
        WindowWidth = WindowWidth,
        WindowHeight = WindowHeight,
        WindowMaximized = WindowMaximized,
        HasAskedAssociation = HasAskedAssociation,
    };
}
