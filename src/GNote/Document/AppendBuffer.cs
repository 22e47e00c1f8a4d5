/*
 * Stores appended bytes in fixed 64 KB blocks, so growing never copies earlier data; Append
 * returns a start offset that stays valid for Read until Clear drops every block.
 */
namespace GNote.Document;

/// <summary>PieceTable 新增文本的只追加存储，分块保存以免大块重新分配。</summary>
internal sealed class AppendBuffer
{
    private const int BlockSize = 64 * 1024;
    private readonly List<byte[]> _blocks = new();
    private long _length;

    /// <summary>追加 data，返回它在缓冲区中的起点。</summary>
    public long Append(ReadOnlySpan<byte> data)
    {
        var start = _length;
        while (!data.IsEmpty)
        {
            // The remainder is 0 exactly when the last block is full or none exist; for example,
            // after 65,536 bytes the next byte opens block 1 at index 0.
            var at = (int)(_length % BlockSize);
            if (at == 0)
                _blocks.Add(new byte[BlockSize]);
            var count = Math.Min(BlockSize - at, data.Length);
            data.Slice(0, count).CopyTo(_blocks[^1].AsSpan(at));
            data = data.Slice(count);
            _length += count;
        }
        return start;
    }

    public int Read(long offset, Span<byte> destination)
    {
        var total = 0;
        while (total < destination.Length && offset < _length)
        {
            var at = (int)(offset % BlockSize);
            // Each pass stops at the end of the current block, of destination, or of the stored
            // data; reading at or past the length returns 0.
            var count = (int)Math.Min(Math.Min(BlockSize - at, destination.Length - total), _length - offset);
            _blocks[(int)(offset / BlockSize)].AsSpan(at, count).CopyTo(destination.Slice(total));
            total += count;
            offset += count;
        }
        return total;
    }

    public void Clear()
    {
        _blocks.Clear();
        _length = 0;
    }
}
