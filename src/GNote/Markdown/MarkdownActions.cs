/*
 * Turns toolbar commands into edits on a TextCanvas. Inline wraps toggle a prefix/suffix pair
 * around the selection. Line commands read the selected lines, decide whether every line already
 * has the target form, and pass a per-line transform to RewriteLines, which writes one replacement
 * and reselects it. Offsets handed to the canvas are byte offsets in the document's
 * BufferEncoding, so string lengths are converted with GetByteCount before they are added to an
 * offset. The public entry points return without editing when there is no document or it is
 * read-only.
 */
using System.Text;
using GNote.App;
using GNote.Document;
using GNote.Rendering;

namespace GNote.Markdown;

/// <summary>把光标所在位置/选中内容改写为 Markdown 结构的工具栏动作（标题/列表/引用/代码/链接/表格）。
/// 行级动作（标题/列表/引用）直接对整批行操作，再把选区设为改写后的整行区间，便于连续叠加。</summary>
internal static class MarkdownActions
{
    /// <summary>行内包裹：若选区本身已被成对分隔符包裹则取消（再点一次撤销加粗/斜体等），否则包一层。</summary>
    public static void ApplyInline(TextCanvas canvas, string prefix, string suffix)
    {
        TextDocument? document = canvas.Document;
        if (document is null || document.IsReadOnly) return;
        if (!canvas.TryGetSelectionOffsets(out long start, out long end)) return;
        int prefixBytes = document.BufferEncoding.GetByteCount(prefix);
        int suffixBytes = document.BufferEncoding.GetByteCount(suffix);
        // The bounds check keeps both peeks inside the buffer, so a selection starting at offset 0
        // or ending at the buffer end can only be wrapped, never unwrapped.
        if (start >= prefixBytes && end + suffixBytes <= document.Buffer.Length)
        {
            string head = canvas.GetTextRange(start - prefixBytes, prefixBytes);
            string tail = canvas.GetTextRange(end, suffixBytes);
            if (head == prefix && tail == suffix)
            {
                string inner = canvas.GetTextRange(start, end - start);
                // Unwrap example: with "abc" selected in "**abc**" and "**" (2 bytes) on each
                // side, the whole seven-byte span becomes "abc" and the selection moves left by 2
                // so the same text stays selected.
                canvas.ReplaceOffsets(start - prefixBytes, end + suffixBytes, inner, start - prefixBytes);
                canvas.SelectByteRange(start - prefixBytes, end - prefixBytes);
                return;
            }
        }

        string selected = canvas.GetTextRange(start, end - start);
        // The last argument is the offset just after the prefix, so with an empty selection it
        // falls between the two delimiters.
        canvas.ReplaceOffsets(start, end, prefix + selected + suffix, start + prefixBytes);
        // Only a non-empty selection is reselected, shifted right by the prefix bytes so it covers
        // the original text inside the delimiters.
        if (end > start)
        {
            canvas.SelectByteRange(start + prefixBytes, end + prefixBytes);
        }
    }

    public static void ApplyHeading(TextCanvas canvas, int level)
    {
        List<string> lines = GetSelectedLines(canvas);
        if (lines.Count == 0) return;
        bool allAtLevel = true;
        foreach (string line in lines)
        {
            // A single line at a different level is enough to make the action add headings instead
            // of removing them.
            if (HeadingLevel(line) != level) { allAtLevel = false; break; }
        }

        RewriteLines(canvas, (line, _) =>
        {
            (string indent, string body) = Split(line);
            string bare = StripHeading(body);
            // When every line is already at this level the heading is removed; otherwise any
            // recognized heading is replaced, so with level 2 "# a" becomes "## a" and "a" becomes
            // "## a".
            return allAtLevel ? indent + bare : indent + new string('#', level) + " " + bare;
        });
    }

    public static void ApplyBullet(TextCanvas canvas) => ApplyMarker(canvas, "- ", null);

    public static void ApplyOrdered(TextCanvas canvas) => ApplyMarker(canvas, null, "number");

    public static void ApplyQuote(TextCanvas canvas) => ApplyMarker(canvas, "> ", null);

