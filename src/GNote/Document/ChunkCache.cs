namespace GNote.Document;
// SKELETON
internal sealed class ChunkCache
{
    public static ChunkCache Shared { get; } = new();
    public void TrimSource(int sourceId, int keep) { }
}
