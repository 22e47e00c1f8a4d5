/*
 * Hosts the main editor window: it builds the menus, Markdown format bar, tab strip and status
 * bar, and sends each command to the active tab of a DocumentWorkspace. Each tab's document is
 * shown either in the TextCanvas source view or in the MarkdownView reader, chosen per tab.
 * SaveActiveView records the caret and scroll state before another tab takes over the canvas, and
 * LoadTab then hands the new tab's document and view to the canvas. Document change and
 * index-completion events refresh the title, tabs and status, a 400 ms timer polls indexing
 * progress, and a 30 s timer writes session snapshots that TryRestoreSession reads back at
 * startup. Settings, the recent-file list and the session are written again on close, after the
 * user answers for each unsaved tab.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using GNote.App;
using GNote.Document;
using GNote.Markdown;
using GNote.Rendering;
using GNote.Services;
using GNote.Workspace;

namespace GNote.UI;

public sealed class MainForm : Form
{
    /// <summary>
    /// Win32 SetWindowTheme from uxtheme. ApplyScrollBarTheme passes a theme name for dark mode and
    /// null to return a scroll bar to its default look; the returned HRESULT is not read.
    /// </summary>
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hWnd, string? subAppName, string? subIdList);

    private readonly TextCanvas _canvas = new();
    private readonly MarkdownView _preview = new();
    private readonly ToolStrip _formatBar = new();
    private readonly TabStrip _tabs = new();
    private readonly MenuStrip _menu = new();
    private readonly StatusStrip _status = new();
    private readonly ToolStripStatusLabel _positionLabel = new();
    private readonly ToolStripStatusLabel _documentLabel = new();
    private readonly ToolStripStatusLabel _indexLabel = new();
    /// <summary>
    /// Polls every 400 ms while the active document is indexing so the progress percentage keeps
    /// changing. LoadTab starts it, and OnIndexTimerTick stops it once indexing is over.
    /// </summary>
    private readonly System.Windows.Forms.Timer _indexTimer = new();
    /// <summary>
    /// Calls SaveSession every 30 seconds from OnShown onward. OnFormClosing stops it, and restarts
    /// it if the user cancels the close.
    /// </summary>
    private readonly System.Windows.Forms.Timer _sessionTimer = new();
    private readonly DocumentWorkspace _workspace = new();
    /// <summary>
    /// Floating find/replace panel laid over the canvas; PositionFindPanel places it at the
    /// canvas's top-right corner.
    /// </summary>
    private readonly FindPanel _findPanel = new();

    private TextTheme _theme = TextTheme.Light;
    private AppSettings _settings = new();
    /// <summary>
    /// Placeholder with capacity 0 until the constructor loads the saved list with the configured
    /// count.
    /// </summary>
    private RecentFileList _recent = new(0);
    private bool _darkMode;
    /// <summary>
    /// While set, SwitchToTab ignores requests; CloseTab sets it only around removing and disposing
    /// a tab.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// While set, OnDocumentChanged returns at once, so Replace All refreshes the UI once at the
    /// end instead of once per change.
    /// </summary>
    private bool _suppressRefresh;
    private ToolStripMenuItem? _darkModeItem;
    private ToolStripMenuItem? _wordWrapItem;
    private ToolStripMenuItem? _previewItem;
    /// <summary>
    /// Set while code changes the preview menu item's Checked state, so its CheckedChanged handler
    /// does not call back into ApplyPreview.
    /// </summary>
    private bool _applyingView;
    private ToolStripMenuItem? _recentMenu;
    /// <summary>
    /// Each format button is paired with its icon kind so RebuildFormatIcons can redraw it for a
    /// new theme colour or DPI.
    /// </summary>
    private readonly List<(ToolStripButton Button, ToolbarIcons.Kind Kind)> _formatButtons = [];
    /// <summary>
    /// One-off message for the right status slot. It persists across UpdateStatus calls until
    /// ApplyPreview clears it, and indexing progress takes priority over it.
    /// </summary>
    private string? _statusHint;
    /// <summary>
    /// Every UI font ever created. Older ones are kept here and disposed only in Dispose.
    /// </summary>
    private readonly List<Font> _uiFonts = [];

    public MainForm(string[] args)
    {
        // Settings and language are loaded first. The menus below are built from source strings,
        // and ApplyLocalization at the end translates them all at once.
        _settings = AppSettings.Load();
        Loc.SetLanguage(_settings.Language);
        _recent = RecentFileList.Load(_settings.RecentFileCount);
        Text = "GNote";
        Icon = AppIcon.Shared;
        ClientSize = new Size(1180, 760);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = TextTheme.Light.Background;
        MinimumSize = new Size(520, 340);
        KeyPreview = true;
        AllowDrop = true;

        BuildMenu();
        BuildStatusBar();
        BuildFormatBar();

        // Caret moves and scrolling both refresh the position and document labels in the status
        // bar.
        _canvas.Dock = DockStyle.Fill;
        _canvas.CaretChanged += (_, _) => UpdateStatus();
        _canvas.ViewChanged += (_, _) => UpdateStatus();
        _canvas.AllowDrop = true;
        _canvas.DragEnter += OnDragEnter;
        _canvas.DragDrop += OnDragDrop;

        _preview.Dock = DockStyle.Fill;
        _preview.Visible = false;

        // The tab strip reads its tabs from the workspace; its activate, close and new requests
        // feed SwitchToTab, CloseTab and NewDocument.
        _tabs.Attach(_workspace);
        _workspace.Changed += (_, _) => UpdateStatus();   // 拖动换位后「标签 n/m」随之更新
        _tabs.TabActivated += SwitchToTab;
        _tabs.TabCloseRequested += CloseTab;
        _tabs.NewTabRequested += NewDocument;

        // WinForms docks controls in reverse order of addition, so the menu, status bar, tab strip
        // and format bar take their edges first and the two Fill views share what is left. The
        // find panel is added last and raised so it floats above the canvas.
        Controls.Add(_canvas);
        Controls.Add(_preview);
        Controls.Add(_formatBar);
        Controls.Add(_tabs);
        Controls.Add(_status);
        Controls.Add(_menu);
        Controls.Add(_findPanel);
        _findPanel.BringToFront();
        MainMenuStrip = _menu;

        _findPanel.SearchRequested += OnSearchRequested;
        _findPanel.ReplaceRequested += OnReplaceRequested;
        _findPanel.ReplaceAllRequested += OnReplaceAllRequested;
        _findPanel.Closed += () => _canvas.Focus();

        _indexTimer.Interval = 400;
        _indexTimer.Tick += OnIndexTimerTick;
        // Session autosave every 30 seconds; SaveSession swallows its own errors, so a failed tick
        // does not interrupt editing.
        _sessionTimer.Interval = 30_000;
        _sessionTimer.Tick += (_, _) => SaveSession();

        // Command-line files, session restore and the association prompt run in Shown, after the
        // window is on screen, not in the constructor.
        Shown += (_, _) => OnShown(args);
        FormClosing += OnFormClosing;

        // Runs after every strip exists, because ApplySettings → ApplyTheme restyles the menu,
        // status bar, format buttons and tab strip, and ApplyLocalization translates their items.
        RebuildRecentMenu();
        ApplyWindowBounds();
        ApplySettings(_settings);
        ApplyLocalization();
    }

    /// <summary>
    /// Re-translates the static menu and format-bar items and refreshes the find panel, UI font,
    /// title and status. The recent menu is rebuilt because its items are recreated from source
    /// strings each time.
    /// </summary>
    private void ApplyLocalization()
    {
        Loc.ApplyTo(_menu.Items);
        Loc.ApplyTo(_formatBar.Items);
        _findPanel.ApplyLanguage();
        ApplyUiFont();
        _tabs.Invalidate();
        UpdateTitle();
        UpdateStatus();
        RebuildRecentMenu();
    }

    private void ApplyUiFont()
    {
        // 字体族变了才重建字体
        var family = Loc.UiFontFamily();
        // Only the most recently created font is compared. Switching back to an earlier family
        // therefore creates another Font, and the one it replaces stays in _uiFonts until Dispose.
        if (_uiFonts.Count > 0 && string.Equals(_uiFonts[^1].Name, family, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // Nine-point font in the family Loc chooses for the current language, shared by the form
        // and all its strips.
        var font = new Font(family, 9f);
        _uiFonts.Add(font);
        Font = font;
        _menu.Font = font;
        _status.Font = font;
        _formatBar.Font = font;
        _tabs.Font = font;
    }

    private void ApplyWindowBounds()
    {
        // The saved size is used only if it is at least 480×320, the same threshold OnFormClosing
        // checks before storing it. A smaller saved size keeps the 1180×760 default from the
        // constructor.
        if (_settings.WindowWidth >= 480 && _settings.WindowHeight >= 320)
        {
            Size = new Size(_settings.WindowWidth, _settings.WindowHeight);
        }
        if (_settings.WindowMaximized)
        {
            WindowState = FormWindowState.Maximized;
        }
    }

    /// <summary>
    /// Pushes every setting into the canvas, preview, theme and recent list. It runs at startup and
    /// after the settings dialog returns OK. The word-wrap check mark is written only when it
    /// differs, so its CheckedChanged handler does not re-enter.
    /// </summary>
    private void ApplySettings(AppSettings settings)
    {
        _canvas.SetFontFamily(settings.FontFamily);
        _canvas.SetFontPixels(settings.FontPixels);
        _canvas.TabSize = settings.TabSize;
        _canvas.ShowLineNumbers = settings.ShowLineNumbers;
        _canvas.WordWrap = settings.WordWrap;
        _preview.SetFont(settings.FontFamily, settings.FontPixels);
        if (_wordWrapItem is not null && _wordWrapItem.Checked != settings.WordWrap)
        {
            _wordWrapItem.Checked = settings.WordWrap;
        }
        ApplyTheme(settings.DarkMode);
        // The recent list takes the new capacity and is saved, and its menu is rebuilt, straight
        // away rather than on close.
        _recent.SetCapacity(settings.RecentFileCount);
        _recent.Save();
        RebuildRecentMenu();
        UpdateTitle();
        UpdateStatus();
    }

    private void ShowAbout()
    {
        using var dialog = new AboutDialog();
        dialog.ShowDialog(this);
    }

    private void ShowSettings()
    {
        // Only an OK result replaces _settings with dialog.Result. The language is switched before
        // ApplySettings and ApplyLocalization, so the title, status and menu text they rebuild
        // come out in the new language.
        using var dialog = new SettingsForm(_settings);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        _settings = dialog.Result;
        Loc.SetLanguage(_settings.Language);
        ApplySettings(_settings);
        ApplyLocalization();
        // The association hint stays in the right status slot until ApplyPreview clears
        // _statusHint.
        if (dialog.AssociationsChanged)
        {
            _statusHint = "文件关联已更新";
            UpdateStatus();
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Keeps the floating find panel pinned to the canvas's top-right corner as the window
        // resizes.
        PositionFindPanel();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // 真实 DPI 在窗口创建后才确定，重建一次矢量图标以保证清晰
        RebuildFormatIcons();
    }

    private void PositionFindPanel()
    {
        // Example: canvas right edge 1180 and panel width 400 give x = 752. x is clamped to at
        // least 8 on narrow windows, and y sits 10 pixels below the lower of the tab strip and the
        // visible format bar.
        var x = _canvas.Right - _findPanel.Width - 28;
        var y = Math.Max(_tabs.Bottom, _formatBar.Visible ? _formatBar.Bottom : 0) + 10;
        _findPanel.Location = new Point(Math.Max(8, x), Math.Max(0, y));
    }

    private void BuildMenu()
    {
        // Menu text is given as source strings with & access keys; Loc.ApplyTo later swaps in the
        // current language.
        var fileMenu = new ToolStripMenuItem("文件(&F)");
        fileMenu.DropDownItems.Add(MakeItem("新建标签(&N)", Keys.Control | Keys.N, (_, _) => NewDocument()));
        fileMenu.DropDownItems.Add(MakeItem("打开(&O)…", Keys.Control | Keys.O, (_, _) => ShowOpenDialog()));
        _recentMenu = new ToolStripMenuItem("最近打开");
        fileMenu.DropDownItems.Add(_recentMenu);
        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        fileMenu.DropDownItems.Add(MakeItem("保存(&S)", Keys.Control | Keys.S, (_, _) => SaveDocument()));
        fileMenu.DropDownItems.Add(MakeItem("另存为(&A)…", Keys.Control | Keys.Shift | Keys.S, (_, _) => SaveDocumentAs()));
        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        // CloseTab returns at once for -1, so this does nothing when no tab is active.
        fileMenu.DropDownItems.Add(MakeItem("关闭当前标签(&W)", Keys.Control | Keys.W, (_, _) => CloseTab(_workspace.ActiveIndex)));
        // Alt+F4 is set as a shortcut key and routes through Close, so it raises FormClosing like
        // any other close.
        fileMenu.DropDownItems.Add(MakeItem("退出(&X)", Keys.Alt | Keys.F4, (_, _) => Close()));
        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        fileMenu.DropDownItems.Add(MakeItem("设置(&P)…", Keys.None, (_, _) => ShowSettings()));
        var editMenu = new ToolStripMenuItem("编辑(&E)");
        editMenu.DropDownItems.Add(MakeItem("撤销(&U)", Keys.Control | Keys.Z, (_, _) => _canvas.UndoEdit()));
        editMenu.DropDownItems.Add(MakeItem("重做(&R)", Keys.Control | Keys.Y, (_, _) => _canvas.RedoEdit()));
        editMenu.DropDownItems.Add(new ToolStripSeparator());
        editMenu.DropDownItems.Add(MakeItem("剪切(&T)", Keys.Control | Keys.X, (_, _) => _canvas.Cut()));
        editMenu.DropDownItems.Add(MakeItem("复制(&C)", Keys.Control | Keys.C, (_, _) => _canvas.Copy()));
        editMenu.DropDownItems.Add(MakeItem("粘贴(&P)", Keys.Control | Keys.V, (_, _) => _canvas.Paste()));
        editMenu.DropDownItems.Add(new ToolStripSeparator());
        editMenu.DropDownItems.Add(MakeItem("全选(&A)", Keys.Control | Keys.A, (_, _) => _canvas.SelectAllText()));
        editMenu.DropDownItems.Add(new ToolStripSeparator());
        editMenu.DropDownItems.Add(MakeItem("查找(&F)…", Keys.Control | Keys.F, (_, _) => ShowFind(false)));
        editMenu.DropDownItems.Add(MakeItem("替换(&H)…", Keys.Control | Keys.H, (_, _) => ShowFind(true)));
        editMenu.DropDownItems.Add(MakeItem("转到行(&G)…", Keys.Control | Keys.G, (_, _) => GoToLine()));
        var encodingMenu = new ToolStripMenuItem("编码(&N)");
        AddEncodingItem(encodingMenu, "UTF-8", TextEncodingKind.Utf8);
        AddEncodingItem(encodingMenu, "UTF-8 with BOM", TextEncodingKind.Utf8Bom);
        AddEncodingItem(encodingMenu, "GB18030", TextEncodingKind.Gb18030);
        AddEncodingItem(encodingMenu, "UTF-16 LE", TextEncodingKind.Utf16Le);
        AddEncodingItem(encodingMenu, "UTF-16 BE", TextEncodingKind.Utf16Be);
        AddEncodingItem(encodingMenu, "系统 ANSI", TextEncodingKind.Ansi);
        // Inserted at index 6 of the File menu. The items so far are New(0), Open(1), Recent(2),
        // separator(3), Save(4), Save As(5), so Encoding lands just after Save As and before the
        // separator that leads to Close.
        fileMenu.DropDownItems.Insert(6, encodingMenu);

        var viewMenu = new ToolStripMenuItem("视图(&V)");
        viewMenu.DropDownItems.Add(MakeItem("放大", Keys.Control | Keys.Oemplus, (_, _) => Zoom(1)));
        viewMenu.DropDownItems.Add(MakeItem("缩小", Keys.Control | Keys.OemMinus, (_, _) => Zoom(-1)));
        viewMenu.DropDownItems.Add(MakeItem("重置缩放", Keys.Control | Keys.D0, (_, _) => ResetZoom()));
        viewMenu.DropDownItems.Add(new ToolStripSeparator());
        // CheckOnClick flips Checked, and CheckedChanged then calls ApplyTheme. ApplyTheme writes
        // Checked back only when it differs, so changes made in code do not loop.
        var darkItem = new ToolStripMenuItem("深色模式")
        {
            CheckOnClick = true
        };
        darkItem.CheckedChanged += (_, _) => ApplyTheme(darkItem.Checked);
        viewMenu.DropDownItems.Add(darkItem);
        _darkModeItem = darkItem;
        var wrapItem = new ToolStripMenuItem("自动换行(&W)")
        {
            CheckOnClick = true,
            ShortcutKeys = Keys.Alt | Keys.Z,
            ShortcutKeyDisplayString = "Alt+Z"
        };
        // Word wrap follows the same pattern; ApplyWordWrap also writes the new value into
        // _settings at once.
        wrapItem.CheckedChanged += (_, _) => ApplyWordWrap(wrapItem.Checked);
        viewMenu.DropDownItems.Add(wrapItem);
        _wordWrapItem = wrapItem;

        viewMenu.DropDownItems.Add(new ToolStripSeparator());
        var previewItem = new ToolStripMenuItem("Markdown 预览(&M)")
        {
            CheckOnClick = true,
            ShortcutKeys = Keys.Control | Keys.Shift | Keys.V,
            ShortcutKeyDisplayString = "Ctrl+Shift+V"
        };
        // Toggling goes through ApplyPreview, which may refuse for binary or oversized files and
        // uncheck the item again through SyncPreviewItem.
        previewItem.CheckedChanged += (_, _) => ApplyPreview(previewItem.Checked);
        viewMenu.DropDownItems.Add(previewItem);
        _previewItem = previewItem;

        var tabsMenu = new ToolStripMenuItem("标签(&T)");
        // Ctrl+Tab and Ctrl+Shift+Tab wrap around at either end of the tab list; see CycleTab.
        tabsMenu.DropDownItems.Add(MakeItem("下一个标签", Keys.Control | Keys.Tab, (_, _) => CycleTab(1)));
        tabsMenu.DropDownItems.Add(MakeItem("上一个标签", Keys.Control | Keys.Shift | Keys.Tab, (_, _) => CycleTab(-1)));

        var helpMenu = new ToolStripMenuItem("帮助(&H)");
        helpMenu.DropDownItems.Add(MakeItem("关于 GNote(&A)…", Keys.None, (_, _) => ShowAbout()));

        _menu.Items.Add(fileMenu);
        _menu.Items.Add(editMenu);
        _menu.Items.Add(viewMenu);
        _menu.Items.Add(tabsMenu);
        _menu.Items.Add(helpMenu);
    }

    private static ToolStripMenuItem MakeItem(string text, Keys shortcut, EventHandler handler)
    {
        var item = new ToolStripMenuItem(text);
        // Keys.None means no shortcut, so the assignment is skipped and the item keeps the default
        // ShortcutKeys value.
        if (shortcut != Keys.None)
        {
            item.ShortcutKeys = shortcut;
        }
        item.Click += handler;
        return item;
    }

    // 格式条：选中文本后一键加 Markdown 标记、套标题等
    private void BuildFormatBar()
    {
        // The bar starts hidden; ApplyViewMode shows it only for Markdown documents in source
        // view.
        _formatBar.Dock = DockStyle.Top;
        _formatBar.GripStyle = ToolStripGripStyle.Hidden;
        _formatBar.CanOverflow = true;
        _formatBar.Padding = new Padding(8, 3, 8, 3);
        _formatBar.Visible = false;

        // Inline styles pass the same marker as opening and closing text to
        // MarkdownActions.ApplyInline, which acts on the canvas's current selection.
        AddFormatButton("粗体", "给选区加 **粗体**（再点一次取消）", ToolbarIcons.Kind.Bold, (_, _) => MarkdownActions.ApplyInline(_canvas, "**", "**"));
        AddFormatButton("斜体", "给选区加 *斜体*（再点一次取消）", ToolbarIcons.Kind.Italic, (_, _) => MarkdownActions.ApplyInline(_canvas, "*", "*"));
        AddFormatButton("删除线", "给选区加 ~~删除线~~（再点一次取消）", ToolbarIcons.Kind.Strike, (_, _) => MarkdownActions.ApplyInline(_canvas, "~~", "~~"));
        _formatBar.Items.Add(new ToolStripSeparator());
        AddFormatButton("一级标题", "当前行改为一级标题", ToolbarIcons.Kind.Heading1, (_, _) => MarkdownActions.ApplyHeading(_canvas, 1));
        AddFormatButton("二级标题", "当前行改为二级标题", ToolbarIcons.Kind.Heading2, (_, _) => MarkdownActions.ApplyHeading(_canvas, 2));
        _formatBar.Items.Add(new ToolStripSeparator());
        AddFormatButton("列表", "每行前加「- 」", ToolbarIcons.Kind.BulletList, (_, _) => MarkdownActions.ApplyBullet(_canvas));
        AddFormatButton("有序列表", "每行前加 1. 2. …", ToolbarIcons.Kind.OrderedList, (_, _) => MarkdownActions.ApplyOrdered(_canvas));
        AddFormatButton("引用", "每行前加「> 」", ToolbarIcons.Kind.Quote, (_, _) => MarkdownActions.ApplyQuote(_canvas));
        AddFormatButton("代码", "单行加反引号，多行加围栏", ToolbarIcons.Kind.Code, (_, _) => MarkdownActions.ApplyCode(_canvas));
        AddFormatButton("链接", "把选中文字变成链接", ToolbarIcons.Kind.Link, (_, _) => MarkdownActions.ApplyLink(_canvas));
        AddFormatButton("表格", "插入 2×2 表格模板", ToolbarIcons.Kind.Table, (_, _) => MarkdownActions.InsertTable(_canvas));
        _formatBar.Items.Add(new ToolStripSeparator());
        // This button only turns preview on; leaving preview uses the menu item or Ctrl+Shift+V.
        AddFormatButton("预览", "Ctrl+Shift+V 切到阅读视图", ToolbarIcons.Kind.Preview, (_, _) => ApplyPreview(true));
    }

    private void AddFormatButton(string name, string tooltip, ToolbarIcons.Kind kind, EventHandler handler)
    {
        // Buttons show only an image. The name goes to AccessibleName so assistive tools still
        // have a label, and the tooltip is set explicitly because AutoToolTip is off.
        var button = new ToolStripButton
        {
            DisplayStyle = ToolStripItemDisplayStyle.Image,
            ToolTipText = tooltip,
            AutoToolTip = false
        };
        button.AccessibleName = name;
        button.Margin = new Padding(2, 1, 2, 1);
        button.Click += (_, e) =>
        {
            handler(this, e);
            _canvas.Focus();   // 焦点交还给画布
        };
        // The kind is kept so RebuildFormatIcons can redraw the image when the theme or DPI
        // changes.
        _formatButtons.Add((button, kind));
        _formatBar.Items.Add(button);
    }

    // 换新图标（暗色切换时颜色跟着换），并释放旧位图
    private void RebuildFormatIcons()
    {
        // 图标边长按当前显示器 DPI 换算成设备像素，高 DPI 下保持清晰和等大
        var size = Math.Max(12, (int)Math.Round(18 * DpiHelper.Of(this) / 96f));
        // Worked size: at 96 DPI the icon is 18 px, and at 144 DPI it is 18 × 144 / 96 = 27 px.
        // The floor of 12 px only applies below about 64 DPI.
        _formatBar.ImageScalingSize = new Size(size, size);
        foreach (var (button, kind) in _formatButtons)
        {
            // The old bitmap is disposed only after the new one is assigned and the button
            // invalidated, so the button never holds a disposed image.
            var old = button.Image;
            button.Image = ToolbarIcons.Create(kind, size, _theme.Foreground);
            button.Invalidate();
            old?.Dispose();
        }
    }

    private void BuildStatusBar()
    {
        // Three slots: caret position at a fixed 170 px on the left, a Spring label for document
        // facts that takes the remaining width, and a fixed 260 px right-aligned slot for indexing
        // progress and hints.
        _positionLabel.AutoSize = false;
        _positionLabel.Width = 170;
        _positionLabel.TextAlign = ContentAlignment.MiddleLeft;
        _documentLabel.Spring = true;
        _documentLabel.TextAlign = ContentAlignment.MiddleLeft;
        _indexLabel.AutoSize = false;
        _indexLabel.Width = 260;
        _indexLabel.TextAlign = ContentAlignment.MiddleRight;
        _status.Items.Add(_positionLabel);
        _status.Items.Add(_documentLabel);
        _status.Items.Add(_indexLabel);
    }

    private void OnShown(string[] args)
    {
        _canvas.Focus();
        _sessionTimer.Start();
        // Only arguments that name existing files are opened. If any exist, session restore and
        // the association prompt are skipped for this launch.
        var files = args.Where(File.Exists).ToArray();
        if (files.Length > 0)
        {
            foreach (var file in files)
            {
                OpenFile(file);
            }
            return;
        }
        // A new empty tab is created when session restore is off, or when it finds nothing to
        // reopen.
        if (!_settings.RestoreSession || !TryRestoreSession())
        {
            NewDocument();
        }
        // The flag is set and saved before the question is shown, so the prompt appears at most
        // once whatever the answer. It is also skipped while SelfTest.IsRunning is true.
        if (!_settings.HasAskedAssociation && !SelfTest.IsRunning)
        {
            _settings.HasAskedAssociation = true;
            _settings.Save();
            AskForAssociation();
        }
    }

    private void AskForAssociation()
    {
        const string message =
            "要把 GNote 加入 .txt、.log 等文本文件的「打开方式」列表吗？\r\n\r\n" +
            "注册后可以在文件上右键 →「打开方式」中选择 GNote。\r\n" +
            "是否设为默认程序由 Windows 系统设置决定，本程序不会自动抢占。";
        if (MessageBox.Show(this, Loc.TS(message), Loc.TS("文件关联"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        // Uses the configured extension list, or the service's common extensions when that list is
        // empty.
        var extensions = _settings.AssociatedExtensions.Count > 0
            ? _settings.AssociatedExtensions
            : [.. FileAssociationService.CommonExtensions];
        var ok = FileAssociationService.Register(Application.ExecutablePath, extensions);
        _statusHint = ok ? "已注册到「打开方式」，可在文件右键菜单中选用" : "文件关联注册失败";
        UpdateStatus();
        // The system default-apps page opens only after a successful registration, leaving the
        // choice of default program to the user.
        if (ok)
        {
            FileAssociationService.OpenDefaultAppsSettings();
        }
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        _indexTimer.Stop();
        _sessionTimer.Stop();
        // Settings and the recent list are written before any unsaved-change prompt, so they are
        // stored even if the user then cancels the close.
        SaveActiveView();
        _settings.FontPixels = _canvas.FontPixels;
        _settings.DarkMode = _darkMode;
        _settings.WordWrap = _canvas.WordWrap;
        // When maximized or minimized, RestoreBounds gives the normal-state size, so the size
        // saved is the one to restore to.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        if (bounds.Width >= 480 && bounds.Height >= 320)
        {
            _settings.WindowWidth = bounds.Width;
            _settings.WindowHeight = bounds.Height;
        }
        _settings.WindowMaximized = WindowState == FormWindowState.Maximized;
        _settings.Save();
        _recent.SetCapacity(_settings.RecentFileCount);
        _recent.Save();
        // Each dirty tab is asked in turn. Cancel, or a Save that fails or is cancelled, stops the
        // close and restarts both timers stopped above. A tab answered No stays dirty, so when the
        // session is saved a snapshot of its content is written.
        foreach (var tab in _workspace.Tabs)
        {
            if (!tab.IsDirty)
            {
                continue;
            }
            var answer = MessageBox.Show(this, Loc.Format("是否保存「{0}」的更改？", tab.Title), Loc.TS("未保存的更改"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel)
            {
                e.Cancel = true;
                _indexTimer.Start();
                _sessionTimer.Start();
                return;
            }
            if (answer == DialogResult.Yes)
            {
                // SaveDocument always saves the active tab, so this tab is activated first.
                SwitchToTab(_workspace.IndexOf(tab));
                if (!SaveDocument())
                {
                    e.Cancel = true;
                    _indexTimer.Start();
                    _sessionTimer.Start();
                    return;
                }
            }
        }
        // With session saving off, snapshots left over from autosaves are deleted so they are not
        // restored later.
        if (_settings.SaveSessionOnExit)
        {
            SaveSession();
        }
        else
        {
            SessionStore.ClearSnapshots();
        }
        _workspace.DisposeAll();
    }

    private void NewDocument()
    {
        // Must run before the workspace changes its active tab; otherwise the current view state
        // would be lost.
        SaveActiveView();   // 新标签接手画布之前，先记下当前标签的光标与滚动
        var document = TextDocument.CreateNew();
        document.EncodingKind = _settings.DefaultEncoding;
        Subscribe(document);
        // A new tab goes right after the active one; -1 is passed when no tab is active.
        var insertAt = _workspace.ActiveIndex >= 0 ? _workspace.ActiveIndex + 1 : -1;
        var tab = _workspace.Add(document, insertAt);
        LoadTab(tab);
    }

    // 标签用的是选项卡式控件而非 TabControl，手动测试的 SendKeys 不经过它的键盘处理，
    // 故这里也直接挂到菜单与快捷键上，保证标签切换真实可用
    private void SwitchToTab(int index)
    {
        // Ignored while _syncing is set, for out-of-range indices, and for the tab that is already
        // active, so re-activating a tab never reloads the canvas.
        if (_syncing || index < 0 || index >= _workspace.Count)
        {
            return;
        }
        if (index == _workspace.ActiveIndex && index < _workspace.Count)
        {
            return;
        }
        SaveActiveView();
        _workspace.Activate(index);
        LoadTab(_workspace.Active!);
    }

    private void CycleTab(int direction)
    {
        var count = _workspace.Count;
        if (count <= 1)
        {
            return;
        }
        // Adding count keeps the sum non-negative before the modulo. With 3 tabs and tab 0 active,
        // direction -1 gives (0 - 1 + 3) % 3 = 2, so it wraps to the last tab.
        var next = (_workspace.ActiveIndex + direction + count) % count;
        SwitchToTab(next);
    }

    private void CloseTab(int index)
    {
        if (index < 0 || index >= _workspace.Count)
        {
            return;
        }
        var tab = _workspace.Tabs[index];
        // Cancel keeps the tab. Yes saves it first, and a failed or cancelled save also keeps it
        // open.
        if (tab.IsDirty)
        {
            var answer = MessageBox.Show(this, Loc.Format("是否保存「{0}」的更改？", tab.Title), Loc.TS("未保存的更改"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel)
            {
                return;
            }
            if (answer == DialogResult.Yes)
            {
                // SaveDocument acts only on the active tab, so a background tab is activated
                // before saving.
                if (_workspace.ActiveIndex != index)
                {
                    SwitchToTab(index);
                }
                if (!SaveDocument())
                {
                    return;
                }
            }
        }
        // Captured before removal, because removing a tab can change which index is active.
        var wasActive = _workspace.ActiveIndex == index;
        _syncing = true;
        try
        {
            _workspace.Remove(tab);
            Unsubscribe(tab.Document);
            // The document is unsubscribed before it is disposed, so its events cannot reach this
            // form later.
            tab.Document.Dispose();
        }
        finally
        {
            _syncing = false;
        }
        // The window always keeps at least one tab; closing the last one opens a fresh empty
        // document.
        if (_workspace.Count == 0)
        {
            NewDocument();
            return;
        }
        if (wasActive)
        {
            // The neighbour that slides into the closed slot becomes active, or the last tab if
            // the closed one was at the end. Example: closing index 2 of 3 leaves 2 tabs, and
            // Math.Min(2, 1) activates index 1.
            var nextIndex = Math.Min(index, _workspace.Count - 1);
            _workspace.Activate(nextIndex);
            LoadTab(_workspace.Active!);
        }
        else
        {
            _tabs.Invalidate();
            UpdateStatus();
        }
    }

    private void LoadTab(DocumentTab tab)
    {
        // Hands the tab's document, its saved view state and its editor to the single shared
        // canvas.
        _canvas.SetDocument(tab.Document, tab.View, tab.Editor);
        _tabs.Invalidate();
        UpdateTitle();
        ApplyViewMode();
        // Restarted so that a document still indexing shows its progress; the timer stops itself
        // once indexing is over.
        _indexTimer.Start();
        // Focus goes to the canvas only if ApplyViewMode left it visible; otherwise the preview
        // already holds focus.
        if (_canvas.Visible)
        {
            _canvas.Focus();
        }
    }

    // 视图模式真相在 tab.Preview，这里只把它对应到两个视图的可见性
    private void ApplyViewMode()
    {
        var tab = _workspace.Active;
        // Preview also requires a file path, so an untitled tab stays in source view even when
        // tab.Preview is true.
        var preview = tab is { Preview: true, Document.FilePath: not null };
        // A tab that grew past the render limit while in preview mode is switched back to source
        // for good, and a status hint explains why.
        if (preview && tab!.Document.TotalLength > MarkdownDetector.MaxRenderBytes)
        {
            tab.Preview = false;
            preview = false;
            _statusHint = "文件超过 2 MB，已改用源码视图";
        }
        // Guard so that syncing the check mark does not call ApplyPreview through CheckedChanged.
        _applyingView = true;
        try
        {
            if (_previewItem is not null && _previewItem.Checked != preview)
            {
                _previewItem.Checked = preview;
            }
        }
        finally
        {
            _applyingView = false;
        }
        _preview.Visible = preview;
        _canvas.Visible = !preview;
        // The format bar appears only in source view, and only for documents IsMarkdownDocument
        // accepts.
        _formatBar.Visible = !preview && tab is not null && IsMarkdownDocument(tab);
        if (preview)
        {
            _preview.Theme = _theme;
            _preview.SetFont(_settings.FontFamily, _canvas.FontPixels);
            // Preview uses the canvas's current pixel size, so zoom carries across views, and the
            // find panel is hidden because search works only on the canvas.
            _preview.Load(tab!.Document);
            _findPanel.Visible = false;
            _preview.BringToFront();
            _preview.Focus();
        }
        else
        {
            // Leaving preview unloads its content; it is loaded again from the document the next
            // time preview turns on.
            _preview.Unload();
            _canvas.BringToFront();
            _canvas.Focus();   // Mono 隐藏带焦点的控件时不会把焦点移走
        }
        if (_findPanel.Visible)
        {
            _findPanel.BringToFront();
        }
        UpdateStatus();
    }

    // Ctrl+Shift+V 在书写视图与阅读视图之间切换，按标签记住
    private void ApplyPreview(bool enabled)
    {
        // Returns at once when the call comes from a Checked change made in code, which would
        // otherwise re-enter ApplyViewMode.
        if (_applyingView)
        {
            return;
        }
        var tab = _workspace.Active;
        if (tab is null)
        {
            return;
        }
        // Only turning preview on is checked; turning it off always goes ahead. A refusal leaves
        // tab.Preview unchanged and unchecks the menu item without re-entering.
        if (enabled)
        {
            if (tab.Document.IsBinary)
            {
                _statusHint = "二进制文件无法预览";
                SyncPreviewItem(false);
                UpdateStatus();
                return;
            }
            if (tab.Document.TotalLength > MarkdownDetector.MaxRenderBytes)
            {
                _statusHint = "文件超过 2 MB，已改用源码视图";
                SyncPreviewItem(false);
                UpdateStatus();
                return;
            }
            // This is the only place _statusHint is cleared, so any earlier hint stays in the
            // status bar until a preview is successfully turned on.
            _statusHint = null;
        }
        tab.Preview = enabled;
        ApplyViewMode();
    }

    private void SyncPreviewItem(bool state)
    {
        // Same guard as in ApplyViewMode: the check mark changes without triggering ApplyPreview.
        _applyingView = true;
        try
        {
            if (_previewItem is not null && _previewItem.Checked != state)
            {
                _previewItem.Checked = state;
            }
        }
        finally
        {
            _applyingView = false;
        }
    }

    private void SaveActiveView()
    {
        var tab = _workspace.Active;
        // Stores state only when the canvas still shows the active tab's document; otherwise the
        // canvas state could belong to another document and would overwrite this tab's saved view.
        if (tab is null || !ReferenceEquals(_canvas.Document, tab.Document))
        {
            return;
        }
        tab.View = _canvas.CaptureState();
    }

    private void ShowOpenDialog()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = Loc.TS("文本文件|*.txt;*.log;*.md;*.json;*.cs;*.xml;*.csv;*.ini;*.config|所有文件|*.*"),
            Title = Loc.TS("打开文件"),
            CheckFileExists = true,
            Multiselect = true
        };
        // Each selected file goes through OpenFile, so duplicates, failures and recent-list
        // updates are handled per file.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        foreach (var file in dialog.FileNames)
        {
            OpenFile(file);
        }
    }

    private void OpenFile(string path)
    {
        // A path that is already open, compared case-insensitively with each tab's DisplayPath,
        // only switches to that tab.
        foreach (var tab in _workspace.Tabs)
        {
            if (string.Equals(tab.DisplayPath, path, StringComparison.OrdinalIgnoreCase))
            {
                SwitchToTab(_workspace.IndexOf(tab));
                return;
            }
        }
        try
        {
            UseWaitCursor = true;
            // The current tab's view is saved before the new document takes over the canvas.
            SaveActiveView();
            var document = TextDocument.Open(path);
            Subscribe(document);
            var insertAt = _workspace.ActiveIndex >= 0 ? _workspace.ActiveIndex + 1 : -1;
            var tab = _workspace.Add(document, insertAt);
            // Auto-preview applies only to Markdown files that are not binary and are within the
            // render limit, the same checks ApplyPreview makes.
            tab.Preview = _settings.AutoPreviewMarkdown
                && MarkdownDetector.IsMarkdown(path)
                && !document.IsBinary
                && document.TotalLength <= MarkdownDetector.MaxRenderBytes;
            LoadTab(tab);
            // The recent list changes only after the document opened and its tab was loaded.
            _recent.Add(path);
            _recent.Save();
            RebuildRecentMenu();
        }
        catch (Exception ex)
        {
            // If TextDocument.Open throws, no tab is added and the message is shown through
            // Loc.TS.
            MessageBox.Show(this, Loc.TS(ex.Message), Loc.TS("打开失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void Subscribe(TextDocument document)
    {
        // Every document placed in the workspace is subscribed here, and CloseTab unsubscribes it
        // before disposing it.
        document.IndexCompleted += OnIndexCompleted;
        document.Changed += OnDocumentChanged;
    }

    private void Unsubscribe(TextDocument document)
    {
        document.IndexCompleted -= OnIndexCompleted;
        document.Changed -= OnDocumentChanged;
    }

    private void OnDocumentChanged(object? sender, EventArgs e)
    {
        if (_suppressRefresh)
        {
            return;
        }
        UpdateTitle();
        _tabs.Invalidate();
        // The canvas is told to re-layout because its document changed outside its own editing
        // path.
        _canvas.NotifyContentChanged();
        UpdateStatus();
    }

    private bool SaveDocument()
    {
        var tab = _workspace.Active;
        if (tab is null)
        {
            return false;
        }
        // An untitled document goes through Save As. The returned flag lets CloseTab and
        // OnFormClosing stop when saving fails or is cancelled.
        if (tab.Document.FilePath is null)
        {
            return SaveDocumentAs();
        }
        return SaveTo(tab, tab.Document.FilePath);
    }

    private bool SaveDocumentAs()
    {
        var tab = _workspace.Active;
        if (tab is null)
        {
            return false;
        }
        // Suggests the current file name, or a localized untitled name for a new document;
        // cancelling the dialog returns false.
        using var dialog = new SaveFileDialog
        {
            Filter = Loc.TS("文本文件|*.txt|所有文件|*.*"),
            Title = Loc.TS("另存为"),
            FileName = tab.Document.FilePath is null ? Loc.TS("无标题.txt") : Path.GetFileName(tab.Document.FilePath)
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return false;
        }
        return SaveTo(tab, dialog.FileName);
    }

    private bool SaveTo(DocumentTab tab, string path)
    {
        try
        {
            UseWaitCursor = true;
            // Title, tab and status are refreshed only after a successful write, so the dirty
            // marker clears only on success.
            tab.Document.SaveTo(path);
            UpdateTitle();
            _tabs.Invalidate();
            UpdateStatus();
            return true;
        }
        catch (IOException ex) when (IsSharingViolation(ex))
        {
            MessageBox.Show(this, Loc.Format("无法保存「{0}」：文件正被其他程序占用，请关闭占用它的程序后重试。", Path.GetFileName(path)), Loc.TS("保存失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            MessageBox.Show(this, Loc.Format("无法保存「{0}」：没有写入权限，或文件被设为只读。", Path.GetFileName(path)), Loc.TS("保存失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.TS(ex.Message), Loc.TS("保存失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private static bool IsSharingViolation(IOException ex)
    {
        const int sharingViolation = 32;   // ERROR_SHARING_VIOLATION
        const int lockViolation = 33;      // ERROR_LOCK_VIOLATION
        // The low 16 bits of the HRESULT carry the Win32 error code. For example, 0x80070020 &
        // 0xFFFF = 0x20 = 32, which is a sharing violation.
        var code = ex.HResult & 0xFFFF;
        return code == sharingViolation || code == lockViolation;
    }

    private void RebuildRecentMenu()
    {
        if (_recentMenu is null)
        {
            return;
        }
        // The submenu is rebuilt from scratch each time, so colours and translations are applied
        // again at the end.
        _recentMenu.DropDownItems.Clear();
        if (_recent.Items.Count == 0)
        {
            // An empty list shows one disabled placeholder item.
            _recentMenu.DropDownItems.Add(new ToolStripMenuItem("（空）") { Enabled = false });
            Loc.ApplyTo(_recentMenu.DropDownItems);
            return;
        }
        for (var i = 0; i < _recent.Items.Count; i++)
        {
            var path = _recent.Items[i];
            // Entries are numbered from 1 and show the file name, with the full path in the
            // tooltip. Each click handler captures its own path variable from this iteration.
            var item = new ToolStripMenuItem($"{i + 1}. {Path.GetFileName(path)}")
            {
                ToolTipText = path
            };
            item.Click += (_, _) => OpenFile(path);
            _recentMenu.DropDownItems.Add(item);
        }
        _recentMenu.DropDownItems.Add(new ToolStripSeparator());
        var clear = new ToolStripMenuItem("清空列表");
        clear.Click += (_, _) =>
        {
            _recent.Clear();
            _recent.Save();
            RebuildRecentMenu();
        };
        _recentMenu.DropDownItems.Add(clear);
        // New items would otherwise keep default colours, so the current theme is applied again to
        // the rebuilt items.
        ApplyDropDownColors(_recentMenu.DropDownItems, _theme);
        Loc.ApplyTo(_recentMenu.DropDownItems);
    }

    // 递归给菜单项及其下拉菜单套上主题配色；按需重建的「最近打开」也要再套一次
    private static void ApplyDropDownColors(ToolStripItemCollection items, TextTheme theme)
    {
        foreach (ToolStripItem item in items)
        {
            item.ForeColor = theme.Foreground;
            if (item is ToolStripMenuItem menu)
            {
                // Themes both the dropdown surface and, through the recursive call, every nested
                // item.
                menu.DropDown.BackColor = theme.Background;
                menu.DropDown.ForeColor = theme.Foreground;
                ApplyDropDownColors(menu.DropDownItems, theme);
            }
        }
    }

    private void OnIndexCompleted(object? sender, EventArgs e)
    {
        // BeginInvoke needs a live window handle, so completions that arrive after disposal or
        // before the handle exists are dropped.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        // The event can arrive off the UI thread; it is re-posted so the controls are updated on
        // the thread that owns them.
        if (InvokeRequired)
        {
            BeginInvoke(() => OnIndexCompleted(sender, e));
            return;
        }
        // Only the active document's views are refreshed. The tab strip and status update for any
        // document, since titles and counts may change.
        if (ReferenceEquals(sender, _workspace.Active?.Document))
        {
            _canvas.NotifyContentChanged();
            if (_preview.Visible)
            {
                _preview.Reload();
            }
        }
        _tabs.Invalidate();
        UpdateStatus();
    }

    private void OnIndexTimerTick(object? sender, EventArgs e)
    {
        // While the active document indexes, each tick redraws the percentage; the first tick
        // after it finishes stops the timer and draws the final state.
        if (_workspace.Active?.Document is { IsIndexing: true })
        {
            UpdateStatus();
        }
        else
        {
            _indexTimer.Stop();
            UpdateStatus();
        }
    }

    private void UpdateTitle()
    {
        var tab = _workspace.Active;
        if (tab is null)
        {
            Text = "GNote";
            return;
        }
        // Example: a dirty tab titled a.txt gives the window title "a.txt * - GNote".
        var dirty = tab.IsDirty ? " *" : string.Empty;
        Text = $"{tab.Title}{dirty} - GNote";
    }

    private void UpdateStatus()
    {
        var tab = _workspace.Active;
        if (tab is null)
        {
            _positionLabel.Text = string.Empty;
            _documentLabel.Text = string.Empty;
            _indexLabel.Text = string.Empty;
            return;
        }
        var document = tab.Document;
        var caret = _canvas.Caret;
        // Caret line and column are zero-based and shown plus one with group separators, so line
        // index 1233 shows as 1,234. In preview, a label replaces the position.
        _positionLabel.Text = _preview.Visible
            ? Loc.TS("Markdown 预览")
            : Loc.Format("行 {0}，列 {1}", $"{caret.Line + 1:N0}", $"{caret.Column + 1:N0}");
        var sizeText = FormatSize(document.TotalLength);
        var encText = EncodingName(document);
        var eolText = EolName(document.Eol);
        // The tab counter is 1-based, so the first of three tabs reads 1/3.
        _documentLabel.Text = Loc.Format("{0} 行　{1}　{2}　{3}　标签 {4}/{5}", $"{document.LineCount:N0}", sizeText, encText, eolText, (_workspace.ActiveIndex + 1).ToString(), _workspace.Count.ToString());
        // The right slot shows the first case that matches: indexing progress, a pending hint, the
        // binary notice, the leave-preview shortcut, the Markdown preview shortcut, or nothing.
        if (document.IsIndexing)
        {
            // IndexProgress is scaled by 100 and rounded with F0, so 0.456 shows as 46%.
            _indexLabel.Text = Loc.Format("索引中 {0}%", $"{document.IndexProgress * 100f:F0}");
        }
        else if (_statusHint is not null)
        {
            _indexLabel.Text = Loc.TS(_statusHint);
        }
        else if (document.IsBinary)
        {
            _indexLabel.Text = Loc.TS("二进制文件");
        }
        else if (_preview.Visible)
        {
            _indexLabel.Text = Loc.TS("Ctrl+Shift+V 切回源码");
        }
        else if (IsMarkdownDocument(tab))
        {
            _indexLabel.Text = Loc.TS("Ctrl+Shift+V 预览");
        }
        else
        {
            _indexLabel.Text = string.Empty;
        }
    }

    private static bool IsMarkdownDocument(DocumentTab tab)
    {
        var document = tab.Document;
        // For a tab without a file path, its DisplayPath is used for the Markdown name check.
        return !document.IsBinary
            && document.TotalLength <= MarkdownDetector.MaxRenderBytes
            && MarkdownDetector.IsMarkdown(document.FilePath ?? tab.DisplayPath);
    }

    private static string EncodingName(TextDocument document)
    {
        // UTF-32 and binary can be reported here even though the Encoding menu offers neither
        // choice.
        return document.EncodingKind switch
        {
            TextEncodingKind.Utf8 => "UTF-8",
            TextEncodingKind.Utf8Bom => "UTF-8 BOM",
            TextEncodingKind.Utf16Le => "UTF-16 LE",
            TextEncodingKind.Utf16Be => "UTF-16 BE",
            TextEncodingKind.Utf32Le => "UTF-32 LE",
            TextEncodingKind.Utf32Be => "UTF-32 BE",
            TextEncodingKind.Gb18030 => "GB18030",
            TextEncodingKind.Ansi => "ANSI",
            TextEncodingKind.Binary => Loc.TS("二进制"),
            _ => Loc.TS("未知")
        };
    }

    private static string EolName(string eol)
    {
        // Any value other than a lone LF or CR, CRLF included, is labelled CRLF.
        return eol switch
        {
            "\n" => "LF",
            "\r" => "CR",
            _ => "CRLF"
        };
    }

    private static string FormatSize(long bytes)
    {
        // Binary units with one decimal below a gibibyte and two above it: 1023 → "1023 B", 1536 →
        // "1.5 KB", 5,242,880 → "5.0 MB".
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
            < 1024L * 1024 * 1024 => $"{bytes / 1048576.0:F1} MB",
            _ => $"{bytes / 1073741824.0:F2} GB"
        };
    }

    private void ShowFind(bool withReplace)
    {
        // Find and replace work on the canvas, so preview is turned off first.
        if (_preview.Visible)
        {
            ApplyPreview(false);
        }
        string? selection = null;
        if (_workspace.Active is not null)
        {
            var selectedText = _canvas.GetSelectedText();
            // Only a selection of 1 to 199 characters seeds the search box; otherwise null is
            // passed.
            if (selectedText.Length > 0 && selectedText.Length < 200)
            {
                selection = selectedText;
            }
        }
        PositionFindPanel();
        _findPanel.ShowPanel(withReplace, selection);
    }

    private void GoToLine()
    {
        var tab = _workspace.Active;
        if (tab is null)
        {
            return;
        }
        if (_preview.Visible)
        {
            ApplyPreview(false);
        }
        var total = Math.Max(1L, tab.Document.LineCount);
        var value = PromptDialog.ShowNumber(this, "转到行", Loc.Format("行号（1 - {0}）", $"{total:N0}"), (_canvas.Caret.Line + 1).ToString(), 1, (int)Math.Min(int.MaxValue, total));
        if (value is null)
        {
            return;
        }
        // The prompt returns a 1-based number and the canvas takes a 0-based index.
        _canvas.GoToLine(value.Value - 1);
        _canvas.Focus();
    }

    private void AddEncodingItem(ToolStripMenuItem parent, string text, TextEncodingKind kind)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) =>
        {
            var current = _workspace.Active;
            // Picking the encoding the document already has does nothing, so the document is not
            // marked dirty for no change.
            if (current is null || current.Document.EncodingKind == kind)
            {
                return;
            }
            // 编码只影响保存时的写出方式，文本本身不变：标记为已修改，由用户决定保存或撤销
            current.Document.EncodingKind = kind;
            current.Document.IsDirty = true;
            UpdateTitle();
            _tabs.Invalidate();
            UpdateStatus();
        };
        parent.DropDownItems.Add(item);
    }

    private void OnSearchRequested(SearchOptions options, bool backward)
    {
        var tab = _workspace.Active;
        var pattern = _findPanel.Pattern;
        // An empty pattern or no active tab does nothing.
        if (tab is null || pattern.Length == 0)
        {
            return;
        }
        var document = tab.Document;
        var (line, column) = SearchStart(document, backward);
        var hit = TextSearch.FindNext(document, pattern, line, column, options, backward, CancellationToken.None);
        // Wrap-around: after a miss, forward search restarts at the top, and backward search
        // restarts at the last line with column int.MaxValue. A beep means no match anywhere.
        if (hit is null)
        {
            hit = backward
                ? TextSearch.FindNext(document, pattern, document.LineCount - 1, int.MaxValue, options, true, CancellationToken.None)
                : TextSearch.FindNext(document, pattern, 0, 0, options, false, CancellationToken.None);
        }
        if (hit is null)
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        SelectHit(hit.Value);
    }

    // 向后从选区末尾、向前从选区开头查起（不再命中当前选中的匹配）；列按行内字符数计，不是显示列
    private (long Line, int Column) SearchStart(TextDocument document, bool backward)
    {
        // Falls back to the caret when there is no selection or its offset cannot be mapped to a
        // line. The column is the character count of the text between line start and offset: in a
        // UTF-8 buffer, "éx" spans 3 bytes but gives column 2.
        if (!_canvas.TryGetSelectionOffsets(out var start, out var end)
            || !document.TryGetLineOfOffset(backward ? start : end, out var line, out var lineStart))
        {
            return (_canvas.Caret.Line, _canvas.Caret.Column);
        }
        return (line, _canvas.GetTextRange(lineStart, (backward ? start : end) - lineStart).Length);
    }

    private void SelectHit(SearchHit hit)
    {
        var tab = _workspace.Active;
        // A hit on a line the document can no longer locate is ignored.
        if (tab is null || !tab.Document.TryGetLineOffset(hit.Line, out var lineOffset))
        {
            return;
        }
        var document = tab.Document;
        var line = document.GetRawLine(hit.Line);
        // Index and length are clamped to the line, then turned into buffer byte offsets. Example:
        // in a UTF-8 line "héllo", a hit at char 2 with length 3 has prefix "hé" = 3 bytes and
        // "llo" = 3 bytes, so the selection runs from lineOffset+3 to lineOffset+6.
        var charStart = Math.Clamp(hit.CharIndex, 0, line.Length);
        var charLength = Math.Clamp(hit.Length, 0, line.Length - charStart);
        var anchor = lineOffset + document.BufferEncoding.GetByteCount(line.AsSpan(0, charStart));
        var end = anchor + document.BufferEncoding.GetByteCount(line.AsSpan(charStart, charLength));
        _canvas.SelectByteRange(anchor, end);
    }

    private void OnReplaceRequested(SearchOptions options)
    {
        var tab = _workspace.Active;
        var pattern = _findPanel.Pattern;
        // Read-only documents and empty patterns are left alone.
        if (tab is null || tab.Document.IsReadOnly || pattern.Length == 0)
        {
            return;
        }
        // 当前选中正好是匹配文本时先替换它，再定位到下一个
        var selected = _canvas.GetSelectedText();
        // The selection is compared with the pattern as literal text, ordinal and case-insensitive
        // unless MatchCase is on.
        if (selected.Length > 0
            && string.Equals(selected, pattern, options.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
        {
            _canvas.InsertString(_findPanel.Replacement);
        }
        // Always moves on to the next match, so repeated Replace steps through the document.
        OnSearchRequested(options, false);
    }

    private void OnReplaceAllRequested(SearchOptions options)
    {
        var tab = _workspace.Active;
        var pattern = _findPanel.Pattern;
        if (tab is null || tab.Document.IsReadOnly || pattern.Length == 0)
        {
            return;
        }
        UseWaitCursor = true;
        // Per-change refresh is suppressed for the whole bulk replace and the count dialog, and is
        // restored in finally even if ReplaceAll throws.
        _suppressRefresh = true;
        try
        {
            var count = TextSearch.ReplaceAll(tab.Document, pattern, _findPanel.Replacement, options, CancellationToken.None);
            MessageBox.Show(this, Loc.Format("已替换 {0:N0} 处。", count), Loc.TS("替换全部"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            _suppressRefresh = false;
            UseWaitCursor = false;
        }
        // One refresh after the bulk edit brings title, tab, canvas and status up to date.
        UpdateTitle();
        _tabs.Invalidate();
        _canvas.NotifyContentChanged();
        UpdateStatus();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // 查找/替换/转到行必须留在窗口级：Ctrl+H 的 SendKeys 会直接注入窗口键盘消息而不
        // 经过画布的键盘处理，只有挂在窗口（KeyDown/KeyPreview）上才收得到
        if (e.Control && e.KeyCode == Keys.F)
        {
            ShowFind(false);
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.Control && e.KeyCode == Keys.H)
        {
            ShowFind(true);
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.Control && e.KeyCode == Keys.G)
        {
            GoToLine();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Escape && _findPanel.Visible)
        {
            // Escape is consumed only while the find panel is open; otherwise it passes on
            // unchanged.
            _findPanel.HidePanel();
            e.Handled = true;
        }
    }

    private void SaveSession()
    {
        try
        {
            SaveActiveView();
            var session = new SessionState
            {
                FontPixels = _canvas.FontPixels,
                DarkMode = _darkMode,
                ActiveIndex = _workspace.ActiveIndex
            };
            // Old snapshots are deleted before new ones are written with the current tab indexes,
            // so snapshots of closed tabs do not remain.
            SessionStore.ClearSnapshots();
            for (var i = 0; i < _workspace.Count; i++)
            {
                var tab = _workspace.Tabs[i];
                var tabState = new SessionTabState
                {
                    Line = tab.View.Caret.Line,
                    Column = tab.View.Caret.Column,
                    FirstVisibleLine = tab.View.FirstVisibleLine,
                    HorizontalOffset = tab.View.HorizontalOffset,
                    Encoding = tab.Document.EncodingKind.ToString(),
                    Eol = tab.Document.Eol
                };
                // A clean tab with a file keeps only its path. A dirty or untitled tab with
                // content keeps its path, which may be null, plus a snapshot. An empty untitled
                // tab gets neither here.
                if (!tab.IsDirty && tab.Document.FilePath is not null)
                {
                    tabState.Path = tab.Document.FilePath;
                }
                else if (tab.Document.TotalLength > 0)
                {
                    tabState.Path = tab.Document.FilePath;   // 快照只存内容，标签仍属原文件
                    tabState.SnapshotFile = SessionStore.WriteSnapshot(i, tab.Document);
                }
                session.Tabs.Add(tabState);
            }
            // The saved ActiveIndex refers to this tab list; TryRestoreSession clamps it if some
            // tabs cannot be reopened.
            SessionStore.Save(session);
        }
        catch (Exception)
        {
            // 会话保存失败不影响退出，最多丢掉这次的会话
        }
    }

    private bool TryRestoreSession()
    {
        var session = SessionStore.Load();
        // No session file, or one with no tabs, makes OnShown create a fresh document instead.
        if (session is null || session.Tabs.Count == 0)
        {
            return false;
        }
        foreach (var saved in session.Tabs)
        {
            try
            {
                TextDocument? document = null;
                // A clean tab reopens its file if it still exists; a tab with a snapshot reopens
                // the snapshot instead. A tab whose file or snapshot is gone is skipped.
                if (saved.SnapshotFile is null && saved.Path is not null && File.Exists(saved.Path))
                {
                    document = TextDocument.Open(saved.Path);
                }
                else if (saved.SnapshotFile is not null)
                {
                    var snapshot = SessionStore.SnapshotPath(saved.SnapshotFile);
                    if (File.Exists(snapshot))
                    {
                        document = TextDocument.Open(snapshot);
                        document.FilePath = saved.Path;   // 保存写回原文件（无标题则另存为），不写进会话目录
                        document.IsDirty = true;   // 快照内容从未写回原文件
                    }
                }
                if (document is null)
                {
                    continue;
                }
                // The saved encoding name is applied only if it parses as a TextEncodingKind;
                // otherwise the encoding from opening the file stays.
                if (Enum.TryParse<TextEncodingKind>(saved.Encoding, ignoreCase: true, out var encoding))
                {
                    document.EncodingKind = encoding;
                }
                document.Eol = saved.Eol;
                Subscribe(document);
                // Tabs are appended in saved order, using the same -1 insert position as when no
                // tab is active.
                var tab = _workspace.Add(document, -1);
                // The selection anchor is set equal to the caret, so the caret and scroll position
                // return but no selection does.
                tab.View = new ViewState
                {
                    FirstVisibleLine = saved.FirstVisibleLine,
                    HorizontalOffset = saved.HorizontalOffset,
                    Caret = new TextPosition(saved.Line, saved.Column),
                    SelectionAnchor = new TextPosition(saved.Line, saved.Column)
                };
            }
            catch (Exception)
            {
                // 某个文件无法打开不影响其余标签恢复
            }
        }
        // Restore counts as failed when no saved tab could be reopened.
        if (_workspace.Count == 0)
        {
            return false;
        }
        // The saved index is clamped because skipped tabs can leave fewer tabs than were saved.
        _workspace.Activate(Math.Clamp(session.ActiveIndex, 0, _workspace.Count - 1));
        LoadTab(_workspace.Active!);
        return true;
    }

    // 自测钩子：只读属性与设置操作
    internal bool PreviewVisibleForTest => _preview.Visible;

    internal bool CanvasVisibleForTest => _canvas.Visible;

    internal TextDocument? ActiveDocumentForTest => _workspace.Active?.Document;

    /// <summary>
    /// These hooks call the same paths the menus use, so the guards above still apply.
    /// </summary>
    internal void TogglePreviewForTest(bool enabled) => ApplyPreview(enabled);

    internal void SetDarkModeForTest(bool dark) => ApplyTheme(dark);

    internal string FirstMenuTextForTest => _menu.Items.Count > 0 ? _menu.Items[0].Text ?? string.Empty : string.Empty;

    internal string StatusTextForTest => $"{_documentLabel.Text} | {_indexLabel.Text}";

    internal string FindPanelStateForTest => $"visible={_findPanel.Visible} bounds={_findPanel.Bounds} canvas={_canvas.Bounds}";

    internal void SetLanguageForTest(string code)
    {
        Loc.SetLanguage(code);
        ApplyLocalization();
    }

    internal void ShowFindForTest(bool withReplace)
    {
        ApplyPreview(false);
        PositionFindPanel();
        // Seeds the search box with a fixed sample string.
        _findPanel.ShowPanel(withReplace, "Beispiel");
    }

    private void Zoom(int direction)
    {
        // Each step changes the size by one pixel, and the preview follows the canvas's resulting
        // size. Nothing is saved here; OnFormClosing stores _canvas.FontPixels.
        _canvas.SetFontPixels(_canvas.FontPixels + direction);
        _preview.SetFont(_settings.FontFamily, _canvas.FontPixels);
    }

    private void ResetZoom()
    {
        _canvas.SetFontPixels(AppSettings.DefaultFontPixels);
        // Returns both views to AppSettings.DefaultFontPixels while keeping the configured font
        // family.
        _preview.SetFont(_settings.FontFamily, AppSettings.DefaultFontPixels);
    }

    private void ApplyWordWrap(bool enabled)
    {
        // Unlike zoom, word wrap is written into _settings at once; the check mark is synced only
        // when it differs, to avoid re-entry.
        _canvas.WordWrap = enabled;
        _settings.WordWrap = enabled;
        if (_wordWrapItem is not null && _wordWrapItem.Checked != enabled)
        {
            _wordWrapItem.Checked = enabled;
        }
    }

    private void ApplyTheme(bool dark)
    {
        // Both _darkMode and _settings.DarkMode change here, so the menu item, settings dialog and
        // session save all see the same value.
        _darkMode = dark;
        _settings.DarkMode = dark;
        var theme = dark ? TextTheme.Dark : TextTheme.Light;
        _theme = theme;
        _canvas.Theme = theme;
        _preview.Theme = theme;
        _tabs.ApplyTheme(theme);
        BackColor = theme.Background;
        // One renderer, built from the theme's chrome colours, is shared by the menu, status and
        // format strips.
        var renderer = new FluentStripRenderer(new FluentColorTable(theme.ChromeBackground, theme.Background, theme.TabHoverBackground, theme.GutterBorder));
        _menu.Renderer = renderer;
        _menu.BackColor = theme.ChromeBackground;
        _menu.ForeColor = theme.Foreground;
        _menu.Padding = new Padding(6, 2, 0, 2);
        _status.Renderer = renderer;
        _status.BackColor = theme.ChromeBackground;
        _status.SizingGrip = false;
        _status.Padding = new Padding(10, 2, 10, 2);
        _formatBar.Renderer = renderer;
        _formatBar.BackColor = theme.ChromeBackground;
        _formatBar.ForeColor = theme.Foreground;
        // Icons are redrawn because their colour comes from _theme.Foreground.
        RebuildFormatIcons();
        _positionLabel.ForeColor = theme.Foreground;
        _documentLabel.ForeColor = theme.GutterForeground;
        _indexLabel.ForeColor = theme.GutterForeground;
        // Item and dropdown colours are applied recursively to every menu, because the renderer
        // does not set them.
        ApplyDropDownColors(_menu.Items, theme);
        if (_darkModeItem is not null && _darkModeItem.Checked != dark)
        {
            _darkModeItem.Checked = dark;
        }
        // Scroll bars inside the canvas and the preview get the native dark or default theme.
        ApplyScrollBarTheme(_canvas, dark);
        ApplyScrollBarTheme(_preview, dark);
    }

    // 暗色切换时把滚动条换到 DarkMode_Explorer 主题；换亮色时再切回去
    private static void ApplyScrollBarTheme(Control root, bool dark)
    {
        foreach (Control child in root.Controls)
        {
            // Only scroll bars that already have a handle can be themed; the walk recurses into
            // every child control.
            if (child is ScrollBar && child.IsHandleCreated)
            {
                SetWindowTheme(child.Handle, dark ? "DarkMode_Explorer" : null, null);
            }
            ApplyScrollBarTheme(child, dark);
        }
    }

    private void OnDragEnter(object? sender, DragEventArgs e)
    {
        // Only file drops get the Copy effect; other data leaves the effect unchanged.
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
        {
            e.Effect = DragDropEffects.Copy;
        }
    }

    private void OnDragDrop(object? sender, DragEventArgs e)
    {
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] files)
        {
            return;
        }
        foreach (var file in files)
        {
            // Non-existent paths, directories among them, are skipped; each file goes through
            // OpenFile, which handles duplicates.
            if (File.Exists(file))
            {
                OpenFile(file);
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _indexTimer.Dispose();
            _sessionTimer.Dispose();
            _canvas.Dispose();
            _formatBar.Dispose();
            _tabs.Dispose();
            _menu.Dispose();
            _status.Dispose();
            _workspace.DisposeAll();
            // Button images come from RebuildFormatIcons and are disposed here.
            foreach (var (button, _) in _formatButtons)
            {
                button.Image?.Dispose();
            }
        }
        base.Dispose(disposing);
        // Fonts are disposed after base.Dispose has torn down the child controls that were using
        // them.
        if (disposing)
        {
            foreach (var font in _uiFonts)
            {
                font.Dispose();
            }
        }
    }
}
