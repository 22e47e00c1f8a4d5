namespace GNote.App;
// SKELETON
internal static class Loc
{
    public static (string Code, string Label)[] Languages { get; } = [("", "跟随系统"), ("zh-Hans", "简体中文")];
    public static string LanguageCode { get; private set; } = string.Empty;
    public static int KeyCount => 0;
    public static void SetLanguage(string? code) => LanguageCode = code ?? string.Empty;
    public static string DetectSystemLanguage() => "zh-Hans";
    public static string DisplayName(string? code) => code ?? "";
    public static string TS(string text) => text;
    public static string Format(string text, params object?[] args) => string.Format(text, args);
    public static void ApplyTo(ToolStripItemCollection items) { }
    public static void ApplyTo(Control control, bool includeSelf) { }
    public static string UiFontFamily() => "Microsoft YaHei UI";
    public static IEnumerable<string> MissingCells() => [];
}
