/*
 * Runs the app's diagnostic modes, each selected by one of six command-line switches. Run checks
 * the document engine without any window. It opens a file, waits for background indexing, then
 * compares the line count and sampled lines with a StreamReader scan. It also times random line
 * seeks and does an insert/delete round trip, and the result becomes a PASS/FAIL report and an
 * exit code. The other Run* methods host real controls or windows (TextCanvas, MarkdownView,
 * MainForm, SettingsForm, AboutDialog), pump the message loop with DoEvents and Sleep so layout
 * and painting happen, and log diagnostic properties and PNG snapshots to the temp directory.
 * SaveSnapshot and SaveScreenSnapshot are shared by every windowed check.
 */
using System.Diagnostics;
using System.Text;

namespace GNote.App;

/// <summary>
/// 无界面自检：被启动参数 <c>--selftest 文件路径</c> 触发。
/// 输出结果到临时目录的 gnote-selftest.txt，并在退出码上反映 PASS / FAIL。
/// </summary>
internal static class SelfTest
{
    internal static bool IsRunning { get; set; }

    /// <summary>
    /// Matches only these six exact strings; the constant patterns compare with ordinal equality,
    /// so a differently cased switch such as "--SelfTest" is not recognized, and null gives false.
    /// </summary>
    internal static bool IsSelfTestArgument(string argument)
        => argument is "--selftest" or "--wrapcheck" or "--mdcheck" or "--uishot" or "--fmtcheck" or "--loccheck";

    /// <summary>
    /// 文本编辑器的自动换行回归检查：文档是从磁盘载入的，
    /// 段落由 <c>\r\n</c> 分隔，并且需要滚动条。
    /// </summary>
    public static int RunWrapCheck(string? sourceOverride = null)
    {
        // Lines are collected here and written once, at the end, so a run that throws midway
        // leaves no new log.
        var report = new List<string>();
        string tempFile = Path.Combine(Path.GetTempPath(), "gnote-wrapcheck.log");

        // 多段落内容：每一段都要独立换行，段落之间不能被补上额外的空行。
        string sourcePath;
        // An override is used only when it is non-empty and names an existing file; otherwise a
        // generated sample is written to the temp directory, replacing any earlier one.
        if (!string.IsNullOrEmpty(sourceOverride) && File.Exists(sourceOverride))
        {
            sourcePath = sourceOverride;
        }
        else
        {
            sourcePath = Path.Combine(Path.GetTempPath(), "gnote-wrapcheck.txt");
            var content = new StringBuilder();
            // Writes 200 long lines, each ending in "\r\n", so the file is CRLF-terminated
            // throughout and every line is long enough to wrap into several visual rows at this
            // window width.
            for (int index = 1; index <= 200; index++)
            {
                content.Append("第 ").Append(index).Append(
                    " 行：这是一段足够长的文本，用来验证自动换行把一行切成多个视觉行之后，行号、光标和选中区域是否仍然对得上。")
                    .Append("\r\n");
            }
            // UTF8Encoding(false) writes no byte order mark, so the file begins directly with the
            // first line's bytes.
            File.WriteAllText(sourcePath, content.ToString(), new UTF8Encoding(false));
        }

        // Fixed size and position keep the pixel coordinates used by the hit tests and selections
        // below comparable from run to run.
        using var form = new Form
        {
            Width = 900,
            Height = 600,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(20, 20),
            ShowInTaskbar = false,
            Text = "wrapcheck"
        };
        var canvas = new GNote.Rendering.TextCanvas { Dock = DockStyle.Fill };
        form.Controls.Add(canvas);
        form.Show();

        // StartIndexing only starts the background line index; the pump loop below gives it time
        // before the canvas is told to recompute.
        using var document = Document.TextDocument.Open(sourcePath);
        document.StartIndexing();
        canvas.SetDocument(document);
        canvas.WordWrap = true;
        // Ten rounds of DoEvents plus a 40 ms sleep, about 400 ms, let queued layout, paint and
        // indexing progress run on this thread.
        for (int pump = 0; pump < 10; pump++) { Application.DoEvents(); Thread.Sleep(40); }
        canvas.NotifyContentChanged();   // 同主窗口在 IndexCompleted 时所做：按建好的索引重算折行与滚动条

        report.Add("file        = " + sourcePath);
        report.Add($"lines       = {document.LineCount}");
        report.Add($"form client = {form.ClientSize}");
        report.Add($"paint       = {canvas.DiagnosticPaintSize}");
        report.Add($"rows        = {canvas.DiagnosticRowCount}");
        report.Add($"vscroll     = visible:{canvas.DiagnosticVScrollVisible} enabled:{canvas.DiagnosticVScrollEnabled} bounds:{canvas.DiagnosticVScrollBounds}");
        report.Add($"hscroll     = visible:{canvas.DiagnosticHScrollVisible}");
        report.Add($"firstRow    = {canvas.DiagnosticFirstVisibleRow}");
        // The first two points differ only in y, and the third only in x, so the log shows whether
        // vertical and horizontal positions map to distinct rows and columns under wrapping.
        report.Add($"hit(120,40) = {canvas.DiagnosticHitTest(120, 40)}");
        report.Add($"hit(120,80) = {canvas.DiagnosticHitTest(120, 80)}");
        report.Add($"hit(600,40) = {canvas.DiagnosticHitTest(600, 40)}");

        // Simulates a drag from (120,40) to (600,80) and returns the selected text; only its
        // length and the first 40 characters are logged, with CR and LF escaped so the entry stays
        // on one report line.
        string first = canvas.SimulateSelectForTest(120, 40, 600, 80);
        report.Add($"select len  = {first.Length}");
        report.Add("select head = " + (first.Length > 40 ? first[..40] : first).Replace("\r", "\\r").Replace("\n", "\\n"));
        report.Add("sel rect    = " + canvas.DiagnosticSelectionRect());

        // 滚动到末尾再点中下方。
        canvas.ScrollForTest(100_000);
        for (int pump = 0; pump < 3; pump++) { Application.DoEvents(); Thread.Sleep(40); }
        report.Add($"after scroll firstRow = {canvas.DiagnosticFirstVisibleRow}, rows = {canvas.DiagnosticRowCount}");
        // This drag reaches down to y=200, further than the first one, after the view has been
        // scrolled.
        string second = canvas.SimulateSelectForTest(120, 40, 600, 200);
        report.Add($"tail select len = {second.Length}");

        form.Close();
        File.WriteAllLines(tempFile, report);
        // The exit code is 0 whenever this point is reached; the check's outcome is judged by
        // reading the log.
        return 0;
    }

