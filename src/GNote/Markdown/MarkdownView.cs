/*
 * Shows a text document as rendered Markdown. Reload reads every line through the document's line
 * reader, expands tabs to four spaces and hands the list to MarkdownBlockParser; Relayout then has
 * the MarkdownRenderer lay out the blocks at the current content width. The renderer's Lines list
 * is the one structure read by painting, by link hit testing and by the diagnostic accessors.
 * Vertical scrolling is a pixel offset, _scroll, held within 0..MaxScroll. ScrollTo and
 * UpdateScrollBar keep that offset and the scroll bar in step. Font or DPI changes run Configure
 * before layout, because the renderer's measurements depend on both.
 */
using System.ComponentModel;
using System.Diagnostics;
using GNote.App;
using GNote.Document;
using GNote.Rendering;

namespace GNote.Markdown;

/// <summary>
/// Markdown 阅读视图：读取文档全部行 → MarkdownBlockParser 分块 → MarkdownRenderer 排版，
/// 绘制时只画视口内的 MdLine；竖向按像素滚动，点击安全链接用外部程序打开。
/// </summary>
internal sealed class MarkdownView : Control
{
    /// <summary>
    /// Margins around the laid-out content, in client pixels. Layout Top values start at zero, so Y
    /// adds PadY and subtracts the scroll offset to reach client coordinates.
    /// </summary>
    private const int PadX = 32;
    private const int PadY = 20;
    /// <summary>
    /// NoPrefix draws '&amp;' literally instead of as a mnemonic underline. NoPadding drops
    /// TextRenderer's default side margin, so each run starts exactly at the x that RunBoxes
    /// computed.
    /// </summary>
    private const TextFormatFlags DrawFlags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

    private readonly MarkdownRenderer _renderer = new();
    private readonly VScrollBar _vScroll = new();
    private TextTheme _theme = TextTheme.Light;
    private TextDocument? _document;
    /// <summary>
    /// Null while no document is loaded or while the loaded document is still indexing. OnPaint
    /// uses that second case to show the indexing message.
    /// </summary>
    private List<MdBlock>? _blocks;
    private string _family = "Microsoft YaHei UI";
    private float _pixels = 17f;
    private int _dpi;
    /// <summary>
    /// Width used by the last layout. OnResize compares ContentWidth with it, so a change in height
    /// alone does not trigger a new layout.
    /// </summary>
    private int _layoutWidth = -1;
    private int _scroll;
    private long _sourceLines;
    private double _renderMs;
    /// <summary>
    /// Set while UpdateScrollBar rewrites the bar's range and value, so the Scroll handler cannot
    /// feed a value back into _scroll during that rewrite.
    /// </summary>
    private bool _updating;

    public MarkdownView()
    {
        // Double-buffered user painting avoids flicker, and ResizeRedraw repaints on every size
        // change. Selectable together with TabStop lets the view take keyboard focus for scrolling
        // keys.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
               | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        _vScroll.Dock = DockStyle.Right;
        _vScroll.Width = SystemInformation.VerticalScrollBarWidth;
        // NewValue is clamped because the bar's Maximum extends a page beyond MaxScroll, so raw
        // bar values are not valid offsets.
        _vScroll.Scroll += (_, e) => { if (!_updating) { _scroll = Math.Clamp(e.NewValue, 0, MaxScroll); Invalidate(); } };
        Controls.Add(_vScroll);
        BackColor = _theme.Background;
        // Configures the renderer with the current DPI so it has a font before any document is
        // loaded.
        Configure();
    }

    /// <summary>
    /// Colors are not part of layout, so setting the theme only repaints.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public TextTheme Theme { get => _theme; set { _theme = value; BackColor = value.Background; Invalidate(); } }

    public void SetFont(string family, float pixels)
    {
        // Skips work only when family, size and DPI all match. A DPI change alone, such as after
        // moving to another monitor, still rebuilds the fonts and the layout.
        if (family == _family && pixels == _pixels && _dpi == DpiHelper.Of(this)) return;
        _family = family;
        _pixels = pixels;
        Configure();
        Relayout();
    }

    public void Load(TextDocument document)
    {
        // A newly loaded document always opens at the top.
        _document = document;
        _scroll = 0;
        Reload();
    }

    public void Unload()
    {
        _document = null;
        _blocks = null;
        _sourceLines = 0;
        _scroll = 0;
        // Rendering an empty block list clears the renderer's lines, so nothing stale is painted,
        // hit tested or counted by MaxScroll.
        _renderer.Render([], 0);
        UpdateScrollBar();
        Invalidate();
    }

