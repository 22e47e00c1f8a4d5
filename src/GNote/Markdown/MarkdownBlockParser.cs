/*
 * Splits source lines into a flat list of MdBlock values in one forward pass. Each branch of Parse
 * recognizes one block kind at the current line, consumes every line that belongs to it, advances
 * index and restarts the loop. Checks run in a fixed order: fence, ATX heading, rule, quote,
 * table, list item, then paragraph. A line matching several forms therefore takes the earliest.
 * Nesting is not built: each list item becomes its own block carrying an indent level, and nested
 * quote markers are flattened.
 */
using System.Text;

namespace GNote.Markdown;

/// <summary>块级解析：把多行源码切成一组区块（标题/段落/引用/代码围栏/列表/分割线/表格），
/// 再交给 <see cref="MarkdownInlineParser"/> 处理行内样式。</summary>
internal static class MarkdownBlockParser
{
    public static List<MdBlock> Parse(IReadOnlyList<string> lines)
    {
        List<MdBlock> blocks = [];
        int index = 0;
        while (index < lines.Count)
        {
            // Only trailing whitespace is dropped here; raw keeps the leading indent that sets
            // list levels.
            string raw = lines[index].TrimEnd();
            string trimmed = raw.TrimStart();
            if (trimmed.Length == 0) { index++; continue; }                       // 空行

            if (TryFenceStart(trimmed, out char fenceChar, out int fenceLength, out string? language))
            {
                MdBlock block = new() { Kind = MdBlockKind.Code, Language = language };
                // An unclosed fence takes every remaining line.
                index++;
                while (index < lines.Count)
                {
                    string candidate = lines[index].TrimStart();
                    if (IsFenceEnd(candidate, fenceChar, fenceLength)) { index++; break; }
                    // Code lines are stored untrimmed so indentation inside the block survives.
                    block.Lines.Add(lines[index]);
                    index++;
                }
                blocks.Add(block);
                continue;
            }

            if (TryHeading(trimmed, out int level, out string text))
            {
                blocks.Add(new MdBlock { Kind = MdBlockKind.Heading, Level = level, Text = text });
                index++;
                continue;
            }

            // Checked before list items, so "- - -" or "* * *" becomes a rule rather than a bullet
            // whose text is "- -".
            if (IsThematicBreak(trimmed))
            {
                blocks.Add(new MdBlock { Kind = MdBlockKind.Rule });
                index++;
                continue;
            }

            if (trimmed.StartsWith('>'))
            {
                MdBlock block = new() { Kind = MdBlockKind.Quote };
                while (index < lines.Count)
                {
                    string candidate = lines[index].TrimStart();
                    if (!candidate.StartsWith('>')) break;
                    // Consecutive '>' lines form one quote, and all leading '>' marks are
                    // stripped, so ">> a" yields "a".
                    block.Lines.Add(StripQuoteMarker(candidate));
                    index++;
                }
                blocks.Add(block);
                continue;
            }

            // A table needs a '|' in the header line and a separator line directly after it.
            if (trimmed.Contains('|') && index + 1 < lines.Count && IsTableSeparator(lines[index + 1]))
            {
                MdBlock block = new() { Kind = MdBlockKind.Table };
                block.Rows.Add(SplitCells(trimmed));
                index += 2; // 跳过表头行与分隔行
                while (index < lines.Count)
                {
                    string candidate = lines[index].Trim();
                    // Body rows end at the first blank line or the first line without '|'.
                    if (candidate.Length == 0 || !candidate.Contains('|')) break;
                    block.Rows.Add(SplitCells(candidate));
                    index++;
                }
                blocks.Add(block);
                continue;
            }

            // raw is passed so that its leading indent sets the item's level.
            if (TryListItem(raw, out int listLevel, out bool ordered, out int number, out string listText))
            {
                blocks.Add(new MdBlock { Kind = MdBlockKind.List, Level = listLevel, Ordered = ordered, Number = number, Text = listText });
                index++;
                continue;
            }

            // 段落：吃到空行或下一个块级起始为止
            {
                List<string> paragraphSources = [trimmed];
                index++;
                while (index < lines.Count)
                {
                    string candidate = lines[index].Trim();
                    // IsBlockStart has no table check, so a table directly after paragraph text
                    // with no blank line between them is read as paragraph text.
                    if (candidate.Length == 0 || IsBlockStart(candidate)) break;
                    if (paragraphSources.Count == 1 && TrySetextUnderline(candidate, out _)) break;   // 留给下面的 Setext 标题判断
                    paragraphSources.Add(candidate);
                    index++;
                }

                // Only a one-line paragraph can become a Setext heading: "Title" over "===" gives
                // level 1 and over "---" gives level 2. After two or more lines, a "---" line is
                // left for the next pass and becomes a rule.
                if (paragraphSources.Count == 1 && index < lines.Count && TrySetextUnderline(lines[index].Trim(), out int setextLevel))
                {
                    blocks.Add(new MdBlock { Kind = MdBlockKind.Heading, Level = setextLevel, Text = paragraphSources[0] });
                    index++;
                    continue;
                }

                blocks.Add(new MdBlock { Kind = MdBlockKind.Paragraph, Text = JoinParagraph(paragraphSources) });
            }
        }

        return blocks;
    }

