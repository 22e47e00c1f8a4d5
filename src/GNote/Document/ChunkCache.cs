/*
 * Caches 64 KB file chunks shared by every FileSource. They are keyed by source id and chunk
 * index, kept in a dictionary plus a most-recent-first linked list, and both are guarded by one
 * lock on _lru. Read serves a hit from memory; on a miss it loads the chunk through
 * FileSource.ReadChunk outside the lock, inserts it and evicts the oldest chunks beyond 128. Up to
 * four evicted buffers are kept for reuse, and TrimSource lets a disposing source drop its own
 * chunks.
 */
namespace GNote.Document;

/// <summary>
/// 所有 <see cref="FileSource"/> 共用的区块缓存：固定大小的区块按需载入，按最近使用淘汰。
/// </summary>
internal sealed class ChunkCache
{
    private const int ChunkSize = 64 * 1024;
    private const int Capacity = 128; // 合计 8 MB

    public static ChunkCache Shared { get; } = new();

    private sealed record Chunk(long Key, int SourceId, byte[] Data, int Length);

    private readonly Dictionary<long, LinkedListNode<Chunk>> _map = new();
    private readonly LinkedList<Chunk> _lru = new(); // 表头为最近使用
    private readonly Stack<byte[]> _free = new();

    /// <summary>从 offset 读到所在区块末尾为止，返回读到的字节数。</summary>
    public int Read(FileSource source, long offset, Span<byte> destination)
    {
        var index = offset / ChunkSize;
        // Example: source 3 at offset 200,000 gives index 3, key (3 << 32) | 3, and at 3,392
        // within the chunk.
        var key = ((long)source.SourceId << 32) | index;
        var at = (int)(offset - index * ChunkSize);
        byte[]? data = null;
        lock (_lru)
        {
            if (_map.TryGetValue(key, out var node))
            {
                _lru.Remove(node);
                _lru.AddFirst(node);
                return Copy(node.Value.Data, node.Value.Length, at, destination);
            }
            if (_free.Count > 0)
                data = _free.Pop();
        }

        // The disk read runs outside the lock so that hits from other threads are not blocked
        // behind it.
        data ??= new byte[ChunkSize];
        var length = source.ReadChunk(index * ChunkSize, data);
        lock (_lru)
        {
            // 已释放的来源不再留下区块；另一个线程可能已抢先载入同一块。
            if (!source.IsDisposed && !_map.ContainsKey(key))
            {
                _map.Add(key, _lru.AddFirst(new Chunk(key, source.SourceId, data, length)));
                while (_lru.Count > Capacity)
                    Drop(_lru.Last!);
            }
            // When the chunk was not inserted, the freshly read data is still copied to the
            // caller.
            return Copy(data, length, at, destination);
        }
    }

    /// <summary>该来源只保留最近使用的 keep 个区块。</summary>
    public void TrimSource(int sourceId, int keep)
    {
        lock (_lru)
        {
            for (var node = _lru.First; node is not null;)
            {
                var next = node.Next;
                // keep counts down only on this source's nodes from the most recent end, so with
                // keep 0 all of its chunks are dropped.
                if (node.Value.SourceId == sourceId && --keep < 0)
                    Drop(node);
                node = next;
            }
        }
    }

    private void Drop(LinkedListNode<Chunk> node)
    {
        _map.Remove(node.Value.Key);
        _lru.Remove(node);
        if (_free.Count < 4)
            _free.Push(node.Value.Data);
    }

    private static int Copy(byte[] data, int length, int at, Span<byte> destination)
    {
        // A position past the end of a short final chunk gives count ≤ 0, which returns 0.
        var count = Math.Min(length - at, destination.Length);
        if (count <= 0)
            return 0;
        data.AsSpan(at, count).CopyTo(destination);
        return count;
    }
}
