/*
 * Keeps checkpoints (line number, byte offset) at line starts spaced at least 32 KB apart, plus a
 * cache in _span of the line starts for one span between checkpoints. Build scans the whole
 * PieceTable and publishes checkpoints under _gate as it goes; a newer Build bumps _generation,
 * and the older one then throws from its callback. Queries binary-search for a checkpoint and
 * rescan that span when it is not cached. OnEdit shifts later checkpoints by the byte and line
 * deltas, either patching the cached span or rescanning the affected checkpoints.
 */
namespace GNote.Document;

/// <summary>
/// 行索引：稀疏的检查点（约每 32 KB 取一个行起点）加上从最近检查点起的短扫描。
/// Build 在后台线程运行，已扫描部分的行随时可查。编辑后 OnEdit 若编辑处所在区段正在缓存里，就地替换那里的行起点，
/// 否则重扫编辑处前后两个检查点之间的字节；都不再扫描整个文档。
/// 成员可在多个线程同时调用。
/// </summary>
public sealed class LineIndex
{
    /// <summary>
    /// It also sizes _block, which limits PatchSpan's window of newLength + 2 bytes to Spacing,
    /// hence the newLength ≤ Spacing - 2 test.
    /// </summary>
    private const int Spacing = 32 * 1024;

    private readonly record struct Checkpoint(long Line, long Offset);

    private readonly object _gate = new();
    /// <summary>
    /// Checkpoint 0 at (0, 0) is never removed; every removal starts at index 1 or later.
    /// </summary>
    private readonly List<Checkpoint> _points = [new(0, 0)];
    private readonly byte[] _block = new byte[Spacing];
    private readonly List<int> _span = []; // 区段 _spanIndex 内各行起点（相对其检查点），最近一次查询的缓存
    /// <summary>
    /// -1 means no span is cached; _spanEnd is the end offset the cached span was built for,
    /// checked together with the index.
    /// </summary>
    private int _spanIndex = -1;
    private long _spanEnd;
    private PieceTable? _buffer;
    /// <summary>
    /// Counts the line breaks accounted for so far, so LineCount is this plus 1.
    /// </summary>
    private long _breaks;
    private long _end; // 已扫描到的位置：此前的行起点都已入账
    private int _generation;
    private volatile bool _complete;
    private volatile float _progress;

    public long LineCount
    {
        get { lock (_gate) return _breaks + 1; }
    }

    public bool IsComplete => _complete;
    public float Progress => _progress;

    public void Build(PieceTable buffer, CancellationToken token)
    {
        int generation;
        lock (_gate)
        {
            generation = ++_generation;
            _buffer = buffer;
            _points.RemoveRange(1, _points.Count - 1);
            _breaks = _end = 0;
            _spanIndex = -1;
            _complete = false;
            _progress = 0;
        }

        var length = buffer.Length;
        long breaks = 0, last = 0;
        // The callback receives each line start, meaning the offset just after a break.
        Scan(buffer, 0, length, new byte[1 << 20], start =>
        {
            breaks++;
            // Example: with the last checkpoint at 0, a start at 10,000 is skipped and a start at
            // 40,000 (≥ 32,768) is recorded; _breaks and _end advance only at checkpoints.
            if (start - last < Spacing)
                return;
            last = start;
            lock (_gate)
            {
                // The exception leaves Build, so the older scan stops and its caller sees the
                // cancellation.
                if (generation != _generation) // 一次更新的 Build 已经接手
                    throw new OperationCanceledException();
                _points.Add(new Checkpoint(breaks, start));
                _breaks = breaks;
                _end = start;
                _progress = (float)start / length;
            }
        }, token);

        lock (_gate)
        {
            // A newer Build owns the state, so this one leaves it untouched.
            if (generation != _generation)
                return;
            _breaks = breaks;
            _end = length;
            _spanIndex = -1;
            _progress = 1;
            _complete = true;
        }
    }

    public bool TryGetLineOffset(PieceTable buffer, long line, out long offset)
    {
        lock (_gate)
        {
            offset = 0;
            // Lines beyond _breaks are rejected, including while Build has counted lines past its
            // last checkpoint but not published them.
            if (line < 0 || line > _breaks)
                return false;
            var k = LastPoint(p => p.Line <= line);
            // The line's position within the span indexes the cached starts.
            offset = _points[k].Offset + SpanStarts(buffer, k)[(int)(line - _points[k].Line)];
            return true;
        }
    }

