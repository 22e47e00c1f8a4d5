/*
 * Shows a modal settings dialog that edits a clone of the application settings on three tabs:
 * appearance, editing and file associations. The constructor builds the tabs and buttons, then
 * LoadValues copies the clone into the controls while _loading is set, and Loc.ApplyTo runs last.
 * Choosing a language applies it at once, and RefreshTexts rebuilds the combo-box lists; closing
 * without OK restores the language the dialog opened with. OK runs CollectValues, which writes the
 * controls back into the clone and saves it, and callers then read Result and AssociationsChanged.
 * The association buttons call FileAssociationService immediately, whether or not OK is pressed.
 */
using GNote.App;
using GNote.Document;

namespace GNote.UI;

/// <summary>
/// 设置窗口：外观、编辑、文件关联三个分页。
/// 窗口口径有意保持小字号——编辑器的字体归外观页管，对话框自身与其它窗口一致。
/// </summary>
public sealed class SettingsForm : Form
{
    /// <summary>
    /// 提供几款常见字体供选择（字体设置影响的是编辑器，不是菜单）。
    /// </summary>
    private static readonly (string Family, string Label)[] FontChoices =
    {
        ("", "自动（优先 Cascadia Mono / Consolas）"),
        ("Cascadia Mono", "Cascadia Mono"),
        ("Cascadia Code", "Cascadia Code"),
        ("Consolas", "Consolas"),
        ("Lucida Console", "Lucida Console"),
        ("Courier New", "Courier New"),
        ("Sarasa Mono SC", "更纱黑体 Mono SC"),
        ("Microsoft YaHei UI", "微软雅黑 UI"),
    };

    /// <summary>
    /// The array order sets the combo index, and LoadValues falls back to index 0 (UTF-8) when the
    /// stored kind is not found.
    /// </summary>
    private static readonly (TextEncodingKind Kind, string Label)[] EncodingChoices =
    {
        (TextEncodingKind.Utf8, "UTF-8"),
        (TextEncodingKind.Utf8Bom, "UTF-8 with BOM"),
        (TextEncodingKind.Gb18030, "GB18030"),
        (TextEncodingKind.Utf16Le, "UTF-16 LE"),
        (TextEncodingKind.Utf16Be, "UTF-16 BE"),
        (TextEncodingKind.Ansi, "系统 ANSI"),
    };

    /// <summary>
    /// A clone, so Cancel leaves the caller's settings object untouched; Result hands back this
    /// same instance, which holds edits only if CollectValues ran.
    /// </summary>
    private readonly AppSettings _working;
    /// <summary>
    /// Set by either association button, even when the operation fails, or at OK when the checked
    /// extensions differ from the saved list.
    /// </summary>
    private bool _associationsChanged;
    /// <summary>
    /// While true, OnLanguageChanged ignores SelectedIndexChanged, so setting indexes in code does
    /// not call Loc.SetLanguage and RefreshTexts again.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Language code in effect when the dialog opened; OnFormClosed restores it unless the result
    /// is OK.
    /// </summary>
    private readonly string _startupLanguage;

    private readonly ComboBox _fontFamily = new();
    private readonly ComboBox _language = new();
    private readonly NumericUpDown _fontSize = new();
    private readonly CheckBox _darkMode = new();
    private readonly CheckBox _showLineNumbers = new();
    private readonly CheckBox _wordWrap = new();
    private readonly CheckBox _autoPreview = new();
    private readonly NumericUpDown _tabSize = new();
    private readonly ComboBox _encoding = new();
    private readonly CheckBox _restoreSession = new();
    private readonly CheckBox _saveSessionOnExit = new();
    private readonly NumericUpDown _recentCount = new();
    private readonly CheckedListBox _extensions = new();
    private readonly Label _associationStatus = new();

    public SettingsForm(AppSettings current)
    {
        _working = current.Clone();
        _startupLanguage = Loc.LanguageCode;
        Text = "设置";
        Icon = AppIcon.Shared;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(600, 470);
        Font = new Font(Loc.UiFontFamily(), 9.0F);

        // The Fill methods run inside the Build methods, so LoadValues can search items that
        // already exist; Loc.ApplyTo comes after every control has been created.
        BuildTabs();
        BuildButtons();
        LoadValues();
        Loc.ApplyTo(this, includeSelf: true);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        // Cancel, Esc or the title-bar close leave DialogResult other than OK, so a language
        // chosen only for preview is undone.
        if (DialogResult != DialogResult.OK) Loc.SetLanguage(_startupLanguage);
    }

    /// <summary>用户最终确认后的设置值。</summary>
    public AppSettings Result => _working;