    /// <summary>
    /// Markdown 视图自检：载入一个合成的 Markdown 文件，覆盖各类块和行内样式。
    /// 用来验证标题、列表、代码块、表格、引用和行内格式的排版与绘制。
    /// </summary>
    public static int RunMarkdownCheck(string? sourceOverride = null)
    {
        var report = new List<string>();
        string tempFile = Path.Combine(Path.GetTempPath(), "gnote-mdcheck.log");
        // Four snapshot files: top of the document, middle, dark theme and bottom; each run
        // overwrites them.
        string snapshot = Path.Combine(Path.GetTempPath(), "gnote-mdcheck.png");
        string snapshotMid = Path.Combine(Path.GetTempPath(), "gnote-mdcheck-mid.png");
        string snapshotDark = Path.Combine(Path.GetTempPath(), "gnote-mdcheck-dark.png");
        string snapshotBottom = Path.Combine(Path.GetTempPath(), "gnote-mdcheck-bottom.png");

        string sample;
        // Same override rule as the wrap check: an existing, non-empty path wins, otherwise the
        // synthetic sample is written without a BOM.
        if (!string.IsNullOrEmpty(sourceOverride) && File.Exists(sourceOverride))
        {
            sample = sourceOverride;
        }
        else
        {
            sample = Path.Combine(Path.GetTempPath(), "gnote-mdcheck.md");
            File.WriteAllText(sample, SampleMarkdown(), new UTF8Encoding(false));
        }

        using var form = new Form
        {
            Width = 1000,
            Height = 800,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(20, 20),
            ShowInTaskbar = false,
            Text = "mdcheck"
        };
        var view = new GNote.Markdown.MarkdownView { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        form.Show();

        using var document = Document.TextDocument.Open(sample);
        document.StartIndexing();
        var indexWatch = Stopwatch.StartNew();
        // Waits until indexing finishes or 10 s pass, pumping messages every 10 ms; on timeout it
        // continues with whatever is indexed, and "index ms" then reads about 10000.
        while (document.IsIndexing && indexWatch.Elapsed < TimeSpan.FromSeconds(10))
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        indexWatch.Stop();

        // The font is set before Load so the first layout already uses it.
        view.SetFont("Microsoft YaHei UI", 17);
        view.Load(document);
        var renderWatch = Stopwatch.StartNew();
        // Pumps up to 60 × 20 ms, about 1.2 s, leaving early once the view has produced any layout
        // line; "pump ms" measures this wait, while "render ms" is the view's own timing.
        for (int pump = 0; pump < 60; pump++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
            if (view.DiagnosticLineCount > 0) break;
        }
        renderWatch.Stop();

        report.Add("file         = " + sample);
        report.Add($"bytes        = {new FileInfo(sample).Length:N0}");
        report.Add($"lines        = {document.LineCount:N0}");
        report.Add($"index ms     = {indexWatch.Elapsed.TotalMilliseconds:F0}");
        report.Add($"pump ms      = {renderWatch.Elapsed.TotalMilliseconds:F0}");
        report.Add($"render ms    = {view.DiagnosticLastRenderMs:F0}");
        report.Add($"source lines = {view.DiagnosticSourceLines:N0}");
        report.Add($"view client  = {view.ClientSize}");
        report.Add($"layout lines = {view.DiagnosticLineCount}");
        report.Add($"total height = {view.DiagnosticTotalHeight:F0}");
        report.Add($"scroll max   = {view.DiagnosticScrollMaximum}");
        // Up to 36 layout lines from the view, indented by two spaces in the log.
        foreach (string layoutLine in view.DiagnosticSamples(36))
        {
            report.Add("  " + layoutLine);
        }

        // The first snapshot is taken at the top of the document in the light theme.
        SaveSnapshot(view, snapshot);

        // 深色主题：截一帧，再切回浅色。
        view.Theme = GNote.Rendering.TextTheme.Dark;
        for (int pump = 0; pump < 4; pump++) { Application.DoEvents(); Thread.Sleep(20); }
        // The theme goes back to light straight after this shot, so the middle and bottom
        // snapshots are light.
        SaveSnapshot(view, snapshotDark);
        view.Theme = GNote.Rendering.TextTheme.Light;

        // Scrolls 760 units down for the middle snapshot.
        view.ScrollForTest(760);
        for (int pump = 0; pump < 5; pump++) { Application.DoEvents(); Thread.Sleep(20); }
        SaveSnapshot(view, snapshotMid);

        // An oversized value for the bottom shot; the logged scroll value shows where the view
        // actually stopped.
        view.ScrollForTest(1_000_000);
        for (int pump = 0; pump < 5; pump++) { Application.DoEvents(); Thread.Sleep(20); }
        report.Add($"scroll value = {view.DiagnosticScrollValue}");
        SaveSnapshot(view, snapshotBottom);

        report.Add("png top      = " + snapshot);
        report.Add("png dark     = " + snapshotDark);
        report.Add("png middle   = " + snapshotMid);
        report.Add("png bottom   = " + snapshotBottom);
        form.Close();
        File.WriteAllLines(tempFile, report);
        return 0;
    }

    /// <summary>
    /// 界面回归截图：离屏构建真实主窗口并截图，
    /// 依次覆盖预览切换、深色主题与设置窗口。
    /// </summary>
    public static int RunUiShot(string path)
    {
        string snapshotOpen = Path.Combine(Path.GetTempPath(), "gnote-uishot.png");
        string snapshotSource = Path.Combine(Path.GetTempPath(), "gnote-uishot-source.png");
        string snapshotSettings = Path.Combine(Path.GetTempPath(), "gnote-uishot-settings.png");
        string log = Path.Combine(Path.GetTempPath(), "gnote-uishot.log");
        // With an empty or missing path, only the reason is logged and the exit code is 2; no
        // window is created.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            File.WriteAllLines(log, new[] { "missing file: " + path });
            return 2;
        }

        // The real main window is built with the file as its startup argument; it is closed, not
        // disposed through using, at the end.
        var form = new UI.MainForm(new[] { path })
        {
            StartPosition = FormStartPosition.Manual,
            Location = new Point(10, 10),
            ShowInTaskbar = false
        };
        form.Show();
        // 40 × 50 ms, about 2 s, for the main window to open the file, lay out and paint.
        for (int pump = 0; pump < 40; pump++) { Application.DoEvents(); Thread.Sleep(50); }

        SaveSnapshot(form, snapshotOpen);
        var report = new List<string>();
        report.Add("file   = " + path);
        report.Add($"client = {form.ClientSize}");
        // Records whether the preview pane was already visible right after opening, before any
        // toggle.
        report.Add($"auto preview = {form.PreviewVisibleForTest}");
        report.Add("png    = " + snapshotOpen);

        // MD 文件默认显示预览。先手动关闭预览，确认编辑器能恢复显示。
        form.TogglePreviewForTest(false);
        for (int pump = 0; pump < 10; pump++) { Application.DoEvents(); Thread.Sleep(30); }
        report.Add($"after toggle preview = {form.PreviewVisibleForTest}, canvas = {form.CanvasVisibleForTest}");
        // 模拟一次文档改动并重绘，验证编辑器仍然绘制真实文本。
        if (form.ActiveDocumentForTest is { } openDoc)
        {
            // Invalidate(true) also invalidates child controls, and Update paints them
            // synchronously, so the snapshot shows the repainted state.
            openDoc.IsDirty = true;
            form.Invalidate(true);
            form.Update();
        }
        SaveSnapshot(form, snapshotSource);
        report.Add("source png = " + snapshotSource);

        // 深色主题：切换全局主题并重绘一帧再截图。
        form.SetDarkModeForTest(true);
        for (int pump = 0; pump < 6; pump++) { Application.DoEvents(); Thread.Sleep(25); }
        string snapshotDark = Path.Combine(Path.GetTempPath(), "gnote-uishot-dark.png");
        SaveSnapshot(form, snapshotDark);
        report.Add("dark png   = " + snapshotDark);
        // Dark mode is switched back off before the settings window is created.
        form.SetDarkModeForTest(false);

        // 设置窗口单独截图。
        using (var settingsForm = new UI.SettingsForm(AppSettings.Load()))
        {
            settingsForm.StartPosition = FormStartPosition.Manual;
            settingsForm.Location = new Point(60, 60);
            settingsForm.ShowInTaskbar = false;
            settingsForm.Show();
            for (int pump = 0; pump < 6; pump++) { Application.DoEvents(); Thread.Sleep(30); }
            SaveSnapshot(settingsForm, snapshotSettings);
            settingsForm.Close();
        }
        report.Add("settings png = " + snapshotSettings);

        if (form.ActiveDocumentForTest is { } doc)
        {
            // Resets the dirty flag set earlier, before the main window closes.
            doc.IsDirty = false;
        }

        form.Close();
        File.WriteAllLines(log, report);
        return 0;
    }

