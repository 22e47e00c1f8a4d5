/*
 * Lays out parsed Markdown blocks into a list of positioned visual lines that a drawing step
 * consumes. Render walks the blocks once and advances a shared vertical cursor, _y: each block
 * adds spacing scaled from the base pixel size, then emits lines through a per-kind helper. Text
 * blocks go through WrapText, which parses inline runs, splits them into tokens, measures each
 * token with cached GDI fonts and breaks lines greedily at the usable width. Configure rebuilds
 * the metrics and drops every cached font and width, so it must run before Render whenever family,
 * size or DPI change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GNote.Rendering;

namespace GNote.Markdown;

/// <summary>
/// A laid-out visual line: styled runs, or a table row, a rule or a code row, with its
/// vertical position, height, indent and font size.
/// </summary>
internal sealed class MdLine
{
    public List<MdRun> Runs { get; } = new List<MdRun>();

    /// <summary>
    /// Set only for table rows. It holds the raw cell strings, which are neither inline-parsed nor
    /// wrapped here.
    /// </summary>
    public string[] Cells { get; set; }

    /// <summary>
    /// Every row of one table gets the same array instance from RenderTable, so its columns share
    /// widths.
    /// </summary>
    public float[] CellWidths { get; set; }

    /// <summary>
    /// True only for the first row of a table.
    /// </summary>
    public bool Header { get; set; }

    /// <summary>
    /// Offset from the top of the laid-out content in pixels, taken from the renderer's cursor when
    /// the line is emitted.
    /// </summary>
    public float Top { get; set; }

    public float Height { get; set; }

    /// <summary>Font size in pixels for the line's runs. Defaults to the renderer's body pixel size.</summary>
    public float Pixels { get; set; } = 17f;

    public float Indent { get; set; }

    public bool Quote { get; set; }

    public bool Code { get; set; }

    public bool Rule { get; set; }

    /// <summary>
    /// Either "•" or an "N." marker. WrapText sets it only on the first line of a list item;
    /// continuation lines leave it null.
    /// </summary>
    public string Bullet { get; set; }
}

/// <summary>
/// Measures and lays out Markdown blocks into wrap-aware <see cref="MdLine"/> runs using
/// GDI pixel font geometry.
/// </summary>
internal sealed class MarkdownRenderer : IDisposable
{
    /// <summary>
    /// When the width cache holds more than this many entries, it is emptied wholesale before the
    /// next insert.
    /// </summary>
    private const int MaxMeasureCache = 16384;

    private readonly FontMetrics _metrics = new FontMetrics();
    /// <summary>
    /// Keyed by the composed FontStyle, the rounded pixel size and a mono flag. Strike, Link and
    /// Plain runs therefore share one regular font.
    /// </summary>
    private readonly Dictionary<(FontStyle Style, int Pixels, bool Mono), Font> _fonts = new Dictionary<(FontStyle, int, bool), Font>();
    /// <summary>
    /// Keyed by Font instance plus text, so these entries become stale once their fonts are
    /// disposed; ClearFonts empties both caches together.
    /// </summary>
    private readonly Dictionary<(Font Font, string Text), float> _textWidths = new Dictionary<(Font, string), float>();
    private readonly List<MdLine> _lines = new List<MdLine>();
    private string _family = "Microsoft YaHei UI";
    private float _basePixels = 17f;
    private int _dpi = 96;
    /// <summary>
    /// The running vertical cursor during Render. Each emitted line takes its Top from it and
    /// advances it by its height.
    /// </summary>
    private float _y;

    public IReadOnlyList<MdLine> Lines => _lines;

    public float TotalHeight { get; private set; }

    /// <summary>
    /// Rounded to whole pixels with a floor of 1; at 17 px this is round(26.35) = 26.
    /// </summary>
    public float BaseLineHeight => Math.Max(1, (int)Math.Round(_basePixels * 1.55f));

    /// <summary>Measured single-line height for body text, in device pixels.</summary>
    public float BodyLineHeight => _metrics.LineHeight;

    /// <summary>Returns the cached GDI font used for the given run kind and pixel size.</summary>
    public Font FontFor(MdStyle style, float pixels) => GetFont(style, pixels);

    /// <summary>Exact single-line measure used by the renderer's line builder.</summary>
    public float MeasureFor(string text, MdStyle style, float pixels) => MeasureCached(GetFont(style, pixels), text);

    /// <summary>
    /// A blank family is passed on as empty. The renderer then adopts the family, pixel size and
    /// DPI that the metrics report back, not the raw arguments. Cached fonts and widths are dropped
    /// because they were built for the previous settings.
    /// </summary>
    public void Configure(string family, float pixels, int dpi)
    {
        string normalizedFamily = string.IsNullOrWhiteSpace(family) ? string.Empty : family;
        _metrics.Rebuild(pixels, dpi, normalizedFamily);
        _family = _metrics.FamilyName;
        _basePixels = _metrics.FontPixels;
        _dpi = _metrics.Dpi;
        ClearFonts();
    }

    /// <summary>
    /// Rebuilds every line from scratch for the given width, which is floored at 160. The gaps
    /// between blocks are multiples of the base pixel size, and the first block gets none. A kind
    /// without a case emits nothing but still clears the first-block flag.
    /// </summary>
    public void Render(IReadOnlyList<MdBlock> blocks, float width)
    {
        _lines.Clear();
        _y = 0f;
        float contentWidth = Math.Max(160f, width);

        bool first = true;
        foreach (MdBlock block in blocks)
        {
            switch (block.Kind)
            {
                case MdBlockKind.Heading:
                    RenderHeading(block, contentWidth, first);
                    break;

                case MdBlockKind.Paragraph:
                    Space(first ? 0f : 0.35f);
                    WrapText(block.Text, 0f, contentWidth, _basePixels, MdStyle.Plain, quote: false, bullet: null);
                    break;

                case MdBlockKind.List:
                    Space(first ? 0f : 0.12f);
                    RenderListItem(block, contentWidth);
                    break;

                case MdBlockKind.Quote:
                    Space(first ? 0f : 0.45f);
                    RenderQuote(block, contentWidth);
                    break;

                case MdBlockKind.Code:
                    Space(first ? 0f : 0.55f);
                    RenderCode(block, contentWidth);
                    break;

                case MdBlockKind.Rule:
                    Space(first ? 0f : 0.7f);
                    // A standalone rule reserves 0.9 times the base height, e.g. 15.3 px at a 17
                    // px base.
                    _lines.Add(new MdLine { Rule = true, Height = _basePixels * 0.9f, Top = _y });
                    _y += _basePixels * 0.9f;
                    break;

                case MdBlockKind.Table:
                    Space(first ? 0f : 0.55f);
                    RenderTable(block, contentWidth);
                    break;
            }

            first = false;
        }

        // The total equals the cursor after the last block, including any trailing heading divider
        // or table gap.
        TotalHeight = _y;
    }

    /// <summary>
    /// A level-1 heading at a 17 px base gets 27.54 px text; levels outside 1–4 use the base size.
    /// Levels 1 and 2 get a larger gap above and a 1 px divider below, with 0.35 times base before
    /// it and 0.25 times base after it.
    /// </summary>
    private void RenderHeading(MdBlock block, float width, bool first)
    {
        float scale = block.Level switch
        {
            1 => 1.62f,
            2 => 1.38f,
            3 => 1.2f,
            4 => 1.08f,
            _ => 1f,
        };

        float pixels = _basePixels * scale;
        float above = block.Level <= 2 ? 1.15f : 0.85f;
        Space(first ? 0f : above);

        // Bold is the base style, so plain heading text is measured with the bold font and its
        // line height uses the 1.38 factor.
        WrapText(block.Text, 0f, width, pixels, MdStyle.Bold, quote: false, bullet: null);

        // A fine divider under major headings for separation.
        if (block.Level <= 2)
        {
            _y += _basePixels * 0.35f;
            _lines.Add(new MdLine { Rule = true, Height = 1f, Top = _y });
            _y += 1f;
            _y += _basePixels * 0.25f;
        }
    }

    private void RenderListItem(MdBlock block, float width)
    {
        // Level 0 indents 24 px and level 1 indents 46 px. Ordered items show their stored Number
        // followed by a dot.
        float indent = 24f + (block.Level * 22f);
        string bullet = block.Ordered ? $"{block.Number}." : "•";
        WrapText(block.Text, indent, width, _basePixels, MdStyle.Plain, quote: false, bullet: bullet);
    }

    private void RenderQuote(MdBlock block, float width)
    {
        if (block.Lines.Count == 0)
        {
            return;
        }

        // Each source line of the quote is wrapped on its own at a 20 px indent, so source line
        // breaks are kept; no spacing is added between them.
        for (int i = 0; i < block.Lines.Count; i++)
        {
            WrapText(block.Lines[i], 20f, width, _basePixels, MdStyle.Plain, quote: true, bullet: null);
        }
    }

    private void RenderCode(MdBlock block, float width)
    {
        // Code uses a slightly smaller font with a taller line.
        float pixels = Math.Max(8f, _basePixels * 0.92f);
        // At a 17 px base, pixels = 15.64 and the line height is about 25.02.
        float lineHeight = pixels * 1.6f;
        float indent = 14f;

        if (block.Lines.Count == 0)
        {
            // An empty block still emits one row, so the code block keeps a row of height.
            _lines.Add(new MdLine { Code = true, Height = lineHeight, Top = _y, Indent = indent });
            _y += lineHeight;
            return;
        }

        // Code is not wrapped: one visual line per code row.
        foreach (string raw in block.Lines)
        {
            // Each row is one Code run holding the raw text, leading spaces included.
            MdLine line = new MdLine { Code = true, Height = lineHeight, Top = _y, Indent = indent, Pixels = pixels };
            line.Runs.Add(new MdRun(raw, MdStyle.Code));
            _lines.Add(line);
            _y += lineHeight;
        }
    }

    /// <summary>
    /// The column count comes from the longest row, since rows may be ragged. Each column's width
    /// is its widest cell (the header row measured bold) plus 26 px of padding.
    /// </summary>
    private void RenderTable(MdBlock block, float width)
    {
        int columns = 0;
        foreach (string[] row in block.Rows)
        {
            columns = Math.Max(columns, row.Length);
        }

        if (columns == 0 || block.Rows.Count == 0)
        {
            return;
        }

        float[] widths = new float[columns];
        for (int r = 0; r < block.Rows.Count; r++)
        {
            string[] row = block.Rows[r];
            bool header = r == 0;
            for (int c = 0; c < row.Length; c++)
            {
                float w = MeasurePlain(row[c], header, _basePixels) + 26f; // 13px padding each side
                widths[c] = Math.Max(widths[c], w);
            }
        }

        float total = Math.Max(120f, width - 8f);
        float sum = 0f;
        foreach (float w in widths)
        {
            sum += w;
        }

        // An over-wide table is scaled proportionally, but each column keeps at least 64 px, so
        // the result can still exceed total. Example: total 300 with widths 400 and 200 gives
        // ratio 0.5, so the widths become 200 and 100.
        if (sum > total && sum > 0f)
        {
            float ratio = total / sum;
            for (int c = 0; c < widths.Length; c++)
            {
                widths[c] = Math.Max(64f, widths[c] * ratio);
            }
        }

        // Row height is fixed at 1.9 times base, so cells are laid out on a single line; a gap of
        // 0.3 times base follows the table.
        float rowHeight = _basePixels * 1.9f;
        for (int r = 0; r < block.Rows.Count; r++)
        {
            var line = new MdLine
            {
                Cells = block.Rows[r],
                CellWidths = widths,
                Header = r == 0,
                Height = rowHeight,
                Top = _y,
                Pixels = _basePixels,
            };
            _lines.Add(line);
            _y += rowHeight;
        }

        _y += _basePixels * 0.3f;
    }

    /// <summary>Greedy wrapping with CJK-aware line breaks; a single oversize token falls through alone.</summary>
    private void WrapText(string text, float indent, float maxWidth, float pixels, MdStyle baseStyle, bool quote, string bullet)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        List<MdRun> parsed = MarkdownInlineParser.Parse(text);
        if (parsed.Count == 0)
        {
            return;
        }

        // Plain runs take the block's base style (e.g. bold headings) so they are measured
        // with the right font.
        if (baseStyle != MdStyle.Plain)
        {
            foreach (MdRun run in parsed)
            {
                if (run.Style == MdStyle.Plain)
                {
                    // This changes the parsed runs in place. They were just created by Parse, so
                    // no other caller holds them.
                    run.Style = baseStyle;
                }
            }
        }

        // The usable width has a 60 px floor, so deep indents still leave room for text.
        float usable = Math.Max(60f, maxWidth - indent);
        // Plain text uses 1.62 times pixels and styled blocks 1.38 times, then rounds: a 17 px
        // body gives round(27.54) = 28, and a 27.54 px level-1 heading gives round(38.0) = 38.
        float lineHeight = Math.Max(1, (int)Math.Round(pixels * (baseStyle == MdStyle.Plain ? 1.62f : 1.38f)));
        var current = new MdLine { Indent = indent, Quote = quote, Height = lineHeight, Bullet = bullet, Pixels = pixels };
        var pending = new List<(string Text, MdRun Run)>();
        float usedWidth = 0f;

        IReadOnlyList<(string Text, int RunIndex)> tokens = Tokenize(parsed);
        foreach ((string token, int runIndex) in tokens)
        {
            MdRun run = parsed[runIndex];
            // A space at the start of a line is dropped.
            if (token == " " && pending.Count == 0)
            {
                continue;
            }

            float width = MeasureToken(token, run, pixels);
            // A line breaks only when tokens are already pending, so a token wider than the line
            // is placed alone instead of looping. A single-character closing punctuation token may
            // overflow rather than start the next line.
            if (usedWidth + width > usable && pending.Count > 0 && !IsPunctuation(token))
            {
                FlushLine(current, pending);
                Push(current);

                // Continuation lines keep the indent and quote flag but get no bullet.
                current = new MdLine { Indent = indent, Quote = quote, Height = lineHeight, Pixels = pixels };
                usedWidth = 0f;
                if (token == " ")
                {
                    // The space that triggered the break is discarded.
                    continue;
                }
            }

            pending.Add((token, run));
            usedWidth += width;
        }

        if (pending.Count > 0)
        {
            // Emits the final partial line.
            FlushLine(current, pending);
            Push(current);
        }
    }

    /// <summary>Converts a line's pending tokens into one or more styled runs.</summary>
    private static void FlushLine(MdLine line, List<(string Text, MdRun Run)> pending)
    {
        // Merge adjacent identical styles so they are drawn as one string (fewer font switches).
        int i = 0;
        // Tokens are merged while both style and url match ordinally: "Hello", " ", "world" from
        // one Plain run become the single run "Hello world". A change of style or url starts a new
        // run, and pending is cleared so that WrapText can reuse it.
        while (i < pending.Count)
        {
            MdRun current = pending[i].Run;
            var sb = new System.Text.StringBuilder(pending[i].Text.Length * 2);
            while (i < pending.Count && pending[i].Run.Style == current.Style && string.Equals(pending[i].Run.Url, current.Url, StringComparison.Ordinal))
            {
                sb.Append(pending[i].Text);
                i++;
            }

            line.Runs.Add(new MdRun(sb.ToString(), current.Style, current.Url));
        }

        pending.Clear();
    }

    private void Push(MdLine line)
    {
        // Top is assigned at push time from the cursor, so it includes any spacing added before
        // the block.
        line.Top = _y;
        _lines.Add(line);
        _y += line.Height;
    }

    private static bool IsPunctuation(string token)
    {
        // Only single-character tokens count. ASCII punctuation is its own token only when it
        // stands alone or directly follows a wide character; otherwise it stays attached to its
        // word.
        if (token.Length != 1)
        {
            return false;
        }

        const string punctuation = "，。、；：！？）》」』】〕…—,.;:!?)]}\"'";
        return punctuation.IndexOf(token[0]) >= 0;
    }

    private void Space(float factor)
    {
        // No gap is added while the cursor is still at 0, so leading blocks that emitted nothing
        // do not push content down.
        if (factor <= 0f || _y <= 0f)
        {
            return;
        }

        _y += _basePixels * factor;
    }

    /// <summary>Breaks every run into tokens: CJK one glyph per token, spaces carried as the " " token.</summary>
    private static IReadOnlyList<(string Text, int RunIndex)> Tokenize(List<MdRun> runs)
    {
        // Example: "ab 中c" gives "ab", " ", "中", "c". Tabs also become " " tokens. Each token
        // keeps the index of its source run, so WrapText styles it from that run.
        var tokens = new List<(string, int)>(runs.Count * 4);
        for (int r = 0; r < runs.Count; r++)
        {
            string text = runs[r].Text;
            if (text.Length == 0)
            {
                continue;
            }

            int pending = 0;
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == ' ' || c == '\t')
                {
                    if (i > pending)
                    {
                        tokens.Add((text.Substring(pending, i - pending), r));
                    }

                    tokens.Add((" ", r));
                    i++;
                    pending = i;
                    continue;
                }

                if (MarkdownInlineParser.IsWideChar(c))
                {
                    if (i > pending)
                    {
                        tokens.Add((text.Substring(pending, i - pending), r));
                    }

                    tokens.Add((text.Substring(i, 1), r));
                    i++;
                    pending = i;
                    continue;
                }

                i++;
            }

            if (pending < text.Length)
            {
                // Flushes the final segment that contains no space or wide character.
                tokens.Add((text.Substring(pending), r));
            }
        }

        return tokens;
    }

    private float MeasureToken(string token, MdRun run, float pixels)
    {
        // Wide glyphs and spaces are estimated without calling GDI: the metrics' character width
        // is scaled by pixels divided by base pixels, then multiplied by WideFactor or by 0.5.
        // Space width ignores the run's style.
        if (token.Length == 1 && MarkdownInlineParser.IsWideChar(token[0]))
        {
            return _metrics.CharWidth * (pixels / Math.Max(1f, _basePixels)) * _metrics.WideFactor;
        }

        if (token == " ")
        {
            return _metrics.CharWidth * (pixels / Math.Max(1f, _basePixels)) * 0.5f;
        }

        // Other tokens are measured with the run's actual font.
        Font font = GetFont(run.Style, pixels);
        return MeasureCached(font, token);
    }

    private float MeasurePlain(string text, bool bold, float pixels)
    {
        // An empty cell measures 0, leaving only the padding added by RenderTable.
        if (string.IsNullOrEmpty(text))
        {
            return 0f;
        }

        Font font = GetFont(bold ? MdStyle.Bold : MdStyle.Plain, pixels);
        return MeasureCached(font, text);
    }

    private float MeasureCached(Font font, string text)
    {
        var key = (font, text);
        if (_textWidths.TryGetValue(key, out float width))
        {
            return width;
        }

        // NoPrefix keeps '&' from being read as a mnemonic marker, and NoPadding drops GDI's side
        // padding. The integer width is stored as a float.
        width = TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;

        // Cap the cache so documents with many unique tokens cannot keep growing it forever.
        if (_textWidths.Count > MaxMeasureCache)
        {
            _textWidths.Clear();
        }

        _textWidths[key] = width;
        return width;
    }

    private Font GetFont(MdStyle style, float pixels)
    {
        FontStyle fontStyle = FontStyle.Regular;
        bool bold = style is MdStyle.Bold or MdStyle.BoldItalic;
        if (bold)
        {
            fontStyle |= FontStyle.Bold;
        }

        if (style is MdStyle.Italic or MdStyle.BoldItalic)
        {
            fontStyle |= FontStyle.Italic;
        }

        bool mono = style == MdStyle.Code;
        // The pixel size is rounded with a floor of 6, so 15.64 and 16.2 both map to the 16 px
        // font.
        int size = Math.Max(6, (int)Math.Round(pixels));
        var key = (fontStyle, size, mono);
        if (_fonts.TryGetValue(key, out Font font))
        {
            return font;
        }

        // Created in pixel units, so size is the device-pixel height passed in.
        font = new Font(mono ? MonoFamily() : _family, size, fontStyle, GraphicsUnit.Pixel);
        _fonts[key] = font;
        return font;
    }

    private string _monoFamily;

    /// <summary>System mono font: Consolas when installed, otherwise Courier New.</summary>
    private string MonoFamily()
    {
        if (_monoFamily != null)
        {
            return _monoFamily;
        }

        // If Consolas is not installed, the created font reports a different family name, which
        // selects Courier New. The result is cached until ClearFonts runs.
        using (var probe = new Font("Consolas", 12f, FontStyle.Regular, GraphicsUnit.Pixel))
        {
            _monoFamily = string.Equals(probe.Name, "Consolas", StringComparison.OrdinalIgnoreCase)
                ? "Consolas"
                : "Courier New";
        }

        return _monoFamily;
    }

    private void ClearFonts()
    {
        // Disposes every cached font. The width cache is cleared as well because its keys hold
        // those Font instances, and the mono family is probed again on next use.
        foreach (Font font in _fonts.Values)
        {
            font.Dispose();
        }

        _fonts.Clear();
        _textWidths.Clear();
        _monoFamily = null;
    }

    public void Dispose()
    {
        // Releases the cached fonts and the metrics object; the renderer should not be used
        // afterwards.
        ClearFonts();
        _metrics.Dispose();
    }
}