    /// <summary>段落软换行折叠：夹在宽字符（中文等）之间的换行不补空格，避免中文之间出现多余空格。</summary>
    private static string JoinParagraph(List<string> lines)
    {
        if (lines.Count == 1) return lines[0];
        StringBuilder builder = new(lines[0].Length + lines.Count);
        for (int i = 0; i < lines.Count; i++)
        {
            if (i > 0)
            {
                // The builder and every joined line have at least one character, because blank
                // lines end the paragraph before they are collected.
                char prev = builder[^1];
                char next = lines[i][0];
                // For example "hello" and "world" join as "hello world", while a line ending in
                // "，" or meeting a wide character joins its neighbour with no space.
                bool cjkOrSpace = IsWide(prev) || IsWide(next) || char.IsWhiteSpace(prev) || prev is '，' or '。' or '、' or '；' or '：';
                if (!cjkOrSpace) builder.Append(' ');
            }
            builder.Append(lines[i]);
        }
        return builder.ToString();
    }

    private static bool IsWide(char c) => MarkdownInlineParser.IsWideChar(c);

    private static bool IsBlockStart(string trimmed)
    {
        if (trimmed.StartsWith('>') || trimmed.StartsWith("```") || trimmed.StartsWith("~~~")) return true;
        if (TryHeading(trimmed, out _, out _) || IsThematicBreak(trimmed)) return true;
        // Only whether the line matches matters here, so an already trimmed line is enough.
        if (TryListItem(trimmed, out _, out _, out _, out _)) return true;
        return false;
    }

    private static bool TryFenceStart(string trimmed, out char fenceChar, out int fenceLength, out string? language)
    {
        fenceChar = '\0';
        fenceLength = 0;
        language = null;
        if (trimmed.Length < 3) return false;
        char c = trimmed[0];
        if (c != '`' && c != '~') return false;
        int count = 0;
        while (count < trimmed.Length && trimmed[count] == c) count++;
        if (count < 3) return false;
        fenceChar = c;
        fenceLength = count;
        string rest = trimmed[count..].Trim();
        if (rest.Length > 0)
        {
            int space = rest.IndexOf(' ');
            // The language is the first word of the info string: "```csharp title" gives "csharp",
            // and a bare fence gives null.
            language = space > 0 ? rest[..space] : rest;
        }
        return true;
    }

    private static bool IsFenceEnd(string trimmed, char fenceChar, int fenceLength)
    {
        if (trimmed.Length < fenceLength || trimmed[0] != fenceChar) return false;
        int count = 0;
        while (count < trimmed.Length && trimmed[count] == fenceChar) count++;
        // A closing fence must use the opening character, be at least as long and have nothing
        // after it, so "````" closes a "```" block but "```" does not close a "````" one.
        return count >= fenceLength && trimmed[count..].Trim().Length == 0;
    }

    private static bool TryHeading(string trimmed, out int level, out string text)
    {
        level = 0;
        text = string.Empty;
        if (trimmed.Length < 2 || trimmed[0] != '#') return false;
        int hashes = 0;
        while (hashes < trimmed.Length && trimmed[hashes] == '#') hashes++;
        if (hashes is < 1 or > 6 || hashes >= trimmed.Length || trimmed[hashes] != ' ') return false;
        level = hashes;
        // Closing hashes are dropped, so "## Title ##" gives "Title".
        text = trimmed[(hashes + 1)..].Trim().TrimEnd('#').TrimEnd();
        return true;
    }

