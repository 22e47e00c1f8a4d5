/*
 * Keeps an editable byte sequence as an ordered list of pieces, each pointing into either a
 * read-only base file source or an append-only buffer of inserted bytes. Edits only split, reorder
 * or drop pieces and never rewrite either store. A parallel array of cumulative start offsets lets
 * FindPieceIndex binary-search the piece holding a logical offset, so every change to the piece
 * list must be followed by RebuildStarts before the next lookup. Insert appends to the buffer and
 * splices in a piece, Delete splits at both ends and removes whole pieces, and WriteTo streams the
 * content through Read.
 */
using System.IO;

namespace GNote.Document;

public sealed class PieceTable
{
    private FileSource? _base;
    private readonly AppendBuffer _added = new();
    private readonly List<Piece> _pieces = new();
    /// <summary>
    /// _starts[i] is the logical offset of _pieces[i], and only the first PieceCount entries are
    /// meaningful.
    /// </summary>
    private long[] _starts = new long[8];

    /// <summary>
    /// Bytes before baseStart are left out of the content. For a 10-byte base with baseStart 3,
    /// there is one Base piece with Start 3 and Length 7.
    /// </summary>
    public PieceTable(FileSource? baseSource, int baseStart = 0)
    {
        _base = baseSource;
        if (baseSource is not null && baseSource.Length > baseStart)
        {
            // 片段长度是 int：超过 2GB 的底稿分成首尾相接的几个片段
            for (long start = baseStart; start < baseSource.Length; start += int.MaxValue)
                _pieces.Add(new Piece { Kind = PieceKind.Base, Start = start, Length = (int)Math.Min(int.MaxValue, baseSource.Length - start) });
            // When the base is null or no longer than baseStart there are no pieces and Length
            // stays 0.
            Length = baseSource.Length - baseStart;
        }
        RebuildStarts();
    }

    public long Length { get; private set; }
    public int PieceCount => _pieces.Count;
    /// <summary>
    /// This is the full base size, including the skipped prefix.
    /// </summary>
    public long BaseLength => _base?.Length ?? 0;

    /// <summary>
    /// Returns the number of bytes copied. That can be fewer than the destination holds at the end
    /// of the content or after a short base read, and it is 0 for an offset outside the content.
    /// </summary>
    public int Read(long offset, Span<byte> destination)
    {
        if (offset < 0 || offset >= Length || destination.IsEmpty)
            return 0;

        var total = 0;
        var pieceIndex = FindPieceIndex(offset);
        var pieceOffset = (int)(offset - _starts[pieceIndex]);

        while (pieceIndex < _pieces.Count && total < destination.Length)
        {
            var piece = _pieces[pieceIndex];
            var avail = piece.Length - pieceOffset;
            if (avail <= 0)
            {
                pieceIndex++;
                pieceOffset = 0;
                continue;
            }

            var count = Math.Min(avail, destination.Length - total);
            var slice = destination.Slice(total, count);
            if (piece.Kind == PieceKind.Base)
            {
                var read = _base?.Read(piece.Start + pieceOffset, slice) ?? 0;
                // A short base read shrinks count, and a zero read ends the loop below.
                if (read < count) count = read;
            }
            else
            {
                // Reads from an Add piece count the whole slice as copied.
                _added.Read(piece.Start + pieceOffset, slice);
            }

            if (count <= 0)
                break;

            total += count;
            pieceOffset += count;
            if (pieceOffset >= piece.Length)
            {
                pieceIndex++;
                pieceOffset = 0;
            }
        }

        return total;
    }

    /// <summary>
    /// Discards all edits and the added buffer. Unlike the constructor, it also resets Length to 0
    /// when the new base is empty.
    /// </summary>
    public void Rebind(FileSource? baseSource, int baseStart)
    {
        _base = baseSource;
        _added.Clear();
        _pieces.Clear();
        if (baseSource is not null && baseSource.Length > baseStart)
        {
            for (long start = baseStart; start < baseSource.Length; start += int.MaxValue)
                _pieces.Add(new Piece { Kind = PieceKind.Base, Start = start, Length = (int)Math.Min(int.MaxValue, baseSource.Length - start) });
            Length = baseSource.Length - baseStart;
        }
        else
        {
            Length = 0;
        }
        RebuildStarts();
    }

    public void Insert(long offset, ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
            return;
        // Append returns where the data starts in the buffer, and the new piece points there.
        var addStart = _added.Append(data);
        InsertPiece(offset, new Piece { Kind = PieceKind.Add, Start = addStart, Length = data.Length });
        Length += data.Length;
    }