    private static void ApplyMarker(TextCanvas canvas, string? marker, string? numbering)
    {
        List<string> lines = GetSelectedLines(canvas);
        if (lines.Count == 0) return;
        bool allMarked = true;
        for (int i = 0; i < lines.Count; i++)
        {
            // For numbered lists the expected marker depends on position, so "1. a" then "2. b"
            // counts as marked but "1. a" then "1. b" does not.
            if (!HasMarker(lines[i], marker ?? $"{i + 1}. ")) { allMarked = false; break; }
        }

        RewriteLines(canvas, (line, index) =>
        {
            string target = marker ?? $"{index + 1}. ";
            // Removal keeps indentation and strips only the marker this action would add.
            if (allMarked) return RemoveMarker(line, target);
            (string indent, string body) = Split(line);
            body = RemoveMarker(body, "- ");
            body = RemoveMarker(body, "* ");
            body = RemoveMarker(body, "+ ");
            body = RemoveMarker(body, "> ");
            // Other markers are stripped once each in this order before the new one is added, so
            // "- a" becomes "1. a" rather than "1. - a".
            body = StripNumbering(body);
            return indent + target + body;
        });
    }

    /// <summary>代码：选区在同一行内时包反引号，跨多行时包成围栏代码块。</summary>
    public static void ApplyCode(TextCanvas canvas)
    {
        TextDocument? document = canvas.Document;
        if (document is null || document.IsReadOnly) return;
        (long firstLine, long lastLine) = canvas.SelectionLineSpan;
        // A selection within one line becomes inline code; a selection spanning lines becomes a
        // fenced block.
        if (lastLine == firstLine)
        {
            ApplyInline(canvas, "`", "`");
            return;
        }

        if (!canvas.TryGetSelectionOffsets(out long start, out long end)) return;
        // CRLF and lone CR are first folded to LF, so each break becomes exactly one document.Eol
        // and a CRLF pair is not doubled.
        string body = canvas.GetTextRange(start, end - start).Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", document.Eol);
        string block = "```" + document.Eol + body + document.Eol + "```";
        // The offset passed last lies just after the closing fence.
        canvas.ReplaceOffsets(start, end, block, start + document.BufferEncoding.GetByteCount(block));
    }

    public static void ApplyLink(TextCanvas canvas)
    {
        TextDocument? document = canvas.Document;
        if (document is null || document.IsReadOnly) return;
        if (!canvas.TryGetSelectionOffsets(out long start, out long end)) return;
        if (end > start)
        {
            string text = canvas.GetTextRange(start, end - start);
            string wrapped = $"[{text}](https://)";
            canvas.ReplaceOffsets(start, end, wrapped, start);
            long urlStart = start + document.BufferEncoding.GetByteCount("[" + text + "](");
            canvas.SelectByteRange(urlStart, urlStart + "https://".Length);
            return;
        }

        string inserted = "[](https://)";
        canvas.ReplaceOffsets(start, start, inserted, start + 1); // 光标停在 [ 之后
    }

    public static void InsertTable(TextCanvas canvas)
    {
        TextDocument? document = canvas.Document;
        if (document is null || document.IsReadOnly) return;
        if (!canvas.TryGetSelectionOffsets(out long start, out long end)) return;
        string eol = document.Eol;
        string h1 = Loc.TS("列 1");
        string h2 = Loc.TS("列 2");
        string body = Loc.TS("内容");
        string text = $"| {h1} | {h2} |{eol}| --- | --- |{eol}| {body} | {body} |";
        bool atLineStart = start == 0;
        // Looks at up to two bytes before start, so a preceding "\n" or "\r\n" counts as a line
        // start and no extra line break is prepended.
        if (!atLineStart) { string before = canvas.GetTextRange(Math.Max(0, start - 2), Math.Min(2, start)); atLineStart = before.EndsWith('\n') || before.EndsWith('\r'); }
        string insert = (atLineStart ? string.Empty : eol) + text;
        // The offset passed last lies after the inserted table.
        canvas.ReplaceOffsets(start, end, insert, start + document.BufferEncoding.GetByteCount(insert));
    }

    // ---------- 行操作辅助 ----------

