namespace GNote.Document;
// SKELETON
public sealed class LineIndex
{
    public long LineCount => 1;
    public bool IsComplete => false;
    public float Progress => 0;
    public void Build(PieceTable buffer, CancellationToken token) => throw new NotImplementedException();
    public bool TryGetLineOffset(PieceTable buffer, long line, out long offset) => throw new NotImplementedException();
    public bool TryGetLineOfOffset(PieceTable buffer, long offset, out long line, out long lineStart) => throw new NotImplementedException();
    public void OnEdit(long offset, long oldLength, long newLength, long newLines) => throw new NotImplementedException();
}