    /// <summary>用户是否在对话框内做过注册或移除操作（即文件关联是否发生了变动）。</summary>
    public bool AssociationsChanged => _associationsChanged;

    /// <summary>
    /// An index outside 0..TabCount-1 is ignored without error.
    /// </summary>
    internal void SelectPageForTest(int index)
    {
        foreach (Control control in Controls)
            if (control is TabControl tabs && index >= 0 && index < tabs.TabCount)
                tabs.SelectedIndex = index;
    }

    private void BuildTabs()
    {
        var tabs = new TabControl { Location = new Point(12, 12), Size = new Size(576, 396) };
        tabs.TabPages.Add(BuildAppearancePage());
        tabs.TabPages.Add(BuildEditingPage());
        tabs.TabPages.Add(BuildAssociationPage());
        Controls.Add(tabs);
    }

    private TabPage BuildAppearancePage()
    {
        var page = new TabPage("外观");

        var fontLabel = new Label { Text = "字体", Location = new Point(16, 18), AutoSize = true };
        _fontFamily.Location = new Point(16, 40);
        _fontFamily.Width = 340;
        _fontFamily.DropDownStyle = ComboBoxStyle.DropDownList;
        // SelectedIndex is still -1 here, so the clamp in FillFontChoices selects item 0, the
        // automatic entry.
        FillFontChoices();

        var sizeLabel = new Label { Text = "字号", Location = new Point(372, 18), AutoSize = true };
        _fontSize.Location = new Point(372, 40);
        _fontSize.Width = 80;
        // This range matches the clamp in LoadValues; setting NumericUpDown.Value outside
        // Minimum..Maximum throws ArgumentOutOfRangeException.
        _fontSize.Minimum = 8;
        _fontSize.Maximum = 48;
        _fontSize.DecimalPlaces = 0;

        var fontHint = new Label
        {
            Text = "等宽字体才能保证中文与代码对齐；非等宽字体可能导致列宽不一致。",
            Location = new Point(16, 74),
            Size = new Size(520, 22),
            ForeColor = Color.FromArgb(120, 120, 120),
        };

        _darkMode.Text = "深色模式";
        _darkMode.AutoSize = true;
        _darkMode.Margin = new Padding(0, 4, 22, 0);

        _showLineNumbers.Text = "显示行号";
        _showLineNumbers.AutoSize = true;
        _showLineNumbers.Margin = new Padding(0, 4, 22, 0);

        _wordWrap.Text = "自动换行";
        _wordWrap.AutoSize = true;
        _wordWrap.Margin = new Padding(0, 4, 22, 0);

        _autoPreview.Text = "Markdown 自动预览";
        _autoPreview.AutoSize = true;
        _autoPreview.Margin = new Padding(0, 4, 22, 0);

        // A wrapping flow panel lets longer translated labels move to a second row instead of
        // overlapping.
        var togglePanel = new FlowLayoutPanel
        {
            Location = new Point(12, 104),
            Size = new Size(536, 64),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoSize = false,
        };
        togglePanel.Controls.Add(_darkMode);
        togglePanel.Controls.Add(_showLineNumbers);
        togglePanel.Controls.Add(_wordWrap);
        togglePanel.Controls.Add(_autoPreview);

        var languageLabel = new Label { Text = "语言", Location = new Point(18, 200), AutoSize = true };
        _language.Location = new Point(112, 196);
        _language.Width = 320;
        _language.DropDownStyle = ComboBoxStyle.DropDownList;
        FillLanguageChoices();
        // The handler is attached after FillLanguageChoices, so the first fill's SelectedIndex
        // assignment does not switch the language.
        _language.SelectedIndexChanged += (_, _) => OnLanguageChanged();

        page.Controls.Add(fontLabel);
        page.Controls.Add(_fontFamily);
        page.Controls.Add(sizeLabel);
        page.Controls.Add(_fontSize);
        page.Controls.Add(fontHint);
        page.Controls.Add(togglePanel);
        page.Controls.Add(languageLabel);
        page.Controls.Add(_language);
        return page;
    }