    private static List<string> GetSelectedLines(TextCanvas canvas)
    {
        List<string> result = [];
        TextDocument? document = canvas.Document;
        if (document is null || document.IsReadOnly) return result;
        (long first, long lastLine) = canvas.SelectionLineSpan;
        lastLine = Math.Clamp(lastLine, 0, Math.Max(0, document.LineCount - 1));
        for (long line = first; line <= lastLine; line++)
        {
            result.Add(document.GetLineText(line));
        }
        return result;
    }

    /// <summary>按行改写选中区间，写回后为整块文本设选区，便于在同一段落上连续叠加动作。</summary>
    private static void RewriteLines(TextCanvas canvas, Func<string, int, string> transform)
    {
        TextDocument? document = canvas.Document;
        if (document is null || document.IsReadOnly) return;
        (long firstLine, long lastLine) = canvas.SelectionLineSpan;
        // Clamped the same way but never below firstLine, so the loop runs at least once and its
        // indexes match the lines GetSelectedLines read.
        lastLine = Math.Clamp(lastLine, firstLine, Math.Max(firstLine, document.LineCount - 1));
        if (!document.TryGetLineOffset(firstLine, out long start) || !document.TryGetLineOffset(lastLine, out long end)) return;
        string endLine = document.GetLineText(lastLine);
        // The replaced span ends at the last line's text, so that line's terminator survives and
        // Eol is inserted only between rewritten lines.
        long endWithoutEol = end + document.BufferEncoding.GetByteCount(endLine);

        StringBuilder builder = new();
        int index = 0;
        for (long line = firstLine; line <= lastLine; line++, index++)
        {
            if (line > firstLine) builder.Append(document.Eol);
            builder.Append(transform(document.GetLineText(line), index));
        }

        string replaced = builder.ToString();
        int replacedBytes = document.BufferEncoding.GetByteCount(replaced);
        canvas.ReplaceOffsets(start, endWithoutEol, replaced, start);
        // Selecting the whole rewritten block lets a following action work on the same lines.
        canvas.SelectByteRange(start, start + replacedBytes);
    }

    private static (string Indent, string Body) Split(string line)
    {
        int indentLen = 0;
        while (indentLen < line.Length && (line[indentLen] == ' ' || line[indentLen] == '\t')) indentLen++;
        // The indent is the run of leading spaces and tabs only.
        return (line[..indentLen], line[indentLen..]);
    }

    private static bool HasMarker(string line, string marker)
    {
        // A marker counts as present exactly when removing it changes the line.
        return RemoveMarker(line, marker) != line;
    }

    private static string RemoveMarker(string line, string marker)
    {
        // An empty marker would match every line, so it is ignored.
        if (marker.Length == 0) return line;
        (string indent, string body) = Split(line);
        return body.StartsWith(marker, StringComparison.Ordinal) ? indent + body[marker.Length..] : line;
    }

    private static string StripNumbering(string body)
    {
        int digits = 0;
        while (digits < body.Length && char.IsAsciiDigit(body[digits])) digits++;
        // Needs a digit, a separator and a following character; "1." alone is left unchanged.
        if (digits == 0 || digits + 1 >= body.Length) return body;
        char separator = body[digits];
        if ((separator != '.' && separator != ')') || body[digits + 1] != ' ') return body;
        // For example "12. item" gives "item" and "3) x" gives "x".
        return body[(digits + 2)..];
    }

    private static int HeadingLevel(string line)
    {
        (_, string body) = Split(line);
        int hashes = 0;
        while (hashes < body.Length && body[hashes] == '#') hashes++;
        // For example "### t" gives 3, while "#######" and "#t" give 0.
        return hashes >= 1 && hashes <= 6 && hashes < body.Length && body[hashes] == ' ' ? hashes : 0;
    }

    private static string StripHeading(string body)
    {
        int hashes = 0;
        while (hashes < body.Length && body[hashes] == '#') hashes++;
        // Uses the same test as HeadingLevel, so only a heading it recognizes is stripped; the
        // caller has already split off the indent.
        return hashes >= 1 && hashes <= 6 && hashes < body.Length && body[hashes] == ' ' ? body[(hashes + 1)..] : body;
    }
}