    private static bool TrySetextUnderline(string trimmed, out int level)
    {
        level = 0;
        if (trimmed.Length < 2) return false;
        char ch = trimmed[0];
        if (ch != '=' && ch != '-') return false;
        foreach (char c in trimmed)
        {
            // Spaces between the marks are allowed, as in "= = =".
            if (c != ch && c != ' ') return false;
        }
        level = ch == '=' ? 1 : 2;
        return true;
    }

    private static bool IsThematicBreak(string trimmed)
    {
        if (trimmed.Length < 3) return false;
        char c = trimmed[0];
        if (c != '-' && c != '*' && c != '_') return false;
        int count = 0;
        foreach (char ch in trimmed)
        {
            if (ch == c) count++;
            else if (ch != ' ') return false;
        }
        // Needs at least three marker characters, with spaces allowed between them, as in "* * *".
        return count >= 3;
    }

    private static string StripQuoteMarker(string trimmed)
    {
        int index = 0;
        while (index < trimmed.Length && trimmed[index] == '>') index++;
        if (index < trimmed.Length && trimmed[index] == ' ') index++;
        return trimmed[index..];
    }

    private static bool TryListItem(string raw, out int level, out bool ordered, out int number, out string text)
    {
        level = 0;
        ordered = false;
        number = 1;
        text = string.Empty;

        int indent = 0;
        for (int i = 0; i < raw.Length; i++)
        {
            if (raw[i] == ' ') indent++;
            else if (raw[i] == '\t') indent += 4;
            else break;
        }

        string trimmed = raw.TrimStart();
        // Each level is two columns of indent, a tab counts as four, and the level is capped at 5;
        // four spaces give level 2.
        level = Math.Clamp(indent / 2, 0, 5);

        // 无序：- * +
        if (trimmed.Length >= 2 && (trimmed[0] == '*' || trimmed[0] == '+' || trimmed[0] == '-') && trimmed[1] == ' ')
        {
            text = trimmed[2..].Trim();
            return true;
        }

        // 有序：123. 或 123)
        int digits = 0;
        while (digits < trimmed.Length && char.IsAsciiDigit(trimmed[digits])) digits++;
        // At most nine digits are accepted, so the number fits in an int (999999999 <
        // int.MaxValue). The length test guarantees a separator and a space after the digits.
        if (digits > 0 && digits <= 9 && digits < trimmed.Length - 1 &&
            (trimmed[digits] == '.' || trimmed[digits] == ')') && trimmed[digits + 1] == ' ')
        {
            ordered = true;
            int.TryParse(trimmed[..digits], out number);
            text = trimmed[(digits + 2)..].Trim();
            return true;
        }

        return false;
    }

    private static bool IsTableSeparator(string line)
    {
        string trimmed = line.Trim();
        if (trimmed.Length < 3) return false;
        bool hasDash = false;
        foreach (char c in trimmed)
        {
            if (c == '-') hasDash = true;
            else if (c is not (' ' or ':' or '|' or '\t')) return false;
        }
        // Needs at least one dash and otherwise only colons, spaces, tabs and pipes, so
        // "|---|:--:|" and also a bare "---" qualify.
        return hasDash;
    }

    private static string[] SplitCells(string line)
    {
        string trimmed = line.Trim();
        if (trimmed.StartsWith('|')) trimmed = trimmed[1..];
        // One outer pipe is dropped on each side, unless the trailing one is escaped.
        if (trimmed.EndsWith('|') && !trimmed.EndsWith("\\|")) trimmed = trimmed[..^1];

        List<string> cells = [];
        StringBuilder current = new();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char c = trimmed[i];
            // An escaped pipe stays as a literal in the cell, so "| a | b\|c |" gives ["a",
            // "b|c"].
            if (c == '\\' && i + 1 < trimmed.Length && trimmed[i + 1] == '|')
            {
                current.Append('|');
                i++;
                continue;
            }

            if (c == '|')
            {
                cells.Add(current.ToString().Trim());
                current.Clear();
                continue;
            }

            current.Append(c);
        }

        cells.Add(current.ToString().Trim());
        return [.. cells];
    }
}