    public bool TryGetLineOfOffset(PieceTable buffer, long offset, out long line, out long lineStart)
    {
        lock (_gate)
        {
            line = lineStart = 0;
            if (offset < 0 || offset > _end)
                return false;
            var k = LastPoint(p => p.Offset <= offset);
            var starts = SpanStarts(buffer, k);
            // Example: starts [0, 5, 12] and relative offset 7 give ~i = 2, then i = 1, so the
            // line is the checkpoint's line + 1, starting at +5.
            var i = starts.BinarySearch((int)(offset - _points[k].Offset));
            if (i < 0)
                i = ~i - 1;
            line = _points[k].Line + i;
            lineStart = _points[k].Offset + starts[i];
            return true;
        }
    }

    /// <summary>
    /// 缓冲区已把 [offset, offset+oldLength) 换成 newLength 个字节之后调用。行数由索引自己按改动后的字节数出，
    /// 编辑边缘 \r\n 的拆开与合并因此照实计数，不依赖调用者按片段数出的 newLines。
    /// </summary>
    public void OnEdit(long offset, long oldLength, long newLength, long newLines)
    {
        lock (_gate)
        {
            var buffer = _buffer!;
            var delta = newLength - oldLength;
            // offset 与 offset+oldLength 处是不是行起点可能改变，两端检查点都要避开它们。
            var a = LastPoint(p => p.Offset < offset);
            var b = a + 1;
            while (b < _points.Count && _points[b].Offset <= offset + oldLength)
                b++;
            var from = _points[a].Offset;
            // to is already in post-edit offsets; with no later checkpoint, the span runs to the
            // new buffer end.
            var to = b < _points.Count ? _points[b].Offset + delta : buffer.Length;

            var added = new List<Checkpoint>();
            // Patching requires that span a is the cached one, that no checkpoint lies inside the
            // edit, that the inserted bytes fit the window, and that the span stays within 64 KB;
            // otherwise the span is rescanned.
            var shift = _spanIndex == a && b == a + 1 && newLength <= Spacing - 2 && to - from <= 2 * Spacing
                ? PatchSpan(buffer, from, offset, oldLength, newLength)
                : Rescan(buffer, a, b, to, added);
            for (var i = b; i < _points.Count; i++)
                _points[i] = new Checkpoint(_points[i].Line + shift, _points[i].Offset + delta);
            // Checkpoints inside the edited span are replaced by the ones Rescan added, which is
            // none for a patch.
            _points.RemoveRange(a + 1, b - a - 1);
            _points.InsertRange(a + 1, added);
            _breaks += shift;
            _end += delta;
            // Recording the new end keeps a patched span valid for SpanStarts, whose span now ends
            // at the shifted checkpoint.
            _spanEnd = to;
        }
    }

    /// <summary>区段缓存里已有编辑前的行起点：只换掉落在 [offset, offset+oldLength] 的那些，
    /// 新的由改动后 offset-1 到 offset+newLength 的字节判定。返回行数的增减。</summary>
    private long PatchSpan(PieceTable buffer, long from, long offset, long oldLength, long newLength)
    {
        // Starting at relative 1 keeps the checkpoint's own start at index 0 fixed; the window
        // below then always contains the byte before p.
        var low = (int)Math.Max(1, offset - from); // 文档开头（相对 0）永远是行起点
        var first = FirstAtOrAfter(low);
        // end is the first old start beyond offset + oldLength, so starts in [offset, offset +
        // oldLength] are replaced.
        var end = FirstAtOrAfter((int)(offset + oldLength - from) + 1);
        var window = Math.Max(0, offset - 1);
        // The window starts one byte before offset so the byte before the first candidate is
        // available, and it ends one byte after the insertion so a \r there can be checked against
        // a following \n.
        var bytes = _block.AsSpan(0, buffer.Read(window, _block.AsSpan(0, (int)(offset + newLength + 1 - window))));
        var found = new List<int>();
        for (var p = from + low; p <= offset + newLength; p++)
        {
            var before = bytes[(int)(p - 1 - window)];
            var at = (int)(p - window);
            // p starts a line after a \n, or after a \r that is not followed by \n; a \r at the
            // very end of the document counts as a break.
            if (before == '\n' || (before == '\r' && (at >= bytes.Length || bytes[at] != '\n')))
                found.Add((int)(p - from));
        }
        // Starts after the edit move by the byte delta.
        for (var i = end; i < _span.Count; i++)
            _span[i] += (int)(newLength - oldLength);
        _span.RemoveRange(first, end - first);
        _span.InsertRange(first, found);
        return found.Count - (end - first);
    }

