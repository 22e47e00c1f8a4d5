/*
 * Finds line breaks in byte spans: FindBreak returns the next \r, \n or \r\n at or after a
 * position together with its length, and CountNewlines counts breaks by stepping past each one.
 */
namespace GNote.Document;

/// <summary>换行的识别：\r\n、\n 与单独的 \r 各算一次换行。</summary>
public static class LineScanner
{
    public static int CountNewlines(ReadOnlySpan<byte> data)
    {
        var count = 0;
        for (var i = FindBreak(data, 0, out var length); i >= 0; i = FindBreak(data, i + length, out length))
            count++;
        return count;
    }

    /// <summary>from 之后第一个换行的位置（没有则为 -1），length 为它的字节数。
    /// data 末尾的 \r 算作单独的换行，调用者需要时自行判断其后是否还有 \n。</summary>
    internal static int FindBreak(ReadOnlySpan<byte> data, int from, out int length)
    {
        var i = data.Slice(from).IndexOfAny((byte)'\r', (byte)'\n');
        if (i < 0)
        {
            length = 0;
            return -1;
        }
        i += from;
        // Example: in "a\r\nb" the break is at 1 with length 2; in "a\r" it is at 1 with length 1.
        length = data[i] == '\r' && i + 1 < data.Length && data[i + 1] == '\n' ? 2 : 1;
        return i;
    }
}
