/*
 * Holds the editor font and the numbers derived from measuring it with TextRenderer: the average
 * width of a narrow character, the width of a CJK character as a multiple of that, and the line
 * height. Rebuild swaps in a new font, disposes the previous one and recomputes all three; until
 * it runs, the initial property values apply. Size is given in pixels at 96 DPI and scaled to the
 * actual DPI.
 */
using System.Drawing.Text;

namespace GNote.Rendering;

/// <summary>
/// Editor font and its measured geometry in device pixels. Measured with TextRenderer,
/// exactly as TextCanvas draws.
/// </summary>
public sealed class FontMetrics : IDisposable
{
    private const float MinPixels = 6f;
    private const float MaxPixels = 96f;
    private const TextFormatFlags MeasureFlags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
    /// <summary>
    /// Cached after the first lookup, so installed fonts are enumerated once.
    /// </summary>
    private static string? _autoFamily;

    public Font Font { get; private set; } = new(FontFamily.GenericMonospace, 14f, GraphicsUnit.Pixel);
    public float FontPixels { get; private set; } = 14f;
    public string FamilyName => Font.Name;
    public int Dpi { get; private set; } = 96;
    public float CharWidth { get; private set; } = 8f;
    public float WideFactor { get; private set; } = 2f;
    public int LineHeight { get; private set; } = 20;

    /// <summary>Rebuilds the font. An empty family picks Cascadia Mono, then Consolas, then the
    /// system's monospace family.</summary>
    public void Rebuild(float pixels, int dpi, string? family)
    {
        // NaN falls back to 14, then the size is clamped to 6–96. Example: a request for 200
        // becomes 96.
        FontPixels = Math.Clamp(float.IsNaN(pixels) ? 14f : pixels, MinPixels, MaxPixels);
        // A non-positive DPI is treated as 96.
        Dpi = dpi > 0 ? dpi : 96;
        var name = string.IsNullOrWhiteSpace(family) ? AutoFamily() : family!;
        var old = Font;
        // The font size is in device pixels. Example: 14 at 144 DPI gives 21 px.
        Font = new Font(name, FontPixels * Dpi / 96f, FontStyle.Regular, GraphicsUnit.Pixel);
        old.Dispose();

        const string narrow = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        var unbounded = new Size(int.MaxValue, int.MaxValue);
        var narrowSize = TextRenderer.MeasureText(narrow, Font, unbounded, MeasureFlags);
        // Average width over the 62 letters and digits, never below 1.
        CharWidth = Math.Max(1f, narrowSize.Width / (float)narrow.Length);
        var wide = TextRenderer.MeasureText("中文字符", Font, unbounded, MeasureFlags);
        // Width of one of the four CJK characters divided by CharWidth, never below 1.
        WideFactor = Math.Max(1f, wide.Width / 4f / CharWidth);
        var height = Math.Max(narrowSize.Height, wide.Height);
        // Adds 30% leading to the taller sample. Example: 18 px becomes 18 + 5 = 23.
        LineHeight = Math.Max(1, height + (int)Math.Round(height * 0.3f));
    }

    private static string AutoFamily()
    {
        if (_autoFamily is not null) return _autoFamily;
        using var installed = new InstalledFontCollection();
        var names = new HashSet<string>(installed.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
        // Takes the first of the two preferred families that is installed, compared
        // case-insensitively, otherwise the generic monospace family.
        _autoFamily = new[] { "Cascadia Mono", "Consolas" }.FirstOrDefault(names.Contains) ?? FontFamily.GenericMonospace.Name;
        return _autoFamily;
    }

    public void Dispose() => Font.Dispose();
}
