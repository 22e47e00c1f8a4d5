/*
 * Holds an open text file as a byte buffer (PieceTable) plus a LineIndex built in the background,
 * and offers line reading, editing and saving on top of them. Open detects the encoding from up to
 * 64 KB at each end; UTF-16/32 files are transcoded into an in-memory UTF-8 buffer, while other
 * encodings keep the bytes on disk and the buffer reads from the FileSource past any BOM. Each
 * edit either patches a finished index or cancels and restarts an unfinished build. Saving writes
 * a temporary file beside the target, swaps it in, then rebinds the buffer to the new file when
 * the byte layout is unchanged.
 */
using System.IO;
using System.Text;

namespace GNote.Document;

public sealed class TextDocument : IDisposable
{
    /// <summary>
    /// Owned by this document and disposed on Dispose or when RebindAfterSave swaps in the new
    /// file; null for new documents and for transcoded UTF-16/32 files.
    /// </summary>
    private FileSource? _source;
    /// <summary>
    /// Shared reader reused by GetLineText and GetRawLine; cleared whenever the buffer or its
    /// source changes so it is recreated against the current buffer.
    /// </summary>
    private LineReader? _lineReader;
    private bool _disposed;
    public LineIndex Index { get; } = new();
    /// <summary>
    /// Line ending taken from the file on Open; new documents default to CRLF.
    /// </summary>
    public string Eol { get; set; } = "\r\n";

    public TextDocument()
    {
        Buffer = new PieceTable(null);
        BufferEncoding = new UTF8Encoding(false);
    }

    public PieceTable Buffer { get; private set; }
    public string? FilePath { get; internal set; }
    public TextEncodingKind EncodingKind { get; set; }
    public Encoding BufferEncoding { get; private set; }
    public bool IsDirty { get; set; }
    public bool IsReadOnly { get; private set; }
    public bool IsBinary { get; private set; }
    public long LineCount => Index.LineCount;
    public long TotalLength => Buffer.Length;
    /// <summary>
    /// -1 when the buffer has no backing file source.
    /// </summary>
    public int SourceId => _source?.SourceId ?? -1;
    public string DisplayName => FilePath is null ? GNote.App.Loc.TS("无标题") : Path.GetFileName(FilePath);
    public bool IsIndexing => !Index.IsComplete;
    public float IndexProgress => Index.Progress;

    public event EventHandler? Changed;
    public event EventHandler? IndexCompleted;

    public static TextDocument CreateNew()
    {
        var doc = new TextDocument();
        doc.StartIndexing();
        return doc;
    }

    public static TextDocument Open(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new FileNotFoundException("文件不存在", path);

        var loaded = LoadFile(path);

        // IsReadOnly mirrors the file's read-only attribute; while it is set, InsertBytes and
        // DeleteRange silently do nothing.
        var doc = new TextDocument
        {
            _source = loaded.Source,
            FilePath = path,
            IsReadOnly = info.IsReadOnly,
            Buffer = loaded.Buffer,
            BufferEncoding = loaded.Encoding,
            EncodingKind = loaded.Kind,
            Eol = loaded.Eol,
            IsBinary = loaded.Binary
        };
        doc.StartIndexing();
        return doc;
    }

    /// <summary>
    /// Carries LoadFile's results out of its try block; Source is set only when the buffer reads
    /// directly from the file.
    /// </summary>
    private sealed class LoadedFile
    {
        public FileSource? Source;
        public TextEncodingKind Kind;
        public bool Binary;
        public PieceTable Buffer = new PieceTable(null);
        public Encoding Encoding = new UTF8Encoding(false);
        public string Eol = "\r\n";
    }

    private static LoadedFile LoadFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new FileNotFoundException("文件不存在", path);
        // Files longer than int.MaxValue bytes are rejected before the file is opened.
        if (info.Length > int.MaxValue)
            throw new IOException("暂不支持大于 2GB 的文件");

        EncodingDetector.EnsureProvider();