    /// <summary>
    /// 本地化自检。覆盖：
    /// 1. 系统语言检测是否落到列表里的语种；
    /// 2. 每个语种是否缺键；
    /// 3. 主界面、设置、关于窗口在每种语言下能否创建并截图；
    /// 4. 德语下打开查找面板的截图与状态。
    /// </summary>
    internal static int RunLocalizationCheck(string? path)
    {
        string log = Path.Combine(Path.GetTempPath(), "gnote-loc.log");
        var report = new List<string>();

        // Logs the current UI culture name next to the language code DetectSystemLanguage maps it
        // to.
        report.Add("system = " + System.Globalization.CultureInfo.CurrentUICulture.Name
            + " → " + Loc.DetectSystemLanguage());
        // The language count subtracts one, matching the loops below that skip the entry with an
        // empty code.
        report.Add($"keys = {Loc.KeyCount}, languages = {Loc.Languages.Length - 1}");
        // Materialized once: the count drives the exit code, and only the first 40 missing cells
        // are listed.
        var missing = Loc.MissingCells().ToList();
        report.Add($"missing cells = {missing.Count}");
        foreach (string hole in missing.Take(40))
        {
            report.Add("  " + hole);
        }

        // The path is optional; when it is null or missing, the main window opens with no file.
        string? file = path != null && File.Exists(path) ? path : null;
        var form = new UI.MainForm(file == null ? Array.Empty<string>() : new[] { file })
        {
            StartPosition = FormStartPosition.Manual,
            Location = new Point(10, 10),
            ShowInTaskbar = false
        };
        form.Show();
        for (int pump = 0; pump < 30; pump++) { Application.DoEvents(); Thread.Sleep(40); }

        // 主界面
        foreach ((string code, _) in Loc.Languages)
        {
            if (code.Length == 0) continue;
            form.SetLanguageForTest(code);
            for (int pump = 0; pump < 4; pump++) { Application.DoEvents(); Thread.Sleep(20); }
            string png = Path.Combine(Path.GetTempPath(), "gnote-loc-" + code + ".png");
            SaveSnapshot(form, png);
            report.Add($"{code,-8} file={form.FirstMenuTextForTest,-18} status={form.StatusTextForTest}");
        }

        // 切回中文
        form.SetLanguageForTest("zh-Hans");
        Application.DoEvents();
        report.Add($"back     file={form.FirstMenuTextForTest,-18} status={form.StatusTextForTest}");

        // 用德语（最长单词语言之一）把查找面板打开并截图——这是最容易溢出的组合。
        // 截屏前把窗口顶到最上层，否则屏幕截图可能被其他窗口遮住。
        form.SetLanguageForTest("de");
        // Both the language switch and the find panel must take effect before capture; the two
        // pump loops give each one time.
        form.ShowFindForTest(true);
        for (int pump = 0; pump < 6; pump++) { Application.DoEvents(); Thread.Sleep(30); }
        string findPng = Path.Combine(Path.GetTempPath(), "gnote-loc-find-de.png");
        form.TopMost = true;
        form.Activate();
        for (int pump = 0; pump < 4; pump++) { Application.DoEvents(); Thread.Sleep(30); }
        // The screen-based capture is used here, so the TopMost and Activate steps above decide
        // what pixels are copied.
        SaveScreenSnapshot(form, findPng);
        form.TopMost = false;
        report.Add("find png = " + findPng);
        report.Add("find state = " + form.FindPanelStateForTest);
        report.Add("de status = " + form.StatusTextForTest);

        // 设置 / 关于窗口也要带着各自的语言打开
        foreach ((string code, _) in Loc.Languages)
        {
            if (code.Length == 0) continue;
            // The global language is set before each dialog is built, and the loaded settings
            // carry the same code, so both dialogs open in that language.
            Loc.SetLanguage(code);
            var settings = AppSettings.Load();
            settings.Language = code;
            using (var dialog = new UI.SettingsForm(settings))
            {
                dialog.StartPosition = FormStartPosition.Manual;
                dialog.Location = new Point(40, 40);
                dialog.ShowInTaskbar = false;
                dialog.Show();
                for (int pump = 0; pump < 5; pump++) { Application.DoEvents(); Thread.Sleep(25); }
                string settingsPng = Path.Combine(Path.GetTempPath(), "gnote-loc-settings-" + code + ".png");
                SaveSnapshot(dialog, settingsPng);
                report.Add("settings " + code + " = " + settingsPng);

                // 繁体中文和德语额外逐页截图。
                if (code is "zh-Hant" or "de")
                {
                    // For these two languages, settings pages 1 and 2 are also selected and
                    // captured, with a short pump after each switch.
                    foreach (int pageIndex in new[] { 1, 2 })
                    {
                        dialog.SelectPageForTest(pageIndex);
                        Application.DoEvents();
                        Thread.Sleep(20);
                        string pagePng = Path.Combine(Path.GetTempPath(),
                            $"gnote-loc-settings-{code}-p{pageIndex}.png");
                        SaveSnapshot(dialog, pagePng);
                        report.Add($"settings {code} p{pageIndex} = {pagePng}");
                    }
                }

                dialog.Close();
            }

            // Disposed in finally, so the dialog is released even if showing or capturing throws.
            var about = new UI.AboutDialog();
            try
            {
                about.StartPosition = FormStartPosition.Manual;
                about.Location = new Point(60, 60);
                about.ShowInTaskbar = false;
                about.Show();
                for (int pump = 0; pump < 4; pump++) { Application.DoEvents(); Thread.Sleep(20); }
                string aboutPng = Path.Combine(Path.GetTempPath(), "gnote-loc-about-" + code + ".png");
                SaveSnapshot(about, aboutPng);
                report.Add("about " + code + " = " + aboutPng);
                about.Close();
            }
            finally
            {
                about.Dispose();
            }
        }

        // After the loop, Loc remains set to the last language in the list.
        form.Close();
        File.WriteAllLines(log, report);
        // Only missing translation cells make the check fail (exit 1); the screenshots never
        // affect the exit code.
        return missing.Count == 0 ? 0 : 1;
    }

