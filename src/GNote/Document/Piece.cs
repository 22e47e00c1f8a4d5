/*
 * Each piece holds a kind, a 64-bit start offset and a 32-bit length.
 */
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
