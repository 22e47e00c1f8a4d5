namespace GNote.Document;

internal enum PieceKind : byte
{
    Base,
    Add
}

internal struct Piece
{
    public PieceKind Kind;
    public long Start;
    public int Length;
}

public enum TextEncodingKind
{
    Utf8,
    Utf8Bom,
    Utf16Le,
    Utf16Be,
    Utf32Le,
    Utf32Be,
    Gb18030,
    Ansi,
    Binary
}
