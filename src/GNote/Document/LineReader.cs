/*
 * Reads consecutive lines from a PieceTable through a byte window that can grow. Reset places it
 * at a known line start, usually taken from LineIndex. Each MoveNext finds the next break with
 * LineScanner, exposes the line without its break as Bytes, and moves _next past the break. When
 * the window runs out, the unfinished line is shifted to the front and the rest is refilled from
 * the buffer.
 */
namespace GNote.Document;

/// <summary>
/// 从某行起点顺序读出各行的字节（不含换行）。以换行结尾的文档最后还有一个空行，
/// 所以从第 0 行读起恰好得到 LineCount 行。
/// </summary>
public sealed class LineReader
{
    private readonly PieceTable _buffer;
    private byte[] _window = new byte[16 * 1024];
    private long _windowStart;
    private int _windowLength;
    private long _next; // 下一行的起点；long.MaxValue 表示已读完
    private long _line;
    private long _maxLine;
    private int _start;
    private int _length;

    public LineReader(PieceTable buffer) => _buffer = buffer;

    /// <summary>当前行的字节，下一次 MoveNext 之前有效。</summary>
    public ReadOnlySpan<byte> Bytes => _window.AsSpan(_start, _length);

    /// <summary>从第 startLine 行（起点 startOffset）读起，读到第 maxLine 行之前为止。</summary>
    public void Reset(long startLine, long startOffset, long maxLine)
    {
        _line = startLine;
        _maxLine = maxLine;
        _next = startOffset;
        _windowStart = startOffset;
        _windowLength = 0;
        _length = 0;
    }

    public bool MoveNext()
    {
        var total = _buffer.Length;
        _length = 0;
        // _next equal to the length still passes, which yields the empty last line after a final
        // break.
        if (_line >= _maxLine || _next > total)
            return false;

        // Right after Reset the window is empty, so begin is 0.
        var begin = (int)(_next - _windowStart);
        var searched = begin;
        while (true)
        {
            var data = _window.AsSpan(0, _windowLength);
            var atEnd = _windowStart + _windowLength >= total;
            var i = LineScanner.FindBreak(data, searched, out var breakLength);
            // 窗口末尾的 \r 要等读到下一个字节才知道是不是 \r\n。
            if (i >= 0 && (i + 1 < data.Length || data[i] == '\n' || atEnd))
            {
                _next = _windowStart + i + breakLength;
                return Found(begin, i - begin);
            }
            if (i < 0 && atEnd)
            {
                _next = long.MaxValue;
                return Found(begin, data.Length - begin);
            }

            // 把当前行挪到窗口开头（行比窗口长时加倍窗口），再读入后面的字节。
            searched = (i >= 0 ? i : data.Length) - begin;
            var keep = _windowLength - begin;
            // A line that fills the whole window cannot be shifted any further, so the window
            // doubles; for example, 16 KB becomes 32 KB.
            if (keep == _window.Length)
                Array.Resize(ref _window, _window.Length * 2);
            Array.Copy(_window, begin, _window, 0, keep);
            _windowStart += begin;
            begin = 0;
            var read = _buffer.Read(_windowStart + keep, _window.AsSpan(keep));
            _windowLength = keep + read;
            if (read <= 0)
                total = _windowStart + _windowLength; // 读不到更多：当作文档结尾
        }
    }

    private bool Found(int start, int length)
    {
        _start = start;
        _length = length;
        _line++;
        return true;
    }
}
