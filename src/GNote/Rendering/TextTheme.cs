/*
 * Holds an editor color palette as an immutable record of colors, with two ready-made instances,
 * Light and Dark, exposed as shared static properties. Every property is required and init-only,
 * so a new theme must set all of them in its initializer and cannot change them afterwards.
 * Callers can switch palettes by swapping the whole instance; no single color is ever changed on
 * its own.
 */
using System.Drawing;

namespace GNote.Rendering;

/// <summary>文本编辑区配色（浅色 / 深色）。</summary>
public sealed class TextTheme
{
    public required string Name { get; init; }
    public required Color Background { get; init; }
    public required Color Foreground { get; init; }
    public required Color GutterBackground { get; init; }
    public required Color GutterForeground { get; init; }
    public required Color GutterBorder { get; init; }
    public required Color SelectionBackground { get; init; }
    public required Color CurrentLineBackground { get; init; }
    public required Color Caret { get; init; }
    public required Color FindHighlight { get; init; }
    public required Color ScrollTrack { get; init; }
    public required Color ScrollThumb { get; init; }
    public required Color ChromeBackground { get; init; }
    public required Color TabHoverBackground { get; init; }

    /// <summary>
    /// The three-argument FromArgb yields fully opaque colors. Gutter and chrome are a few steps
    /// darker than the white text area so they stand apart, and the current line gets only a faint
    /// tint.
    /// </summary>
    public static TextTheme Light { get; } = new()
    {
        Name = "浅色",
        Background = Color.FromArgb(255, 255, 255),
        Foreground = Color.FromArgb(30, 30, 30),
        GutterBackground = Color.FromArgb(248, 248, 248),
        GutterForeground = Color.FromArgb(150, 150, 150),
        GutterBorder = Color.FromArgb(228, 228, 228),
        SelectionBackground = Color.FromArgb(180, 213, 255),
        CurrentLineBackground = Color.FromArgb(247, 249, 252),
        Caret = Color.FromArgb(20, 20, 20),
        FindHighlight = Color.FromArgb(255, 235, 130),
        ScrollTrack = Color.FromArgb(250, 250, 250),
        ScrollThumb = Color.FromArgb(200, 200, 200),
        ChromeBackground = Color.FromArgb(243, 243, 243),
        TabHoverBackground = Color.FromArgb(232, 232, 232)
    };

    /// <summary>
    /// Follows the same layout as Light: the gutter and chrome are darker than the text area, the
    /// current-line tint is slightly lighter, and the scroll track matches the background.
    /// </summary>
    public static TextTheme Dark { get; } = new()
    {
        Name = "深色",
        Background = Color.FromArgb(30, 32, 36),
        Foreground = Color.FromArgb(220, 222, 226),
        GutterBackground = Color.FromArgb(26, 28, 31),
        GutterForeground = Color.FromArgb(110, 115, 122),
        GutterBorder = Color.FromArgb(45, 48, 53),
        SelectionBackground = Color.FromArgb(56, 84, 128),
        CurrentLineBackground = Color.FromArgb(35, 38, 43),
        Caret = Color.FromArgb(235, 237, 240),
        FindHighlight = Color.FromArgb(120, 100, 30),
        ScrollTrack = Color.FromArgb(30, 32, 36),
        ScrollThumb = Color.FromArgb(70, 74, 80),
        ChromeBackground = Color.FromArgb(24, 26, 29),
        TabHoverBackground = Color.FromArgb(42, 45, 50)
    };
}
