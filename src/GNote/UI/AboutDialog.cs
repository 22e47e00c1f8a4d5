/*
 * Builds a fixed-size About window entirely in the constructor. It stacks a logo, a title, a
 * version line and a platform line, then a divider, several wrapped paragraphs and an OK button
 * from top to bottom. Every offset goes through a local scaling function based on the window's
 * DPI. A running y coordinate returned by AddParagraph places each paragraph below the one before
 * it. Paragraphs are wrapped by hand: SplitChunks splits them into word and space chunks, and
 * TextRenderer measures them. Fonts and the logo bitmap created here are recorded in two lists and
 * released in Dispose.
 */
using GNote.App;

namespace GNote.UI;

/// <summary>自绘的“关于”对话框（无网格线、统一间距），按当前界面语言显示。</summary>
public sealed class AboutDialog : Form
{
    /// <summary>
    /// Fonts created by this dialog, collected through OwnFont so that Dispose can free them.
    /// </summary>
    private readonly List<Font> _fonts = [];
    /// <summary>
    /// Bitmaps created here, which is only the logo; Dispose frees them after the controls that
    /// show them.
    /// </summary>
    private readonly List<Image> _images = [];

    public AboutDialog()
    {
        Text = Loc.TS("关于 GNote");
        Icon = AppIcon.Shared;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.FromArgb(252, 252, 252);
        Font = OwnFont(new Font(Loc.UiFontFamily(), 9f));

        // Turns the window's DPI into a factor relative to 96. S rounds a design-time pixel value
        // by that factor, so at 144 DPI the factor is 1.5 and S(24) gives 36.
        float scale = Rendering.DpiHelper.Of(this) / 96f;
        int S(int value) => (int)Math.Round(value * scale);

        int outer = S(24);
        int contentWidth = S(432);
        int iconSize = S(48);

        var titleFont = OwnFont(new Font(Font.FontFamily, 16f, FontStyle.Bold));
        var subFont = OwnFont(new Font(Font.FontFamily, 8.25f));

        var logo = new PictureBox
        {
            Location = new Point(outer, outer),
            Size = new Size(iconSize, iconSize),
            SizeMode = PictureBoxSizeMode.StretchImage,
            BackColor = Color.Transparent
        };
        // The icon is disposed when the constructor ends, so the logo shows its own bitmap from
        // ToBitmap, tracked in _images. When no icon loads, the picture box stays empty.
        using var appIcon = AppIcon.LoadSized(iconSize);
        if (appIcon is not null)
        {
            var bmp = appIcon.ToBitmap();
            _images.Add(bmp);
            logo.Image = bmp;
        }

        var title = new Label
        {
            Text = "GNote",
            Font = titleFont,
            AutoSize = true,
            Location = new Point(logo.Right + S(16), outer - S(2))
        };
        var version = new Label
        {
            Text = Loc.Format("版本 {0}", CurrentVersion()),
            AutoSize = true,
            Location = new Point(logo.Right + S(16), outer + S(26)),
            ForeColor = Color.FromArgb(120, 120, 120)
        };
        var platform = new Label
        {
            Text = "Windows 10 / 11 · x64",
            Font = subFont,
            AutoSize = true,
            Location = new Point(logo.Right + S(16), outer + S(46)),
            ForeColor = Color.FromArgb(150, 150, 150)
        };

        Controls.Add(logo);
        Controls.Add(title);
        Controls.Add(version);
        Controls.Add(platform);

        // 分隔线（自绘色块，避免系统凹陷边框）
        var divider = new Panel
        {
            Location = new Point(outer, outer + iconSize + S(18)),
            Size = new Size(contentWidth, Math.Max(1, S(1))),
            BackColor = Color.FromArgb(224, 224, 224)
        };
        Controls.Add(divider);

        // y holds the top of the next paragraph, and each AddParagraph call returns the new value,
        // so these calls must stay in this order.
        int y = divider.Bottom + S(16);
        y = AddParagraph(Loc.TS("轻量、快速的 Windows 文本编辑器。大文件秒开，内置 Markdown 阅读视图。"), outer, y, contentWidth, Font);
        y += S(6);
        y = AddParagraph("· " + Loc.TS("大文件秒开：2 GB 文本按字节驻留，只解码可见区域"), outer, y, contentWidth, Font);
        y = AddParagraph("· " + Loc.TS("多标签页：每个标签独立保留光标、选区与撤销历史"), outer, y, contentWidth, Font);
        y = AddParagraph("· " + Loc.TS("Markdown：内置阅读视图，源码端提供编辑工具栏"), outer, y, contentWidth, Font);
        y = AddParagraph("· " + Loc.TS("多语言：简体中文、繁體中文、English 等 9 种界面"), outer, y, contentWidth, Font);
        y += S(8);
        y = AddParagraph(Loc.TS("基于 .NET 10 与 WinForms，零第三方依赖，界面全部自绘。"), outer, y, contentWidth, subFont, Color.FromArgb(140, 140, 140));

        var ok = new Button
        {
            Text = Loc.TS("确定"),
            DialogResult = DialogResult.OK,
            Size = new Size(S(84), S(30)),
            Location = new Point(outer + contentWidth - S(84), y + S(14))
        };
        // The client height follows the button, which sits below the last paragraph, so longer
        // text grows the window instead of being clipped.
        ClientSize = new Size(outer * 2 + contentWidth, ok.Bottom + outer);
        AcceptButton = ok;
        // With the same button as Accept and Cancel, both Enter and Esc click it and close the
        // dialog with OK.
        CancelButton = ok;
        Controls.Add(ok);
    }

