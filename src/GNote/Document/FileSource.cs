namespace GNote.Document;
// SKELETON
public sealed class FileSource : IDisposable
{
    public static FileSource Open(string path) => throw new NotImplementedException();
    public long Length => throw new NotImplementedException();
    public int SourceId => throw new NotImplementedException();
    public int Read(long offset, Span<byte> destination) => throw new NotImplementedException();
    public void Dispose() { }
}
