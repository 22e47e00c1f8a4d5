/*
 * Searches a TextDocument one decoded line at a time, with plain or regex matching, and replaces
 * every match. FindNext compiles the pattern, or lower-cases it for case-insensitive plain search,
 * clamps the start line, then walks forward with one reader or backward one line at a time, and
 * returns the first hit as a line plus a character index. Matches never span lines, and empty
 * regex matches are skipped. ReplaceAll turns character positions into byte offsets and edits
 * through DeleteRange and InsertBytes, so it follows the document's indexing rules.
 */
using System.Text.RegularExpressions;

namespace GNote.Document;

/// <summary>
/// WholeWord applies only to plain-text search; regex matches never check it.
/// </summary>
public sealed class SearchOptions
{
    public bool MatchCase { get; init; }
    public bool WholeWord { get; init; }
    public bool UseRegex { get; init; }
    public static SearchOptions Default { get; } = new();
}

public readonly struct SearchHit
{
    /// <summary>
    /// CharIndex and Length count UTF-16 characters within the decoded line, not bytes.
    /// </summary>
    public SearchHit(long line, int charIndex, int length)
    {
        Line = line;
        CharIndex = charIndex;
        Length = length;
    }
    public long Line { get; }
    public int CharIndex { get; }
    public int Length { get; }
}