    /// <summary>重新读取文档（索引完成、内容变化后由 MainForm 调用）。</summary>
    public void Reload()
    {
        // Cleared first so that, while the document is still indexing, OnPaint shows the indexing
        // message instead of old content.
        _blocks = null;
        if (_document is not null && !_document.IsIndexing)
        {
            var lines = new List<string>();
            if (_document.TryGetLineOffset(0, out long offset))
            {
                LineReader reader = _document.CreateLineReader(0, offset, _document.LineCount);
                while (reader.MoveNext())
                    lines.Add(_document.DecodeLine(reader.Bytes).Replace("\t", "    "));
            }
            _sourceLines = lines.Count;
            _blocks = MarkdownBlockParser.Parse(lines);
            _layoutWidth = -1;
            Relayout();
            return;
        }
        // Still indexing: the renderer is cleared so the previous document's lines are neither
        // painted nor clickable until the next Reload.
        _renderer.Render([], 0);
        UpdateScrollBar();
        Invalidate();
    }

    internal int DiagnosticLineCount => _renderer.Lines.Count;
    internal double DiagnosticLastRenderMs => _renderMs;
    internal long DiagnosticSourceLines => _sourceLines;
    internal float DiagnosticTotalHeight => _renderer.TotalHeight;
    internal int DiagnosticScrollMaximum => MaxScroll;
    internal int DiagnosticScrollValue => _scroll;

    internal IEnumerable<string> DiagnosticSamples(int count)
    {
        // Threshold for classifying a line as a heading. It uses the clamped body size plus half a
        // pixel: at 17 px the threshold is 17.5, so a 17 px line counts as text and a 20 px line
        // as a heading.
        float body = Math.Clamp(_pixels, 6f, 96f) + 0.5f;
        foreach (MdLine line in _renderer.Lines.Take(count))
        {
            // Checks run in a fixed order and the first match wins: rule, code, table, quote,
            // list, heading, indented continuation, then plain text.
            string kind = line.Rule ? "rule" : line.Code ? "code" : line.Cells is not null ? (line.Header ? "table-head" : "table")
                : line.Quote ? "quote" : line.Bullet is not null ? "list" : line.Pixels > body ? "heading" : line.Indent > 0 ? "list-cont" : "text";
            string text = line.Cells is not null ? string.Join(" | ", line.Cells) : (line.Bullet is null ? "" : line.Bullet + " ") + string.Concat(line.Runs);
            yield return $"y={line.Top,7:F0} h={line.Height,3:F0} {kind,-10} {text}";
        }
    }

    /// <summary>
    /// Goes through ScrollTo, so test scrolling obeys the same clamping as user input.
    /// </summary>
    internal void ScrollForTest(int pixels) => ScrollTo(_scroll + pixels);

    /// <summary>
    /// Client width minus the scroll bar and both side margins, never below 1. Example: 800 wide
    /// with a 17 px bar gives 800 - 17 - 64 = 719.
    /// </summary>
    private int ContentWidth => Math.Max(1, ClientSize.Width - _vScroll.Width - 2 * PadX);
    /// <summary>
    /// Content height rounded up, plus top and bottom padding, minus the visible height. Example:
    /// TotalHeight 1000.3 in a 600 px client gives 1001 + 40 - 600 = 441.
    /// </summary>
    private int MaxScroll => Math.Max(0, (int)Math.Ceiling(_renderer.TotalHeight) + 2 * PadY - ClientSize.Height);
    private int LineStep => Math.Max(1, (int)_renderer.BaseLineHeight);

    private void Configure()
    {
        _dpi = DpiHelper.Of(this);
        _renderer.Configure(_family, _pixels, _dpi);
    }

    private void Relayout()
    {
        if (_blocks is null) return;
        // Picks up a DPI change that happened since the last Configure, so layout never measures
        // with fonts built for another DPI.
        if (DpiHelper.Of(this) != _dpi) Configure();
        _layoutWidth = ContentWidth;
        // The elapsed time is kept only for DiagnosticLastRenderMs.
        var watch = Stopwatch.StartNew();
        _renderer.Render(_blocks, _layoutWidth);
        _renderMs = watch.Elapsed.TotalMilliseconds;
        UpdateScrollBar();
        Invalidate();
    }