    /// <summary>
    /// 格式工具栏自检。覆盖每个按钮的输出与表格烟雾测试。
    /// </summary>
    public static int RunFormatCheck()
    {
        var report = new List<string>();
        string tempFile = Path.Combine(Path.GetTempPath(), "gnote-fmtcheck.log");
        string sample = Path.Combine(Path.GetTempPath(), "gnote-fmtcheck.md");
        // Three lines separated by CRLF, with no terminator after the last line.
        File.WriteAllText(sample, "标题一行\r\n第二行文字\r\n第三行", new UTF8Encoding(false));

        using var form = new Form
        {
            Width = 800,
            Height = 600,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(20, 20),
            ShowInTaskbar = false,
            Text = "fmtcheck"
        };
        var canvas = new GNote.Rendering.TextCanvas { Dock = DockStyle.Fill };
        form.Controls.Add(canvas);
        form.Show();

        using var document = Document.TextDocument.Open(sample);

        // Reads the whole buffer back through the canvas, with CRLF shown as literal text so each
        // step's result fits on one report line.
        string All()
        {
            string value = canvas.GetTextRange(0, (int)document.Buffer.Length);
            return value.Replace("\r\n", "\\r\\n");
        }

        void SelectLine(long line)
        {
            document.TryGetLineOffset(line, out long start);
            long end = start + document.BufferEncoding.GetByteCount(document.GetLineText(line));
            canvas.SelectByteRange(start, end);
        }

        document.StartIndexing();
        // Waits at most 50 × 20 ms, about 1 s, for indexing before the canvas gets the document.
        for (int pump = 0; pump < 50 && document.IsIndexing; pump++) { Application.DoEvents(); Thread.Sleep(20); }
        canvas.SetDocument(document);

        // 1. 标题
        SelectLine(0);
        GNote.Markdown.MarkdownActions.ApplyHeading(canvas, 1);
        report.Add("1 heading  : " + All());

        // 2. 粗体
        SelectLine(1);
        GNote.Markdown.MarkdownActions.ApplyInline(canvas, "**", "**");
        report.Add("2 bold     : " + All());

        // 3. 无序列表
        document.TryGetLineOffset(1, out long lineTwo);
        canvas.SelectByteRange(lineTwo, document.Buffer.Length);
        GNote.Markdown.MarkdownActions.ApplyBullet(canvas);
        report.Add("3 bullet   : " + All());

        // 4. 对已加列表的两行再应用一次，必须把前缀剥掉
        canvas.SelectByteRange(lineTwo, lineTwo + document.BufferEncoding.GetByteCount("- **第二行文字**\r\n- 第三行"));
        GNote.Markdown.MarkdownActions.ApplyBullet(canvas);
        report.Add("4 toggle   : " + All());

        // 5. 代码块
        canvas.SelectByteRange(lineTwo, document.Buffer.Length);
        GNote.Markdown.MarkdownActions.ApplyCode(canvas);
        report.Add("5 code     : " + All());

        // 6. 表格：在空选区处插入
        long documentEnd = document.Buffer.Length;
        canvas.SelectByteRange(documentEnd, documentEnd);
        GNote.Markdown.MarkdownActions.InsertTable(canvas);
        report.Add("6 table    : " + All());

        // 7. 撤销表格插入
        canvas.UndoEdit();
        report.Add("7 undo     : " + All());

        form.Close();
        File.WriteAllLines(tempFile, report);
        return 0;
    }

