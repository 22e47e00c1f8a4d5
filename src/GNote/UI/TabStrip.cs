using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GNote.Rendering;
using GNote.Workspace;

namespace GNote.UI;

/// <summary>
/// Editor tabs: renders the tab strip above the editing area,
/// hit-tests clicks and close buttons and forwards them as events; it holds no
/// document state — all tabs live in the <c>DocumentWorkspace</c>. The owner wires
/// the events and re-attaches after workspace-wide replacements.
/// </summary>
public sealed class TabStrip : Control
{
    private const int StripHeight = 36;
    private const int MinTabWidth = 110;
    private const int MaxTabWidth = 240;
    // Width of the close-button hit area (the button scales at 18 px inside);
    // reserved by the text truncation as well.
    private const int CloseWidth = 22;
    private const int TabPadding = 12;
    private const int TabGap = 2;
    // The top margin of the tabs lets the toolbar/frame colour shine through above
    // an unselected tab, which makes it read as a tab in its own right; at the same
    // time this keeps the separator under the row clearly visible.
    private const int TabTopMargin = 5;
    // Exactly one radius everywhere tabs look: the active tab and the hover state.
    private const int CornerRadius = 5;
    /// <summary>
    /// Distinct from -1 (none) and from every tab index (0 and up).
    /// </summary>
    private const int NewButtonHover = -2;

    // Tab at the cursor: index, -1 for none, or NewButtonHover for the + button.
    // The close-hot index marks the tab whose close button is under the cursor.
    private int _hoverIndex = -1;
    private int _closeHotIndex = -1;
    private int _dragIndex = -1;
    private int _dropIndex = -1;

    private DocumentWorkspace? _workspace;
    private Point _dragOrigin;
    private bool _dragging;

    // Hit areas in client coordinates, rebuilt at the start of each paint pass.
    private readonly List<TabLayout> _layout = new();
    private TextTheme _theme = TextTheme.Light;

