/*
 * Opens a file read-only, allowing other handles to write, delete or replace it. It records the
 * length once at open and takes a process-wide unique id through Interlocked. Read loops over
 * ChunkCache.Shared, which answers at most to the end of one chunk per call and calls back into
 * ReadChunk on a miss. Dispose marks the source, drops its cached chunks and closes the stream.
 */
using System.IO;

namespace GNote.Document;

/// <summary>
/// 只读打开的文件，经由 <see cref="ChunkCache.Shared"/> 按区块读取；可在索引线程与界面线程同时读。
/// 文件保持打开，并允许别的句柄读写、删除或替换它（保存时原子替换原文件）。
/// </summary>
public sealed class FileSource : IDisposable
{
    private static int _lastId;
    private readonly FileStream _stream;

    private FileSource(FileStream stream)
    {
        _stream = stream;
        // Length is fixed at open, so bytes written to the file later are never read.
        Length = stream.Length;
        SourceId = Interlocked.Increment(ref _lastId);
    }

    public static FileSource Open(string path)
        => new(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.RandomAccess));

    public long Length { get; }
    public int SourceId { get; }
    internal bool IsDisposed { get; private set; }

    public int Read(long offset, Span<byte> destination)
    {
        var total = 0;
        while (total < destination.Length && offset + total < Length)
        {
            var read = ChunkCache.Shared.Read(this, offset + total, destination.Slice(total));
            // Stops when the cache returns nothing, for example if the file on disk has become
            // shorter than Length.
            if (read <= 0)
                break;
            total += read;
        }
        return total;
    }

    /// <summary>直接从磁盘读入一整个区块（供 ChunkCache 载入）。</summary>
    internal int ReadChunk(long offset, byte[] chunk)
    {
        // Setting Position and reading must not interleave between the indexing and UI threads,
        // and Dispose takes the same lock.
        lock (_stream)
        {
            _stream.Position = offset;
            var total = 0;
            int read;
            while (total < chunk.Length && (read = _stream.Read(chunk, total, chunk.Length - total)) > 0)
                total += read;
            return total;
        }
    }

    public void Dispose()
    {
        // The flag is set before trimming, so a load that is in progress in ChunkCache does not
        // put chunks back for this source.
        IsDisposed = true;
        ChunkCache.Shared.TrimSource(SourceId, 0);
        lock (_stream)
            _stream.Dispose();
    }
}
