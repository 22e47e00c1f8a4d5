/*
 * Draws monochrome toolbar glyphs into new size×size bitmaps that belong to the caller. Create
 * makes a transparent bitmap, builds one round-capped pen and one brush in the given colour, and
 * draws each kind on a 16-unit grid scaled by size/16, so every coordinate stays proportional.
 * Letter glyphs go through DrawLetter and then DrawLetterInBox, headings through DrawHeading, and
 * the link through AddRoundedRect under a rotated transform.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace GNote.UI;

/// <summary>
/// Monochrome line icons for the toolbar — 16×16 (plus DPI scaling),
/// colour = the control's ForeColor (the toolbar is re-rendered when the colours
/// change). Line style, stroke weight 1.2–1.5 px.
/// </summary>
internal static class ToolbarIcons
{
    public enum Kind
    {
        Bold,
        Italic,
        Strike,
        Heading1,
        Heading2,
        BulletList,
        OrderedList,
        Quote,
        Code,
        Link,
        Table,
        Preview
    }

    public static Bitmap Create(Kind kind, int size, Color color)
    {
        var bitmap = new Bitmap(size, size);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.Clear(Color.Transparent);

        // One grid unit in pixels. Size 24 gives unit 1.5 and weight 2.025. Size 16 gives 1.35.
        // Size 8 would give 0.675, so the 1.1 floor keeps thin strokes visible.
        float unit = size / 16f;
        // 1.2–1.5 px stroke at nominal size.
        float weight = Math.Max(1.1f, 1.35f * unit);
        using Pen pen = new Pen(color, weight)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        using var fill = new SolidBrush(color);

        // Every enum member has a case; an out-of-range cast value matches none and returns the
        // cleared, fully transparent bitmap.
        switch (kind)
        {
            case Kind.Bold:
                DrawLetter(g, "B", color, size, FontStyle.Bold, 0.86f);
                break;
            case Kind.Italic:
                DrawLetter(g, "I", color, size, FontStyle.Bold | FontStyle.Italic, 0.86f);
                break;
            case Kind.Strike:
                DrawLetter(g, "S", color, size, FontStyle.Regular, 0.82f);
                // The strike line runs at y = 8 units, the grid's vertical middle, across the
                // letter.
                g.DrawLine(pen, 2.5f * unit, 8f * unit, 13.5f * unit, 8f * unit);
                break;
            case Kind.Heading1:
                DrawHeading(g, "1", color, size);
                break;
            case Kind.Heading2:
                DrawHeading(g, "2", color, size);
                break;
            case Kind.BulletList:
                for (int i = 0; i < 3; i++)
                {
                    // Rows sit at 4.5, 8.1 and 11.7 units; the 2.2-unit dot starts 1.1 units above
                    // the row, so it is centred on the line's y.
                    float y = (4.5f + i * 3.6f) * unit;
                    g.FillEllipse(fill, 2f * unit, y - 1.1f * unit, 2.2f * unit, 2.2f * unit);
                    g.DrawLine(pen, 6.6f * unit, y, 14f * unit, y);
                }
                break;
            case Kind.OrderedList:
                // The font size has a 5 px floor; size 16 gives 6.72 px. Far alignment
                // right-aligns each digit in a 5.2-unit box, so it ends before its line starts at
                // 7.2 units.
                using (var numberFont = new Font("Segoe UI", Math.Max(5f, size * 0.42f),
                    FontStyle.Regular, GraphicsUnit.Pixel))
                using (var numberFormat = new StringFormat
                       {
                           Alignment = StringAlignment.Far,
                           LineAlignment = StringAlignment.Center
                       })
                {
                    for (int i = 0; i < 3; i++)
                    {
                        float y = (4.3f + i * 3.7f) * unit;
                        var numberBox = new RectangleF(0, y - 2.8f * unit, 5.2f * unit, 5.6f * unit);
                        g.DrawString((i + 1).ToString(), numberFont, fill, numberBox, numberFormat);
                        g.DrawLine(pen, 7.2f * unit, y, 14f * unit, y);
                    }
                }
                break;
            case Kind.Quote:
                // The quote bar is at least 1.2 px wide. The third text line ends at 11 rather
                // than 14 units, like a short last line.
                g.FillRectangle(fill, 2f * unit, 3f * unit, Math.Max(1.2f, 1.4f * unit), 10f * unit);
                g.DrawLine(pen, 6.5f * unit, 5f * unit, 14f * unit, 5f * unit);
                g.DrawLine(pen, 6.5f * unit, 8f * unit, 14f * unit, 8f * unit);
                g.DrawLine(pen, 6.5f * unit, 11f * unit, 11f * unit, 11f * unit);
                break;
            case Kind.Code:
                // The padding is in pixels, not grid units: the text box grows 2.5 px beyond each
                // edge, giving the three-character string room. Its em is size × 0.4 × 1.15, i.e.
                // 0.46 × size.
                DrawLetter(g, "</>", color, size, FontStyle.Regular, 0.4f, mono: true, padding: 2.5f);
                break;
            case Kind.Link:
                var saved = g.Save();
                // The origin moves to the bitmap centre before rotating −45°, so the links are
                // defined around (0,0) and turn about the centre. Restore undoes both transforms.
                g.TranslateTransform(size / 2f, size / 2f);
                g.RotateTransform(-45f);
                using (var path = new GraphicsPath())
                {
                    // The links span −6.4..1 and −1..6.4 units, mirror images overlapping by 2
                    // units. A radius of 2.4 equals half of the 4.8 height, which gives fully
                    // rounded ends.
                    AddRoundedRect(path, -6.4f * unit, -2.4f * unit, 7.4f * unit, 4.8f * unit, 2.4f * unit);
                    AddRoundedRect(path, -1f * unit, -2.4f * unit, 7.4f * unit, 4.8f * unit, 2.4f * unit);
                    g.DrawPath(pen, path);
                }
                g.Restore(saved);
                break;
            case Kind.Table:
                // Frame of 12×10 units with a header rule at 6.6. The column lines at 7 and 10.5
                // give widths of 5, 3.5 and 3.5 units.
                RectangleF grid = new RectangleF(2f * unit, 3f * unit, 12f * unit, 10f * unit);
                g.DrawRectangle(pen, grid.X, grid.Y, grid.Width, grid.Height);
                g.DrawLine(pen, 2f * unit, 6.6f * unit, 14f * unit, 6.6f * unit);
                g.DrawLine(pen, 7f * unit, 3f * unit, 7f * unit, 13f * unit);
                g.DrawLine(pen, 10.5f * unit, 3f * unit, 10.5f * unit, 13f * unit);
                break;
            case Kind.Preview:
                using (var eye = new GraphicsPath())
                {
                    // Two Béziers from (1.6,8) to (14.4,8), with control points at y 3.4 and 12.6,
                    // mirror each other about y = 8 and close the eye outline. The 3-unit pupil is
                    // centred near (8.1,7.9).
                    eye.AddBezier(1.6f * unit, 8f * unit, 4.5f * unit, 3.4f * unit, 11.5f * unit, 3.4f * unit,
                        14.4f * unit, 8f * unit);
                    eye.AddBezier(14.4f * unit, 8f * unit, 11.5f * unit, 12.6f * unit, 4.5f * unit, 12.6f * unit,
                        1.6f * unit, 8f * unit);
                    g.DrawPath(pen, eye);
                }
                g.FillEllipse(fill, 6.6f * unit, 6.4f * unit, 3f * unit, 3f * unit);
                break;
        }
        return bitmap;
    }

    /// <summary>
    /// The caller's font is passed on, so DrawLetterInBox's ratio argument of 1 has no effect here.
    /// Bold at size 16 gets an em of 16 × 0.86 × 1.15 ≈ 15.8 px.
    /// </summary>
    private static void DrawLetter(Graphics g, string text, Color color, int size, FontStyle style, float ratio,
        bool mono = false, float padding = 0f)
    {
        // The capital's cap height corresponds roughly to 0.72 of the em size →
        // em = ratio × 1.15 × size relative to the grid.
        float em = size * ratio * 1.15f;
        using var font = new Font(mono ? MonoFamily() : "Segoe UI", em, style, GraphicsUnit.Pixel);
        DrawLetterInBox(g, text, color, -padding, -padding, size + padding * 2, size + padding * 2, 1f, font);
    }

    private static void DrawHeading(Graphics g, string digit, Color color, int size)
    {
        float unit = size / 16f;
        // "H" larger on the left, the digit smaller to its right; both centred in their boxes.
        using var letter = new Font("Segoe UI", size * 0.72f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var digitFont = new Font("Segoe UI", size * 0.52f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(color);
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };
        // The H box starts 2 units left of the bitmap edge and ends at 9.4 units. The digit box
        // covers 8.8–16.4 by 6.6–15 units, which puts the digit low and to the right like a
        // subscript.
        g.DrawString("H", letter, brush, new RectangleF(-2f * unit, 0.8f * unit, 11.4f * unit, 14.6f * unit), format);
        g.DrawString(digit, digitFont, brush, new RectangleF(8.8f * unit, 6.6f * unit, 7.6f * unit, 8.4f * unit),
            format);
    }

    /// <summary>Rounded rectangle; the corner diameter is clamped to the smaller side.</summary>
    private static void AddRoundedRect(GraphicsPath path, float x, float y, float width, float height, float radius)
    {
        // Link: a radius of 2.4 gives diameter 4.8, and the smaller side is 4.8, so the value
        // stands. At 0.5 px or less, arcs would be degenerate, so a plain rectangle is used.
        float diameter = Math.Min(radius * 2, Math.Min(width, height));
        if (diameter <= 0.5f)
        {
            path.AddRectangle(new RectangleF(x, y, width, height));
            return;
        }
        path.AddArc(x, y, diameter, diameter, 180, 90);
        path.AddArc(x + width - diameter, y, diameter, diameter, 270, 90);
        path.AddArc(x + width - diameter, y + height - diameter, diameter, diameter, 0, 90);
        path.AddArc(x, y + height - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
    }

    private static void DrawLetterInBox(Graphics g, string text, Color color, float x, float y, float width,
        float height, float ratio, Font? font = null)
    {
        // A font is created only when none is passed; its size is max(4, height × ratio × 2). Only
        // that created font is disposed, while a passed font stays with the caller.
        Font? created = null;
        if (font == null)
        {
            created = new Font("Segoe UI", Math.Max(4f, height * ratio * 2f), FontStyle.Regular,
                GraphicsUnit.Pixel);
            font = created;
        }
        using var brush = new SolidBrush(color);
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };
        g.DrawString(text, font, brush, new RectangleF(x, y, width, height), format);
        created?.Dispose();
    }

    private static string MonoFamily()
    {
        // Consolas is the default on Windows 10/11; otherwise a standard family.
        using var probe = new Font("Consolas", 10f, FontStyle.Regular, GraphicsUnit.Pixel);
        // GDI+ substitutes another family when the requested one is not installed. The resolved
        // Name therefore shows whether Consolas is present; if not, Courier New is used.
        return probe.Name.Equals("Consolas", StringComparison.OrdinalIgnoreCase)
            ? "Consolas"
            : "Courier New";
    }
}
