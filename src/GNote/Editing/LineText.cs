/*
 * Wraps one line's text with a tab size of at least 1, and converts between character indexes and
 * display columns by walking the line, counting tabSize for each tab and 1 for every other
 * character.
 */
namespace GNote.Editing;

/// <summary>一行原始文本与其显示列（制表符展开为 tabSize 个空格，与 TextCanvas.ExpandTabs 一致）之间的换算。</summary>
public sealed class LineText
{
    private readonly int _tabSize;

    private LineText(string raw, int tabSize)
    {
        Raw = raw;
        _tabSize = Math.Max(1, tabSize);
    }

    public string Raw { get; }
    public int RawLength => Raw.Length;

    public static LineText FromRaw(string raw, int tabSize) => new(raw ?? string.Empty, tabSize);

    /// <summary>显示列 → 原始字符下标；落在制表符展开的空格中间时取该制表符之后；
    /// 超过行尾的列映射到 RawLength 之后。</summary>
    public int DisplayToRaw(int column)
    {
        var display = 0;
        for (var i = 0; i < Raw.Length; i++)
        {
            // Example: with tab size 4 and "\tab", column 2 passes the tab (display becomes 4) and
            // returns 1, the index after it.
            if (display >= column) return i;
            display += Raw[i] == '\t' ? _tabSize : 1;
        }
        // Example: "ab" with column 5 returns 2 + (5 - 2) = 5.
        return display >= column ? Raw.Length : Raw.Length + (column - display);
    }

    /// <summary>原始字符数 → 显示列。</summary>
    public int RawToDisplay(int rawChars)
    {
        var display = 0;
        var count = Math.Min(rawChars, Raw.Length);
        for (var i = 0; i < count; i++)
            display += Raw[i] == '\t' ? _tabSize : 1;
        return display;
    }
}