    public void Delete(long offset, int length)
    {
        // Out-of-range offsets are ignored and the length is clamped. With Length 10, Delete(8, 5)
        // removes 2 bytes and end is 10.
        if (length <= 0 || offset < 0 || offset >= Length)
            return;

        length = (int)Math.Min(length, Length - offset);
        var end = offset + length;
        // After both splits, piece boundaries fall exactly at offset and end, so the loop below
        // removes whole pieces. SplitAt refreshes _starts itself, so FindPieceIndex sees the new
        // pieces.
        SplitAt(offset);
        SplitAt(end);

        var startIndex = FindPieceIndex(offset);
        var i = 0;
        var pos = offset;
        // Counts pieces from startIndex until their total length reaches end.
        while (i < _pieces.Count - startIndex && pos < end)
        {
            pos += _pieces[startIndex + i].Length;
            i++;
        }
        _pieces.RemoveRange(startIndex, i);
        Length -= length;
        RebuildStarts();
    }

    public void WriteTo(Stream stream)
    {
        var buffer = new byte[256 * 1024];
        long pos = 0;
        while (pos < Length)
        {
            var read = Read(pos, buffer);
            // Stops early if Read copies nothing, for example after a short base read.
            if (read <= 0)
                break;
            stream.Write(buffer, 0, read);
            pos += read;
        }
    }

    private void InsertPiece(long offset, Piece piece)
    {
        if (_pieces.Count == 0)
        {
            _pieces.Add(piece);
            RebuildStarts();
            return;
        }

        // Clamping keeps an offset past the end on the last piece, where the case below appends
        // after it.
        var index = FindPieceIndex(Math.Min(offset, Length));
        var start = _starts[index];
        var offsetInPiece = (int)(offset - start);

        if (offsetInPiece <= 0)
        {
            _pieces.Insert(index, piece);
        }
        else if (offsetInPiece >= _pieces[index].Length)
        {
            _pieces.Insert(index + 1, piece);
            index++;
        }
        else
        {
            // The piece is split around the insertion point. A piece with Start 0 and Length 10 at
            // offset 4 becomes [0,4), the new piece, then [4,10).
            var original = _pieces[index];
            _pieces[index] = new Piece { Kind = original.Kind, Start = original.Start, Length = offsetInPiece };
            _pieces.Insert(index + 1, new Piece { Kind = original.Kind, Start = original.Start + offsetInPiece, Length = original.Length - offsetInPiece });
            _pieces.Insert(index + 1, piece);
        }
        // Joins neighbours that are contiguous in the same store, so bytes typed one after another
        // collapse into one Add piece.
        MergeAround(index);
        RebuildStarts();
    }

    private void MergeAround(int index)
    {
        // The pairs from index-1 through index+1 are checked. After a merge i stays put, so the
        // joined piece is tested against its next neighbour.
        var i = Math.Max(0, index - 1);
        var last = index + 1;
        while (i < _pieces.Count - 1 && i <= last)
        {
            var left = _pieces[i];
            var right = _pieces[i + 1];
            // The last condition keeps the merged length within int range.
            if (left.Kind == right.Kind && left.Start + left.Length == right.Start && left.Length <= int.MaxValue - right.Length)
            {
                _pieces[i] = new Piece
                {
                    Kind = left.Kind,
                    Start = left.Start,
                    Length = left.Length + right.Length
                };
                _pieces.RemoveAt(i + 1);
                continue;
            }
            i++;
        }
    }

    private void SplitAt(long offset)
    {
        if (offset <= 0 || offset >= Length)
            return;

        var index = FindPieceIndex(offset);
        var start = _starts[index];
        var inPiece = (int)(offset - start);
        // An offset already on a piece boundary needs no split.
        if (inPiece <= 0 || inPiece >= _pieces[index].Length)
            return;

        var piece = _pieces[index];
        _pieces[index] = new Piece { Kind = piece.Kind, Start = piece.Start, Length = inPiece };
        _pieces.Insert(index + 1, new Piece { Kind = piece.Kind, Start = piece.Start + inPiece, Length = piece.Length - inPiece });
        RebuildStarts();
    }

    /// <summary>
    /// Returns the last piece whose start is at or before offset. It gives 0 for an empty list, and
    /// the last piece for offset == Length.
    /// </summary>
    private int FindPieceIndex(long offset)
    {
        if (_pieces.Count == 0)
            return 0;
        var lo = 0;
        var hi = _pieces.Count - 1;
        var result = 0;
        while (lo <= hi)
        {
            var mid = lo + ((hi - lo) >> 1);
            if (_starts[mid] <= offset)
            {
                result = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }
        return result;
    }

    private void RebuildStarts()
    {
        if (_starts.Length < _pieces.Count)
            _starts = new long[Math.Max(_pieces.Count, _starts.Length * 2)];
        long pos = 0;
        for (var i = 0; i < _pieces.Count; i++)
        {
            _starts[i] = pos;
            pos += _pieces[i].Length;
        }
    }
}