    private static void SaveSnapshot(Control control, string path)
    {
        // Zero-sized controls are skipped without writing a file; a Bitmap cannot be created with
        // a zero dimension.
        if (control.Width <= 0 || control.Height <= 0) return;
        if (control is Form form && Type.GetType("Mono.Runtime") is not null)
        {
            SaveScreenSnapshot(form, path);   // Mono 的 DrawToBitmap 不画子控件，窗口按屏幕抓取
            return;
        }
        // Width and Height are the outer size, which for a Form includes its frame.
        using var bitmap = new Bitmap(control.Width, control.Height);
        control.DrawToBitmap(bitmap, new Rectangle(0, 0, control.Width, control.Height));
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>
    /// 按屏幕坐标抓取窗口：<c>CopyFromScreen</c> 直接复制屏幕上的内容，
    /// 与用户实际看到的一致。
    /// </summary>
    private static void SaveScreenSnapshot(Form form, string path)
    {
        // For a top-level form, Bounds is in screen coordinates, so the copied rectangle is
        // exactly where the window sits; anything overlapping it is captured too.
        var bounds = form.Bounds;
        using var bitmap = new Bitmap(bounds.Width, bounds.Height);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        }
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>覆盖 Markdown 各类块和行内样式的合成样本。</summary>
    private static string SampleMarkdown()
    {
        // AppendLine ends lines with Environment.NewLine, so the sample's line endings follow the
        // platform.
        var body = new StringBuilder();
        body.AppendLine("# GNote Markdown 阅读视图");
        body.AppendLine();
        body.AppendLine("这是一段用来验证中文自动换行、行距与两端对齐的段落。微软雅黑不是等宽字体，");
        body.AppendLine("所以排版必须按真实字宽折行，否则每一行末尾都会累积出大片空白。这里再补一些");
        body.AppendLine("文字，让段落足够长，确保它会折成多行：行长度必须由实际像素宽度决定，而不是字数。");
        body.AppendLine();
        body.AppendLine("## 行内样式");
        body.AppendLine();
        body.AppendLine("行内可以出现 **粗体**、*斜体*、***粗斜体***、~~删除线~~、`inline code`，");
        body.AppendLine("以及 [OpenAI](https://openai.com) 这样的链接和 <https://example.com> 自动链接。");
        body.AppendLine();
        body.AppendLine("### 无序列表");
        body.AppendLine();
        body.AppendLine("- 第一项：标题只放大加粗，不改变层级结构");
        body.AppendLine("- 第二项：代码块使用等宽字体并带浅色底");
        body.AppendLine("- 第三项：引用块左侧有一条竖线");
        body.AppendLine("  - 嵌套项：缩进按层级递增");
        body.AppendLine();
        body.AppendLine("### 有序列表");
        body.AppendLine();
        body.AppendLine("1. 解析：把原始行拆成块");
        body.AppendLine("2. 排版：折行并计算每行高度");
        body.AppendLine("3. 绘制：只画视口内的行");
        body.AppendLine();
        body.AppendLine("## 引用");
        body.AppendLine();
        body.AppendLine("> 引用块里的文字会稍微调淡，并在左侧画出竖线。");
        body.AppendLine("> 连续的多行引用合并为一个块，但保留原有的分行。");
        body.AppendLine();
        body.AppendLine("## 代码块");
        body.AppendLine();
        body.AppendLine("```csharp");
        body.AppendLine("private void WrapText(string text, float indent, float maxWidth)");
        body.AppendLine("{");
        body.AppendLine("    // 中文逐字可断，西文按词换行");
        body.AppendLine("}");
        body.AppendLine("```");
        body.AppendLine();
        body.AppendLine("## 表格");
        body.AppendLine();
        body.AppendLine("| 阶段 | 耗时 | 说明 |");
        body.AppendLine("| --- | ---: | :--- |");
        body.AppendLine("| 解析 | 2 ms | 块级拆分 |");
        body.AppendLine("| 排版 | 18 ms | 逐行折行 |");
        body.AppendLine("| 绘制 | 0.4 ms | 只画可见行 |");
        body.AppendLine();
        body.AppendLine("---");
        body.AppendLine();
        body.AppendLine("## 图片与长段落");
        body.AppendLine();
        body.AppendLine("![示意图](images/demo.png) 不加载真实图片，只显示占位文字，保持零依赖与低内存。");
        body.AppendLine();
        // 再补足文档长度，让滚动测试有足够的内容可以滚动。
        for (int index = 1; index <= 12; index++)
        {
            // Twelve long paragraphs, each followed by a blank line.
            body.Append("第 ").Append(index).AppendLine(
                " 段：这一段用来验证长文档的滚动与性能。排版是一次性完成的，滚动只做一次二分查找定位首行，因此滚动成本与文档大小无关。");
            body.AppendLine();
        }
        return body.ToString();
    }

    public static int Run(string path)
    {
        var report = new StringBuilder();
        var overall = Stopwatch.StartNew();

        // Exit codes: 0 pass, 1 a mismatch, 2 the file is missing, 3 indexing timed out.
        if (!File.Exists(path))
        {
            report.AppendLine("FAIL 文件不存在: " + path);
            Write(report);
            return 2;
        }

        long fileSize = new FileInfo(path).Length;
        report.AppendLine("文件: " + path);
        report.AppendLine($"大小: {fileSize:N0} 字节 ({fileSize / 1024.0 / 1024.0:F2} MB)");

        // Forcing a full collection before and after indexing keeps collectible garbage out of the
        // managed-heap delta.
        long beforeManaged = GC.GetTotalMemory(forceFullCollection: true);
        long beforePrivate = Process.GetCurrentProcess().PrivateMemorySize64;

        var open = Stopwatch.StartNew();
        // Only Open is timed here; StartIndexing is not called in this method, and the loop below
        // just polls IsIndexing.
        using var document = Document.TextDocument.Open(path);
        open.Stop();
        report.AppendLine($"打开耗时: {open.Elapsed.TotalMilliseconds:F1} ms");
        report.AppendLine($"编码: {document.EncodingKind}, EOL: {Escape(document.Eol)}");

        var index = Stopwatch.StartNew();
        // Polls every 10 ms without pumping messages, since no window exists; after 5 minutes it
        // reports FAIL and returns 3.
        while (document.IsIndexing)
        {
            Thread.Sleep(10);
            if (index.Elapsed > TimeSpan.FromMinutes(5))
            {
                report.AppendLine("FAIL 索引超时");
                Write(report);
                return 3;
            }
        }
        index.Stop();

        long afterManaged = GC.GetTotalMemory(forceFullCollection: true);
        long afterPrivate = Process.GetCurrentProcess().PrivateMemorySize64;
        report.AppendLine($"索引耗时: {index.Elapsed.TotalMilliseconds:F1} ms");
        report.AppendLine($"文档行数: {document.LineCount:N0}");
        report.AppendLine($"托管堆增量: {(afterManaged - beforeManaged) / 1024.0:F1} KB");
        report.AppendLine($"进程私有内存: {beforePrivate / 1024.0 / 1024.0:F1} MB -> {afterPrivate / 1024.0 / 1024.0:F1} MB");

        // 基准本身必须与索引一样处理无末尾 EOL 与单个 '\r'。
        var baseline = Stopwatch.StartNew();
        long baselineLines = 0;
        var samples = new List<(long Line, string Text)>();
        var baselineEncoding = Encoding.UTF8;
        // The StreamReader switches encoding if it finds a byte order mark, otherwise it reads
        // UTF-8. ReadLine ends lines at "\n", "\r" or "\r\n" and returns no empty line after a
        // final terminator.
        using (var reader = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1 << 20))
        {
            while (reader.ReadLine() is { } line)
            {
                // Keeps every 100,000th line (0, 100000, 200000, …) up to 40 samples, so sampled
                // lines stop at 3,900,000.
                if (baselineLines % 100_000 == 0 && samples.Count < 40)
                {
                    samples.Add((baselineLines, line));
                }
                baselineLines++;
            }
            // CurrentEncoding is read after the scan so it reflects any BOM that was detected.
            baselineEncoding = reader.CurrentEncoding;
        }
        baseline.Stop();

        // The size of one code unit in the detected encoding: 1 byte in UTF-8, 2 in UTF-16, 4 in
        // UTF-32.
        int unit = baselineEncoding.GetByteCount("\n");   // UTF-16/32 的换行占 2/4 个字节
        if (fileSize >= unit)
        {
            using var tail = File.OpenRead(path);
            tail.Seek(-unit, SeekOrigin.End);
            var lastUnit = new byte[unit];
            tail.Read(lastUnit, 0, unit);
            string last = baselineEncoding.GetString(lastUnit);
            // A trailing terminator adds the empty final line that ReadLine omits. For example,
            // "a\r\nb\r\n" gives 2 from ReadLine, and the tail "\n" raises the count to 3.
            if (last == "\n" || last == "\r") baselineLines++;
        }

        report.AppendLine($"基准扫描耗时: {baseline.Elapsed.TotalMilliseconds:F1} ms，行数 {baselineLines:N0}");

        bool ok = true;
        // A line-count mismatch is logged, but the sample and seek checks still run.
        if (baselineLines != document.LineCount)
        {
            report.AppendLine($"FAIL 行数不一致: 引擎 {document.LineCount:N0} vs 基准 {baselineLines:N0}");
            ok = false;
        }

        // Stops at the first differing sample; both texts are clipped to 120 characters in the
        // log.
        foreach (var (line, expected) in samples)
        {
            string actual = document.GetLineText(line);
            if (actual != expected)
            {
                report.AppendLine($"FAIL 第 {line:N0} 行不一致");
                report.AppendLine("  期望: " + Clip(expected));
                report.AppendLine("  实际: " + Clip(actual));
                ok = false;
                break;
            }
        }

        // 随机定位：验证任意行都能定位到偏移
        var rng = new Random(1024);
        var seek = Stopwatch.StartNew();
        for (int iteration = 0; iteration < 200; iteration++)
        {
            long line = rng.NextInt64(0, Math.Max(1, document.LineCount));
            if (!document.TryGetLineOffset(line, out _))
            {
                report.AppendLine($"FAIL 跳行失败: {line:N0}");
                ok = false;
                break;
            }
        }
        seek.Stop();
        report.AppendLine($"随机跳行 200 次: {seek.Elapsed.TotalMilliseconds:F1} ms（平均 {seek.Elapsed.TotalMilliseconds / 200:F3} ms）");

        // 编辑往返：插入后再删除，文档必须完全恢复。
        if (document.TotalLength > 0 && !document.IsReadOnly)
        {
            long originalLines = document.LineCount;
            string originalFirst = document.GetLineText(0);
            document.InsertText(0, "SELFTEST-INSERT\r\n");
            long afterInsert = document.LineCount;
            // Offsets are byte offsets, so the length comes from the buffer encoding; in UTF-8
            // this 17-character ASCII string is 17 bytes.
            document.DeleteRange(0, document.BufferEncoding.GetByteCount("SELFTEST-INSERT\r\n"));
            long afterDelete = document.LineCount;
            if (afterInsert != originalLines + 1 || afterDelete != originalLines)
            {
                report.AppendLine($"FAIL 编辑行号维护: 原始 {originalLines}, 插入后 {afterInsert}, 删除后 {afterDelete}");
                ok = false;
            }
            else if (document.GetLineText(0) != originalFirst)
            {
                report.AppendLine("FAIL 编辑回环后首行内容不一致");
                ok = false;
            }
            else
            {
                report.AppendLine("编辑回环: OK");
            }
        }

        // Measured after the seek and edit checks, for comparison with the figures taken after
        // indexing.
        long afterOps = Process.GetCurrentProcess().PrivateMemorySize64;
        report.AppendLine($"最终进程私有内存: {afterOps / 1024.0 / 1024.0:F1} MB");
        report.AppendLine($"总耗时: {overall.Elapsed.TotalSeconds:F2} s");
        report.AppendLine(ok ? "RESULT: PASS" : "RESULT: FAIL");
        Write(report);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// A 200-character line becomes its first 120 characters plus "…".
    /// </summary>
    private static string Clip(string text) => text.Length <= 120 ? text : text[..120] + "…";

    /// <summary>
    /// Makes line-ending characters visible, so a CRLF document reports its EOL as "\r\n".
    /// </summary>
    private static string Escape(string text) => text.Replace("\r", "\\r").Replace("\n", "\\n");

    /// <summary>
    /// Only Run uses this: the report goes to gnote-selftest.txt in the temp directory, written
    /// with Encoding.UTF8 and therefore with a BOM, and is echoed to the console with the log path.
    /// </summary>
    private static void Write(StringBuilder report)
    {
        string log = Path.Combine(Path.GetTempPath(), "gnote-selftest.txt");
        File.WriteAllText(log, report.ToString(), Encoding.UTF8);
        Console.WriteLine(report.ToString());
        Console.WriteLine("报告: " + log);
    }
}