    private TabPage BuildEditingPage()
    {
        var page = new TabPage("编辑");

        var tabLabel = new Label { Text = "Tab 宽度", Location = new Point(16, 20), AutoSize = true };
        _tabSize.Location = new Point(16, 42);
        _tabSize.Width = 80;
        // Matches the clamp of TabSize in LoadValues.
        _tabSize.Minimum = 1;
        _tabSize.Maximum = 16;
        var tabNote = new Label
        {
            Text = "仅影响显示，不改文件内容",
            Location = new Point(112, 45),
            Size = new Size(380, 22),
            ForeColor = Color.FromArgb(120, 120, 120),
        };

        var encodingLabel = new Label { Text = "新建文件默认编码", Location = new Point(16, 90), AutoSize = true };
        _encoding.Location = new Point(16, 112);
        _encoding.Width = 220;
        _encoding.DropDownStyle = ComboBoxStyle.DropDownList;
        FillEncodingChoices();

        _restoreSession.Text = "启动时恢复上次标签";
        _restoreSession.Location = new Point(16, 162);
        _restoreSession.AutoSize = true;

        _saveSessionOnExit.Text = "退出时保存会话与快照";
        _saveSessionOnExit.Location = new Point(16, 192);
        _saveSessionOnExit.AutoSize = true;

        var recentLabel = new Label { Text = "最近文件数", Location = new Point(16, 232), AutoSize = true };
        _recentCount.Location = new Point(150, 228);
        _recentCount.Width = 70;
        // Matches the clamp of RecentFileCount in LoadValues.
        _recentCount.Minimum = 0;
        _recentCount.Maximum = 30;

        page.Controls.Add(tabLabel);
        page.Controls.Add(_tabSize);
        page.Controls.Add(tabNote);
        page.Controls.Add(encodingLabel);
        page.Controls.Add(_encoding);
        page.Controls.Add(_restoreSession);
        page.Controls.Add(_saveSessionOnExit);
        page.Controls.Add(recentLabel);
        page.Controls.Add(_recentCount);
        return page;
    }

    private TabPage BuildAssociationPage()
    {
        var page = new TabPage("文件关联");

        var caption = new Label
        {
            Text = "勾选希望用本程序打开的格式。注册后这些格式会出现在右键「打开方式」列表中；\r\n" +
                   "默认程序需要你在系统设置里指定（Windows 10 起禁止程序自动抢占）。",
            Location = new Point(16, 16),
            Size = new Size(530, 78),
            ForeColor = Color.FromArgb(110, 110, 110),
        };

        _extensions.Location = new Point(16, 100);
        _extensions.Size = new Size(304, 150);
        _extensions.CheckOnClick = true;

        var registerButton = new Button
        {
            Text = "注册到「打开方式」",
            Location = new Point(336, 100),
            Size = new Size(226, 30),
        };
        // Registers the currently checked items at once; OK is not needed for this to take effect.
        registerButton.Click += (_, _) => RegisterSelected();

        var openSystem = new Button
        {
            Text = "打开系统默认应用设置",
            Location = new Point(336, 136),
            Size = new Size(226, 30),
        };
        openSystem.Click += (_, _) => FileAssociationService.OpenDefaultAppsSettings();

        var unregister = new Button
        {
            Text = "移除本程序的所有关联",
            Location = new Point(336, 172),
            Size = new Size(226, 30),
        };
        // Unregisters every common extension at once, not only the checked ones.
        unregister.Click += (_, _) => RemoveAssociations();

        _associationStatus.Location = new Point(16, 262);
        _associationStatus.Size = new Size(530, 20);
        _associationStatus.AutoEllipsis = true;
        _associationStatus.ForeColor = Color.FromArgb(90, 120, 90);

        page.Controls.Add(caption);
        page.Controls.Add(_extensions);
        page.Controls.Add(registerButton);
        page.Controls.Add(openSystem);
        page.Controls.Add(unregister);
        page.Controls.Add(_associationStatus);
        return page;
    }

