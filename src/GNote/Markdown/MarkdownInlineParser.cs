/*
 * Turns one line of inline Markdown into a flat list of styled runs in a single left-to-right
 * scan. At each position the first construct that matches wins. Its content is copied verbatim
 * into one run, and the scan jumps past its closing marker. Characters that start nothing are
 * gathered into a literal buffer, which is flushed as a Plain run before each styled run and at
 * the end. TryReadLink reads link and image syntax, using FindMatch for bracket nesting; IsSafeUrl
 * decides whether a <...> autolink is accepted; and IsWideChar is shared with the renderer's
 * wrapping.
 */
using System.Collections.Generic;
using System.Text;

namespace GNote.Markdown;

/// <summary>
/// Inline Markdown parser. Converts `**bold**` / `*italic*` / `__bold__` / `_italic_`
/// / `` `code` `` / `~~strike~~` / `[label](url)` / `&lt;url&gt;` into <see cref="MdRun"/> lists, so the
/// renderer can measure/draw per run.
/// </summary>
/// <remarks>
/// Parsing order (simplified CommonMark inline rules): code span first (`...` must not be
/// touched by other marks), then longer marker runs (*** before **), then strikethrough, images,
/// links/autolinks, finally single-marker emphasis. Unmatched markers stay literal; nothing throws.
/// </remarks>
internal static class MarkdownInlineParser
{
    /// <summary>
    /// Styled contents are never parsed again, so **`x`** yields one Bold run whose text still
    /// holds the backticks. Null or empty input returns an empty list, and malformed markup
    /// degrades to literal text rather than failing.
    /// </summary>
    public static List<MdRun> Parse(string text)
    {
        List<MdRun> runs = new List<MdRun>();
        if (string.IsNullOrEmpty(text))
        {
            return runs;
        }

        StringBuilder literal = new StringBuilder();

        // A local function over literal and runs. It is called before every styled run so that
        // preceding text keeps its position: "a**b**" gives Plain "a" then Bold "b".
        void Flush()
        {
            if (literal.Length > 0)
            {
                runs.Add(new MdRun(literal.ToString(), MdStyle.Plain));
                literal.Clear();
            }
        }

        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];

            // Backslash escape: next char is literal (`\*` → '*').
            if (c == '\\' && i + 1 < text.Length)
            {
                // A backslash as the last character fails the length test and reaches the fallback
                // at the loop end, so it is kept as a literal backslash.
                literal.Append(text[i + 1]);
                i += 2;
                continue;
            }

            // Inline code span: `code` (no nesting / escape inside).
            if (c == '`')
            {
                // close > i + 1 rejects an empty pair, so "``" is not a span: the first backtick
                // stays literal and the second is tried on the next pass. An unclosed backtick is
                // also kept literal.
                int close = text.IndexOf('`', i + 1);
                if (close > i + 1)
                {
                    Flush();
                    runs.Add(new MdRun(text.Substring(i + 1, close - i - 1), MdStyle.Code));
                    i = close + 1;
                    continue;
                }
            }

            // Longer emphasis marker first: ***x***
            if ((c == '*' || c == '_') && i + 2 < text.Length && text[i + 1] == c && text[i + 2] == c)
            {
                // The content must be non-empty (close > i + 3). Without a closing triple, control
                // falls to the bold check, which may still match a shorter pair.
                string closing = new string(c, 3);
                int close = text.IndexOf(closing, i + 3, System.StringComparison.Ordinal);
                if (close > i + 3)
                {
                    Flush();
                    runs.Add(new MdRun(text.Substring(i + 3, close - i - 3), MdStyle.BoldItalic));
                    i = close + 3;
                    continue;
                }
            }

            // Bold: **x** / __x__
            if ((c == '*' || c == '_') && i + 1 < text.Length && text[i + 1] == c)
            {
                string closing = new string(c, 2);
                // Trace for "**a**b": close = 3, the run text is Substring(2, 1) = "a", i becomes
                // 5, and "b" is then gathered as literal text.
                int close = text.IndexOf(closing, i + 2, System.StringComparison.Ordinal);
                if (close > i + 2)
                {
                    Flush();
                    runs.Add(new MdRun(text.Substring(i + 2, close - i - 2), MdStyle.Bold));
                    i = close + 2;
                    continue;
                }
            }

            // Strikethrough: ~~x~~
            if (c == '~' && i + 1 < text.Length && text[i + 1] == '~')
            {
                // Same shape as bold: the tilde pair must enclose at least one character, or both
                // tildes stay literal.
                int close = text.IndexOf("~~", i + 2, System.StringComparison.Ordinal);
                if (close > i + 2)
                {
                    Flush();
                    runs.Add(new MdRun(text.Substring(i + 2, close - i - 2), MdStyle.Strike));
                    i = close + 2;
                    continue;
                }
            }

            // Image: ![alt](url) → show bracketed alt text.
            if (c == '!' && i + 1 < text.Length && text[i + 1] == '[' && TryReadLink(text, i + 1, out string imageLabel, out string _, out int imageNext))
            {
                // TryReadLink starts at the '[' after '!'. The url is discarded, and the image
                // becomes plain text: a localized placeholder, with the alt label inserted when it
                // is non-empty.
                Flush();
                string shownAlt = imageLabel.Length == 0 ? GNote.App.Loc.TS("[图片]") : GNote.App.Loc.Format("[图片：{0}]", imageLabel);
                runs.Add(new MdRun(shownAlt, MdStyle.Plain));
                i = imageNext;
                continue;
            }