    private void UpdateScrollBar()
    {
        _updating = true;
        try
        {
            int max = MaxScroll;
            // Clamped before writing Value, because a scroll bar throws when Value lies outside
            // Minimum..Maximum, and the content may have shrunk.
            _scroll = Math.Clamp(_scroll, 0, max);
            int page = Math.Max(1, ClientSize.Height);
            _vScroll.Minimum = 0;
            // A WinForms scroll bar lets the user reach only Maximum - LargeChange + 1, so this
            // range makes the thumb stop exactly at max. Example: max 441 and page 600 give
            // Maximum 1040, with 441 as the highest value reachable.
            _vScroll.Maximum = max + page - 1;
            _vScroll.LargeChange = page;
            _vScroll.SmallChange = LineStep;
            _vScroll.Value = _scroll;
            // The bar is disabled when everything fits.
            _vScroll.Enabled = max > 0;
        }
        finally
        {
            _updating = false;
        }
    }

    private void ScrollTo(int value)
    {
        value = Math.Clamp(value, 0, MaxScroll);
        // An unchanged offset returns early, which avoids a repaint at either end of the range.
        if (value == _scroll) return;
        _scroll = value;
        UpdateScrollBar();
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A layout is only redone when the content width changed. A height-only change still
        // updates the bar, because MaxScroll depends on ClientSize.Height.
        if (_blocks is not null && ContentWidth != _layoutWidth) Relayout();
        else UpdateScrollBar();
    }