    private void BuildButtons()
    {
        var ok = new Button
        {
            Text = "确定",
            DialogResult = DialogResult.OK,
            Location = new Point(396, 420),
            Size = new Size(80, 30),
        };
        // Click runs before the form closes with DialogResult.OK; Cancel has no handler, so
        // nothing is copied back or saved.
        ok.Click += (_, _) => CollectValues();

        var cancel = new Button
        {
            Text = "取消",
            DialogResult = DialogResult.Cancel,
            Location = new Point(488, 420),
            Size = new Size(80, 30),
        };

        Controls.Add(ok);
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// 仅显示已安装的字体；“自动”项始终在列表首位。
    /// </summary>
    private void FillFontChoices()
    {
        // The previous index is kept across refills; the list is rebuilt in the same order each
        // time, so the index still points at the same font.
        var selected = _fontFamily.SelectedIndex;
        _fontFamily.BeginUpdate();
        _fontFamily.Items.Clear();
        foreach (var (family, label) in FontChoices)
        {
            // An empty family marks the automatic entry, which is never filtered out.
            if (family.Length > 0 && !IsFontInstalled(family)) continue;
            _fontFamily.Items.Add(new FontItem(family, Loc.TS(label)));
        }
        _fontFamily.EndUpdate();
        // Math.Clamp throws when its maximum is below its minimum, hence the empty-list check; for
        // example, a first fill with -1 selected over 6 items gives Clamp(-1, 0, 5) = 0.
        _fontFamily.SelectedIndex = _fontFamily.Items.Count == 0 ? -1 : Math.Clamp(selected, 0, _fontFamily.Items.Count - 1);
    }

    private void FillEncodingChoices()
    {
        var selected = _encoding.SelectedIndex;
        _encoding.BeginUpdate();
        _encoding.Items.Clear();
        foreach (var (kind, label) in EncodingChoices)
            _encoding.Items.Add(new EncodingItem(kind, Loc.TS(label)));
        _encoding.EndUpdate();
        _encoding.SelectedIndex = _encoding.Items.Count == 0 ? -1 : Math.Clamp(selected, 0, _encoding.Items.Count - 1);
    }

    private void FillLanguageChoices()
    {
        var selected = _language.SelectedIndex;
        _language.BeginUpdate();
        _language.Items.Clear();
        foreach (var (code, label) in Loc.Languages)
            _language.Items.Add(code.Length == 0 ? Loc.Format("跟随系统（{0}）", Loc.DisplayName(null)) : label);
        _language.EndUpdate();
        _language.SelectedIndex = Math.Clamp(selected, 0, Loc.Languages.Length - 1);
    }

    private void OnLanguageChanged()
    {
        if (_loading || _language.SelectedIndex < 0) return;
        // Combo positions match Loc.Languages positions because the list is filled in that order;
        // position 0 is always stored as the empty code.
        Loc.SetLanguage(_language.SelectedIndex == 0 ? string.Empty : Loc.Languages[_language.SelectedIndex].Code);
        RefreshTexts();
    }

    private void RefreshTexts()
    {
        Loc.ApplyTo(this, includeSelf: true);
        // The UI font family can differ per language, so a new Font is assigned and the old one is
        // disposed only after it is replaced.
        var previousFont = Font;
        Font = new Font(Loc.UiFontFamily(), 9.0F);
        previousFont.Dispose();
        // Refilling resets SelectedIndex, which fires SelectedIndexChanged on _language; the flag
        // keeps that from re-entering OnLanguageChanged.
        _loading = true;
        FillFontChoices();
        FillEncodingChoices();
        FillLanguageChoices();
        _loading = false;
        // Any status message was in the previous language, so it is cleared.
        _associationStatus.Text = string.Empty;
    }

    private void LoadValues()
    {
        _loading = true;
        // Stays 0 (automatic) when the saved family is unknown or was filtered out as not
        // installed; the match uses == and is case-sensitive.
        var fontIndex = 0;
        for (var index = 0; index < _fontFamily.Items.Count; index++)
        {
            if (_fontFamily.Items[index] is FontItem { Family: var family } && family == _working.FontFamily)
            {
                fontIndex = index;
                break;
            }
        }
        _fontFamily.SelectedIndex = fontIndex;
        // Clamped so a stored value outside the control's range does not throw; for example, 60
        // becomes 48 and 5 becomes 8.
        _fontSize.Value = (decimal)Math.Clamp(_working.FontPixels, 8f, 48f);
        _darkMode.Checked = _working.DarkMode;
        _showLineNumbers.Checked = _working.ShowLineNumbers;
        _wordWrap.Checked = _working.WordWrap;
        _autoPreview.Checked = _working.AutoPreviewMarkdown;
        _tabSize.Value = Math.Clamp(_working.TabSize, 1, 16);
        var encodingIndex = 0;
        for (var index = 0; index < _encoding.Items.Count; index++)
        {
            if (_encoding.Items[index] is EncodingItem { Kind: var kind } && kind == _working.DefaultEncoding)
            {
                encodingIndex = index;
                break;
            }
        }
        _encoding.SelectedIndex = encodingIndex;
        _restoreSession.Checked = _working.RestoreSession;
        _saveSessionOnExit.Checked = _working.SaveSessionOnExit;
        _recentCount.Value = Math.Clamp(_working.RecentFileCount, 0, 30);
        // Matched case-insensitively; an unknown code leaves index 0, following the system.
        var languageIndex = 0;
        for (var index = 0; index < Loc.Languages.Length; index++)
            if (string.Equals(Loc.Languages[index].Code, _working.Language, StringComparison.OrdinalIgnoreCase)) { languageIndex = index; break; }
        _language.SelectedIndex = languageIndex;
        _loading = false;

        // The extension list is filled only here and is not rebuilt by RefreshTexts; items are
        // plain strings, which CollectValues and RegisterSelected rely on.
        foreach (var extension in FileAssociationService.CommonExtensions)
        {
            var isAssociated = _working.AssociatedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
            _extensions.Items.Add(extension, isAssociated);
        }
    }

    private void CollectValues()
    {
        // FontFamily and DefaultEncoding change only when an item is selected.
        if (_fontFamily.SelectedItem is FontItem font) _working.FontFamily = font.Family;
        _working.FontPixels = (float)_fontSize.Value;
        // Index 0 or -1 both store the empty code.
        _working.Language = _language.SelectedIndex > 0 ? Loc.Languages[_language.SelectedIndex].Code : string.Empty;

        _working.DarkMode = _darkMode.Checked;
        _working.ShowLineNumbers = _showLineNumbers.Checked;
        _working.WordWrap = _wordWrap.Checked;
        _working.AutoPreviewMarkdown = _autoPreview.Checked;
        _working.TabSize = (int)_tabSize.Value;
        _working.RestoreSession = _restoreSession.Checked;
        _working.SaveSessionOnExit = _saveSessionOnExit.Checked;
        _working.RecentFileCount = (int)_recentCount.Value;
        if (_encoding.SelectedItem is EncodingItem encoding) _working.DefaultEncoding = encoding.Kind;

        var checkedExtensions = new List<string>();
        foreach (var item in _extensions.CheckedItems)
            if (item is string extension) checkedExtensions.Add(extension);
        // SequenceEqual compares order as well, and checked items come in CommonExtensions order,
        // so a saved list with the same members in another order still counts as changed.
        if (!checkedExtensions.SequenceEqual(_working.AssociatedExtensions, StringComparer.OrdinalIgnoreCase))
            _associationsChanged = true;
        _working.AssociatedExtensions = checkedExtensions;

        // Saving happens only on this OK path.
        _working.Save();
    }

    private void RegisterSelected()
    {
        var selected = new List<string>();
        foreach (var item in _extensions.CheckedItems)
            if (item is string extension) selected.Add(extension);
        // With nothing checked, a failure message is shown and Register is not called.
        if (selected.Count == 0) { SetStatus(Loc.TS("请至少勾选一种格式。"), failed: true); return; }
        var ok = FileAssociationService.Register(Application.ExecutablePath, selected);
        _associationsChanged = true;
        // The second argument marks the status as a failure when registration did not succeed.
        SetStatus(ok ? Loc.Format("已注册 {0} 种格式。请在文件上右键 →「打开方式」中选择 GNote 并勾选「始终」。", selected.Count)
                     : Loc.TS("注册失败：请确认程序位于可访问目录，或稍后重试。"), !ok);
    }

    private void RemoveAssociations()
    {
        var ok = FileAssociationService.Unregister(FileAssociationService.CommonExtensions);
        _associationsChanged = true;
        // The checkboxes are cleared only if Unregister succeeded, because the loop condition
        // includes ok.
        for (var i = 0; ok && i < _extensions.Items.Count; i++)
            _extensions.SetItemChecked(i, false);
        SetStatus(ok ? Loc.TS("已移除本程序写入的关联项。") : Loc.TS("移除失败，可能部分注册表项被占用。"), !ok);
    }

    private void SetStatus(string message, bool failed)
    {
        // Red for a failure, green for success.
        _associationStatus.ForeColor = failed ? Color.FromArgb(180, 60, 60) : Color.FromArgb(70, 130, 90);
        _associationStatus.Text = message;
    }

    private static bool IsFontInstalled(string name)
    {
        // GDI+ falls back to another family when the name is not found, so a Name that does not
        // match the request means the font is not installed; the probe font is disposed on return.
        using var probe = new Font(name, 10f);
        return string.Equals(probe.Name, name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>下拉项：保存实际字体名，显示本地化外观名。</summary>
    private sealed class FontItem(string family, string label)
    {
        /// <summary>
        /// Holds the family name that is saved to settings, which can differ from the translated
        /// label shown.
        /// </summary>
        public string Family { get; } = family;
        public string Label { get; } = label;
        /// <summary>
        /// ComboBox shows an object item through ToString, so the label is what appears in the
        /// list.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>编码下拉项。</summary>
    private sealed class EncodingItem(TextEncodingKind kind, string label)
    {
        public TextEncodingKind Kind { get; } = kind;
        public string Label { get; } = label;
        /// <summary>
        /// Same display rule as FontItem: the list shows Label, while Kind is what CollectValues
        /// stores.
        /// </summary>
        public override string ToString() => Label;
    }
}
