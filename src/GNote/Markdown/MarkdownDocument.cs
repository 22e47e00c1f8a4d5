/*
 * Holds the parsed form of Markdown text as blocks, each tagged with a kind and carrying text,
 * lines or table rows, plus runs of text sharing one inline style.
 */
namespace GNote.Markdown;

internal enum MdBlockKind
{
    Heading,
    Paragraph,
    Code,
    Quote,
    List,
    Rule,
    Table
}

internal enum MdStyle
{
    Plain,
    Bold,
    Italic,
    BoldItalic,
    Code,
    Strike,
    Link
}

/// <summary>一段带统一行内样式的文本（可带链接地址）。</summary>
internal sealed class MdRun(string text, MdStyle style = MdStyle.Plain, string? url = null)
{
    public string Text { get; set; } = text;
    public MdStyle Style { get; set; } = style;
    public string? Url { get; set; } = url;
    /// <summary>
    /// BoldItalic counts as both bold and italic, so readers of the runs can test each flag on its
    /// own.
    /// </summary>
    public bool IsBold => Style is MdStyle.Bold or MdStyle.BoldItalic;
    public bool IsItalic => Style is MdStyle.Italic or MdStyle.BoldItalic;
    public override string ToString() => Text;
}

internal sealed class MdBlock
{
    public MdBlockKind Kind { get; init; }
    public int Level { get; init; }
    public bool Ordered { get; init; }
    public string? Language { get; set; }
    /// <summary>
    /// Numbering starts at 1 unless set.
    /// </summary>
    public int Number { get; init; } = 1;
    public string Text { get; set; } = string.Empty;
    /// <summary>
    /// Lines and Rows are created empty and filled in place, since they have no setters.
    /// </summary>
    public List<string> Lines { get; } = [];
    public List<string[]> Rows { get; } = [];
}