    private static string CurrentVersion()
    {
        var version = Application.ProductVersion;
        // Drops any build metadata after '+', so "1.2.0+a1b2" becomes "1.2.0". A '+' at index 0
        // leaves the string unchanged.
        int plus = version.IndexOf('+', StringComparison.Ordinal);
        return plus > 0 ? version[..plus] : version;
    }

    private int AddParagraph(string text, int x, int y, int width, Font font, Color? color = null)
    {
        // The text is wrapped to 8 pixels narrower than width before it is assigned, and the
        // auto-sized label then takes the size of the wrapped text.
        var lbl = new Label
        {
            Text = WrapText(text, font, width - 8),
            Location = new Point(x, y),
            AutoSize = true,
            Font = font,
            ForeColor = color ?? Color.FromArgb(45, 45, 45)
        };
        lbl.UseCompatibleTextRendering = false;
        Controls.Add(lbl);
        // Returns the label's bottom plus a 4-pixel gap, which the caller uses as its next y.
        return lbl.Bottom + 4;
    }

    /// <summary>按像素宽度对段落进行手动换行（TextRenderer 为 GDI 标准，与 Label 渲染一致）；
    /// 中文可逐字折行，西文按词折开。</summary>
    private static string WrapText(string text, Font font, int width)
    {
        var lines = new List<string>();
        // Each '\n'-separated paragraph is wrapped on its own and always adds at least one line,
        // so an empty paragraph becomes a blank line.
        foreach (var paragraph in text.Split('\n'))
        {
            var current = new System.Text.StringBuilder();
            foreach (string chunk in SplitChunks(paragraph))
            {
                // When the next chunk would overflow a non-empty line, that line is emitted with
                // its trailing spaces trimmed and the chunk starts a new line.
                if (current.Length > 0 && MeasureWidth(current + chunk, font) > width)
                {
                    lines.Add(current.ToString().TrimEnd());
                    current.Clear();
                }

                // A chunk wider than the whole width, such as a run of Chinese text with no
                // spaces, is broken character by character. Lines ended this way are not trimmed.
                if (MeasureWidth(chunk, font) > width)
                {
                    foreach (char ch in chunk)
                    {
                        if (current.Length > 0 && MeasureWidth(current.ToString() + ch, font) > width)
                        {
                            lines.Add(current.ToString());
                            current.Clear();
                        }
                        current.Append(ch);
                    }
                }
                else
                {
                    current.Append(chunk);
                }
            }
            lines.Add(current.ToString().TrimEnd());
        }
        return string.Join("\n", lines);
    }

    private static IEnumerable<string> SplitChunks(string paragraph)
    {
        var chunk = new System.Text.StringBuilder();
        // Every space is yielded as its own " " chunk, so two spaces give two chunks. An empty
        // paragraph yields nothing.
        foreach (char ch in paragraph)
        {
            if (ch == ' ')
            {
                if (chunk.Length > 0)
                {
                    yield return chunk.ToString();
                    chunk.Clear();
                }
                yield return " ";
            }
            else
            {
                chunk.Append(ch);
            }
        }
        if (chunk.Length > 0)
        {
            yield return chunk.ToString();
        }
    }

    private static int MeasureWidth(string text, Font font)
    {
        // An unbounded width with zero height keeps TextRenderer from wrapping. NoPadding removes
        // its side padding, so the measured widths cover only the text.
        return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, 0), TextFormatFlags.NoPadding).Width;
    }

    private Font OwnFont(Font font)
    {
        _fonts.Add(font);
        return font;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The base call disposes the child controls first, and then the fonts and images they
            // used are freed.
            base.Dispose(disposing);
            foreach (var image in _images)
                image.Dispose();
            foreach (var font in _fonts)
                font.Dispose();
        }
        else
            base.Dispose(disposing);
    }
}
