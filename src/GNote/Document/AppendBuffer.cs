namespace GNote.Document;
// SKELETON
internal sealed class AppendBuffer
{
    public long Append(ReadOnlySpan<byte> data) => throw new NotImplementedException();
    public int Read(long offset, Span<byte> destination) => throw new NotImplementedException();
    public void Clear() { }
}
