/*
 * Runs MainForm end to end. Each test opens real windows and drives them through menu items,
 * protected handlers called by reflection, and modal dialogs answered from a timer. It then checks
 * files on disk, status and title text, saved settings, the session store or the registry. The
 * constructor starts each test with fresh settings in a temp data folder; Dispose disposes every
 * form Start opened and deletes the test folder. Start and Click pump the message loop, so
 * indexing and the effects of a click land before the assertions.
 */
using System.Text;
using GNote.App;
using GNote.Markdown;
using GNote.Rendering;
using GNote.UI;
using Microsoft.Win32;
using Xunit;

namespace GNote.Tests;

/// <summary>Each job of the main window, driven as a user drives it: menu items, keys, dialogs.</summary>
public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "gnote-main-" + Guid.NewGuid().ToString("N"));
    private readonly List<Form> _forms = [];

    public MainFormTests()
    {
        Loc.SetLanguage("zh-Hans");
        Directory.CreateDirectory(_dir);
        // Checked before the recursive delete below, so the delete can only reach a folder under
        // the temp path.
        Assert.StartsWith(Path.GetTempPath(), AppPaths.DataDirectory);   // never the user's own settings
        if (Directory.Exists(AppPaths.DataDirectory))
            Directory.Delete(AppPaths.DataDirectory, true);
        var settings = AppSettings.Load();
        // Marking the association question as asked keeps startup from showing it; the language is
        // fixed so labels match their keys.
        settings.HasAskedAssociation = true;
        settings.Language = "zh-Hans";
        settings.Save();
    }

    public void Dispose()
    {
        foreach (var form in _forms)
            form.Dispose();
        Loc.SetLanguage("zh-Hans");
        Directory.Delete(_dir, true);
    }

    private string File(string name, string text)
    {
        string path = Path.Combine(_dir, name);
        System.IO.File.WriteAllText(path, text, new UTF8Encoding(false));
        return path;
    }

    private MainForm Start(params string[] args)
    {
        var form = new MainForm(args) { StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), ShowInTaskbar = false };
        _forms.Add(form);
        form.Show();
        // Pumps about 150 ms, then up to 300 more rounds, about three seconds, while the active
        // document is still indexing. The == true check also stops the wait when there is no
        // active document.
        Pump(15);
        for (int i = 0; i < 300 && form.ActiveDocumentForTest?.IsIndexing == true; i++)
            Pump(1);
        return form;
    }

    private static void Pump(int times = 5)
    {
        for (int i = 0; i < times; i++)
        {
            // DoEvents handles queued window messages, and the sleep gives background indexing
            // time to run.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Answers the next modal window (message box, dialog) from a timer while the UI call blocks.</summary>
    private static void Answer(Func<Form, bool> handle)
    {
        // A WinForms timer ticks on the UI thread, so it keeps firing inside the modal loop of a
        // blocking call such as ShowDialog. It must therefore be armed before that call. It
        // retries every 50 ms until handle returns true for the topmost visible modal window.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f is not MainForm && f.Visible && f.Modal);
            if (dialog is not null && handle(dialog))
            {
                timer.Stop();
                timer.Dispose();
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Setting DialogResult on a modal form closes it with that result.
    /// </summary>
    private static void Reply(DialogResult result) => Answer(dialog => { dialog.DialogResult = result; return true; });

    private static ToolStripMenuItem Menu(MainForm form, string text)
    {
        // Flattens the menu tree depth first, and the match uses the translated text, so the
        // lookup works in the current language.
        IEnumerable<ToolStripMenuItem> All(ToolStripItemCollection items) =>
            items.OfType<ToolStripMenuItem>().SelectMany(item => new[] { item }.Concat(All(item.DropDownItems)));
        return All(form.MainMenuStrip!.Items).First(item => item.Text == Loc.TS(text));
    }

    private static void Click(MainForm form, string text)
    {
        Menu(form, text).PerformClick();
        Pump();
    }

    private static T Child<T>(Control root) where T : Control => Find<T>(root, _ => true)!;

    /// <summary>
    /// Looks at direct children first, then searches each child's subtree in order.
    /// </summary>
    private static T? Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.Controls.OfType<T>().FirstOrDefault(match) ?? root.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c is not null);

    private static T Control<T>(Control root, string text) where T : Control => Find<T>(root, c => c.Text == Loc.TS(text))!;

    private static void Press(Control dialog, string text) => Control<Button>(dialog, text).PerformClick();

    /// <summary>Fills in Mono's file dialog (the name box holds the proposed name) and accepts it.</summary>
    private static void ChooseFile(string proposed, string path) => Answer(dialog =>
    {
        // The name box is recognised by the name the dialog proposes, empty when no file is open.
        Find<ComboBox>(dialog, box => box.Text == proposed)!.Text = path;
        ((Button)dialog.AcceptButton!).PerformClick();
        return true;
    });

    /// <summary>Opens Settings from the File menu and lets <paramref name="edit"/> work the dialog's controls.</summary>
    private static void Settings(MainForm form, Action<SettingsForm> edit)
    {
        // The answer is armed before the click, because the click blocks until the settings dialog
        // closes.
        Answer(dialog =>
        {
            edit((SettingsForm)dialog);
            return true;
        });
        Click(form, "设置(&P)…");
    }

    private static TextCanvas Canvas(MainForm form) => Child<TextCanvas>(form);

    private static string Text(MainForm form) => Canvas(form).GetTextRange(0, form.ActiveDocumentForTest!.TotalLength);

    [Fact]
    public void StartOpensTheNamedFilesSkipsMissingOnesAndOtherwiseOneEmptyTab()
    {
        string a = File("a.txt", "alpha"), b = File("b.md", "# beta");
        // The missing path is skipped, which leaves two tabs with the last named file active.
        var form = Start(a, b, Path.Combine(_dir, "missing.txt"));
        Assert.Contains("标签 2/2", form.StatusTextForTest);
        Assert.Equal(b, form.ActiveDocumentForTest!.FilePath);
        form.Close();

        var settings = AppSettings.Load();
        // Without session restore, a start with no arguments has nothing to bring back and opens a
        // single untitled tab.
        settings.RestoreSession = false;
        settings.Save();
        var empty = Start();
        Assert.Contains("标签 1/1", empty.StatusTextForTest);
        Assert.Null(empty.ActiveDocumentForTest!.FilePath);
    }

    [Fact]
    public void NewSaveSaveAsAndCloseAskAboutUnsavedChanges()
    {
        string a = File("a.txt", "one\r\n");
        var form = Start(a);
        Click(form, "新建标签(&N)");
        Assert.Contains("标签 2/2", form.StatusTextForTest);
        Canvas(form).InsertString("draft");
        // " *" in the title marks unsaved changes.
        Assert.Equal(Loc.TS("无标题") + " * - GNote", form.Text);

        // Cancel at the save prompt keeps the tab open; No, below, discards the draft and closes
        // it.
        Reply(DialogResult.Cancel);
        Click(form, "关闭当前标签(&W)");
        Assert.Contains("标签 2/2", form.StatusTextForTest);
        Reply(DialogResult.No);
        Click(form, "关闭当前标签(&W)");
        Assert.Contains("标签 1/1", form.StatusTextForTest);

        // The caret is at the start of a.txt, so the text becomes "zero one".
        Canvas(form).InsertString("zero ");
        Click(form, "保存(&S)");
        Assert.Equal("zero one\r\n", System.IO.File.ReadAllText(a));
        Assert.Equal("a.txt - GNote", form.Text);

        string copy = Path.Combine(_dir, "copy.txt");
        // The Save As dialog proposes the current file's name.
        ChooseFile("a.txt", copy);
        Click(form, "另存为(&A)…");
        Assert.Equal("zero one\r\n", System.IO.File.ReadAllText(copy));
        Assert.Equal("copy.txt - GNote", form.Text);

        Canvas(form).InsertString("!");
        // Cancel at the prompt on closing stops the window from closing.
        Reply(DialogResult.Cancel);
        form.Close();
        Pump();
        Assert.True(form.Visible);
    }

    [Fact]
    public void OpenDropAndRecentFilesOpenTabsAndTheRecentListFollowsSettings()
    {
        string a = File("a.txt", "a"), b = File("b.txt", "b"), c = File("c.txt", "c");
        var settings = AppSettings.Load();
        // With two recent entries kept, c.txt drops out once a and b are opened, and the list runs
        // newest first.
        settings.RecentFileCount = 2;
        settings.Save();
        var form = Start();
        ChooseFile(string.Empty, c);
        Click(form, "打开(&O)…");
        Assert.Equal(c, form.ActiveDocumentForTest!.FilePath);

        var canvas = Canvas(form);
        Assert.True(canvas.AllowDrop);
        var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { a, b }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
        // OnDragDrop is protected on Control, so it is looked up on that type and called on the
        // canvas.
        typeof(Control).GetMethod("OnDragDrop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(canvas, [drop]);
        Pump();
        Assert.Equal(b, form.ActiveDocumentForTest!.FilePath);
        // Four tabs: the untitled one from startup plus c, a and b.
        Assert.Contains("标签 4/4", form.StatusTextForTest);

        var recent = Menu(form, "最近打开");
        Assert.Equal(["1. b.txt", "2. a.txt", Loc.TS("清空列表")], recent.DropDownItems.OfType<ToolStripMenuItem>().Select(i => i.Text));
        Click(form, "关闭当前标签(&W)");
        // After b's tab is closed, the first recent entry reopens b.
        recent.DropDownItems[0].PerformClick();
        Pump();
        Assert.Equal(b, form.ActiveDocumentForTest!.FilePath);
        // Clearing leaves a single placeholder item at the top of the list.
        Menu(form, "清空列表").PerformClick();
        Assert.Equal(Loc.TS("（空）"), recent.DropDownItems[0].Text);
    }

    /// <summary>
    /// Each row gives the menu item, the encoding name for Encoding.GetEncoding (empty meaning the
    /// culture's ANSI code page), whether a preamble is expected, and the status text. "utf-16" is
    /// little-endian, so its preamble is FF FE.
    /// </summary>
    [Theory]
    [InlineData("UTF-8", "utf-8", false, "UTF-8")]
    [InlineData("UTF-8 with BOM", "utf-8", true, "UTF-8 BOM")]
    [InlineData("GB18030", "GB18030", false, "GB18030")]
    [InlineData("UTF-16 LE", "utf-16", true, "UTF-16 LE")]
    [InlineData("UTF-16 BE", "utf-16BE", true, "UTF-16 BE")]
    [InlineData("系统 ANSI", "", false, "ANSI")]
    public void EncodingMenuSavesTheFileInThatEncoding(string item, string name, bool bom, string shown)
    {
        string path = File("enc.txt", "中文 text\r\n");
        var form = Start(path);
        Menu(form, "编码(&N)").DropDownItems.Cast<ToolStripItem>().First(i => i.Text == Loc.TS(item)).PerformClick();
        Click(form, "保存(&S)");
        var encoding = name.Length > 0 ? Encoding.GetEncoding(name) : Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
        byte[] expected = (bom ? encoding.GetPreamble() : []).Concat(encoding.GetBytes("中文 text\r\n")).ToArray();
        Assert.Equal(expected, System.IO.File.ReadAllBytes(path));
        Assert.Contains(shown, form.StatusTextForTest);
    }

    [Fact]
    public void TabsSwitchByKeysAndClicksReorderByDragAndShowUnsavedChanges()
    {
        string a = File("a.txt", "a"), b = File("b.txt", "b"), c = File("c.txt", "c");
        var form = Start(a, b, c);
        // Tabs wrap: from c, the last tab, "next" goes to a, and "previous" goes back to c.
        Click(form, "下一个标签");
        Assert.Equal(a, form.ActiveDocumentForTest!.FilePath);
        Click(form, "上一个标签");
        Assert.Equal(c, form.ActiveDocumentForTest!.FilePath);

        var strip = Child<TabStrip>(form);
        // Calls the strip's protected mouse handler with y at half the strip's height.
        void Mouse(string method, MouseButtons button, int x) =>
            typeof(TabStrip).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(strip, [new MouseEventArgs(button, 1, x, strip.Height / 2, 0)]);
        Mouse("OnMouseDown", MouseButtons.Left, 20);             // click the first tab
        Mouse("OnMouseUp", MouseButtons.Left, 20);
        Assert.Equal(a, form.ActiveDocumentForTest!.FilePath);
        // Dragging the first tab to near the right edge moves a behind b and c while the tab count
        // stays 3.
        Mouse("OnMouseDown", MouseButtons.Left, 20);             // drag it behind the others
        Mouse("OnMouseMove", MouseButtons.Left, 200);
        Mouse("OnMouseMove", MouseButtons.Left, strip.Width - 60);
        Mouse("OnMouseUp", MouseButtons.Left, strip.Width - 60);
        Assert.Contains("标签 3/3", form.StatusTextForTest);

        Canvas(form).InsertString("x");
        Assert.Equal("a.txt * - GNote", form.Text);
        Reply(DialogResult.No);
        // After the drag, b is the first tab, so a middle click at x = 20 closes b and leaves a
        // active.
        Mouse("OnMouseDown", MouseButtons.Middle, 20);           // middle click closes b.txt, now first
        Pump();
        Assert.Contains("标签 2/2", form.StatusTextForTest);
        Assert.Equal(a, form.ActiveDocumentForTest!.FilePath);
    }

    [Fact]
    public void EditMenuUndoesRedoesCutsCopiesPastesAndSelectsAll()
    {
        var form = Start(File("e.txt", "abc"));
        var canvas = Canvas(form);
        Click(form, "全选(&A)");
        Click(form, "剪切(&T)");
        Assert.Equal("", Text(form));
        Click(form, "粘贴(&P)");
        // Two pastes of the cut "abc", and one undo removes only the second.
        Click(form, "粘贴(&P)");
        Assert.Equal("abcabc", Text(form));
        Click(form, "撤销(&U)");
        Assert.Equal("abc", Text(form));
        Click(form, "重做(&R)");
        Assert.Equal("abcabc", Text(form));
        canvas.SelectByteRange(1, 3);
        Click(form, "复制(&C)");
        Assert.Equal("bc", Clipboard.GetText());
    }

    [Fact]
    public void FindAndReplacePanelSearchesBothWaysWithItsOptionsAndReplaces()
    {
        var form = Start(File("f.txt", "\tcat cat\r\nCat catalog cat"));
        var canvas = Canvas(form);
        var panel = Child<FindPanel>(form);
        Click(form, "替换(&H)…");
        Assert.True(panel.Visible);
        // boxes[0] is the pattern and boxes[1] the replacement, in control order.
        var boxes = panel.Controls.OfType<TextBox>().ToArray();
        Button Button(string text) => panel.Controls.OfType<Button>().First(b => b.Text == Loc.TS(text));
        CheckBox Option(string text) => Child<FlowLayoutPanel>(panel).Controls.OfType<CheckBox>().First(b => b.Text == Loc.TS(text));

        boxes[0].Text = "";
        Button("下一个").PerformClick();                       // an empty pattern does nothing
        Assert.Equal(new TextPosition(0, 0), canvas.Caret);

        boxes[0].Text = "cat";
        Option("区分大小写").Checked = true;
        Option("全词匹配").Checked = true;
        Button("下一个").PerformClick();
        Assert.Equal(new TextPosition(0, 7), canvas.Caret);   // columns count the tab as 4
        Button("下一个").PerformClick();
        Assert.Equal(new TextPosition(0, 11), canvas.Caret);
        Button("下一个").PerformClick();
        Assert.Equal(new TextPosition(1, 15), canvas.Caret);  // not "Cat", not "catalog"
        Button("下一个").PerformClick();                       // wraps round to the start
        Assert.Equal(new TextPosition(0, 7), canvas.Caret);
        Button("上一个").PerformClick();                       // and backwards round to the end
        Assert.Equal(new TextPosition(1, 15), canvas.Caret);
        Button("上一个").PerformClick();
        Assert.Equal(new TextPosition(0, 11), canvas.Caret);

        Option("正则表达式").Checked = true;
        Option("全词匹配").Checked = false;
        // Case-sensitive, "c[a-z]+" matches "cat", "cat", "catalog" and "cat", but not "Cat", and
        // each becomes "dog".
        boxes[0].Text = "c[a-z]+";
        boxes[1].Text = "dog";
        Reply(DialogResult.OK);
        Button("全部").PerformClick();
        Pump();
        Assert.Equal("\tdog dog\r\nCat dog dog", Text(form));

        // Escape is handled by the form's own OnKeyDown, which hides the find panel.
        typeof(MainForm).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(form, [new KeyEventArgs(Keys.Escape)]);
        Assert.False(panel.Visible);
    }

    [Theory]
    [InlineData("2", 1)]
    [InlineData("999", 2)]
    [InlineData("abc", 0)]
    public void GoToLineJumpsClampsAndIgnoresText(string input, long line)
    {
        var form = Start(File("g.txt", "1\r\n2\r\n3"));
        Answer(dialog =>
        {
            Child<TextBox>(dialog).Text = input;
            ((Button)dialog.AcceptButton!).PerformClick();
            return true;
        });
        Click(form, "转到行(&G)…");
        Assert.Equal(line, Canvas(form).Caret.Line);
    }

    [Fact]
    public void ViewMenuZoomsSwitchesDarkModeWrapsAndTogglesThePreview()
    {
        var form = Start(File("v.md", "# Title\r\n\r\ntext"));
        var canvas = Canvas(form);
        Assert.True(form.PreviewVisibleForTest);                 // Markdown opens in the reading view
        Click(form, "Markdown 预览(&M)");
        Assert.True(form.CanvasVisibleForTest);
        Assert.False(form.PreviewVisibleForTest);
        Assert.True(canvas.Focused || !canvas.ContainsFocus);

        // Each zoom step changes the font by one pixel; reset returns to 17 pixels.
        float size = canvas.FontPixels;
        Click(form, "放大");
        Assert.Equal(size + 1, canvas.FontPixels);
        Click(form, "缩小");
        Click(form, "缩小");
        Assert.Equal(size - 1, canvas.FontPixels);
        Click(form, "重置缩放");
        Assert.Equal(17f, canvas.FontPixels);

        Click(form, "深色模式");
        // The canvas and the Markdown view must share the same dark theme instance.
        Assert.Same(TextTheme.Dark, canvas.Theme);
        Assert.Same(TextTheme.Dark, Child<MarkdownView>(form).Theme);
        Click(form, "自动换行(&W)");
        Assert.True(canvas.WordWrap);
        Click(form, "Markdown 预览(&M)");
        Assert.True(form.PreviewVisibleForTest);
    }

    [Fact]
    public void StatusBarShowsPositionDocumentAndHints()
    {
        var form = Start(File("s.md", "ab\ncd"), File("bin.dat", "a\0b"));
        // bin.dat holds a NUL, so it opens as binary; it was named last, so it is active. It has
        // no line break and still reports CRLF.
        Assert.Equal("1 行　3 B　二进制　CRLF　标签 2/2 | 二进制文件", form.StatusTextForTest);
        Click(form, "上一个标签");
        Assert.Contains("Ctrl+Shift+V 切回源码", form.StatusTextForTest);
        Click(form, "Markdown 预览(&M)");
        Canvas(form).SelectByteRange(4, 4);
        Assert.Equal("2 行　5 B　UTF-8　LF　标签 1/2 | Ctrl+Shift+V 预览", form.StatusTextForTest);
        Assert.Equal("行 2，列 2", Child<StatusStrip>(form).Items[0].Text);
    }

    [Fact]
    public void SettingsTakeEffectOnOkAndAreKeptWhileCancelChangesNothing()
    {
        var form = Start(File("t.txt", "x"));
        var canvas = Canvas(form);
        Settings(form, dialog =>
        {
            Control<CheckBox>(dialog, "显示行号").Checked = false;
            Control<CheckBox>(dialog, "深色模式").Checked = true;
            // Cancel must undo the checkbox changes made while the dialog was open.
            Press(dialog, "取消");
        });
        Assert.True(canvas.ShowLineNumbers);
        Assert.Same(TextTheme.Light, canvas.Theme);

        Settings(form, dialog =>
        {
            Control<CheckBox>(dialog, "显示行号").Checked = false;
            Control<CheckBox>(dialog, "深色模式").Checked = true;
            Control<CheckBox>(dialog, "自动换行").Checked = true;
            // The only numeric box on the edit page sets the tab size; the one on the appearance
            // page sets the font size in pixels.
            Child<NumericUpDown>(Control<TabPage>(dialog, "编辑")).Value = 8;
            Child<NumericUpDown>(Control<TabPage>(dialog, "外观")).Value = 20;
            // The language box is found by its current text, the zh-Hans display name, and the
            // index comes from the order of Loc.Languages.
            Control<ComboBox>(dialog, "简体中文").SelectedIndex = Loc.Languages.ToList().FindIndex(l => l.Code == "de");
            Press(dialog, "确定");
        });
        Assert.False(canvas.ShowLineNumbers);
        Assert.Same(TextTheme.Dark, canvas.Theme);
        Assert.True(canvas.WordWrap);
        Assert.Equal(8, canvas.TabSize);
        Assert.Equal(20f, canvas.FontPixels);
        Assert.Equal("&Datei", form.FirstMenuTextForTest);
        var saved = AppSettings.Load();
        // The chosen values are also written to the settings file.
        Assert.Equal((false, true, true, 8, 20f, "de"), (saved.ShowLineNumbers, saved.DarkMode, saved.WordWrap, saved.TabSize, saved.FontPixels, saved.Language));
    }

    [Fact]
    public void FileAssociationsAreRegisteredAndRemovedInTheUsersRegistry()
    {
        // Reads the default value of the open command key for the given extension's class under
        // the current user's Software\Classes.
        static string? Command(string extension)
        {
            using var key = Registry.CurrentUser.OpenSubKey($@"Software\Classes\GNote{extension}\shell\open\command");
            return key?.GetValue(null) as string;
        }

        var settings = AppSettings.Load();
        settings.HasAskedAssociation = false;
        settings.Save();
        // Both flags are cleared before Start, so the association question on first start is shown
        // and answered Yes.
        SelfTest.IsRunning = false;
        Reply(DialogResult.Yes);                                 // the question on first start
        var form = Start();
        Assert.Contains(Application.ExecutablePath, Command(".txt"));
        Assert.NotNull(Command(".md"));

        string? removed = "";
        Settings(form, dialog =>
        {
            // Page index 2 is the associations page, where the following buttons and list live.
            dialog.SelectPageForTest(2);
            Press(dialog, "移除本程序的所有关联");
            // Read while the dialog is still open, to show that the remove button acts at once
            // rather than on OK.
            removed = Command(".txt");
            var list = Child<CheckedListBox>(dialog);
            for (int i = 0; i < list.Items.Count; i++)
                list.SetItemChecked(i, Equals(list.Items[i], ".log"));
            Press(dialog, "注册到「打开方式」");
            Press(dialog, "确定");
        });
        Assert.Null(removed);
        Assert.NotNull(Command(".log"));
        Assert.Null(Command(".txt"));
        Assert.Equal([".log"], AppSettings.Load().AssociatedExtensions);
        // Removes the registry entries this test made.
        FileAssociationService.Unregister(FileAssociationService.CommonExtensions);
    }

    [Fact]
    public void SessionBringsBackTabsCaretAndUnsavedTextUnlessSavingItIsOff()
    {
        string a = File("a.txt", "one\r\ntwo\r\nthree");
        var form = Start(a);
        Canvas(form).GoToLine(2);
        Canvas(form).InsertString("3");
        Click(form, "新建标签(&N)");
        Canvas(form).InsertString("unsaved");
        // Exit prompts come in tab order: the first, for a.txt, is answered Yes (save), and it
        // arms No for the next one, the untitled tab.
        Answer(dialog =>                                          // save a.txt at the exit prompt, not the new tab
        {
            dialog.DialogResult = DialogResult.Yes;
            Reply(DialogResult.No);
            return true;
        });
        form.Close();
        Pump();
        Assert.Equal("one\r\ntwo\r\n3three", System.IO.File.ReadAllText(a));

        // With no arguments, the saved session is restored.
        var again = Start();
        Assert.Equal(a, again.ActiveDocumentForTest!.FilePath);   // the tab saved at the prompt, shown last
        Assert.False(again.ActiveDocumentForTest!.IsDirty);
        Assert.Equal(new TextPosition(2, 1), Canvas(again).Caret);
        Click(again, "下一个标签");
        Assert.Contains("标签 2/2", again.StatusTextForTest);
        Assert.Equal("unsaved", Text(again));
        Assert.True(again.ActiveDocumentForTest!.IsDirty);
        Assert.Null(again.ActiveDocumentForTest!.FilePath);        // still untitled: Save asks where, never into the session folder

        Click(again, "上一个标签");
        Canvas(again).InsertString("!");
        Answer(dialog =>                                          // keep both tabs' changes unsaved
        {
            dialog.DialogResult = DialogResult.No;
            Reply(DialogResult.No);
            return true;
        });
        again.Close();
        Pump();
        var third = Start();
        Assert.Equal(a, third.ActiveDocumentForTest!.FilePath);   // unsaved edits of a file still belong to it
        Assert.True(third.ActiveDocumentForTest!.IsDirty);
        Click(third, "保存(&S)");
        Assert.Equal("one\r\ntwo\r\n3!three", System.IO.File.ReadAllText(a));

        var settings = AppSettings.Load();
        settings.SaveSessionOnExit = false;
        settings.Save();
        // With saving the session on exit turned off, closing must leave no snapshot files behind.
        var noSession = Start(a);                                 // its settings: save nothing on exit
        noSession.Close();
        Pump();
        Assert.Empty(Directory.GetFiles(GNote.Services.SessionStore.SnapshotDirectory));
    }

    [Fact]
    public void AboutShowsNameVersionAndText()
    {
        var form = Start();
        var texts = new List<string>();
        Answer(dialog =>
        {
            // Gathers the text of the dialog and every nested control, then closes the dialog to
            // end the modal call.
            void Collect(Control c) { texts.Add(c.Text); foreach (Control child in c.Controls) Collect(child); }
            Collect(dialog);
            dialog.Close();
            return true;
        });
        Click(form, "关于 GNote(&A)…");
        Assert.Contains(Loc.TS("关于 GNote"), texts);
        Assert.Contains("GNote", texts);
        Assert.Contains(texts, t => t.StartsWith(Loc.Format("版本 {0}", "")));
        Assert.Contains(texts, t => t.Contains("9"));
    }

    [Fact]
    public void UiShotAndPortableModeRunAsTheProgram()
    {
        // A copy of the program with GNote.portable beside it keeps its data in Data/ there.
        string program = Path.Combine(_dir, "program");
        Directory.CreateDirectory(program);
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            System.IO.File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
        System.IO.File.WriteAllText(Path.Combine(program, AppPaths.PortableMarker), "");
        string md = File("shot.md", "# Shot\r\n\r\n- item");
        // The copied program is run under mono with --uishot on a Markdown file and must exit with
        // code 0 within 60 seconds. Because the portable marker sits beside it, its settings and
        // session appear in Data/ next to the executable.
        using var run = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", $"\"{Path.Combine(program, "GNote.exe")}\" --uishot \"{md}\"") { UseShellExecute = false })!;
        Assert.True(run.WaitForExit(60_000));
        Assert.Equal(0, run.ExitCode);
        Assert.True(System.IO.File.Exists(Path.Combine(program, "Data", "settings.json")));
        Assert.True(System.IO.File.Exists(Path.Combine(program, "Data", "session.json")));

        string[] log = System.IO.File.ReadAllLines(Path.Combine(Path.GetTempPath(), "gnote-uishot.log"));
        Assert.Contains("auto preview = True", log);
        Assert.Contains("after toggle preview = False, canvas = True", log);
        foreach (string name in new[] { "gnote-uishot.png", "gnote-uishot-source.png", "gnote-uishot-dark.png", "gnote-uishot-settings.png" })
        {
            using var shot = new Bitmap(Path.Combine(Path.GetTempPath(), name));
            var colours = new HashSet<int>();
            // Samples every seventh pixel in both directions; more than eight distinct colours
            // means the shot shows a drawn window.
            for (int x = 0; x < shot.Width; x += 7)
                for (int y = 0; y < shot.Height; y += 7)
                    colours.Add(shot.GetPixel(x, y).ToArgb());
            Assert.True(colours.Count > 8, name + " shows no window");   // a real window, not a blank
        }
    }
}
