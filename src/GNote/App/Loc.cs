/*
 * Translates interface text whose keys are the Simplified Chinese source strings, using a
 * tab-separated table that the static constructor reads once from an embedded resource.
 * SetLanguage picks a table column, either the chosen code or, when it is empty or has no column,
 * a detected system language. TS looks a key up in that column and falls back to the key itself.
 * ApplyTo walks controls and tool-strip items and sends each text property through Apply, which
 * remembers the original key per owner so that repeated language switches always translate from
 * the key. DisplayName, UiFontFamily and MissingCells read the same state.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace GNote.App;

/// <summary>
/// 界面文本本地化。代码里的简体中文原文就是键；译文表是嵌入资源 Loc.tsv：
/// 首行为各列的语言代码（第一列 zh-Hans 即键），其后每行一个键及各语言译文，
/// 单元格内的 \r \n \t 与反斜杠分别写作 \r \n \t \\。
/// </summary>
internal static class Loc
{
    /// <summary>设置里可选的语言：首项（空代码）为跟随系统，其后九种各用本语言标注。</summary>
    public static (string Code, string Label)[] Languages { get; } =
    [
        ("", "跟随系统"),
        ("zh-Hans", "简体中文"),
        ("zh-Hant", "繁體中文"),
        ("en", "English"),
        ("ja", "日本語"),
        ("ko", "한국어"),
        ("de", "Deutsch"),
        ("fr", "Français"),
        ("es", "Español"),
        ("ru", "Русский"),
    ];

    /// <summary>
    /// Filled from the header row, so the column count of every row follows it; column 0 holds the
    /// keys.
    /// </summary>
    private static readonly string[] Codes;                       // 表头：每列的语言代码
    /// <summary>
    /// Maps each key to its whole row, indexed by the same column numbers as Codes.
    /// </summary>
    private static readonly Dictionary<string, string[]> Table = new(StringComparer.Ordinal);
    // 控件 / 菜单项 → 各文本属性的原键与上次写入的译文；弱引用，控件释放后自动消失
    private static readonly ConditionalWeakTable<object, Dictionary<string, (string Key, string Shown)>> Seen = new();
    /// <summary>
    /// Holds the header's own spelling of the code, because UiFontFamily compares it exactly.
    /// </summary>
    private static string _current = "zh-Hans";                  // 实际生效的语言
    private static int _column;                                    // 其在表中的列号，0 即原文

    /// <summary>
    /// Loading happens on first use of any member, and a missing resource makes the type
    /// initializer throw.
    /// </summary>
    static Loc()
    {
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream("GNote.Loc.tsv")
            ?? throw new InvalidOperationException("缺少嵌入资源 GNote.Loc.tsv");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines, which TrimEnd removes
        // below.
        var lines = reader.ReadToEnd().Split('\n');
        Codes = lines[0].TrimEnd('\r').Split('\t');
        foreach (var line in lines.Skip(1))
        {
            var cells = line.TrimEnd('\r').Split('\t');
            // Skips rows with an empty key, such as the empty string after the file's final
            // newline.
            if (cells[0].Length == 0) continue;
            // Short rows are padded with empty cells, which TS treats as untranslated; cells
            // beyond the header are dropped.
            var row = new string[Codes.Length];
            for (var i = 0; i < row.Length; i++)
                row[i] = i < cells.Length ? Unescape(cells[i]) : string.Empty;
            // A key that appears twice keeps its later row.
            Table[row[0]] = row;
        }
        // Starts out following the system language until settings call SetLanguage.
        SetLanguage(string.Empty);
    }

    /// <summary>设置里选定的语言代码（空 = 跟随系统），取消设置时据此还原。</summary>
    public static string LanguageCode { get; private set; } = string.Empty;

    public static int KeyCount => Table.Count;

    /// <summary>切换界面语言；空或不认识的代码都跟随系统。</summary>
    public static void SetLanguage(string? code)
    {
        // Records the choice as given, so a code with no column is still what the settings
        // restore.
        LanguageCode = code ?? string.Empty;
        var column = ColumnOf(LanguageCode);
        // Example: "xx" has no column, so the detected system language is used instead; "EN"
        // matches case-insensitively and becomes the header's spelling.
        _current = column is null ? DetectSystemLanguage() : Codes[column.Value];
        // A detected language with no column in the table falls back to column 0, meaning the
        // source text is shown.
        _column = ColumnOf(_current) ?? 0;
    }

    /// <summary>把系统界面语言对到九种之一：繁体地区归 zh-Hant，其余中文归 zh-Hans，没有对应的用英文。</summary>
    public static string DetectSystemLanguage()
    {
        var culture = CultureInfo.CurrentUICulture;
        // Every Chinese culture maps to one of the two Chinese codes, judged by its own name or
        // its parent's name.
        if (culture.TwoLetterISOLanguageName == "zh")
            return IsTraditional(culture.Name) || IsTraditional(culture.Parent.Name) ? "zh-Hant" : "zh-Hans";
        var code = culture.TwoLetterISOLanguageName;
        // Any other language that is not in Languages becomes "en".
        return Languages.Any(l => l.Code == code) ? code : "en";
    }

    /// <summary>语言的本名；null 表示检测到的系统语言。</summary>
    public static string DisplayName(string? code)
    {
        // A null code shows the detected language, while "" matches the follow-system entry.
        code ??= DetectSystemLanguage();
        foreach (var (c, label) in Languages)
            if (string.Equals(c, code, StringComparison.OrdinalIgnoreCase)) return TS(label);
        return code;
    }

    /// <summary>当前语言的文本；简体中文、表中没有的文本或缺译的格子返回原文。</summary>
    public static string TS(string text)
    {
        // Column 0 is the key itself, so no lookup is needed.
        if (_column == 0 || !Table.TryGetValue(text, out var row)) return text;
        return row[_column].Length > 0 ? row[_column] : text;
    }

    /// <summary>
    /// The placeholders come from the translated text, so translations must keep the same {n}
    /// indexes as the key.
    /// </summary>
    public static string Format(string text, params object?[] args) => string.Format(TS(text), args);

    /// <summary>菜单 / 工具栏：文字、提示与无障碍名称，连同下拉菜单递归处理。</summary>
    public static void ApplyTo(ToolStripItemCollection items)
    {
        foreach (ToolStripItem item in items)
        {
            Apply(item, "Text", item.Text, t => item.Text = t);
            Apply(item, "ToolTip", item.ToolTipText, t => item.ToolTipText = t);
            Apply(item, "Name", item.AccessibleName, t => item.AccessibleName = t);
            // Recurses only into items that actually have drop-down children.
            if (item is ToolStripDropDownItem { HasDropDownItems: true } drop) ApplyTo(drop.DropDownItems);
        }
    }

    /// <summary>控件的子控件文字（递归），includeSelf 时连同自身标题。用户输入或选择的内容不动。</summary>
    public static void ApplyTo(Control control, bool includeSelf)
    {
        if (includeSelf) Apply(control, "Text", control.Text, t => control.Text = t);
        foreach (Control child in control.Controls)
        {
            // Skipping here also skips the children of these controls, so their text is never
            // touched.
            if (child is TextBoxBase or ListControl or ListView or UpDownBase) continue;
            // Strip items are not in Controls and are handled separately; the strip's own Text is
            // then handled by the recursive call.
            if (child is ToolStrip strip) ApplyTo(strip.Items);
            ApplyTo(child, includeSelf: true);
        }
    }

    /// <summary>
    /// The font follows the language that is in effect, not the chosen code, so "follow system"
    /// gets the font of the detected language.
    /// </summary>
    public static string UiFontFamily() => _current switch
    {
        "zh-Hans" => "Microsoft YaHei UI",
        "zh-Hant" => "Microsoft JhengHei UI",
        "ja" => "Yu Gothic UI",
        "ko" => "Malgun Gothic",
        _ => "Segoe UI",
    };

    /// <summary>各语言缺译的键，形如 "en: 保存(&amp;S)"。</summary>
    public static IEnumerable<string> MissingCells()
    {
        foreach (var (code, _) in Languages)
        {
            // Follow-system has no column, and zh-Hans is the key column, so neither can have
            // gaps.
            if (code is "" or "zh-Hans") continue;
            var column = ColumnOf(code);
            foreach (var row in Table.Values)
                if (column is null || row[column.Value].Length == 0) yield return code + ": " + row[0];
        }
    }

    /// <summary>
    /// 翻译一个文本属性，总是从原键出发，反复切换语言也不走样。首次见到（或代码之后改写过）的文本
    /// 只有是表中的键才记下；不是键的（文件名、已译好的文本等）原样保留。
    /// </summary>
    private static void Apply(object owner, string slot, string? current, Action<string> set)
    {
        // Empty text is never remembered or translated.
        if (string.IsNullOrEmpty(current)) return;
        var memo = Seen.GetOrCreateValue(owner);
        // The stored key is used only while the property still shows what was last written; any
        // other value is treated as new text.
        if (!memo.TryGetValue(slot, out var seen) || seen.Shown != current)
        {
            // New text that is not a key drops the memo, so a stale key can no longer overwrite
            // it.
            if (!Table.ContainsKey(current!)) { memo.Remove(slot); return; }
            // seen is a local copy, default when absent, and only its Key is set before it is
            // stored below.
            seen.Key = current!;
        }
        var text = TS(seen.Key);
        // Example: "保存" shown in English becomes Shown "Save"; switching to Japanese later finds
        // "Save" == Shown and translates "保存" again.
        memo[slot] = (seen.Key, text);
        // The setter runs only when the text actually changes.
        if (text != current) set(text);
    }

    private static int? ColumnOf(string code)
    {
        for (var i = 0; i < Codes.Length; i++)
            if (code.Length > 0 && string.Equals(Codes[i], code, StringComparison.OrdinalIgnoreCase)) return i;
        return null;
    }

    /// <summary>
    /// Matches script-tagged names like zh-Hant-TW as well as the listed regional names.
    /// </summary>
    private static bool IsTraditional(string name) =>
        name.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase)
        || name is "zh-TW" or "zh-HK" or "zh-MO" or "zh-CHT";

    private static string Unescape(string cell)
    {
        // Cells without a backslash are returned as they are, with no copy.
        if (cell.IndexOf('\\') < 0) return cell;
        var builder = new StringBuilder(cell.Length);
        for (var i = 0; i < cell.Length; i++)
        {
            var c = cell[i];
            if (c == '\\' && i + 1 < cell.Length)
                c = cell[++i] switch { 'r' => '\r', 'n' => '\n', 't' => '\t', var other => other };
            builder.Append(c);
        }
        return builder.ToString();
    }
}
