/*
 * Provides a search bar that starts hidden. It has a find row, an optional replace row and a row
 * of three option check boxes, all at fixed pixel positions. Buttons and the Enter and Escape keys
 * become events. SearchRequested carries the options and a backward flag, while the replace events
 * carry only the options, so handlers read Pattern and Replacement themselves. ShowPanel switches
 * between the two layouts, and HidePanel hides the panel and raises Closed. The UI font is cached
 * and rebuilt only when the localized font family changes.
 */
using GNote.App;
using GNote.Document;

namespace GNote.UI;

/// <summary>查找/替换面板（Ctrl+F / Ctrl+H），含常用选项。</summary>
public sealed class FindPanel : Panel
{
    /// <summary>
    /// Cached UI font; UiFont replaces it when the family name from Loc differs.
    /// </summary>
    private Font? _uiFont;
    private readonly TextBox _find = new();
    private readonly TextBox _replace = new();
    private readonly CheckBox _matchCase = new();
    private readonly CheckBox _wholeWord = new();
    private readonly CheckBox _regex = new();
    private readonly Button _previous = new();
    private readonly Button _next = new();
    private readonly Button _replaceOne = new();
    private readonly Button _replaceAll = new();
    private readonly Button _close = new();
    private readonly Label _replaceLabel = new();
    private readonly FlowLayoutPanel _options = new();

    public FindPanel()
    {
        AutoSize = false;
        Size = new Size(566, 92);
        BorderStyle = BorderStyle.FixedSingle;
        BackColor = Color.FromArgb(250, 250, 252);
        Visible = false;

        var findLabel = new Label { Text = "查找", AutoSize = true, Location = new Point(10, 12) };
        _find.Location = new Point(82, 8);
        _find.Width = 260;
        _find.Font = UiFont();

        _previous.Text = "上一个";
        _previous.Location = new Point(350, 7);
        _previous.Size = new Size(88, 26);
        _next.Text = "下一个";
        _next.Location = new Point(442, 7);
        _next.Size = new Size(88, 26);
        _close.Text = "×";
        _close.Location = new Point(534, 7);
        _close.Size = new Size(24, 26);
        _close.FlatStyle = FlatStyle.Flat;
        _close.FlatAppearance.BorderSize = 0;

        _replaceLabel.Text = "替换";
        _replaceLabel.AutoSize = true;
        _replaceLabel.Location = new Point(10, 42);
        _replace.Location = new Point(82, 38);
        _replace.Width = 260;
        _replace.Font = UiFont();
        _replaceOne.Text = "替换";
        _replaceOne.Location = new Point(350, 37);
        _replaceOne.Size = new Size(88, 26);
        _replaceAll.Text = "全部";
        _replaceAll.Location = new Point(442, 37);
        _replaceAll.Size = new Size(118, 26);

        _matchCase.Text = "区分大小写";
        _matchCase.AutoSize = true;
        _matchCase.Margin = new Padding(0, 4, 20, 0);
        _wholeWord.Text = "全词匹配";
        _wholeWord.AutoSize = true;
        _wholeWord.Margin = new Padding(0, 4, 20, 0);
        _regex.Text = "正则表达式";
        _regex.AutoSize = true;
        _regex.Margin = new Padding(0, 4, 20, 0);
        _options.Location = new Point(56, 64);
        _options.Size = new Size(500, 26);
        _options.FlowDirection = FlowDirection.LeftToRight;
        _options.WrapContents = true;
        _options.AutoSize = false;
        _options.Controls.Add(_matchCase);
        _options.Controls.Add(_wholeWord);
        _options.Controls.Add(_regex);

        Controls.Add(findLabel);
        Controls.Add(_find);
        Controls.Add(_previous);
        Controls.Add(_next);
        Controls.Add(_close);
        Controls.Add(_replaceLabel);
        Controls.Add(_replace);
        Controls.Add(_replaceOne);
        Controls.Add(_replaceAll);
        Controls.Add(_options);

        // Next searches forward and Previous searches backward; the bool passed on is the backward
        // flag.
        _next.Click += (_, _) => RaiseSearch(false);
        _previous.Click += (_, _) => RaiseSearch(true);
        _close.Click += (_, _) => HidePanel();
        _replaceOne.Click += (_, _) => ReplaceRequested?.Invoke(BuildOptions());
        _replaceAll.Click += (_, _) => ReplaceAllRequested?.Invoke(BuildOptions());
        _find.KeyDown += (_, e) =>
        {
            // Enter searches forward and Shift+Enter searches backward. Suppressing the key keeps
            // it from reaching the text box.
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                RaiseSearch(e.Shift);
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                HidePanel();
            }
        };
        _replace.KeyDown += (_, e) =>
        {
            // Enter in the replace box replaces one match, and Escape hides the panel, as in the
            // find box.
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                ReplaceRequested?.Invoke(BuildOptions());
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                HidePanel();
            }
        };
    }

    public string Pattern => _find.Text;
    public string Replacement => _replace.Text;

    /// <summary>
    /// The bool is true for a backward search.
    /// </summary>
    public event Action<SearchOptions, bool>? SearchRequested;
    public event Action<SearchOptions>? ReplaceRequested;
    public event Action<SearchOptions>? ReplaceAllRequested;
    public event Action? Closed;

    public void ShowPanel(bool withReplace, string? initialPattern)
    {
        // Without the replace row, the options move up to y 36 and the panel shrinks from 92 to 64
        // pixels.
        _replace.Visible = withReplace;
        _replaceLabel.Visible = withReplace;
        _replaceOne.Visible = withReplace;
        _replaceAll.Visible = withReplace;
        _options.Location = new Point(56, withReplace ? 64 : 36);
        Height = withReplace ? 92 : 64;
        // A null or empty pattern leaves the previous search text in place.
        if (!string.IsNullOrEmpty(initialPattern))
            _find.Text = initialPattern;
        Visible = true;
        // The panel is brought in front of its siblings, and the find text is selected so that
        // typing replaces it.
        BringToFront();
        _find.Focus();
        _find.SelectAll();
    }

    public void ApplyLanguage()
    {
        // After the localization pass, the text boxes get the font of the current UI font family.
        Loc.ApplyTo(this, false);
        _find.Font = UiFont();
        _replace.Font = UiFont();
    }

    private Font UiFont()
    {
        string family = Loc.UiFontFamily();
        // Family names are compared ignoring case. The panel's own Font is updated together with
        // the cache.
        if (_uiFont is null || !string.Equals(_uiFont.Name, family, StringComparison.OrdinalIgnoreCase))
        {
            _uiFont = new Font(family, 9f);
            Font = _uiFont;
        }
        return _uiFont;
    }

    public void HidePanel()
    {
        Visible = false;
        Closed?.Invoke();
    }

    public void FocusFind()
    {
        _find.Focus();
        _find.SelectAll();
    }

    /// <summary>
    /// Each call builds a new options object from the current check box states.
    /// </summary>
    public SearchOptions BuildOptions() => new()
    {
        MatchCase = _matchCase.Checked,
        WholeWord = _wholeWord.Checked,
        UseRegex = _regex.Checked
    };

    private void RaiseSearch(bool backward) => SearchRequested?.Invoke(BuildOptions(), backward);
}