public static class TextSearch
{
    public static SearchHit? FindNext(TextDocument document, string pattern, long startLine, int startChar, SearchOptions options, bool backward, CancellationToken token)
    {
        if (string.IsNullOrEmpty(pattern))
            return null;

        Regex? regex = null;
        var needle = pattern;
        if (options.UseRegex)
        {
            try
            {
                // An invalid pattern returns no hit instead of throwing; each match is limited to
                // 2 seconds, and the timeout exception is not caught here, so it reaches the
                // caller.
                regex = new Regex(pattern, (options.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
        else if (!options.MatchCase)
        {
            // Only the needle is lowered here; TryMatch lowers each line the same invariant way
            // before comparing.
            needle = pattern.ToLowerInvariant();
        }

        // Example: with 10 lines, a startLine of 25 becomes 9 and -3 becomes 0; an empty document
        // clamps to 0.
        startLine = Math.Clamp(startLine, 0, Math.Max(0, document.LineCount - 1));
        if (backward)
            return FindBackward(document, needle, regex, options, startLine, startChar, token);
        return FindForward(document, needle, regex, options, startLine, startChar, token);
    }

    private static SearchHit? FindForward(TextDocument document, string needle, Regex? regex, SearchOptions options, long startLine, int startChar, CancellationToken token)
    {
        if (!document.TryGetLineOffset(startLine, out var startOffset))
            return null;
        // One reader walks from the start line to the end, and the line number is tracked
        // alongside it.
        var reader = document.CreateLineReader(startLine, startOffset, long.MaxValue);
        long line = startLine;
        bool first = true;
        while (reader.MoveNext())
        {
            token.ThrowIfCancellationRequested();
            var text = document.DecodeLine(reader.Bytes);
            // Only the first line starts at startChar; later lines are searched from character 0,
            // and the search does not wrap to the top.
            int from = first ? Math.Clamp(startChar, 0, text.Length) : 0;
            first = false;
            if (TryMatch(text, from, needle, regex, options, out var index, out var length))
                return new SearchHit(line, index, length);
            line++;
        }
        return null;
    }

    private static SearchHit? FindBackward(TextDocument document, string needle, Regex? regex, SearchOptions options, long startLine, int startChar, CancellationToken token)
    {
        for (var line = startLine; line >= 0; line--)
        {
            token.ThrowIfCancellationRequested();
            if (!document.TryGetLineOffset(line, out var offset))
                continue;
            // Each line gets a fresh reader limited to that single line.
            var reader = document.CreateLineReader(line, offset, line + 1);
            if (!reader.MoveNext())
                continue;
            var text = document.DecodeLine(reader.Bytes);
            // On the start line a match must end at or before startChar.
            int limit = line == startLine ? Math.Min(startChar, text.Length) : text.Length;
            if (TryMatchBackward(text, limit, needle, regex, options, out var index, out var length))
                return new SearchHit(line, index, length);
        }
        return null;
    }

    private static bool TryMatch(string text, int from, string needle, Regex? regex, SearchOptions options, out int index, out int length)
    {
        index = -1;
        length = 0;
        if (regex is not null)
        {
            // Empty matches are skipped with NextMatch, so a pattern like "x*" finds the next
            // non-empty run.
            var match = regex.Match(text, Math.Min(from, text.Length));
            while (match.Success && match.Length == 0)
                match = match.NextMatch();
            if (!match.Success)
                return false;
            index = match.Index;
            length = match.Length;
            return true;
        }

        var haystack = options.MatchCase ? text : text.ToLowerInvariant();
        if (from >= haystack.Length)
            return false;
        // After a candidate fails the whole-word test, start moves on by only one, so overlapping
        // candidates are still tried. Example: needle "ab" in "xab_ab" with WholeWord rejects
        // index 1 (x before) and index 4 (underscore before), and returns false.
        var start = from;
        while (start <= haystack.Length - needle.Length)
        {
            var i = haystack.IndexOf(needle, start, StringComparison.Ordinal);
            if (i < 0)
                return false;
            if (IsWholeWordMatch(text, i, needle.Length, options))
            {
                index = i;
                length = needle.Length;
                return true;
            }
            start = i + 1;
        }
        return false;
    }

    private static bool TryMatchBackward(string text, int limit, string needle, Regex? regex, SearchOptions options, out int index, out int length)
    {
        index = -1;
        length = 0;
        limit = Math.Clamp(limit, 0, text.Length);
        if (regex is not null)
        {
            Match? last = null;
            // Matches are scanned left to right, keeping the last non-empty one that ends at or
            // before limit; the scan stops at the first match that ends past limit.
            foreach (Match m in regex.Matches(text))
            {
                if (m.Index + m.Length > limit)
                    break;
                if (m.Length > 0)
                    last = m;
            }
            if (last is null)
                return false;
            index = last.Index;
            length = last.Length;
            return true;
        }

        var haystack = options.MatchCase ? text : text.ToLowerInvariant();
        var end = Math.Min(limit, haystack.Length);
        while (end >= 0)
        {
            // Candidates may start at end; a candidate that runs past limit is skipped by moving
            // end to i - 1. Example: "abab", needle "ab", limit 3: the hit at 2 ends at 4, which
            // is past 3, so end becomes 1 and the hit at 0 is returned.
            var i = haystack.LastIndexOf(needle, Math.Max(0, end), end + 1, StringComparison.Ordinal);
            if (i < 0 || i + needle.Length > limit)
            {
                end = i < 0 ? -1 : i - 1;
                if (i < 0) return false;
                continue;
            }
            if (IsWholeWordMatch(text, i, needle.Length, options))
            {
                index = i;
                length = needle.Length;
                return true;
            }
            end = i - 1;
        }
        return false;
    }

    private static bool IsWholeWordMatch(string text, int index, int length, SearchOptions options)
    {
        if (!options.WholeWord)
            return true;
        // A word character is a letter, digit or underscore; a match needs a non-word character or
        // the line edge on both sides.
        var before = index == 0 || !IsWordChar(text[index - 1]);
        var after = index + length >= text.Length || !IsWordChar(text[index + length]);
        return before && after;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// Returns the number of replacements; progress receives the running total after each line,
    /// working from the last line upward.
    /// </summary>
    public static int ReplaceAll(TextDocument document, string pattern, string replacement, SearchOptions options, CancellationToken token,
        Action<int>? progress = null)
    {
        if (string.IsNullOrEmpty(pattern))
            return 0;

        Regex? regex = null;
        if (options.UseRegex)
        {
            try
            {
                regex = new Regex(pattern, (options.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
            }
            catch (ArgumentException)
            {
                return 0;
            }
        }

        // 自末行向前、行内自右向左替换，已处理部分的改动不会移动尚未处理位置的偏移。
        var count = 0;
        // LineCount is read once; line breaks inserted by a replacement only move lines that lie
        // after the current one, and those lines have already been processed.
        for (long line = document.LineCount - 1; line >= 0; line--)
        {
            token.ThrowIfCancellationRequested();
            if (!document.TryGetLineOffset(line, out var offset))
                continue;
            var reader = document.CreateLineReader(line, offset, line + 1);
            if (!reader.MoveNext())
                continue;
            var text = document.DecodeLine(reader.Bytes);
            var matches = CollectMatches(text, pattern, regex, options);
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                var (index, len) = matches[i];
                // 字节偏移：从行起点累加编码后的字节长度
                var byteOffset = offset + document.BufferEncoding.GetByteCount(text.AsSpan(0, index));
                // Example: in UTF-8, the line "é-x" with a match "x" at index 2 gives byteOffset =
                // offset + 3 and removeLen = 1.
                var removeLen = document.BufferEncoding.GetByteCount(text.AsSpan(index, len));
                var insertBytes = document.BufferEncoding.GetBytes(replacement);
                // Each match is a delete followed by an insert at the same offset, so a finished
                // index is patched once per edit, while an unfinished build restarts on each edit.
                if (removeLen > 0)
                    document.DeleteRange(byteOffset, removeLen);
                if (insertBytes.Length > 0)
                    document.InsertBytes(byteOffset, insertBytes);
                count++;
            }
            if (progress is not null)
                progress(count);
        }
        return count;
    }

    /// <summary>
    /// Collects non-overlapping matches from left to right; the plain search moves past each
    /// candidate even when the whole-word test rejects it. Example: "aaaa" with needle "aa" yields
    /// hits at 0 and 2.
    /// </summary>
    private static List<(int Index, int Length)> CollectMatches(string text, string pattern, Regex? regex, SearchOptions options)
    {
        var results = new List<(int, int)>();
        if (regex is not null)
        {
            foreach (Match m in regex.Matches(text))
            {
                if (m.Length > 0)
                    results.Add((m.Index, m.Length));
            }
            return results;
        }

        var haystack = options.MatchCase ? text : text.ToLowerInvariant();
        var needle = options.MatchCase ? pattern : pattern.ToLowerInvariant();
        int start = 0;
        while (true)
        {
            int i = haystack.IndexOf(needle, start, StringComparison.Ordinal);
            if (i < 0)
                break;
            if (IsWholeWordMatch(text, i, needle.Length, options))
                results.Add((i, needle.Length));
            start = i + Math.Max(1, needle.Length);
        }
        return results;
    }
}