            // Link: [label](url)
            if (c == '[' && TryReadLink(text, i, out string label, out string url, out int next))
            {
                // The label is stored as-is with no emphasis parsing, and the url travels on the
                // run.
                Flush();
                runs.Add(new MdRun(label, MdStyle.Link, url));
                i = next;
                continue;
            }

            // Autolink <url>.
            if (c == '<')
            {
                // Text between '<' and the first following '>' becomes a link only if IsSafeUrl
                // accepts it. Otherwise '<' is kept as a literal character and scanning resumes
                // one character later, so "<b>" stays as text.
                int closeAt = text.IndexOf('>', i + 1);
                if (closeAt > i + 1)
                {
                    string candidate = text.Substring(i + 1, closeAt - i - 1);
                    if (IsSafeUrl(candidate))
                    {
                        Flush();
                        runs.Add(new MdRun(candidate, MdStyle.Link, candidate));
                        i = closeAt + 1;
                        continue;
                    }
                }
            }

            // Single * / _ emphasis: *x* / _x_ (only when text follows, no whitespace adjacency).
            if (c == '*' || c == '_')
            {
                // The closing marker is the next occurrence of the same character, and both inner
                // edges must be non-whitespace, so "a * b * c" stays literal. Failed double
                // markers also land here: "**a*" gives literal "*" and then Italic "a".
                int closeAt = text.IndexOf(c, i + 1);
                if (closeAt > i + 1 &&
                    !char.IsWhiteSpace(text[i + 1]) &&
                    !char.IsWhiteSpace(text[closeAt - 1]))
                {
                    Flush();
                    runs.Add(new MdRun(text.Substring(i + 1, closeAt - i - 1), MdStyle.Italic));
                    i = closeAt + 1;
                    continue;
                }
            }

            literal.Append(c);
            i++;
        }

        // Emits any literal text left after the last styled run.
        Flush();
        return runs;
    }

    /// <summary>
    /// Reads [label](url) starting at the '[' index. ']' must be directly followed by '(', both
    /// pairs must balance, and empty parentheses fail. The url is trimmed, one pair of enclosing
    /// angle brackets is removed, and everything from the first space is cut, so (u "t") yields u.
    /// On failure the outputs stay empty and next equals openBracket.
    /// </summary>
    private static bool TryReadLink(string text, int openBracket, out string label, out string url, out int next)
    {
        label = string.Empty;
        url = string.Empty;
        next = openBracket;

        // Brackets nest, so "[a [b]](u)" gets the label "a [b]".
        int closeBracket = FindMatch(text, openBracket, '[', ']');
        if (closeBracket < 0 || closeBracket + 1 >= text.Length || text[closeBracket + 1] != '(')
        {
            return false;
        }

        int openParen = closeBracket + 2;
        // closeParen <= openParen catches "()", where closeParen equals closeBracket + 2.
        int closeParen = FindMatch(text, closeBracket + 1, '(', ')');
        if (closeParen < 0 || closeParen <= openParen)
        {
            return false;
        }

        label = text.Substring(openBracket + 1, closeBracket - openBracket - 1);
        url = text.Substring(openParen, closeParen - openParen).Trim();
        if (url.Length >= 2 && url[0] == '<' && url[url.Length - 1] == '>')
        {
            url = url.Substring(1, url.Length - 2);
        }

        // Drop `"title"` optional part after url.
        int space = url.IndexOf(' ');
        // space > 0 is enough because the url was trimmed and cannot start with a space.
        if (space > 0)
        {
            url = url.Substring(0, space);
        }

        next = closeParen + 1;
        return true;
    }

    /// <summary>
    /// Returns the index of the close character that balances the open character at openAt, or -1
    /// if none does. openAt must hold the open character so that depth starts at one. A backslash
    /// skips the next character: "[a\]]" matches at the final ']'.
    /// </summary>
    private static int FindMatch(string text, int openAt, char open, char close)
    {
        int depth = 0;
        for (int i = openAt; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\\')
            {
                i++;
                continue;
            }

            if (c == open)
            {
                depth++;
            }
            else if (c == close)
            {
                depth--;
                if (depth == 0)
                {
                    return i;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// A case-insensitive prefix test; null, empty or whitespace input returns false. Parse uses it
    /// to decide whether a &lt;...&gt; span becomes a link.
    /// </summary>
    public static bool IsSafeUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // Only http/https/mailto/file schemes count as safe.
        return url.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) ||
               url.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase) ||
               url.StartsWith("mailto:", System.StringComparison.OrdinalIgnoreCase) ||
               url.StartsWith("file:", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>CJK / full-width glyph check, used by wrapping and token measuring.</summary>
    public static bool IsWideChar(char c)
    {
        // Tokenize gives each character in these ranges its own token, and MeasureToken sizes it
        // from font metrics instead of measuring it with GDI.
        return
            (c >= 0x1100 && c <= 0x115F) ||
            (c >= 0x2E80 && c <= 0xA4CF) ||
            (c >= 0xAC00 && c <= 0xD7A3) ||
            (c >= 0xF900 && c <= 0xFAFF) ||
            (c >= 0xFE30 && c <= 0xFE6F) ||
            (c >= 0xFF00 && c <= 0xFF60) ||
            (c >= 0xFFE0 && c <= 0xFFE6);
    }
}