    protected override bool IsInputKey(Keys keyData)
        => (keyData & Keys.KeyCode) is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // One page keeps one line of overlap and is never less than a single line step. Example: a
        // 600 px client with a 24 px step scrolls 576 px.
        int page = Math.Max(LineStep, ClientSize.Height - LineStep);
        int? target = e.KeyCode switch
        {
            Keys.Up => _scroll - LineStep,
            Keys.Down => _scroll + LineStep,
            Keys.PageUp => _scroll - page,
            Keys.PageDown => _scroll + page,
            Keys.Home => 0,
            Keys.End => MaxScroll,
            _ => null
        };
        if (target is null) return;
        ScrollTo(target.Value);
        e.Handled = true;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // A wheel notch reports 120. With 3 lines per notch and a 24 px step, Delta -120 scrolls
        // down 72 px. Multiplying before dividing keeps small precision-wheel deltas: Delta 40
        // gives 24 px.
        ScrollTo(_scroll - e.Delta * Math.Max(1, SystemInformation.MouseWheelScrollLines) * LineStep / 120);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Clicking takes focus so the scrolling keys work without tabbing into the view.
        Focus();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The hand cursor appears only where a click would open something, because LinkAt already
        // rejects unsafe URLs.
        Cursor = LinkAt(e.Location) is not null ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only a left click opens a link. The shell opens the URL with its default handler, and
        // the three caught launch errors are ignored so the view keeps running.
        string? url = e.Button == MouseButtons.Left ? LinkAt(e.Location) : null;
        if (url is null) return;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
        }
    }

    /// <summary>鼠标下的安全链接地址；不是链接或地址不安全时为 null。</summary>
    private string? LinkAt(Point point)
    {
        IReadOnlyList<MdLine> lines = _renderer.Lines;
        // Converts the point to layout coordinates, then finds the first line whose bottom is not
        // above it.
        int index = FirstVisible(lines, point.Y + _scroll - PadY);
        // If the found line starts below the point, the point lies in a gap between lines and
        // there is no link.
        if (_blocks is null || index >= lines.Count || point.Y < Y(lines[index])) return null;
        MdLine line = lines[index];
        foreach ((MdRun run, float x, float width) in RunBoxes(line))
        {
            if (point.X >= x && point.X < x + width)
                return run.Url is not null && MarkdownInlineParser.IsSafeUrl(run.Url) ? run.Url : null;
        }
        return null;
    }

    private float Y(MdLine line) => line.Top + PadY - _scroll;

    /// <summary>各段文字的起点与实测宽度（绘制与命中测试共用）。</summary>
    private IEnumerable<(MdRun Run, float X, float Width)> RunBoxes(MdLine line)
    {
        // Runs sit side by side from the indent with no gap. Painting and LinkAt share these
        // boxes, so clicks line up with what is drawn.
        float x = PadX + line.Indent;
        foreach (MdRun run in line.Runs)
        {
            float width = MeasureRun(run.Text, run.Style, line.Pixels);
            yield return (run, x, width);
            x += width;
        }
    }

    /// <summary>实测宽度；行尾空格按渲染器的空格宽度补上（GDI 测量会丢掉行尾空格）。</summary>
    private float MeasureRun(string text, MdStyle style, float pixels)
    {
        string trimmed = text.TrimEnd(' ');
        float width = trimmed.Length == 0 ? 0f : _renderer.MeasureFor(trimmed, style, pixels);
        int spaces = text.Length - trimmed.Length;
        // One trailing space is measured as width("x x") - width("xx") in the same style and size.
        // Example: "ab  " gives width("ab") plus two space widths, and an all-space run gives only
        // the space widths.
        return spaces == 0 ? width : width + spaces * (_renderer.MeasureFor("x x", style, pixels) - _renderer.MeasureFor("xx", style, pixels));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Painting width excludes the scroll bar, which draws itself.
        int width = ClientSize.Width - _vScroll.Width;
        using (var background = new SolidBrush(_theme.Background))
            g.FillRectangle(background, 0, 0, width, ClientSize.Height);
        // With no document loaded, only the background is drawn.
        if (_document is null) return;
        if (_blocks is null)
        {
            TextRenderer.DrawText(g, Loc.TS("正在建立行索引…"), _renderer.FontFor(MdStyle.Plain, _pixels), new Rectangle(0, 0, width, ClientSize.Height),
                _theme.GutterForeground, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            return;
        }

        IReadOnlyList<MdLine> lines = _renderer.Lines;
        // Starts at the first line reaching the top padding edge and stops once a line's top
        // passes the clip bottom. Lines above the clip are skipped by the check below.
        int first = FirstVisible(lines, _scroll - PadY);
        for (int i = first; i < lines.Count && Y(lines[i]) < e.ClipRectangle.Bottom; i++)
        {
            if (Y(lines[i]) + lines[i].Height >= e.ClipRectangle.Top)
                PaintLine(g, lines[i]);
        }
    }

    /// <summary>二分查找第一条底边落在 top 之下的行。</summary>
    private static int FirstVisible(IReadOnlyList<MdLine> lines, float top)
    {
        // Binary search over lines ordered by Top. It returns the first index whose bottom (Top +
        // Height) is at or below top, or Count if there is none. Example: lines at 0, 20 and 40,
        // each 20 high, with top 25 give index 1.
        int lo = 0, hi = lines.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (lines[mid].Top + lines[mid].Height < top) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    private void PaintLine(Graphics g, MdLine line)
    {
        float y = Y(line);
        Color fg = _theme.Foreground;
        if (line.Rule)
        {
            // A rule taller than one pixel is drawn in a 22% tint, otherwise in the gutter border
            // color. Either way it runs across the layout width at the line's vertical middle.
            using var pen = new Pen(line.Height > 1f ? Tint(0.22f) : _theme.GutterBorder);
            int ry = (int)(y + line.Height / 2f);
            g.DrawLine(pen, PadX, ry, PadX + _layoutWidth, ry);
            return;
        }
        if (line.Cells is not null)
        {
            PaintTableRow(g, line, y);
            return;
        }
        if (line.Code)
        {
            // Code block lines get a band across the full layout width, drawn before their text.
            using var band = new SolidBrush(Tint(0.05f));
            g.FillRectangle(band, PadX, y, _layoutWidth, line.Height);
        }
        if (line.Quote)
        {
            // Quotes get a 4 px bar just inside the left margin, and their text is dimmed by
            // blending 28% toward the background.
            using var bar = new SolidBrush(Tint(0.28f));
            g.FillRectangle(bar, PadX + 2, y, 4, line.Height);
            fg = Blend(_theme.Foreground, _theme.Background, 0.28f);
        }

        // 每段文字在行框内垂直居中；c 为行框中线，下划线、删除线按它定位。
        float c = y + line.Height / 2f;
        if (line.Bullet is not null)
        {
            int bulletWidth = (int)Math.Ceiling(_renderer.MeasureFor(line.Bullet, MdStyle.Plain, line.Pixels));
            // The bullet is right-aligned to end 8 px before where the line's text starts.
            DrawText(g, line.Bullet, _renderer.FontFor(MdStyle.Plain, line.Pixels), PadX + line.Indent - 8 - bulletWidth, y, line.Height, fg);
        }

        // Materialized because RunBoxes measures lazily and would measure every run again on each
        // of the two passes.
        var boxes = RunBoxes(line).ToList();
        foreach ((MdRun run, float x, float w) in boxes)
        {
            // Backgrounds for inline code are painted in a first pass so no text is covered. Code
            // block lines skip this because their band already covers them.
            if (run.Style != MdStyle.Code || line.Code) continue;
            Font font = _renderer.FontFor(run.Style, line.Pixels);
            using var tint = new SolidBrush(Tint(0.08f));
            g.FillRectangle(tint, x - 2, c - font.Height / 2f - 1, w + 4, font.Height + 2);
        }
        foreach ((MdRun run, float x, float w) in boxes)
        {
            Font font = _renderer.FontFor(run.Style, line.Pixels);
            Color color = run.Style == MdStyle.Link ? LinkColor : fg;
            DrawText(g, run.Text, font, x, y, line.Height, color);
            if (run.Style is MdStyle.Link or MdStyle.Strike)
            {
                // Links are underlined below the centerline at 0.42 of the font size, and struck
                // text is crossed at the centerline. Trailing spaces are left out of the line's
                // length.
                float ly = run.Style == MdStyle.Link ? c + font.Size * 0.42f : c;
                using var pen = new Pen(color);
                g.DrawLine(pen, x, ly, x + MeasureRun(run.Text.TrimEnd(' '), run.Style, line.Pixels), ly);
            }
        }
    }

    private void DrawText(Graphics g, string text, Font font, float x, float y, float height, Color color)
    {
        // The box is as wide as the client, so single-line text is not cut at the run's measured
        // width. It is as tall as the line, so VerticalCenter centers text within that line.
        var box = new Rectangle((int)Math.Round(x), (int)Math.Round(y), Math.Max(1, ClientSize.Width), (int)Math.Round(height));
        TextRenderer.DrawText(g, text, font, box, color, DrawFlags | TextFormatFlags.VerticalCenter);
    }

    private void PaintTableRow(Graphics g, MdLine line, float y)
    {
        Font font = _renderer.FontFor(line.Header ? MdStyle.Bold : MdStyle.Plain, line.Pixels);
        using var border = new Pen(Tint(0.18f));
        using var head = new SolidBrush(Tint(0.05f));
        float x = PadX;
        // Cells are drawn from CellWidths. If a row has fewer Cells than widths, the extra cells
        // are drawn empty.
        for (int c = 0; c < line.CellWidths.Length; c++)
        {
            var cell = new RectangleF(x, y, line.CellWidths[c], line.Height);
            if (line.Header) g.FillRectangle(head, cell);
            g.DrawRectangle(border, cell.X, cell.Y, cell.Width, cell.Height);
            // Inline markup in a cell is parsed and concatenated, so cells show plain text without
            // link or emphasis styling.
            string text = c < line.Cells.Length ? string.Concat(MarkdownInlineParser.Parse(line.Cells[c])) : string.Empty;
            // Cell text is inset 13 px from the left edge and given the cell width minus 20. Text
            // that does not fit ends in an ellipsis.
            var textRect = Rectangle.Round(new RectangleF(x + 13, y, Math.Max(0, cell.Width - 20), line.Height));
            TextRenderer.DrawText(g, text, font, textRect, _theme.Foreground, DrawFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            x += line.CellWidths[c];
        }
    }

    /// <summary>
    /// Counts as a dark theme when background brightness is under one half. This picks the lighter
    /// link blue.
    /// </summary>
    private bool IsDark => _theme.Background.GetBrightness() < 0.5f;
    private Color LinkColor => IsDark ? Color.FromArgb(110, 170, 255) : Color.FromArgb(0, 95, 200);
    /// <summary>
    /// An amount of 0 gives the background and 1 the foreground. Example: white toward black at
    /// 0.05 gives 255 - 12.75, rounded to 242 per channel.
    /// </summary>
    private Color Tint(float amount) => Blend(_theme.Background, _theme.Foreground, amount);

    /// <summary>
    /// The result is always opaque, because the three-channel FromArgb drops any alpha in the
    /// inputs.
    /// </summary>
    private static Color Blend(Color from, Color to, float amount)
        => Color.FromArgb(
            (int)Math.Round(from.R + (to.R - from.R) * amount),
            (int)Math.Round(from.G + (to.G - from.G) * amount),
            (int)Math.Round(from.B + (to.B - from.B) * amount));

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The renderer is owned by this view and released with it.
            _renderer.Dispose();
            _vScroll.Dispose();
        }
        base.Dispose(disposing);
    }
}