    /// <summary>重扫检查点 a 到 to：按间距补上检查点，仍是一个区段时留作缓存。返回行数的增减。</summary>
    private long Rescan(PieceTable buffer, int a, int b, long to, List<Checkpoint> added)
    {
        var (firstLine, from) = _points[a];
        // Counts the lines between checkpoints a and b before the edit, or up to the old end when
        // b is past the last checkpoint.
        var oldLines = (b < _points.Count ? _points[b].Line : _breaks) - firstLine;
        long lines = 0, last = from;
        _span.Clear();
        _span.Add(0);
        Scan(buffer, from, to, _block, start =>
        {
            lines++;
            // The span is collected only while no checkpoint has been added; once one has, the
            // cache is discarded below.
            if (added.Count == 0)
                _span.Add((int)(start - from));
            // No checkpoint is placed at to itself, which is checkpoint b's shifted position or
            // the document end.
            if (start < to && start - last >= Spacing)
            {
                added.Add(new Checkpoint(firstLine + lines, start));
                last = start;
            }
        });
        _spanIndex = added.Count == 0 ? a : -1;
        return lines - oldLines;
    }

    private int FirstAtOrAfter(int relative)
    {
        var i = _span.BinarySearch(relative);
        return i < 0 ? ~i : i;
    }

    /// <summary>最后一个满足 atOrBefore 的检查点；第 0 个（文档开头）总算满足。</summary>
    private int LastPoint(Func<Checkpoint, bool> atOrBefore)
    {
        int lo = 0, hi = _points.Count - 1;
        while (lo < hi)
        {
            // Rounding mid up lets lo advance when lo + 1 == hi; this depends on the predicate
            // holding for a prefix of the checkpoints.
            var mid = (lo + hi + 1) >> 1;
            if (atOrBefore(_points[mid]))
                lo = mid;
            else
                hi = mid - 1;
        }
        return lo;
    }

    /// <summary>区段 k（检查点 k 到下一个检查点或已扫描末尾）内的各行起点，相对检查点 k。</summary>
    private List<int> SpanStarts(PieceTable buffer, int k)
    {
        var from = _points[k].Offset;
        var to = k + 1 < _points.Count ? _points[k + 1].Offset : _end;
        // The end is checked as well as the index, because the last span grows as Build advances
        // _end or adds a checkpoint.
        if (_spanIndex != k || _spanEnd != to)
        {
            _span.Clear();
            _span.Add(0);
            Scan(buffer, from, to, _block, start => _span.Add((int)(start - from)));
            _spanIndex = k;
            _spanEnd = to;
        }
        return _span;
    }

    /// <summary>把 [from, to) 中每个换行之后的位置依次交给 add。
    /// to 须是行起点或文档末尾，那里不会把一个 \r\n 拆开。</summary>
    private static void Scan(PieceTable buffer, long from, long to, byte[] block, Action<long> add, CancellationToken token = default)
    {
        while (from < to)
        {
            token.ThrowIfCancellationRequested();
            var read = buffer.Read(from, block.AsSpan(0, (int)Math.Min(block.Length, to - from)));
            if (read <= 0)
                return;
            if (read > 1 && block[read - 1] == '\r' && from + read < to)
                read--; // 块末的 \r 留给下一块，和其后的 \n 一起判断
            var data = block.AsSpan(0, read);
            for (var i = LineScanner.FindBreak(data, 0, out var length); i >= 0; i = LineScanner.FindBreak(data, i + length, out length))
                add(from + i + length);
            from += read;
        }
    }
}
