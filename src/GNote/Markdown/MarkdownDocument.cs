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
