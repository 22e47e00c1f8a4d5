/*
 * Displays and edits a TextDocument's byte buffer as a scrolling text view, with an optional
 * line-number gutter, word wrap, mouse and keyboard selection, and IME support. OnPaint reads
 * lines with a LineReader from the first visible line, expands tabs, splits lines into wrap
 * segments and records each painted row in _visibleRows. Hit testing, caret drawing and the IME
 * caret point reuse that row list, so they reflect the last paint. Edits turn the caret or
 * selection (display columns) into byte offsets, pass them to TextEditor, set the caret back from
 * the resulting byte offset and finish in AfterEdit, which refreshes the wrap index, scroll bars
 * and events. In word-wrap mode, scrolling uses a prefix table of visual rows when the document is
 * small enough; otherwise each logical line counts as one row.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using GNote.App;
using GNote.Document;
using GNote.Editing;

namespace GNote.Rendering;

/// <summary>
/// Holds the view state for one document at a time: caret, anchor, scroll position and wrap index.
/// SetDocument swaps the document, its reader and its editor together and resets that state.
/// </summary>
public sealed class TextCanvas : Control
{
    /// <summary>
    /// Unscaled pixel gap between the gutter and the text, also used to the right of the line
    /// numbers; TextRightPadding is the same value scaled by DPI.
    /// </summary>
    private const int TextPadding = 12;

    /// <summary>
    /// Caps the rows CountSegments reports for one line, which bounds both the wrap index and the
    /// HitTestRealtime layout when a line is very long.
    /// </summary>
    private const int MaxWrapRowsPerLine = 500;

    /// <summary>
    /// NoPrefix keeps '&amp;' literal, and NoPadding keeps measured widths equal to drawn widths;
    /// MeasureColumns and MeasurePrefix use the same flags, so hit testing lines up with the drawn
    /// glyphs.
    /// </summary>
    private const TextFormatFlags TextDrawFlags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

    // Interactive typing must NOT trigger a whole-document layout scan per edit (that
    // makes a big file feel hung). Beyond these limits we use an approximate, bounded
    // layout; exact wrap arithmetic is computed on resize/font change (off the
    // typing path) and for jumps.
    private const long WrapIndexMaxBytes = 8L * 1024 * 1024;
    /// <summary>
    /// The exact wrap index is built only when the document is within both this line limit and the
    /// byte limit above.
    /// </summary>
    private const long WrapIndexMaxLines = 20_000;

    /// <summary>
    /// Created in the constructor; it gets every window message in WndProc before base processing.
    /// </summary>
    private ImeController? _ime;
    private readonly FontMetrics _metrics = new();
    private readonly VScrollBar _vScroll = new();
    private readonly HScrollBar _hScroll = new();
    private TextTheme _theme = TextTheme.Light;
    private TextDocument? _document;
    private LineReader? _reader;
    private TextEditor? _editor;
    /// <summary>
    /// Caret and anchor hold a zero-based line and a column in the tab-expanded display string. The
    /// selection runs between them in either order and is valid only while _hasSelection is set.
    /// </summary>
    private TextPosition _caret = TextPosition.Zero;
    private TextPosition _anchor = TextPosition.Zero;
    /// <summary>
    /// Logical line drawn at the top of the viewport; in word-wrap mode _firstVisibleRow says how
    /// many of its segments are skipped.
    /// </summary>
    private long _firstVisibleLine;
    // Row offset within the first visible line (word wrap), in [0, total rows).
    private int _firstVisibleRow;
    /// <summary>
    /// Horizontal scroll in pixels. It stays 0 in word-wrap mode because turning wrap on clears it
    /// and OnHorizontalScroll ignores wrap mode.
    /// </summary>
    private int _horizontalOffset;
    /// <summary>
    /// Pixel width of the gutter, recomputed by UpdateGutterWidth on every paint and whenever
    /// ShowLineNumbers changes.
    /// </summary>
    private int _gutterWidth = 48;
    private int _tabSize = 4;
    /// <summary>
    /// Widest expanded line seen by the last paint, in characters rather than pixels;
    /// UpdateHorizontalScrollRange converts it to a pixel range. It is 0 in word-wrap mode.
    /// </summary>
    private long _maxVisibleLineWidth = 200;
    private bool _showLineNumbers = true;
    private bool _wordWrap;
    private bool _hasSelection;
    private bool _dragSelecting;
    private Point _dragStartPoint;
    /// <summary>
    /// Re-entrancy guard: while the scroll bar properties are being set, nested range updates and
    /// the scroll event handlers do nothing.
    /// </summary>
    private bool _updatingScroll;
    /// <summary>
    /// Passed to FontMetrics.Rebuild on every rebuild after the one in the constructor.
    /// </summary>
    private string _fontFamily = string.Empty;
    /// <summary>
    /// Number of valid entries at the front of _visibleRows from the last paint; entries past it
    /// are reused objects holding stale data.
    /// </summary>
    private int _visibleRowCount;
    /// <summary>
    /// Pool of row objects reused from paint to paint through GetRowSlot, so painting does not
    /// allocate a new row object for each row.
    /// </summary>
    private readonly List<VisualRow> _visibleRows = new();

    // Exact wrap index (word wrap only): prefix[i] = visual rows before logical line
    // i; prefix[lineCount] = total rows. Null when line count / byte size exceeds the
    // bounded limits, in which case interactive paths use an approximate (capped)
    // layout instead. Rebuilt on layout/font change; per edit only for small documents.
    private long[]? _wrapPrefix;
    /// <summary>
    /// Total visual rows. With a table this is its last entry. Without one it is the line count as
    /// an approximation, or 0 when wrap is off or there is no document.
    /// </summary>
    private long _wrapTotalRows;

    /// <summary>
    /// Double buffering with UserPaint and AllPaintingInWmPaint makes OnPaint draw everything in
    /// one pass; ResizeRedraw repaints the whole control after each resize.
    /// </summary>
    public TextCanvas()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer
              | ControlStyles.AllPaintingInWmPaint
              | ControlStyles.UserPaint
              | ControlStyles.ResizeRedraw, true);

        // Both scroll bars are docked child controls inside the client area, which is why
        // PaintWidth and PaintHeight subtract them while they are visible.
        _vScroll.Dock = DockStyle.Right;
        _vScroll.Scroll += OnVerticalScroll;
        _vScroll.Width = SystemInformation.VerticalScrollBarWidth;
        _hScroll.Dock = DockStyle.Bottom;
        _hScroll.Scroll += OnHorizontalScroll;
        _hScroll.Height = SystemInformation.HorizontalScrollBarHeight;

        Controls.Add(_hScroll);
        Controls.Add(_vScroll);

        // Starts at 14 pixels with no family. OnHandleCreated rebuilds the metrics again once the
        // window handle exists, keeping the size and the chosen family.
        _metrics.Rebuild(14f, DpiHelper.Of(this), null);
        BackColor = _theme.Background;
        // The IME controller gets delegates rather than values, so it reads the current caret
        // point and font each time it needs them.
        _ime = new ImeController(
            this,
            GetCaretClientPoint,
            () => _metrics.Font);
    }

    /// <summary>
    /// Raised after the caret or the selection changes, including after every edit.
    /// </summary>
    public event EventHandler? CaretChanged;
    /// <summary>
    /// Raised after a user scroll (scroll bar, wheel or ScrollVisualRows), but not when
    /// EnsureCaretVisible moves the view.
    /// </summary>
    public event EventHandler? ViewChanged;
    /// <summary>
    /// Raised once per edit at the end of AfterEdit, after CaretChanged.
    /// </summary>
    public event EventHandler? DocumentEdited;

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public TextDocument? Document { get => _document; set => SetDocument(value, null); }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public TextTheme Theme { get => _theme; set { _theme = value; BackColor = value.Background; Invalidate(); } }

    public FontMetrics Metrics => _metrics;
    public TextEditor? Editor => _editor;
    public float FontPixels => _metrics.FontPixels;
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int TabSize
    {
        get => _tabSize;
        set
        {
            // Clamped to 1..16. A real change alters expanded line widths, so the wrap index and
            // scroll ranges are rebuilt before repainting.
            int next = Math.Clamp(value, 1, 16);
            if (next == _tabSize) return;
            _tabSize = next;
            RebuildWrapIndex();
            UpdateScrollBars();
            Invalidate();
        }
    }
    // Internal diagnostics (not public API surface).
    internal int DiagnosticRowCount => _visibleRowCount;
    internal bool DiagnosticVScrollVisible => _vScroll.Visible;
    internal Rectangle DiagnosticVScrollBounds => _vScroll.Bounds;
    internal bool DiagnosticHScrollVisible => _hScroll.Visible;
    internal Size DiagnosticPaintSize => new(PaintWidth, PaintHeight);
    internal TextPosition DiagnosticHitTest(int x, int y) => HitTest(x, y);
    internal int DiagnosticFirstVisibleRow => _firstVisibleRow;
    internal bool DiagnosticVScrollEnabled => _vScroll.Enabled;

    internal string DiagnosticSelectionRect()
    {
        if (!_hasSelection || _visibleRowCount == 0) return "none";
        int selStart = Math.Min(_anchor.Column, _caret.Column);
        int selEnd = Math.Max(_anchor.Column, _caret.Column);
        var parts = new List<string>();
        for (int i = 0; i < _visibleRowCount && parts.Count < 4; i++)
        {
            VisualRow row = _visibleRows[i];
            int from = Math.Max(selStart, row.SegmentStart);
            int to = Math.Min(selEnd, row.SegmentEnd);
            if (to <= from) continue;
            int origin = _gutterWidth + TextPadding - _horizontalOffset;
            int x1 = origin + MeasureColumns(row.Text, row.SegmentStart, from);
            int x2 = origin + MeasureColumns(row.Text, row.SegmentStart, to);
            parts.Add($"[{x1}..{x2}]@y{row.Y}");
        }
        return parts.Count == 0 ? "none-visible" : string.Join(" ", parts) + $" paint={PaintWidth}";
    }

    /// <summary>
    /// Scrolls by visual rows exactly as the mouse wheel does in word-wrap mode.
    /// </summary>
    internal void ScrollForTest(int rows) => ScrollVisualRows(rows);

    /// <summary>
    /// Simulates a press at the first point and a release at the second through HitTest, which uses
    /// the rows from the last paint, then returns the selected text.
    /// </summary>
    internal string SimulateSelectForTest(int x1, int y1, int x2, int y2)
    {
        _caret = HitTest(x1, y1);
        _anchor = _caret;
        _caret = HitTest(x2, y2);
        _hasSelection = _anchor != _caret;
        Invalidate();
        CaretChanged?.Invoke(this, EventArgs.Empty);
        return GetSelectedText();
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowLineNumbers
    {
        get => _showLineNumbers;
        set
        {
            if (_showLineNumbers == value) return;
            _showLineNumbers = value;
            // Hiding the numbers shrinks the gutter to TextPadding, which widens the text area.
            // The wrap index therefore has to be rebuilt after the gutter width and before the
            // scroll bars.
            UpdateGutterWidth();
            RebuildWrapIndex();
            UpdateScrollBars();
            Invalidate();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool WordWrap
    {
        get => _wordWrap;
        set
        {
            if (_wordWrap == value) return;
            _wordWrap = value;
            // Wrapped text never scrolls sideways, so enabling wrap clears the horizontal offset.
            // The row offset is cleared in both directions because it only has meaning with wrap
            // on.
            if (value) _horizontalOffset = 0;
            _firstVisibleRow = 0;
            _hScroll.Visible = !value;
            _vScroll.Visible = true;
            // Layout is redone first so scroll bar visibility and docking are current before
            // RebuildWrapIndex reads PaintWidth through WrapMaxColumns.
            PerformLayout();
            RebuildWrapIndex();
            UpdateScrollBars();
            Invalidate();
        }
    }

    // Long, unbreakable runs are split into segments no wider than the viewport.
    // Width is approximated by column count weighted as wide for CJK/fullwidth
    // characters.
    private float WrapMaxColumns =>
        MathF.Max(1f, Math.Max(1, PaintWidth - _gutterWidth - TextPadding - TextRightPadding) / MathF.Max(1f, _metrics.CharWidth));

    /// <summary>
    /// Characters in these UTF-16 ranges (CJK, Hangul and fullwidth blocks) count as WideFactor
    /// columns when wrapping. Each UTF-16 char is tested alone, so each half of a surrogate pair
    /// counts as one narrow column.
    /// </summary>
    private static bool IsWideChar(char c)
    {
        return c is >= '\u1100' and <= '\u115f'
            or >= '\u2e80' and <= '\ua4cf'
            or >= '\uac00' and <= '\ud7a3'
            or >= '\uf900' and <= '\ufaff'
            or >= '\ufe30' and <= '\ufe6f'
            or >= '\uff00' and <= '\uff60'
            or >= '\uffe0' and <= '\uffe6';
    }

    // End column (exclusive) of the wrap segment starting at start. Always makes
    // progress, even when a single wide character exceeds the segment.
    private int FindSegmentEnd(string text, int start, float maxColumns)
    {
        // Example: maxColumns 5, WideFactor 2, text "ab中文": a=1, b=2, 中=4, and 文 would reach 6 >
        // 5, so the segment ends at index 3. The loop never goes below one column per character.
        float unit = MathF.Max(1f, _metrics.WideFactor);
        float width = 0f;
        int i = start;
        while (i < text.Length)
        {
            float step = IsWideChar(text[i]) ? unit : 1f;
            // The i > start test means the first character of a segment is always taken even if it
            // alone is wider than maxColumns, so callers that loop on the result always move
            // forward.
            if (width + step > maxColumns && i > start) break;
            width += step;
            i++;
        }
        return i;
    }

    private int CountSegments(string text, float maxColumns)
    {
        // An empty line still takes one row, matching OnPaint, which emits one row for empty text.
        if (text.Length == 0) return 1;
        int count = 0;
        int start = 0;
        // Stops at MaxWrapRowsPerLine, so a huge line is counted as at most that many rows even
        // though OnPaint may draw more segments for it.
        while (start < text.Length && count < MaxWrapRowsPerLine)
        {
            start = FindSegmentEnd(text, start, maxColumns);
            count++;
        }
        return Math.Max(1, count);
    }

    /// <summary>
    /// Walks the segments until the one whose end is at or beyond the column. A column exactly at a
    /// segment end belongs to the earlier segment, and empty text gives segment 0.
    /// </summary>
    private int SegmentIndexOf(string text, int column, float maxColumns)
    {
        int segment = 0;
        int start = 0;
        while (start < text.Length)
        {
            int end = FindSegmentEnd(text, start, maxColumns);
            if (column <= end) return segment;
            segment++;
            start = end;
        }
        return Math.Max(0, segment);
    }

    // Builds the exact row prefix index. Bounded: counts beyond MaxWrapRowsPerLine
    // (and the size limits) fall back to an approximate total so a single huge line
    // cannot stall a layout pass. On the editing path it runs only for small documents.
    private void RebuildWrapIndex()
    {
        // Cleared first, so every early return leaves no stale table behind and callers fall back
        // to line-based scrolling.
        _wrapPrefix = null;
        _wrapTotalRows = 0;
        if (!_wordWrap || _document is null) return;

        long lineCount = _document.LineCount;
        if (lineCount <= 0 || lineCount > WrapIndexMaxLines
            || _document.Buffer.Length > WrapIndexMaxBytes)
        {
            // Too big for an exact index: the line count stands in as the total, treating each
            // line as one row.
            _wrapTotalRows = Math.Max(1, lineCount); // approximate; interactive paths cap anyway
            return;
        }

        float maxColumns = WrapMaxColumns;
        // The cast cannot overflow because the line count is at most WrapIndexMaxLines here.
        int n = (int)lineCount;
        long[] prefix = new long[n + 1];
        long total = 0;
        for (int i = 0; i < n; i++)
        {
            prefix[i] = total;
            // Uses the same tab expansion and segment width as OnPaint, so the table's row counts
            // match the painted rows (up to the per-line cap).
            total += CountSegments(ExpandTabs(_document.GetLineText(i)), maxColumns);
        }
        prefix[n] = total;
        // Example: three lines needing 1, 3 and 1 rows give prefix [0,1,4,5] and total 5. If every
        // line needs one row, total equals the line count and the table is dropped.
        if (total == n)
        {
            // No line wraps: the exact index adds nothing over identity mapping.
            _wrapTotalRows = n;
            return;
        }
        _wrapPrefix = prefix;
        _wrapTotalRows = total;
    }

    // Rebuild only for small documents; never blocks the typing path on a huge file.
    // A larger one drops its exact index (now stale) for the approximate total.
    private void RebuildWrapIndexForInteractive()
    {
        if (_document is null) return;
        // Only documents up to 512 KiB are rescanned on edits and resizes, well below the 8 MiB
        // limit of the full rebuild. A larger document gives up any existing table, which its edit
        // may have made stale.
        if (_document.Buffer.Length > 512L * 1024)
        {
            if (_wrapPrefix is not null) { _wrapPrefix = null; _wrapTotalRows = Math.Max(1, _document.LineCount); }
            return;
        }
        RebuildWrapIndex();
    }

    /// <summary>
    /// Turns an absolute visual row into a first line and row offset. Without a table the row is
    /// read as a line number and clamped to the document.
    /// </summary>
    private void SetScrollRow(long row)
    {
        if (_document is null) return;

        if (_wrapPrefix is null)
        {
            _firstVisibleLine = Math.Clamp(row, 0, Math.Max(0L, _document.LineCount - 1L));
            _firstVisibleRow = 0;
            return;
        }

        row = Math.Clamp(row, 0, Math.Max(0L, _wrapTotalRows - 1L));
        int lo = 0;
        // The upper bound is the last line's index, since the final prefix entry is the total and
        // not the start of a line.
        int hi = _wrapPrefix.Length - 2;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (_wrapPrefix[mid] <= row) lo = mid;
            else hi = mid - 1;
        }
        _firstVisibleLine = lo;
        _firstVisibleRow = (int)Math.Max(0, row - _wrapPrefix[lo]);
    }

    /// <summary>
    /// Inverse of SetScrollRow: prefix of the first visible line plus the row offset, or just the
    /// line number when there is no table.
    /// </summary>
    private long CurrentFirstVisualRow()
    {
        if (_wrapPrefix is null) return _firstVisibleLine;
        int line = (int)Math.Clamp(_firstVisibleLine, 0, _wrapPrefix.Length - 1);
        return _wrapPrefix[line] + _firstVisibleRow;
    }

    /// <summary>
    /// Finds the caret's visual row. It takes the line text from the painted rows when that line is
    /// on screen and reads it from the document only otherwise.
    /// </summary>
    private long CaretVisualRow()
    {
        if (_document is null) return 0;
        if (_wrapPrefix is null) return _caret.Line;

        int line = (int)Math.Clamp(_caret.Line, 0, _wrapPrefix.Length - 2);
        string? text = null;
        for (int i = 0; i < _visibleRowCount; i++)
        {
            if (_visibleRows[i].Line == line) { text = _visibleRows[i].Text; break; }
        }
        text ??= ExpandTabs(_document.GetLineText(line));
        // The caret column is a display column, so the segment is found in the tab-expanded text,
        // the same string the painted rows hold.
        int segment = SegmentIndexOf(text, _caret.Column, WrapMaxColumns);
        return _wrapPrefix[line] + segment;
    }

    private void ScrollVisualRows(int delta)
    {
        if (_document is null) return;
        // Goes through absolute visual rows so scrolling crosses line boundaries in wrap mode;
        // SetScrollRow clamps the target.
        SetScrollRow(CurrentFirstVisualRow() + delta);
        UpdateScrollBars();
        Invalidate();
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    public TextPosition Caret => _caret;
    public bool HasSelection => _hasSelection;
    public long FirstVisibleLine => _firstVisibleLine;
    public int HorizontalOffset => _horizontalOffset;

    public int VisibleLineCount
    {
        get
        {
            // Counts only rows that fit fully between the paddings, with a minimum of 1. Example:
            // PaintHeight 600, top 10, bottom 8, line height 20 gives 582/20 = 29.
            int lineHeight = Math.Max(1, _metrics.LineHeight);
            return Math.Max(1, (PaintHeight - TextTopPadding - TextBottomPadding) / lineHeight);
        }
    }

    /// <summary>
    /// Paddings are given at 96 DPI and scaled: 10 pixels at 96 DPI is 15 at 144 DPI.
    /// </summary>
    private int TextTopPadding => Math.Max(0, (int)Math.Round(10 * _metrics.Dpi / 96f));
    private int TextRightPadding => Math.Max(0, (int)Math.Round(TextPadding * _metrics.Dpi / 96f));
    private int TextBottomPadding => Math.Max(0, (int)Math.Round(8 * _metrics.Dpi / 96f));
    /// <summary>
    /// Client width minus the vertical scroll bar while it is visible, never below 1 pixel.
    /// </summary>
    private int PaintWidth => Math.Max(1, ClientSize.Width - (_vScroll.Visible ? _vScroll.Width : 0));
    private int PaintHeight => Math.Max(1, ClientSize.Height - (_hScroll.Visible ? _hScroll.Height : 0));

    /// <summary>
    /// Replaces the document and creates a new LineReader for it. When no editor is passed, a new
    /// TextEditor is made for the document.
    /// </summary>
    public void SetDocument(TextDocument? document, ViewState? state = null, TextEditor? editor = null)
    {
        _document = document;
        _reader = document is null ? null : new LineReader(document.Buffer);
        _editor = editor ?? (document is null ? null : new TextEditor(document));
        _hasSelection = false;
        _caret = TextPosition.Zero;
        _anchor = TextPosition.Zero;
        _firstVisibleLine = 0;
        _firstVisibleRow = 0;
        _horizontalOffset = 0;
        // The wrap index is rebuilt for the new document before any saved state is applied.
        RebuildWrapIndex();

        // Restores the saved view. The first line and offset are clamped only at zero, and the
        // wrap row offset is not part of the state, so a wrapped view resumes at the start of the
        // saved line.
        if (state is not null)
        {
            _firstVisibleLine = Math.Max(0, state.FirstVisibleLine);
            _horizontalOffset = Math.Max(0, state.HorizontalOffset);
            _caret = state.Caret;
            _anchor = state.SelectionAnchor;
            _hasSelection = state.HasSelection;
        }

        UpdateScrollBars();
        Invalidate();
    }

    /// <summary>
    /// Captures what SetDocument can restore; the wrap row offset is not included.
    /// </summary>
    public ViewState CaptureState() => new()
    {
        FirstVisibleLine = _firstVisibleLine,
        HorizontalOffset = _horizontalOffset,
        Caret = _caret,
        SelectionAnchor = _anchor,
        HasSelection = _hasSelection
    };

    /// <summary>
    /// Character width may change with the size, which invalidates segment boundaries, so the row
    /// offset and wrap index are reset before the scroll bars are updated.
    /// </summary>
    public void SetFontPixels(float pixels)
    {
        _metrics.Rebuild(pixels, DpiHelper.Of(this), _fontFamily);
        _firstVisibleRow = 0;
        RebuildWrapIndex();
        UpdateScrollBars();
        Invalidate();
    }

    public void SetFontFamily(string family)
    {
        _fontFamily = family ?? string.Empty;
        // Keeps the current pixel size and changes only the family, with the same wrap and scroll
        // refresh as a size change.
        _metrics.Rebuild(_metrics.FontPixels, DpiHelper.Of(this), _fontFamily);
        _firstVisibleRow = 0;
        RebuildWrapIndex();
        UpdateScrollBars();
        Invalidate();
    }

    /// <summary>
    /// Puts the target line at the top and the caret at its column 0 with no selection.
    /// EnsureCaretVisible then finds the caret already in view and only resets the horizontal
    /// offset.
    /// </summary>
    public void GoToLine(long line)
    {
        if (_document is null) return;
        line = Math.Clamp(line, 0, Math.Max(0L, _document.LineCount - 1L));
        _caret = new TextPosition(line, 0);
        _firstVisibleLine = line;
        _firstVisibleRow = 0;
        _hasSelection = false;
        EnsureCaretVisible();
        Invalidate();
        CaretChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Once the handle exists, the metrics are rebuilt with DpiHelper.Of(this), keeping the current
    /// size and family, and the scroll ranges are recomputed.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        _metrics.Rebuild(_metrics.FontPixels, DpiHelper.Of(this), _fontFamily);
        UpdateScrollBars();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A new width moves every wrap boundary, so the row offset is reset. The size-limited
        // rebuild keeps resizing from rescanning a large document.
        _firstVisibleRow = 0;
        RebuildWrapIndexForInteractive();   // exact again for small docs (off the typing path)
        UpdateScrollBars();
        Invalidate();
    }

    /// <summary>
    /// Paints the background, then either a placeholder or the visible rows, then the gutter on
    /// top, then the caret. The row list it fills is what hit testing and caret placement use until
    /// the next paint.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        int width = PaintWidth;
        int height = PaintHeight;
        using (var background = new SolidBrush(_theme.Background))
            g.FillRectangle(background, 0, 0, width, height);

        // Reset before any early return, so after a placeholder paint HitTest has no rows and
        // FindCaretRow finds nothing.
        _visibleRowCount = 0;
        if (_document is null || _reader is null)
        {
            DrawPlaceholder(g, width, height, Loc.TS("未打开任何文件"));
            return;
        }

        int lineHeight = Math.Max(1, _metrics.LineHeight);
        // Recomputed on every paint because edits change the line count and so the digit count.
        UpdateGutterWidth();

        if (!_document.TryGetLineOffset(_firstVisibleLine, out long firstOffset))
        {
            // The line index for this file is not ready yet (huge file, still
            // scanning). Show a placeholder instead of garbled partial rows.
            DrawPlaceholder(g, width, height, Loc.TS("正在建立行索引…"));
            return;
        }
        // Starts the shared reader at the first visible line with no end line; the loop below
        // stops at the bottom of the viewport instead.
        _reader.Reset(_firstVisibleLine, firstOffset, long.MaxValue);

        Rectangle paintRect = new(_gutterWidth, 0, Math.Max(0, width - _gutterWidth), height);
        GraphicsState graphicsState = g.Save();
        // Text is clipped to the area right of the gutter, so horizontally scrolled text cannot
        // paint into it. The gutter is drawn after ResetClip.
        g.SetClip(paintRect);

        using var gutterBrush = new SolidBrush(_theme.GutterBackground);
        using var currentBackground = new SolidBrush(_theme.CurrentLineBackground);
        using var selectionBrush = new SolidBrush(_theme.SelectionBackground);
        float maxColumns = WrapMaxColumns;
        // Only the first painted line skips segments. In non-wrap mode any leftover row offset is
        // ignored.
        int skipRows = _wordWrap ? _firstVisibleRow : 0;
        int paintTop = TextTopPadding;
        // Kept at least equal to the top, so a very short control paints no rows rather than going
        // negative.
        int paintBottom = Math.Max(TextTopPadding, height - TextBottomPadding);
        long lineNumber = _firstVisibleLine;
        long maxDisplayColumns = 0;

        while (paintTop < paintBottom && _reader.MoveNext())
        {
            string displayText = ExpandTabs(_document.DecodeLine(_reader.Bytes));
            maxDisplayColumns = Math.Max(maxDisplayColumns, displayText.Length);
            bool isCurrent = lineNumber == _caret.Line;

            int selectionStart = 0;
            int selectionEnd = 0;
            // Selection columns for this line. The end is int.MaxValue when the selection runs
            // past the line's end.
            bool lineSelected = _hasSelection && TryGetSelectionForLine(lineNumber, out selectionStart, out selectionEnd, displayText.Length);

            int start = 0;
            int segmentNumber = 0;
            // Skips the first line's hidden segments by repeating the segment search. It stops
            // early if the line has fewer segments than the offset.
            if (_wordWrap && lineNumber == _firstVisibleLine && skipRows > 0)
            {
                while (segmentNumber < skipRows && start < displayText.Length)
                {
                    start = FindSegmentEnd(displayText, start, maxColumns);
                    segmentNumber++;
                }
            }

            bool emitted = false;
            // The emitted flag makes an empty line, or one whose text was all skipped, still
            // produce one row.
            while (paintTop < paintBottom && (!emitted || start < displayText.Length))
            {
                emitted = true;
                // Without wrap the whole line is a single segment.
                int end = _wordWrap ? FindSegmentEnd(displayText, start, maxColumns) : displayText.Length;

                // Each emitted row is recorded with its line, column span and top pixel, so the
                // layout is kept for hit testing and caret placement.
                VisualRow row = GetRowSlot(_visibleRowCount++);
                row.Line = lineNumber;
                row.SegmentIndex = segmentNumber;
                row.SegmentStart = start;
                row.SegmentEnd = end;
                row.Y = paintTop;
                row.Text = displayText;

                // The current-line highlight fills each of the caret line's rows, not just the row
                // holding the caret.
                if (isCurrent)
                    g.FillRectangle(currentBackground, _gutterWidth, paintTop, width - _gutterWidth, lineHeight);

                if (lineSelected)
                    DrawSelectionSegment(g, selectionBrush, displayText, start, end, selectionStart, selectionEnd, paintTop, lineHeight);

                // Reuses the whole string when the segment covers the entire line, avoiding a
                // Substring for most unwrapped lines.
                string segmentText = start == 0 && end >= displayText.Length ? displayText : displayText.Substring(start, end - start);
                TextRenderer.DrawText(g, segmentText, _metrics.Font, new Point(_gutterWidth + TextPadding - _horizontalOffset, paintTop), _theme.Foreground, TextDrawFlags);

                paintTop += lineHeight;
                start = end;
                segmentNumber++;
                // In non-wrap mode each logical line yields exactly one row.
                if (!_wordWrap) break;
            }

            lineNumber++;
        }

        // In characters: at least the widest painted line, or the column already scrolled to plus
        // the number of rows that fit in the height. Example: offset 160, CharWidth 8, 29 rows
        // give 20 + 29 = 49, and a 120-character line raises it to 120.
        _maxVisibleLineWidth = _wordWrap ? 0 : Math.Max(maxDisplayColumns, (long)(_horizontalOffset / Math.Max(1f, _metrics.CharWidth)) + Math.Max(1, (height - TextTopPadding) / lineHeight));

        g.ResetClip();
        if (_showLineNumbers)
        {
            g.FillRectangle(gutterBrush, 0, 0, _gutterWidth, height);
            // Tracks the last numbered line, so a wrapped line gets its number only on its first
            // visible row.
            long shownLine = -1;
            for (int i = 0; i < _visibleRowCount; i++)
            {
                VisualRow row = _visibleRows[i];
                if (row.Line == shownLine) continue;
                shownLine = row.Line;
                string number = (row.Line + 1).ToString();
                // Numbers are right-aligned TextPadding pixels left of the gutter edge; the caret
                // line uses the foreground color to stand out.
                TextRenderer.DrawText(g, number, _metrics.Font, new Point(_gutterWidth - TextPadding - TextWidth(number), row.Y), row.Line == _caret.Line ? _theme.Foreground : _theme.GutterForeground, TextDrawFlags);
            }
            using var border = new Pen(_theme.GutterBorder);
            g.DrawLine(border, _gutterWidth - 1, 0, _gutterWidth - 1, height);
        }

        // The caret is drawn after the state is restored, so it is not clipped. The horizontal
        // range is updated last because it reads the width measured in this paint.
        g.Restore(graphicsState);
        DrawCaret(g, lineHeight);
        UpdateHorizontalScrollRange();
    }

    /// <summary>
    /// The pool grows only when a paint needs more rows than any earlier one.
    /// </summary>
    private VisualRow GetRowSlot(int index)
    {
        if (index < _visibleRows.Count) return _visibleRows[index];
        var row = new VisualRow();
        _visibleRows.Add(row);
        return row;
    }

    /// <summary>
    /// Fills the selected part of one row by intersecting the selection's columns with the row's
    /// segment and measuring pixel offsets from the segment start.
    /// </summary>
    private void DrawSelectionSegment(
        Graphics g,
        Brush brush,
        string text,
        int segmentStart,
        int segmentEnd,
        int selectionStart,
        int selectionEnd,
        int y,
        int lineHeight)
    {
        int from = Math.Max(selectionStart, segmentStart);
        int to = Math.Min(selectionEnd, segmentEnd);
        int baseX = _gutterWidth + TextPadding - _horizontalOffset;

        // No overlap: an empty segment (an empty line) inside the selection still gets a marker at
        // least 2 pixels wide, so selected blank lines are visible.
        if (to <= from)
        {
            // Show the selection boundary marker on the segment that contains it.
            if (segmentStart == segmentEnd && selectionStart <= segmentStart && selectionEnd >= segmentStart)
            {
                int markX = Math.Max(baseX, _gutterWidth);
                g.FillRectangle(brush, markX, y, Math.Max(2, (int)_metrics.CharWidth), lineHeight);
            }
            return;
        }

        int x1 = baseX + MeasureColumns(text, segmentStart, from);
        int x2 = baseX + MeasureColumns(text, segmentStart, to);
        // When the selection continues past this segment's end, the fill is widened by half a
        // character width.
        if (selectionEnd > segmentEnd && segmentEnd > segmentStart)
            x2 += (int)(_metrics.CharWidth / 2f);
        // The fill never starts left of the gutter, even when the text is scrolled horizontally.
        x1 = Math.Max(x1, _gutterWidth);
        g.FillRectangle(brush, x1, y, Math.Max(1, x2 - x1), lineHeight);
    }

    /// <summary>
    /// Draws nothing unless the control has focus and the caret's row was painted in this pass. The
    /// pen width follows DPI: 1 pixel at 96 DPI, 1.5 at 144.
    /// </summary>
    private void DrawCaret(Graphics g, int lineHeight)
    {
        if (!Focused) return;
        VisualRow? row = FindCaretRow();
        if (row is null || row.Y > PaintHeight) return;

        // The column is clamped into the row's segment before measuring, so the x position is
        // taken from that row's own left edge.
        int column = Math.Clamp(_caret.Column, row.SegmentStart, row.SegmentEnd);
        int x = MeasureColumns(row.Text, row.SegmentStart, column);
        int caretX = Math.Max(_gutterWidth, _gutterWidth + TextPadding - _horizontalOffset + x);
        using var pen = new Pen(_theme.Caret, Math.Max(1f, _metrics.Dpi / 96f));
        g.DrawLine(pen, caretX, row.Y + 1, caretX, row.Y + lineHeight - 1);
    }

    /// <summary>
    /// Scans every painted row and keeps the last match. At a wrap boundary, where the column
    /// equals one row's end and the next row's start, the lower row wins.
    /// </summary>
    private VisualRow? FindCaretRow()
    {
        VisualRow? match = null;
        for (int i = 0; i < _visibleRowCount; i++)
        {
            VisualRow row = _visibleRows[i];
            if (row.Line == _caret.Line && _caret.Column >= row.SegmentStart && _caret.Column <= row.SegmentEnd)
                match = row;
        }
        return match;
    }

    /// <summary>
    /// Pixel width of the first count characters with the drawing flags; TextWidth uses it to
    /// right-align line numbers.
    /// </summary>
    private int MeasurePrefix(string text, int count)
    {
        if (string.IsNullOrEmpty(text) || count <= 0) return 0;
        count = Math.Min(count, text.Length);
        return TextRenderer.MeasureText(text.AsSpan(0, count), _metrics.Font, new Size(int.MaxValue, int.MaxValue), TextDrawFlags).Width;
    }

    private int TextWidth(string text) => MeasurePrefix(text, text.Length);

    private bool TryGetSelectionForLine(long line, out int start, out int end, int lineLength)
    {
        start = 0;
        end = 0;

        TextPosition anchor = _anchor;
        TextPosition caret = _caret;
        if (anchor.Line > caret.Line || (anchor.Line == caret.Line && anchor.Column > caret.Column))
        {
            TextPosition swap = caret;
            caret = anchor;
            anchor = swap;
        }

        if (line < anchor.Line || line > caret.Line)
            return false;

        if (anchor.Line == caret.Line)
        {
            // A single-line selection of zero width highlights nothing.
            if (anchor.Column == caret.Column) return false;
            start = anchor.Column;
            end = caret.Column;
            return true;
        }

        if (line == anchor.Line)
        {
            start = anchor.Column;
            end = int.MaxValue;
            return true;
        }

        if (line == caret.Line)
        {
            start = 0;
            end = caret.Column;
            return true;
        }

        start = 0;
        end = int.MaxValue;
        return true;
    }

    /// <summary>
    /// Every tab becomes exactly _tabSize spaces wherever it sits, not padding to the next tab
    /// stop. Example: "a\tb" with size 4 becomes "a    b", six characters. All display columns in
    /// this control index this expanded string.
    /// </summary>
    private string ExpandTabs(string line)
    {
        // Lines without tabs are returned as the same string, with no allocation.
        if (line.IndexOf('\t') < 0)
            return line;

        var builder = new System.Text.StringBuilder(line.Length + 8);
        foreach (char ch in line)
        {
            if (ch == '\t')
                builder.Append(' ', _tabSize);
            else
                builder.Append(ch);
        }
        return builder.ToString();
    }

    private void DrawPlaceholder(Graphics g, int width, int height, string message)
    {
        TextRenderer.DrawText(g, message, _metrics.Font, new Rectangle(0, 0, width, height), _theme.GutterForeground, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }

    /// <summary>
    /// The gutter fits the digits of the line count, with at least three digits and 24 pixels of
    /// padding. Example: 12,345 lines, CharWidth 8 gives 5*8+24 = 64. Without numbers the gutter is
    /// just TextPadding.
    /// </summary>
    private void UpdateGutterWidth()
    {
        if (!_showLineNumbers)
        {
            _gutterWidth = TextPadding;
            return;
        }

        long lineCount = _document?.LineCount ?? 1;
        int digits = Math.Max(3, lineCount.ToString().Length);
        _gutterWidth = (int)Math.Ceiling(digits * _metrics.CharWidth) + 24;
    }

    /// <summary>
    /// A WinForms scroll bar can reach at most Maximum - LargeChange + 1, so Maximum is set to
    /// maxValue + LargeChange - 1 to make Value span [0, maxValue]. Example: 1,000 lines and 29
    /// visible give maxValue 971 and Maximum 999.
    /// </summary>
    private void UpdateScrollBars()
    {
        if (_updatingScroll) return;
        _updatingScroll = true;
        try
        {
            if (_wordWrap)
            {
                // In wrap mode the units are visual rows, read from the table total or the
                // approximate line count, and the current value comes from CurrentFirstVisualRow.
                long wrapVisible = Math.Max(1, VisibleLineCount);
                long wrapTotalRows = _wrapTotalRows > 0 ? _wrapTotalRows : Math.Max(1L, _document?.LineCount ?? 1L);
                long wrapMaxValue = Math.Max(0L, wrapTotalRows - wrapVisible);
                long currentRow = CurrentFirstVisualRow();
                int largeChange = (int)Math.Min(int.MaxValue, wrapVisible);
                _vScroll.LargeChange = largeChange;
                _vScroll.Maximum = (int)Math.Min(int.MaxValue, wrapMaxValue + largeChange - 1);
                // Values are clamped into int range because the scroll bar takes int while rows
                // and lines are long.
                _vScroll.Value = (int)Math.Clamp(currentRow, 0, Math.Min(int.MaxValue, wrapMaxValue));
                // The bar is disabled when everything fits, but it stays visible.
                _vScroll.Enabled = wrapMaxValue > 0;
                return;
            }

            int visible = VisibleLineCount;
            long lineCount = _document?.LineCount ?? 1;
            long maxValue = Math.Max(0L, lineCount - visible);
            int largeChangeRows = Math.Max(1, visible);
            _vScroll.LargeChange = largeChangeRows;
            _vScroll.Maximum = (int)Math.Min(int.MaxValue, maxValue + largeChangeRows - 1);
            _vScroll.Value = (int)Math.Clamp(_firstVisibleLine, 0, maxValue);
            _vScroll.Enabled = maxValue > 0;
        }
        finally
        {
            _updatingScroll = false;
        }
    }

    /// <summary>
    /// Pixel-based range for the horizontal bar, computed after painting. Because maximumColumns is
    /// at least the visible columns plus 40, the range always allows at least 40 character widths
    /// of scrolling.
    /// </summary>
    private void UpdateHorizontalScrollRange()
    {
        if (_updatingScroll || _wordWrap) return;
        _updatingScroll = true;
        try
        {
            // Example: PaintWidth 800, gutter 48, padding 12, CharWidth 8 gives 92 visible
            // columns. A widest line of 120 gives max(160, 132) = 160 columns and 68*8 = 544
            // scrollable pixels.
            long visibleColumns = Math.Max(1, (long)((PaintWidth - _gutterWidth - TextPadding) / Math.Max(1f, _metrics.CharWidth)));
            long maximumColumns = Math.Max(_maxVisibleLineWidth + 40, visibleColumns + 40);
            long maxPixels = Math.Max(0L, maximumColumns - visibleColumns) * Math.Max(1, (int)_metrics.CharWidth);
            _hScroll.LargeChange = (int)Math.Min(int.MaxValue, visibleColumns * Math.Max(1, (int)_metrics.CharWidth));
            _hScroll.Maximum = (int)Math.Min(int.MaxValue, maxPixels + _hScroll.LargeChange - 1L);
            _hScroll.Value = (int)Math.Clamp(_horizontalOffset, 0, maxPixels);
            _hScroll.Enabled = maxPixels > 0;
        }
        finally
        {
            _updatingScroll = false;
        }
    }

    /// <summary>
    /// The scroll value is a visual row in wrap mode and a line number otherwise, matching how
    /// UpdateScrollBars set it up.
    /// </summary>
    private void OnVerticalScroll(object? sender, ScrollEventArgs e)
    {
        if (_updatingScroll) return;

        if (_wordWrap)
            SetScrollRow(e.NewValue);
        else
            _firstVisibleLine = e.NewValue;
        Invalidate();
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnHorizontalScroll(object? sender, ScrollEventArgs e)
    {
        if (_updatingScroll || _wordWrap) return;
        // The value is taken directly as the pixel offset, the same unit
        // UpdateHorizontalScrollRange uses.
        _horizontalOffset = e.NewValue;
        Invalidate();
    }

    /// <summary>
    /// Returning true lets arrows, Tab, Enter and Escape reach OnKeyDown instead of being used for
    /// dialog navigation.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => true;

    protected override bool IsInputChar(char charCode) => true;   // Mono 否则把字母当作菜单助记键

    /// <summary>
    /// Edit keys are tried first; the rest move the caret. Up, Down, PageUp and PageDown move by
    /// logical lines, not wrapped rows, and Shift extends the selection.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_document is null) return;

        if (HandleEditKey(e))
        {
            e.Handled = true;
            return;
        }

        bool handled = true;
        int visibleLines = VisibleLineCount;
        switch (e.KeyCode)
        {
            case Keys.Up:
                MoveCaret(_caret.Line - 1, _caret.Column, e.Shift);
                break;
            case Keys.Down:
                MoveCaret(_caret.Line + 1, _caret.Column, e.Shift);
                break;
            case Keys.Left:
                MoveCaretHorizontal(-1, e.Shift);
                break;
            case Keys.Right:
                MoveCaretHorizontal(1, e.Shift);
                break;
            case Keys.PageUp:
                MoveCaret(_caret.Line - visibleLines, _caret.Column, e.Shift);
                break;
            case Keys.PageDown:
                MoveCaret(_caret.Line + visibleLines, _caret.Column, e.Shift);
                break;
            case Keys.Home:
                MoveCaret(_caret.Line, 0, e.Shift);
                break;
            case Keys.End:
                MoveCaret(_caret.Line, LineLength(_caret.Line), e.Shift);
                break;
            // Only reached for Ctrl combinations that HandleEditKey did not claim.
            case Keys.A when e.Control:
                SelectAllText();
                break;
            default:
                handled = false;
                break;
        }

        if (handled)
            e.Handled = true;
    }

    private void MoveCaretHorizontal(int delta, bool extendSelection)
    {
        long line = _caret.Line;
        int column = _caret.Column + delta;
        if (column < 0)
        {
            if (line > 0)
            {
                line--;
                column = LineLength(line);
            }
            else
            {
                column = 0;
            }
        }
        else if (column > LineLength(line))
        {
            if (line < _document!.LineCount - 1)
            {
                line++;
                column = 0;
            }
            else
            {
                column = LineLength(line);
            }
        }
        MoveCaret(line, column, extendSelection);
    }

    /// <summary>
    /// Clamps to the document and the line's display length. With extendSelection the anchor is set
    /// only when no selection exists yet, so it stays where the selection started.
    /// </summary>
    private void MoveCaret(long line, int column, bool extendSelection)
    {
        if (_document is null) return;
        line = Math.Clamp(line, 0, Math.Max(0L, _document.LineCount - 1L));
        column = Math.Clamp(column, 0, LineLength(line));

        if (extendSelection)
        {
            if (!_hasSelection)
                _anchor = _caret;
            _caret = new TextPosition(line, column);
            _hasSelection = _anchor != _caret;
        }
        else
        {
            _caret = new TextPosition(line, column);
            _anchor = _caret;
            _hasSelection = false;
        }

        // Scrolls before repainting, so the paint already shows the caret.
        EnsureCaretVisible();
        Invalidate();
        CaretChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Display length of one line after tab expansion, or 0 if the line offset is unknown. A
    /// separate reader is used because OnPaint and HitTestRealtime reposition _reader.
    /// </summary>
    private int LineLength(long line)
    {
        if (_document is null) return 0;
        if (!_document.TryGetLineOffset(line, out long offset)) return 0;
        var reader = new LineReader(_document.Buffer);
        reader.Reset(line, offset, line + 1);
        if (!reader.MoveNext()) return 0;
        return ExpandTabs(_document.DecodeLine(reader.Bytes)).Length;
    }

    /// <summary>
    /// In wrap mode it compares visual rows and scrolls just enough to bring the caret row to the
    /// top or bottom edge. Horizontal scrolling is handled only in non-wrap mode.
    /// </summary>
    private void EnsureCaretVisible()
    {
        if (_wordWrap && _document is not null)
        {
            long caretVisualRow = CaretVisualRow();
            long first = CurrentFirstVisualRow();
            long visible = Math.Max(1, VisibleLineCount);
            if (caretVisualRow < first)
            {
                SetScrollRow(caretVisualRow);
            }
            else if (caretVisualRow >= first + visible)
            {
                SetScrollRow(caretVisualRow - visible + 1);
            }
            UpdateScrollBars();
            return;
        }

        int visibleLines = VisibleLineCount;
        if (_caret.Line < _firstVisibleLine)
            _firstVisibleLine = _caret.Line;
        else if (_caret.Line >= _firstVisibleLine + visibleLines)
            _firstVisibleLine = _caret.Line - visibleLines + 1;
        // Horizontal follow in pixels. Example: offset 0, text width 700, caret at 760 pixels sets
        // the offset to 60.
        int caretX = MeasureColumns(ExpandTabs(_document?.GetLineText(_caret.Line) ?? string.Empty), 0, _caret.Column);
        int textWidth = Math.Max(1, PaintWidth - _gutterWidth - TextPadding - TextRightPadding);
        if (caretX < _horizontalOffset)
            _horizontalOffset = caretX;
        else if (caretX > _horizontalOffset + textWidth)
            _horizontalOffset = caretX - textWidth;
        UpdateScrollBars();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        Cursor = Cursors.Default;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        Point mouse = PointToClient(Cursor.Position);
        UpdateCursorShape(mouse.X, mouse.Y);
    }

    /// <summary>
    /// I-beam over the text area; the default arrow over the gutter and below the paint area, where
    /// the horizontal bar sits.
    /// </summary>
    private void UpdateCursorShape(int x, int y)
    {
        Cursor next = x >= _gutterWidth && y >= 0 && y < PaintHeight
            ? Cursors.IBeam
            : Cursors.Default;
        if (Cursor != next)
            Cursor = next;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Focus is taken before the button check, because DrawCaret shows the caret only while
        // focused.
        Focus();
        if (_document is null || e.Button != MouseButtons.Left) return;

        // Mouse capture keeps move events coming while dragging outside the control.
        Capture = true;
        _dragStartPoint = new Point(e.X, e.Y);
        TextPosition hit = HitTest(e.X, e.Y);
        // A triple click selects the whole line from column 0 to its display length and a double
        // click selects a word. Each mode then lets dragging move the caret while the anchor stays
        // put.
        if (e.Clicks >= 3)
        {
            _anchor = new TextPosition(hit.Line, 0);
            _caret = new TextPosition(hit.Line, LineLength(hit.Line));
            _hasSelection = true;
            _dragSelecting = true;
        }
        else if (e.Clicks == 2)
        {
            SelectWord(hit);
            _dragSelecting = true;
        }
        else
        {
            _caret = hit;
            _anchor = hit;
            _hasSelection = false;
            _dragSelecting = true;
        }
        Invalidate();
        CaretChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        UpdateCursorShape(e.X, e.Y);
        if (!_dragSelecting || _document is null) return;
        // Auto-release a stuck drag if the button was released outside the canvas
        // or while ownership was lost, so selection can never "stop working".
        if ((Control.MouseButtons & MouseButtons.Left) == 0)
        {
            _dragSelecting = false;
            return;
        }
        // While dragging, only the caret follows the pointer; EnsureCaretVisible scrolls when the
        // pointer leaves the viewport.
        _caret = HitTest(e.X, e.Y);
        _hasSelection = _anchor != _caret;
        EnsureCaretVisible();
        Invalidate();
        CaretChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragSelecting = false;
        Capture = false;

        // Movement over 8 pixels on either axis counts as a drag. Such a drag is logged when it
        // left no selection or when tracing is on.
        bool dragged = Math.Abs(e.X - _dragStartPoint.X) > 8 || Math.Abs(e.Y - _dragStartPoint.Y) > 8;
        if (dragged && (!_hasSelection || MouseTraceEnabled))
            DiagnoseDrag(e.X, e.Y);
    }

    /// <summary>
    /// Read once when the type is initialized; tracing is on only when the variable is exactly "1".
    /// </summary>
    private static readonly bool MouseTraceEnabled =
        Environment.GetEnvironmentVariable("GNOTE_MOUSE_TRACE") == "1";

    /// <summary>
    /// Appends a snapshot of the drag, selection, scroll and hit-test state to gnote-mouse.log in
    /// the temp folder. The file is deleted first once it passes 128 KiB.
    /// </summary>
    private void DiagnoseDrag(int x, int y)
    {
        try
        {
            string path = Path.Combine(Path.GetTempPath(), "gnote-mouse.log");
            var info = new FileInfo(path);
            if (info.Exists && info.Length > 128 * 1024)
                File.Delete(path);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[{DateTime.Now:HH:mm:ss.fff}] drag");
            sb.AppendLine($"  down=({_dragStartPoint.X},{_dragStartPoint.Y}) up=({x},{y})");
            sb.AppendLine($"  anchor={_anchor} caret={_caret} hasSelection={_hasSelection}");
            sb.AppendLine($"  visibleRows={_visibleRowCount} firstLine={_firstVisibleLine} firstRow={_firstVisibleRow}");
            sb.AppendLine($"  lineCount={_document?.LineCount} wrap={_wordWrap} wrapTable={(_wrapPrefix is not null)}");
            sb.AppendLine($"  hit(down)={HitTest(_dragStartPoint.X, _dragStartPoint.Y)}");
            sb.AppendLine($"  hit(up)  ={HitTest(x, y)}");
            sb.AppendLine($"  paint={PaintWidth}x{PaintHeight} gutter={_gutterWidth}");
            File.AppendAllText(path, sb.ToString());
        }
        catch
        {
            // Diagnostics only.
        }
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Losing capture, for example to another window, ends the drag so later moves do not
        // change the selection.
        if (!Capture)
            _dragSelecting = false;
    }

    /// <summary>
    /// With Ctrl held, each wheel event changes the font by one pixel whatever the delta size.
    /// Otherwise it scrolls by the system's lines per notch. Example: delta +120 with 3 lines
    /// scrolls up 3.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if ((ModifierKeys & Keys.Control) != 0)
        {
            var pixels = _metrics.FontPixels + (e.Delta > 0 ? 1f : -1f);
            SetFontPixels(pixels);
            return;
        }

        if (_document is null) return;
        int lines = Math.Max(1, SystemInformation.MouseWheelScrollLines);
        int delta = -Math.Sign(e.Delta) * lines;
        if (_wordWrap)
        {
            ScrollVisualRows(delta);
        }
        else
        {
            _firstVisibleLine = Math.Clamp(_firstVisibleLine + delta, 0, Math.Max(0L, _document.LineCount - 1L));
            UpdateScrollBars();
            Invalidate();
            ViewChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (_document is null || _document.IsReadOnly) return;
        // Control characters such as Backspace, Tab and Enter are handled in OnKeyDown, so they
        // are skipped here to avoid inserting them twice.
        if (char.IsControl(e.KeyChar)) return;
        e.Handled = true;
        InsertString(e.KeyChar.ToString());
    }

    /// <summary>
    /// Extends from the clicked column over letters, digits and underscores in the expanded line.
    /// Example: clicking column 5 of "foo.bar" selects columns 4..7, "bar". With no word character
    /// on either side, one character is selected.
    /// </summary>
    private void SelectWord(TextPosition position)
    {
        if (_document is null || !_document.TryGetLineOffset(position.Line, out long offset))
            return;

        var reader = new LineReader(_document.Buffer);
        reader.Reset(position.Line, offset, position.Line + 1);
        if (!reader.MoveNext()) return;

        string text = ExpandTabs(_document.DecodeLine(reader.Bytes));
        int column = Math.Clamp(position.Column, 0, text.Length);
        int start = column;
        while (start > 0 && IsWordChar(text[start - 1])) start--;

        int end = column;
        while (end < text.Length && IsWordChar(text[end])) end++;
        if (start == end && column < text.Length)
            end = Math.Min(text.Length, column + 1);

        _anchor = new TextPosition(position.Line, start);
        _caret = new TextPosition(position.Line, end);
        _hasSelection = _anchor != _caret;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// Maps a client point to a line and display column using the rows from the last paint. A y
    /// value above the top padding is treated as the first row.
    /// </summary>
    private TextPosition HitTest(int x, int y)
    {
        if (_document is null) return TextPosition.Zero;

        y = Math.Max(y, TextTopPadding);
        int lineHeight = Math.Max(1, _metrics.LineHeight);
        // The x value relative to the text origin, adjusted for horizontal scroll. Since columns
        // are measured from each row's segment start, this works for wrapped rows too.
        int targetX = x - _gutterWidth - TextPadding + _horizontalOffset;
        for (int i = 0; i < _visibleRowCount; i++)
        {
            VisualRow row = _visibleRows[i];
            if (y >= row.Y && y < row.Y + lineHeight)
            {
                int column = targetX <= 0 ? row.SegmentStart : ColumnInText(row.Text, row.SegmentStart, row.SegmentEnd, targetX);
                return new TextPosition(row.Line, column);
            }
        }

        // Bounded fallback: lay out only the rows from the first visible line down
        // to the bottom of the viewport, never the whole document.
        return HitTestRealtime(y, targetX, lineHeight);
    }

    /// <summary>
    /// Lays out rows again from the first visible line until it finds the one under y, reading at
    /// most one viewport of lines. Below the last line read, it returns column 0 of that line.
    /// </summary>
    private TextPosition HitTestRealtime(int y, int targetX, int lineHeight)
    {
        if (_document is null || _reader is null) return TextPosition.Zero;
        if (!_document.TryGetLineOffset(_firstVisibleLine, out long firstOffset))
            return new TextPosition(_firstVisibleLine, 0);

        float maxColumns = WrapMaxColumns;
        _reader.Reset(_firstVisibleLine, firstOffset, long.MaxValue);

        long currentLine = _firstVisibleLine;
        int top = TextTopPadding;
        y = Math.Max(y, TextTopPadding);

        while (top < PaintHeight && _reader.MoveNext())
        {
            string text = ExpandTabs(_document.DecodeLine(_reader.Bytes));
            int segments = _wordWrap ? CountSegments(text, maxColumns) : 1;
            int start = 0;
            for (int segment = 0; segment < segments; segment++)
            {
                int end = _wordWrap ? FindSegmentEnd(text, start, maxColumns) : text.Length;
                if (y >= top && y < top + lineHeight)
                {
                    int column = targetX <= 0 ? start : ColumnInText(text, start, end, targetX);
                    return new TextPosition(currentLine, column);
                }
                top += lineHeight;
                start = end;
            }
            currentLine++;
        }

        return new TextPosition(Math.Max(0L, currentLine - 1), 0);
    }

    /// <summary>
    /// Pixel width of text[start,end) with both ends clamped to the string; empty or reversed
    /// ranges give 0.
    /// </summary>
    private int MeasureColumns(string text, int start, int end)
    {
        if (end <= start || text.Length == 0) return 0;
        int safeStart = Math.Max(0, start);
        int safeEnd = Math.Min(end, text.Length);
        if (safeEnd <= safeStart) return 0;

        // Measure ONLY the visible segment, not the whole logical line.
        return TextRenderer.MeasureText(text.AsSpan(safeStart, safeEnd - safeStart), _metrics.Font, new Size(int.MaxValue, int.MaxValue), TextDrawFlags).Width;
    }

    /// <summary>
    /// Binary search for the first character whose end lies past targetX, then rounds to the nearer
    /// boundary. Example with 8-pixel characters: targetX 21 lands in character 2 (16..24) and
    /// gives column 3, while 19 gives 2.
    /// </summary>
    private int ColumnInText(string text, int start, int end, int targetX)
    {
        if (end <= start) return start;
        int lo = start;
        int hi = end - 1;

        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (MeasureColumns(text, start, mid + 1) <= targetX)
                lo = mid + 1;
            else
                hi = mid;
        }

        int left = MeasureColumns(text, start, lo);
        int right = MeasureColumns(text, start, Math.Min(end, lo + 1));
        int midX = (left + right) / 2;
        return targetX >= midX ? Math.Min(end, lo + 1) : lo;
    }

    /// <summary>
    /// Ctrl shortcuts are always reported as handled, even on a read-only document where only Copy
    /// acts. Plain edit keys are claimed only when the document is writable.
    /// </summary>
    private bool HandleEditKey(KeyEventArgs e)
    {
        if (_document is null || _editor is null)
            return false;

        bool readOnly = _document.IsReadOnly;
        if (e.Control)
        {
            switch (e.KeyCode)
            {
                case Keys.Z:
                    if (!readOnly) UndoEdit();
                    return true;
                case Keys.Y:
                    if (!readOnly) RedoEdit();
                    return true;
                case Keys.C:
                    Copy();
                    return true;
                case Keys.X:
                    if (!readOnly) Cut();
                    return true;
                case Keys.V:
                    if (!readOnly) Paste();
                    return true;
                default:
                    return false;
            }
        }

        if (readOnly)
            return false;

        switch (e.KeyCode)
        {
            case Keys.Back:
                DeleteBackward();
                return true;
            case Keys.Delete:
                DeleteForward();
                return true;
            case Keys.Tab:
                if (e.Shift) OutdentCurrentLine();
                else InsertString("\t");
                return true;
            case Keys.Enter:
                InsertNewLine();
                return true;
            case Keys.Escape:
                // Escape only hides the selection; the caret and anchor stay where they are.
                _hasSelection = false;
                Invalidate();
                return true;
            default:
                return false;
        }
    }

    // Enter keeps the current line's leading tabs/spaces so typing continues at the
    // same indentation level (auto-indent).
    private void InsertNewLine()
    {
        if (_document is null) return;
        string raw = _document.GetRawLine(_caret.Line);
        var indent = new System.Text.StringBuilder();
        foreach (char c in raw)
        {
            if (c is not ('\t' or ' ')) break;
            indent.Append(c);
        }
        // Line keeps its own terminator, so the indent goes after the new break.
        InsertString(_document.Eol + indent);
    }

    /// <summary>
    /// Replaces the selection, or inserts at the caret, with the text encoded in the buffer's
    /// encoding, then fixes the caret and finishes through AfterEdit. Empty text or a read-only
    /// document does nothing.
    /// </summary>
    public void InsertString(string text)
    {
        if (_document is null || _editor is null || _document.IsReadOnly || text.Length == 0)
            return;

        // With no selection, the range is the caret's byte offset for both ends, which makes this
        // an insert.
        if (!TryGetSelectionByteRange(out long start, out long end))
            return;

        byte[] bytes = _document.BufferEncoding.GetBytes(text);
        bool multiline = text.IndexOf('\n') >= 0 || text.IndexOf('\r') >= 0;
        if (end > start)
        {
            _editor.Replace(start, (int)(end - start), bytes, start);
            SetCaretByByteOffset(start + bytes.Length);
        }
        else
        {
            _editor.Insert(start, bytes, start);
            // Multi-line inserts map the caret back from the byte offset. Single-line inserts
            // shift the column directly, avoiding a line lookup on each keystroke.
            if (multiline)
                SetCaretByByteOffset(start + bytes.Length);
            else
                AdvanceCaretInline(text);
        }
        AfterEdit();
    }

    // Advance the caret by an inline string's display width without re-indexing or
    // re-wrapping the whole document (insertion changes display width only by tabs).
    private void AdvanceCaretInline(string text)
    {
        // Example: caret at column 4 with tab size 4; inserting "\t" moves it to column 8.
        int width = text.IndexOf('\t') >= 0 ? ExpandTabs(text).Length : text.Length;
        _caret = new TextPosition(_caret.Line, _caret.Column + width);
        _anchor = _caret;
        _hasSelection = false;
    }

    public void DeleteSelection()
    {
        if (!_hasSelection || _editor is null) return;
        if (!TryGetSelectionByteRange(out long start, out long end) || end <= start) return;
        // The caret goes to the start of the deleted range with no selection.
        _editor.Delete(start, (int)(end - start), start);
        SetCaretByByteOffset(start);
        AfterEdit();
    }

    private void DeleteBackward()
    {
        if (_hasSelection)
        {
            DeleteSelection();
            return;
        }

        if (_editor is null || !TryResolvePosition(_caret, out long offset) || offset <= 0)
            return;

        // Steps back by one whole encoded character, so a multi-byte character is deleted as a
        // unit.
        long start = PreviousCharStart(offset);
        long beforeStart = PreviousCharStart(start);
        // Example: with "\r\n" just before the caret, the "\n" is found first and the range is
        // extended back over "\r", so one Backspace joins the lines.
        if (GetTextRange(start, offset - start) == "\n" && GetTextRange(beforeStart, start - beforeStart) == "\r")
            start = beforeStart;   // \r\n is one line break
        _editor.Delete(start, (int)(offset - start), start);
        SetCaretByByteOffset(start);
        AfterEdit();
    }

    private void DeleteForward()
    {
        if (_hasSelection)
        {
            DeleteSelection();
            return;
        }

        if (_editor is null || _document is null || !TryResolvePosition(_caret, out long offset))
            return;

        // At the end of the buffer there is nothing to delete.
        if (offset >= _document.Buffer.Length)
            return;

        long end = NextCharStart(offset);
        if (end <= offset)
            return;
        long afterEnd = NextCharStart(end);
        // A "\r" followed by "\n" is deleted together, mirroring DeleteBackward.
        if (GetTextRange(offset, end - offset) == "\r" && GetTextRange(end, afterEnd - end) == "\n")
            end = afterEnd;   // \r\n is one line break

        _editor.Delete(offset, (int)(end - offset), offset);
        SetCaretByByteOffset(offset);
        AfterEdit();
    }

    public void Copy()
    {
        if (!_hasSelection || _document is null) return;
        string text = GetSelectedText();
        if (text.Length > 0)
            Clipboard.SetText(text);
    }

    /// <summary>
    /// Decodes the raw selected bytes, so tabs and line breaks come out as stored, not expanded.
    /// </summary>
    public string GetSelectedText()
    {
        if (!_hasSelection || _document is null) return string.Empty;
        if (!TryGetSelectionByteRange(out long start, out long end) || end <= start) return string.Empty;
        return _document.BufferEncoding.GetString(ReadBytes(start, (int)(end - start)));
    }

    public void Cut()
    {
        // Copy runs first, so the clipboard holds the text before it is removed; a read-only
        // document never reaches Cut.
        Copy();
        DeleteSelection();
    }

    public bool TryGetSelectionOffsets(out long start, out long end) => TryGetSelectionByteRange(out start, out end);

    /// <summary>Inclusive line span of the selection; the caret line when there is
    /// no selection.</summary>
    public (long Start, long End) SelectionLineSpan
    {
        get
        {
            if (!_hasSelection)
                return (_caret.Line, _caret.Line);
            return _anchor.Line <= _caret.Line ? (_anchor.Line, _caret.Line) : (_caret.Line, _anchor.Line);
        }
    }

    /// <summary>Raw text in [start, start+length) bytes (reads the buffer, not the
    /// selection).</summary>
    public string GetTextRange(long start, long length)
    {
        // Returns empty for a non-positive length or a start outside the buffer. A length running
        // past the end is cut at the buffer end.
        if (_document is null || length <= 0 || start < 0 || start >= _document.Buffer.Length)
            return string.Empty;
        int count = (int)Math.Min(length, _document.Buffer.Length - start);
        return _document.BufferEncoding.GetString(ReadBytes(start, count));
    }

    /// <summary>Replace the raw byte range [start,end) with text and place the caret
    /// at a raw byte offset.</summary>
    public void ReplaceOffsets(long start, long end, string text, long caretOffset)
    {
        if (_document is null || _editor is null || _document.IsReadOnly)
            return;
        // The range is clamped into the buffer with end not before start. The caret is kept inside
        // the inserted text: start 10, end 15, 3 bytes and caretOffset 100 give caret 13.
        long length = _document.Buffer.Length;
        start = Math.Clamp(start, 0, length);
        end = Math.Clamp(end, start, length);
        byte[] bytes = _document.BufferEncoding.GetBytes(text ?? string.Empty);
        _editor.Replace(start, (int)(end - start), bytes, start);
        SetCaretByByteOffset(Math.Clamp(caretOffset, start, start + bytes.Length));
        AfterEdit();
    }

    public void Paste()
    {
        if (_document is null || _document.IsReadOnly)
            return;

        if (!Clipboard.ContainsText())
            return;

        string text = Clipboard.GetText();
        if (text.Length == 0)
            return;

        // Clipboard line breaks are converted before insertion, so InsertString treats multi-line
        // paste like any multi-line insert.
        InsertString(NormalizeNewlines(text));
    }

    private string NormalizeNewlines(string text)
    {
        // Match the document's own line terminator so pasted text round-trips to
        // the same EOL as the surrounding lines.
        string eol = _document?.Eol ?? "\r\n";
        // Every break form is turned into "\n" first, then into the document's break. Example:
        // "a\r\nb\rc" becomes "a\nb\nc", then "a\r\nb\r\nc" for a "\r\n" document.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        return eol == "\n" ? text : text.Replace("\n", eol);
    }

    public void UndoEdit()
    {
        if (_editor is null) return;
        // The editor reports the byte offset where the caret should land; nothing changes when
        // there is no step to undo.
        if (_editor.Undo(out long offset))
        {
            SetCaretByByteOffset(offset);
            AfterEdit();
        }
    }

    public void RedoEdit()
    {
        if (_editor is null) return;
        if (_editor.Redo(out long offset))
        {
            SetCaretByByteOffset(offset);
            AfterEdit();
        }
    }

    /// <summary>
    /// The selection runs from (0,0) to the end of the last line. The view is not scrolled to the
    /// caret; only the scroll ranges are refreshed.
    /// </summary>
    public void SelectAllText()
    {
        if (_document is null) return;
        _anchor = TextPosition.Zero;
        long lastLine = Math.Max(0L, _document.LineCount - 1);
        _caret = new TextPosition(lastLine, LineLength(lastLine));
        _hasSelection = _anchor != _caret;
        UpdateScrollBars();
        Invalidate();
        CaretChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Order matters: the wrap index is rebuilt before EnsureCaretVisible, which reads it, and
    /// events fire last so handlers see the final caret and view. Focus returns to the control when
    /// the edit came while focus was elsewhere.
    /// </summary>
    private void AfterEdit()
    {
        RebuildWrapIndexForInteractive();
        EnsureCaretVisible();
        UpdateScrollBars();
        Invalidate();
        if (IsHandleCreated && !ContainsFocus)
            Focus();
        CaretChanged?.Invoke(this, EventArgs.Empty);
        DocumentEdited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Gives byte offsets with start at or before end by ordering the positions first. It fails if
    /// either end cannot be mapped to a byte offset.
    /// </summary>
    private bool TryGetSelectionByteRange(out long start, out long end)
    {
        start = 0;
        end = 0;
        if (!_hasSelection)
        {
            if (!TryResolvePosition(_caret, out long offset))
                return false;
            start = offset;
            end = offset;
            return true;
        }

        TextPosition first = _anchor;
        TextPosition second = _caret;
        if (first.Line > second.Line || (first.Line == second.Line && first.Column > second.Column))
        {
            TextPosition swap = first;
            first = second;
            second = swap;
        }

        if (!TryResolvePosition(first, out start))
            return false;
        return TryResolvePosition(second, out end);
    }

    /// <summary>
    /// Line start offset plus the encoded byte count of the raw characters before the column.
    /// Example: a UTF-8 line at byte 100 with raw prefix "éa" gives 103. It fails on unknown lines
    /// and on columns beyond the raw text.
    /// </summary>
    private bool TryResolvePosition(TextPosition position, out long byteOffset)
    {
        byteOffset = 0;
        if (_document is null) return false;
        if (!_document.TryGetLineOffset(position.Line, out long lineOffset))
            return false;

        // Map the display column back to the raw bytes on the line.
        var line = LineText.FromRaw(_document.GetRawLine(position.Line), _tabSize);
        if (line.RawLength == 0 && position.Column > 0)
            return false;
        int rawChar = line.DisplayToRaw(position.Column);
        if (rawChar > line.RawLength) return false;
        byteOffset = lineOffset + _document.BufferEncoding.GetByteCount(line.Raw.AsSpan(0, rawChar));
        return true;
    }

    /// <summary>
    /// Collapses any selection onto the new caret position.
    /// </summary>
    private void SetCaretByByteOffset(long offset)
    {
        TextPosition position = PositionFromByteOffset(offset);
        _caret = position;
        _anchor = position;
        _hasSelection = false;
    }

    /// <summary>
    /// Reversed ranges are swapped; the anchor sits at the start and the view scrolls to the end.
    /// </summary>
    public void SelectByteRange(long start, long end)
    {
        if (_document is null) return;
        if (end < start) (start, end) = (end, start);

        TextPosition anchor = PositionFromByteOffset(start);
        TextPosition caret = PositionFromByteOffset(end);
        _anchor = anchor;
        _caret = caret;
        _hasSelection = anchor != caret;
        EnsureCaretVisible();
        Invalidate();
        CaretChanged?.Invoke(this, EventArgs.Empty);
    }

    private TextPosition PositionFromByteOffset(long offset)
    {
        if (_document is null)
            return _caret;

        // An offset at or past the end of the buffer maps to the end of the last line.
        if (offset >= _document.Buffer.Length)
        {
            long last = Math.Max(0L, _document.LineCount - 1L);
            return new TextPosition(last, LineLength(last));
        }

        // If the line for the offset cannot be found, the current caret is returned unchanged.
        if (!_document.TryGetLineOfOffset(offset, out long line, out long lineOffset))
            return _caret;

        long localOffset = Math.Max(0L, offset - lineOffset);
        var displayLine = LineText.FromRaw(_document.GetRawLine(line), _tabSize);
        int rawChars = 0;
        // Decodes the bytes from the line start up to the offset and counts the characters, then
        // converts that raw count to a display column through LineText.
        if (localOffset > 0)
            rawChars = _document.BufferEncoding.GetString(ReadBytes(lineOffset, (int)localOffset)).Length;
        rawChars = Math.Clamp(rawChars, 0, displayLine.RawLength);
        return new TextPosition(line, displayLine.RawToDisplay(rawChars));
    }

    /// <summary>
    /// Finds where the character before offset begins by decoding 1 to 4 trailing bytes and taking
    /// the shortest run that yields one valid character or a surrogate pair. Example: for the UTF-8
    /// bytes of "é", one byte decodes to U+FFFD and two decode to 'é', giving offset - 2.
    /// </summary>
    private long PreviousCharStart(long offset)
    {
        if (_document is null) return Math.Max(0, offset - 1);
        int maximum = (int)Math.Min(4, offset);
        byte[] bytes = ReadBytes(offset - maximum, maximum);
        for (int length = 1; length <= maximum; length++)
        {
            string decoded = _document.BufferEncoding.GetString(bytes, maximum - length, length);
            if ((decoded.Length == 1 && decoded[0] != '\uFFFD') || (decoded.Length == 2 && char.IsSurrogatePair(decoded[0], decoded[1])))
                return offset - length;
        }
        return offset - 1;
    }

    private long NextCharStart(long offset)
    {
        if (_document is null) return offset + 1;
        // At the end of the buffer it returns offset itself, which DeleteForward treats as nothing
        // to delete.
        int maximum = (int)Math.Min(4L, _document.Buffer.Length - offset);
        if (maximum <= 0) return offset;
        byte[] bytes = ReadBytes(offset, maximum);
        for (int length = 1; length <= maximum; length++)
        {
            string decoded = _document.BufferEncoding.GetString(bytes, 0, length);
            if ((decoded.Length == 1 && decoded[0] != '\uFFFD') || (decoded.Length == 2 && char.IsSurrogatePair(decoded[0], decoded[1])))
                return offset + length;
        }
        return offset + 1;
    }

    /// <summary>
    /// Reads in a loop because a single Read may return fewer bytes. If the buffer ends early, the
    /// array is shrunk to the bytes actually read.
    /// </summary>
    private byte[] ReadBytes(long offset, int length)
    {
        if (_document is null || length <= 0) return Array.Empty<byte>();

        byte[] bytes = new byte[length];
        int total = 0;
        while (total < length)
        {
            int read = _document.Buffer.Read(offset + total, bytes.AsSpan(total));
            if (read <= 0)
                break;
            total += read;
        }
        if (total < length)
            Array.Resize(ref bytes, total);
        return bytes;
    }

    protected override void WndProc(ref Message m)
    {
        // The IME controller sees each message before the base control processes it.
        _ime?.HandleMessage(ref m);
        base.WndProc(ref m);
    }

    /// <summary>
    /// Client point of the caret from the painted rows, or (1,1) when the caret's row is not on
    /// screen; both coordinates are at least 1.
    /// </summary>
    private Point GetCaretClientPoint()
    {
        VisualRow? row = FindCaretRow();
        if (row is null) return new Point(1, 1);
        int column = Math.Clamp(_caret.Column, row.SegmentStart, row.SegmentEnd);
        int x = _gutterWidth + TextPadding - _horizontalOffset + MeasureColumns(row.Text, row.SegmentStart, column);
        return new Point(Math.Max(1, x), Math.Max(1, row.Y));
    }

    /// <summary>
    /// Works on the start of the line whatever the caret column is, and leaves the caret at the
    /// line start afterwards.
    /// </summary>
    private void OutdentCurrentLine()
    {
        if (_document is null || _editor is null || _document.IsReadOnly) return;
        string raw = _document.GetRawLine(_caret.Line);
        int length = 0;
        // Remove one Tab or up to 4 leading spaces (one tab level).
        if (raw.Length > 0 && raw[0] == '\t') length = 1;
        else while (length < 4 && length < raw.Length && raw[length] == ' ') length++;
        if (length == 0 || !_document.TryGetLineOffset(_caret.Line, out long lineOffset)) return;
        int byteCount = _document.BufferEncoding.GetByteCount(raw.AsSpan(0, length));
        _editor.Delete(lineOffset, byteCount, lineOffset);
        SetCaretByByteOffset(lineOffset);
        AfterEdit();
    }

    /// <summary>
    /// Uses the full RebuildWrapIndex rather than the size-limited interactive one, then refreshes
    /// both scroll ranges and repaints.
    /// </summary>
    public void NotifyContentChanged()
    {
        RebuildWrapIndex();
        UpdateScrollBars();
        UpdateHorizontalScrollRange();
        Invalidate();
    }

    // One wrapped row of a logical line.
    private sealed class VisualRow
    {
        public long Line;
        public int SegmentIndex;
        public int SegmentStart;
        public int SegmentEnd;
        public int Y;
        public string Text = string.Empty;
    }

    /// <summary>
    /// Disposes the font metrics and both scroll bars along with the control.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _metrics.Dispose();
            _vScroll.Dispose();
            _hScroll.Dispose();
        }
        base.Dispose(disposing);
    }
}
