namespace GNote.Document;
// SKELETON
public sealed class LineReader
{
    public LineReader(PieceTable buffer) { }
    public void Reset(long startLine, long startOffset, long maxLine) => throw new NotImplementedException();
    public bool MoveNext() => throw new NotImplementedException();
    public ReadOnlySpan<byte> Bytes => throw new NotImplementedException();
}