    public TabStrip()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.AllPaintingInWmPaint, true);
        Height = StripHeight;
        Dock = DockStyle.Top;
    }

    /// <summary>A tab became active (click). Index into the workspace.</summary>
    public event Action<int>? TabActivated;

    /// <summary>A tab's close button was clicked (or middle-clicked).</summary>
    public event Action<int>? TabCloseRequested;

    /// <summary>The + button was clicked.</summary>
    public event Action? NewTabRequested;

    /// <summary>
    /// Connects the strip to a workspace (or a replacement one).
    /// </summary>
    public void Attach(DocumentWorkspace workspace)
    {
        // Unhooks the previous workspace so it no longer repaints this strip; re-attaching the
        // same workspace leaves exactly one handler.
        if (_workspace != null)
        {
            _workspace.Changed -= OnWorkspaceChanged;
        }
        _workspace = workspace;
        _workspace.Changed += OnWorkspaceChanged;
        Invalidate();
    }

    public void ApplyTheme(TextTheme theme)
    {
        _theme = theme;
        Invalidate();
    }

    private void OnWorkspaceChanged(object? sender, EventArgs e)
    {
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        using (var bg = new SolidBrush(_theme.ChromeBackground))
        {
            g.FillRectangle(bg, 0, 0, Width, Height);
        }
        // Hit tests between paints use the layout of the last paint; a workspace change becomes
        // clickable only after the Invalidate it triggers has painted.
        BuildLayout();

        // Separator: active tab → content area.
        using (Pen separator = new Pen(_theme.GutterBorder))
        {
            // Drawn before the tabs so that the active tab can erase it under itself.
            g.DrawLine(separator, 0, Height - 1, Width, Height - 1);
        }

        foreach (TabLayout item in _layout)
        {
            DrawTab(g, item);
        }
        DrawNewButton(g);
        DrawDropIndicator(g);
    }

    /// <summary>Rebuilds the hit areas for the current tab set and widths.</summary>
    private void BuildLayout()
    {
        _layout.Clear();
        if (_workspace == null)
        {
            return;
        }
        int x = TabGap;
        for (int i = 0; i < _workspace.Count; i++)
        {
            DocumentTab tab = _workspace.Tabs[i];
            int textWidth = TextRenderer.MeasureText(BuildTitle(tab), Font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding).Width;
            // Space for the dirty marker (scales with the DPI), dynamic width.
            int dirtyWidth = tab.IsDirty ? Scale(5) + Scale(7) : 0;
            // Padding and the width limits are not DPI-scaled, the dirty marker is. At 96 DPI,
            // text 60 gives 60 + 24 + 22 = 106, clamped to 110; dirty it is 106 + 12 = 118.
            int width = Math.Clamp(textWidth + TabPadding * 2 + CloseWidth + dirtyWidth, MinTabWidth, MaxTabWidth);
            // The tab reaches the bottom of the strip, so its bottom edge lies on the separator
            // row.
            var bounds = new Rectangle(x, TabTopMargin, width, Height - TabTopMargin);
            int closeSize = Scale(18);
            // At 96 DPI with height 36 the bounds are 31 high, so the 18 px button starts 5 + 6 =
            // 11 from the top.
            var close = new Rectangle(bounds.Right - CloseWidth - Scale(4),
                bounds.Top + (bounds.Height - closeSize) / 2, closeSize, closeSize);
            _layout.Add(new TabLayout(i, bounds, close));
            x += width + TabGap;
        }
    }

    /// <summary>The title including filename truncation with ellipsis (24 characters).</summary>
    private static string BuildTitle(DocumentTab tab)
    {
        string title = tab.Title;
        if (title.Length <= 24)
        {
            return title;
        }
        string extension = Path.GetExtension(title);
        string stem = Path.GetFileNameWithoutExtension(title);
        // "averyveryverylongfilename.txt" (29 characters) keeps 24 - 4 - 1 = 19 stem characters,
        // giving 24 in all. At least 6 stem characters stay even with long extensions. A stem
        // already within keep returns the title unchanged, and EndEllipsis cuts it when drawing.
        int keep = Math.Max(6, 24 - extension.Length - 1);
        return stem.Length > keep ? $"{stem.AsSpan(0, keep)}…{extension}" : title;
    }

    private void DrawTab(Graphics g, TabLayout item)
    {
        // Skips layout entries for tabs the workspace no longer holds.
        if (_workspace == null || item.Index >= _workspace.Count)
        {
            return;
        }
        DocumentTab tab = _workspace.Tabs[item.Index];
        bool active = item.Index == _workspace.ActiveIndex;
        bool hover = item.Index == _hoverIndex;
        Rectangle bounds = item.Bounds;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Background. The active tab is a pill with rounded top corners in the
        // content-background colour and a border; its bottom line is erased so the
        // tab flows into the editing area. A hovered tab gets a filled pill.
        if (active)
        {
            using (GraphicsPath body = RoundedTopRect(bounds, Scale(CornerRadius)))
            using (var fill = new SolidBrush(_theme.Background))
            using (var border = new Pen(_theme.GutterBorder))
            {
                g.FillPath(fill, body);
                g.DrawPath(border, body);
                // Erase the border's bottom line — the tab flows into the editing area.
                using (var seal = new SolidBrush(_theme.Background))
                {
                    // Covers the separator under the active tab but spares the left border pixel.
                    g.FillRectangle(seal, bounds.Left + 1, bounds.Bottom - 1, bounds.Width - 1, 1);
                }
            }
        }
        else if (hover)
        {
            using (GraphicsPath body = RoundedTopRect(bounds, Scale(CornerRadius)))
            using (var fill = new SolidBrush(_theme.TabHoverBackground))
            {
                g.FillPath(fill, body);
            }
        }
        g.SmoothingMode = SmoothingMode.None;

        // Title + dirty marker. Both stay vertically centred so that the
        // proportions hold while the window/DPI scales.
        int dirtySize = Scale(5);
        int dirtyGap = Scale(7);
        // Reserve for the dirty marker plus gap.
        int dirtyBlock = tab.IsDirty ? dirtySize + dirtyGap : 0;
        int textLeft = bounds.Left + TabPadding;
        // Text stops with a small gap to the close button; so the text never
        // "runs under" the glyph.
        int textRight = bounds.Right - CloseWidth - Scale(2) - dirtyBlock;
        var textRect = new Rectangle(textLeft, bounds.Top, Math.Max(0, textRight - textLeft), bounds.Height);
        TextRenderer.DrawText(g, BuildTitle(tab), Font, textRect,
            active ? _theme.Foreground : _theme.GutterForeground,
            TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        if (tab.IsDirty)
        {
            SmoothingMode mode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var dirty = new SolidBrush(active ? _theme.Caret : _theme.GutterForeground))
            {
                // At 96 DPI the block is 12 px wide and the 5 px dot starts 3 px into it.
                int dx = textRight + dirtyGap / 2;
                int dy = bounds.Top + (bounds.Height - dirtySize) / 2;
                g.FillEllipse(dirty, dx, dy, dirtySize, dirtySize);
                g.SmoothingMode = mode;
            }
        }

        // The X shows only on the active or hovered tab, but HitTab reports the close area on
        // every tab.
        DrawCloseGlyph(g, item, active || hover);
    }

    /// <summary>Thin X as the close-button hit area indicator (scaled with the DPI).</summary>
    private void DrawCloseGlyph(Graphics g, TabLayout item, bool visible)
    {
        if (!visible)
        {
            return;
        }
        bool hot = item.Index == _closeHotIndex;
        using (var pen = new Pen(hot ? _theme.Foreground : _theme.GutterForeground, 1.2f))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle b = item.Close;
            int inset = 5;
            g.DrawLine(pen, b.Left + inset, b.Top + inset, b.Right - inset, b.Bottom - inset);
            g.DrawLine(pen, b.Right - inset, b.Top + inset, b.Left + inset, b.Bottom - inset);
        }
    }

    /// <summary>Hit area and paint rect of the + button (scale with the DPI).</summary>
    private Rectangle NewButtonBounds()
    {
        // The + button follows the last tab. With no tabs it sits at a fixed left offset.
        int x = _layout.Count > 0 ? _layout[^1].Bounds.Right + TabGap + Scale(4) : Scale(6);
        int size = Scale(26);
        return new Rectangle(x, (Height - size) / 2, size, size);
    }

    private void DrawNewButton(Graphics g)
    {
        Rectangle bounds = NewButtonBounds();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (_hoverIndex == NewButtonHover)
        {
            using (GraphicsPath path = RoundedRect(bounds, Scale(4)))
            using (var fill = new SolidBrush(_theme.TabHoverBackground))
            {
                g.FillPath(fill, path);
            }
        }
        using var glyph = new Pen(_theme.GutterForeground, 1.4f);
        int cx = bounds.Left + bounds.Width / 2;
        int cy = bounds.Top + bounds.Height / 2;
        int arm = Scale(5);
        g.DrawLine(glyph, cx - arm, cy, cx + arm, cy);
        g.DrawLine(glyph, cx, cy - arm, cx, cy + arm);
        g.SmoothingMode = SmoothingMode.None;
    }

    /// <summary>Thin insertion indicator (line during drag).</summary>
    private void DrawDropIndicator(Graphics g)
    {
        if (_dropIndex < 0)
        {
            return;
        }
        // Drop index Count, past the last tab, draws at the last tab's right edge.
        int x = _dropIndex < _layout.Count
            ? _layout[_dropIndex].Bounds.Left
            : (_layout.Count > 0 ? _layout[^1].Bounds.Right : 0);
        using var pen = new Pen(_theme.Caret, 2);
        g.DrawLine(pen, x, 2, x, Height - 3);
    }

    private int Scale(int value)
    {
        // Converts a 96-DPI value to the current DPI, never below 1. At 144 DPI Scale(5) is 8; at
        // 120 DPI it is 6.
        return Math.Max(1, (int)Math.Round(value * DpiHelper.Of(this) / 96f));
    }

    /// <summary>Rectangle with rounded top corners, square bottom corners.</summary>
    private static GraphicsPath RoundedTopRect(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        int diameter = Math.Max(1, radius * 2);
        // Too small for the radius (maximised, low DPI) → square corners
        // instead of degenerating to a sliver.
        if (radius <= 0 || bounds.Width < diameter || bounds.Height < diameter)
        {
            path.AddRectangle(bounds);
            return path;
        }
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        // Bottom edge; CloseFigure then adds the left side back to the first arc.
        path.AddLine(bounds.Right, bounds.Bottom, bounds.Left, bounds.Bottom);
        path.CloseFigure();
        return path;
    }

    /// <summary>Rectangle with all 4 corners rounded.</summary>
    private static GraphicsPath RoundedRect(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        int diameter = Math.Max(1, radius * 2);
        if (radius <= 0 || bounds.Width < diameter || bounds.Height < diameter)
        {
            path.AddRectangle(bounds);
            return path;
        }
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // A drag starts only once the cursor leaves half the system drag size around the press
        // point, so a plain click only activates.
        if (!_dragging && _dragIndex >= 0 && e.Button == MouseButtons.Left)
        {
            Size dragSize = SystemInformation.DragSize;
            _dragging = Math.Abs(e.X - _dragOrigin.X) > dragSize.Width / 2
                || Math.Abs(e.Y - _dragOrigin.Y) > dragSize.Height / 2;
        }
        // While dragging, hover and close-hot states stay frozen.
        if (_dragging && _dragIndex >= 0)
        {
            _dropIndex = ResolveDropIndex(e.X);
            Invalidate();
            return;
        }
        bool onClose = false;
        Rectangle plus = NewButtonBounds();
        bool onPlus = plus.Contains(e.X, e.Y);
        // Checked before the tabs; the + button lies to their right and never overlaps them.
        int newHover = onPlus ? NewButtonHover : HitTab(e.X, e.Y, out onClose);
        int newCloseHot = onClose ? newHover : -1;
        if (newHover != _hoverIndex || newCloseHot != _closeHotIndex)
        {
            _hoverIndex = newHover;
            _closeHotIndex = newCloseHot;
            Invalidate();
        }
        Cursor = onClose || onPlus ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hoverIndex = -1;
        _closeHotIndex = -1;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (_workspace == null)
        {
            return;
        }
        int index = HitTab(e.X, e.Y, out bool onClose);
        // A middle click anywhere on a tab closes it without activating it.
        if (e.Button == MouseButtons.Middle)
        {
            if (index >= 0)
            {
                TabCloseRequested?.Invoke(index);
            }
            return;
        }
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        if (NewButtonBounds().Contains(e.X, e.Y))
        {
            NewTabRequested?.Invoke();
            return;
        }
        if (index < 0)
        {
            return;
        }
        if (onClose)
        {
            TabCloseRequested?.Invoke(index);
            return;
        }
        // Activation happens on press. The drag is only armed here and starts in OnMouseMove.
        TabActivated?.Invoke(index);
        _dragIndex = index;
        _dragOrigin = e.Location;
        _dragging = false;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_dragging && _dragIndex >= 0 && _dropIndex >= 0 && _dropIndex != _dragIndex)
        {
            // Insertion position N refers to the row "between tab N-1 and N"; moving
            // to the right therefore has to drop one position.
            int target = _dropIndex > _dragIndex ? _dropIndex - 1 : _dropIndex;
            if (target != _dragIndex)
            {
                _workspace?.Move(_dragIndex, target);
            }
        }
        _dragIndex = -1;
        _dropIndex = -1;
        _dragging = false;
        Invalidate();
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Losing capture cancels a drag without moving anything.
        if (!Capture)
        {
            _dragIndex = -1;
            _dropIndex = -1;
            _dragging = false;
            Invalidate();
        }
    }

    /// <summary>
    /// Insertion position (row index, 0..Count) from the horizontal cursor position:
    /// left of the midpoint of a tab → before it, otherwise after it.
    /// </summary>
    private int ResolveDropIndex(int x)
    {
        for (int i = 0; i < _layout.Count; i++)
        {
            Rectangle b = _layout[i].Bounds;
            // With tabs at 2..112 and 114..224, x = 60 gives 1 and x = 50 gives 0.
            if (x < b.Left + b.Width / 2)
            {
                return i;
            }
        }
        return _layout.Count;
    }

    /// <summary>Tab at the given position, or -1; onClose marks the close button.</summary>
    private int HitTab(int x, int y, out bool onClose)
    {
        onClose = false;
        foreach (TabLayout item in _layout)
        {
            // The gaps and the top margin belong to no tab and return -1.
            if (item.Bounds.Contains(x, y))
            {
                onClose = item.Close.Contains(x, y);
                return item.Index;
            }
        }
        return -1;
    }

    private readonly struct TabLayout
    {
        public TabLayout(int index, Rectangle bounds, Rectangle close)
        {
            Index = index;
            Bounds = bounds;
            Close = close;
        }

        public int Index { get; }
        public Rectangle Bounds { get; }
        public Rectangle Close { get; }
    }
}