        var source = FileSource.Open(path);
        // Becomes true only when the FileSource is handed to the result; otherwise the finally
        // block disposes it, which covers both the transcoding path and any exception.
        var ownsSource = false;
        try
        {
            // Example: a 100 KB file gives a 64 KB head and a 36 KB tail read from offset 64 KB; a
            // 50 KB file gives a 50 KB head and an empty tail, so the samples never overlap.
            const int probeSize = 64 * 1024;
            var head = new byte[Math.Min(probeSize, source.Length)];
            source.Read(0, head);
            var tail = Array.Empty<byte>();
            if (source.Length > probeSize)
            {
                tail = new byte[Math.Min(probeSize, source.Length - probeSize)];
                source.Read(source.Length - tail.Length, tail);
            }
            var detection = EncodingDetector.Detect(head, tail);

            var result = new LoadedFile
            {
                Kind = detection.Kind,
                Eol = EncodingDetector.DetectEol(head, detection.Kind),
                Binary = detection.Kind == TextEncodingKind.Binary
            };

            // Wide encodings are decoded once and re-encoded as UTF-8 into memory, so
            // BufferEncoding becomes UTF-8 while EncodingKind keeps the original kind for saving.
            if (detection.Kind is TextEncodingKind.Utf16Le or TextEncodingKind.Utf16Be
                or TextEncodingKind.Utf32Le or TextEncodingKind.Utf32Be)
            {
                var bodyLength = source.Length - detection.BomLength;
                // The 256 MB cap bounds the raw bytes, the decoded string and the UTF-8 copy,
                // which all exist at the same time.
                if (bodyLength > 256L * 1024 * 1024)
                    throw new IOException("暂不支持超过 256MB 的 UTF-16/32 文件");

                var rawBytes = new byte[bodyLength];
                source.Read(detection.BomLength, rawBytes);
                var text = detection.Encoding.GetString(rawBytes);
                var utf8Bytes = Encoding.UTF8.GetBytes(text);
                result.Buffer = new PieceTable(null);
                result.Buffer.Insert(0, utf8Bytes);
                result.Encoding = new UTF8Encoding(false);
            }
            else
            {
                result.Source = source;
                // The bytes are not copied: the buffer reads straight from the file and skips
                // BomLength bytes, so the BOM never appears as text.
                result.Buffer = new PieceTable(source, detection.BomLength);
                result.Encoding = detection.Encoding;
                ownsSource = true;
            }

            return result;
        }
        finally
        {
            if (!ownsSource) source.Dispose();
        }
    }

    public void StartIndexing()
    {
        // Any earlier run is cancelled and waited for first, so only one task builds Index at a
        // time.
        StopIndexing();
        var cts = new CancellationTokenSource();
        _indexCts = cts;
        // Captured so a run keeps indexing the buffer it started with even if Buffer is replaced
        // later.
        var buffer = Buffer;
        _indexTask = Task.Run(() =>
        {
            try
            {
                Index.Build(buffer, cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                return;
            }
            // Cancelled or failed runs end silently; IndexCompleted is raised on the thread-pool
            // thread, not the caller's thread.
            if (!cts.IsCancellationRequested)
                IndexCompleted?.Invoke(this, EventArgs.Empty);
        }, cts.Token);
    }

    private CancellationTokenSource? _indexCts;
    private Task? _indexTask;

    private void StopIndexing()
    {
        var cts = _indexCts;
        if (cts is null)
            return;
        cts.Cancel();
        try
        {
            // Waits at most 2 seconds for the task to observe cancellation; the token source is
            // disposed and the fields cleared even if the task is still running.
            _indexTask?.Wait(2000);
        }
        catch (Exception)
        {
        }
        cts.Dispose();
        _indexCts = null;
        _indexTask = null;
    }

    public string GetLineText(long line)
    {
        // Returns an empty string when the index cannot locate the line.
        if (!Index.TryGetLineOffset(Buffer, line, out var offset))
            return string.Empty;
        _lineReader ??= new LineReader(Buffer);
        // The upper bound is at least line + 1, so one line can be read even when LineCount is not
        // past it.
        _lineReader.Reset(line, offset, Math.Max(line + 1, LineCount));
        return _lineReader.MoveNext() ? DecodeLine(_lineReader.Bytes) : string.Empty;
    }

    /// <summary>
    /// Decodes with BufferEncoding, which is UTF-8 for new and transcoded documents and the
    /// detected encoding otherwise.
    /// </summary>
    public string DecodeLine(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty)
            return string.Empty;
        return BufferEncoding.GetString(bytes);
    }

    /// <summary>
    /// Returns a new reader on each call, unlike GetLineText, so callers such as search can iterate
    /// without disturbing the shared reader.
    /// </summary>
    public LineReader CreateLineReader(long startLine, long startOffset, long maxLine)
    {
        var reader = new LineReader(Buffer);
        reader.Reset(startLine, startOffset, maxLine);
        return reader;
    }

    public bool TryGetLineOffset(long line, out long offset) => Index.TryGetLineOffset(Buffer, line, out offset);

    public bool TryGetLineOfOffset(long offset, out long line, out long lineStart)
        => Index.TryGetLineOfOffset(Buffer, offset, out line, out lineStart);

    public string GetRawLine(long line)
    {
        if (!Index.TryGetLineOffset(Buffer, line, out var offset))
            return string.Empty;
        _lineReader ??= new LineReader(Buffer);
        _lineReader.Reset(line, offset, Math.Max(line + 1, LineCount));
        return _lineReader.MoveNext() ? DecodeLine(_lineReader.Bytes) : string.Empty;
    }

    public void InsertText(long offset, string text)
    {
        if (_disposed || IsReadOnly || string.IsNullOrEmpty(text))
            return;
        // Encoded with BufferEncoding so the inserted bytes match the layout of the bytes already
        // in the buffer.
        InsertBytes(offset, BufferEncoding.GetBytes(text));
    }

    public void InsertBytes(long offset, ReadOnlySpan<byte> bytes)
    {
        if (_disposed || IsReadOnly || bytes.IsEmpty)
            return;
        // Incremental updates are valid only against a finished index; an unfinished build is
        // cancelled before the buffer changes and started again afterwards.
        var wasComplete = Index.IsComplete;
        if (!wasComplete) StopIndexing();
        Buffer.Insert(offset, bytes);
        // The newline count in the inserted bytes lets the index shift later line numbers along
        // with the byte offsets.
        if (wasComplete)
            Index.OnEdit(offset, oldLength: 0, newLength: bytes.Length, newLines: LineScanner.CountNewlines(bytes));
        else
            StartIndexing();
        IsDirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void DeleteRange(long offset, long length)
    {
        // Out-of-range requests are ignored rather than thrown, and a length past the end is
        // trimmed. Example: with Buffer.Length 10, DeleteRange(8, 5) removes 2 bytes.
        if (_disposed || IsReadOnly || length <= 0 || offset < 0 || offset >= Buffer.Length)
            return;
        length = Math.Min(length, Buffer.Length - offset);
        var removeLen = (int)Math.Min(int.MaxValue, length);
        // Counted before deleting, while the bytes are still in the buffer.
        var removedLines = CountNewlinesInRange(offset, removeLen);
        var wasComplete = Index.IsComplete;
        if (!wasComplete) StopIndexing();
        Buffer.Delete(offset, removeLen);
        if (wasComplete)
            Index.OnEdit(offset, oldLength: removeLen, newLength: 0, newLines: -removedLines);
        else
            StartIndexing();
        IsDirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Counts line breaks with CRLF as one: CR always counts, LF only when it does not directly
    /// follow CR, and afterCr carries over between 64 KB chunks. Example: the bytes of
    /// "a\r\nb\rc\n" give 3.
    /// </summary>
    private int CountNewlinesInRange(long offset, int length)
    {
        var buffer = new byte[64 * 1024];
        var remaining = length;
        var position = offset;
        var count = 0;
        var afterCr = false;
        while (remaining > 0)
        {
            var want = Math.Min(buffer.Length, remaining);
            var read = Buffer.Read(position, buffer.AsSpan(0, want));
            // A zero read ends the loop with the count gathered so far.
            if (read <= 0)
                break;
            for (var i = 0; i < read; i++)
            {
                var b = buffer[i];
                if (b == '\n')
                {
                    if (!afterCr)
                        count++;
                    afterCr = false;
                }
                else if (b == '\r')
                {
                    count++;
                    afterCr = true;
                }
                else
                {
                    afterCr = false;
                }
            }
            position += read;
            remaining -= read;
        }
        return count;
    }

    public void WriteTo(string path)
    {
        // 同目录临时文件 + 原子替换：原文件保持可读直到新文件就绪，
        // 崩溃/断电也不会留下只有半截的目标文件。
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // The temp name is a dot, the target's file name, a random GUID and ".tmp", placed in the
        // target's folder so the final swap stays on one volume.
        var temp = Path.Combine(dir ?? ".", "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            WriteToFile(temp);
            ReplaceTarget(temp, full);
        }
        catch (Exception)
        {
            // The temp file is removed on a best-effort basis and the exception is rethrown to the
            // caller.
            TryDelete(temp);
            throw;
        }
    }

    private void WriteToFile(string path)
    {
        // The output encoding follows EncodingKind, which can differ from BufferEncoding after
        // transcoding on open or after EncodingKind is set.
        var encoding = EncodingDetector.GetEncoding(EncodingKind);
        var preamble = EncodingDetector.GetPreamble(EncodingKind);
        using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024);
        // With matching code pages the buffer bytes are copied as they are after the preamble;
        // otherwise the buffer is decoded and re-encoded through StreamReader and StreamWriter,
        // and any preamble then comes from the encoding object, not from GetPreamble.
        var sameLayout = BufferEncoding.CodePage == encoding.CodePage;
        if (!sameLayout)
        {
            using var reader = new StreamReader(new PieceTableStream(Buffer), BufferEncoding,
                detectEncodingFromByteOrderMarks: false, bufferSize: 65536);
            using var writer = new StreamWriter(output, encoding, 65536);
            var chunk = new char[65536];
            int read;
            while ((read = reader.Read(chunk, 0, chunk.Length)) > 0)
                writer.Write(chunk, 0, read);
            writer.Flush();
            return;
        }

        if (preamble.Length > 0)
            output.Write(preamble);
        Buffer.WriteTo(output);
    }

    /// <summary>同卷原子替换；平台不支持 Replace 或找不到文件时退回
    /// File.Move(overwrite:true)。</summary>
    private static void ReplaceTarget(string temp, string target)
    {
        // File.Replace needs an existing target, so a first save simply moves the temp file into
        // place.
        if (!File.Exists(target))
        {
            File.Move(temp, target);
            return;
        }
        try
        {
            File.Replace(temp, target, destinationBackupFileName: null, ignoreMetadataErrors: true);
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or FileNotFoundException)
        {
            File.Move(temp, target, overwrite: true);
        }
    }

    private static void TryDelete(string path)
    {
        // Cleanup errors are swallowed so they cannot replace the exception being rethrown in
        // WriteTo.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>保存到指定路径。</summary>
    public void SaveTo(string path)
    {
        // Paths are compared as full paths, ignoring case.
        var sameAsCurrent = FilePath is not null && IsSamePath(FilePath, path);
        if (sameAsCurrent && !IsDirty && File.Exists(path))
            return; // 仅现存无改动的文件：保存是空操作，避免无谓重写

        // Computed before writing: rebinding is only valid when the file on disk holds the same
        // bytes as the buffer, that is, when no transcoding takes place.
        var layoutChanges = BufferEncoding.CodePage != EncodingDetector.GetEncoding(EncodingKind).CodePage;
        WriteTo(path);
        // Only buffers backed by a file source need rebinding, since they read from the file that
        // WriteTo just replaced.
        if (sameAsCurrent && _source is not null && !layoutChanges)
            RebindAfterSave(path);
        FilePath = path;
        IsDirty = false;
        IsReadOnly = false;
    }

    /// <summary>磁盘上已是这份内容，把缓冲区重新指向新写出的文件。</summary>
    private void RebindAfterSave(string path)
    {
        FileSource updated;
        try
        {
            updated = FileSource.Open(path);
        }
        catch (Exception)
        {
            return; // 保存本就成功了
        }
        var length = Buffer.Length;
        var indexComplete = Index.IsComplete;
        // A running build is stopped because the buffer is about to change its source.
        if (!indexComplete) StopIndexing();
        var old = _source;
        // The shared line reader is dropped so it is not reused across the source change.
        _lineReader = null;
        _source = updated;
        // The preamble length tells the buffer how many BOM bytes to skip at the start of the new
        // file.
        Buffer.Rebind(updated, EncodingDetector.GetPreamble(EncodingKind).Length);
        // The old source is disposed only after the buffer has switched to the new one.
        old?.Dispose();
        // Reindexes if a build was interrupted or the rebound buffer's length changed; otherwise
        // the finished index stays valid.
        if (!indexComplete || Buffer.Length != length)
            StartIndexing();
    }

    private static bool IsSamePath(string a, string b)
    {
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Takes over the other document's buffer object and encodings without copying them; FilePath,
    /// Eol, source and read-only state stay as they were, and the document is marked dirty.
    /// </summary>
    public void ReplaceWith(TextDocument other)
    {
        StopIndexing();
        _lineReader = null;
        Buffer = other.Buffer;
        BufferEncoding = other.BufferEncoding;
        EncodingKind = other.EncodingKind;
        IsDirty = true;
        StartIndexing();
    }

    public void Dispose()
    {
        // Repeated calls do nothing; after disposal, inserts and deletes are ignored.
        if (_disposed)
            return;
        _disposed = true;
        StopIndexing();
        _source?.Dispose();
        _source = null;
    }
}

/// <summary>
/// Forward-only read adapter over a PieceTable, used by WriteToFile to feed a StreamReader;
/// Position only advances through Read, and seeking or writing throws.
/// </summary>
internal sealed class PieceTableStream : Stream
{
    private readonly PieceTable _table;
    private long _position;
    public PieceTableStream(PieceTable table) => _table = table;
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _table.Length;
    public override long Position { get => _position; set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count)
    {
        // Reads from the current position into the caller's slice; returning 0 signals the end to
        // StreamReader.
        var read = _table.Read(_position, buffer.AsSpan(offset, count));
        _position += read;
        return read;
    }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
