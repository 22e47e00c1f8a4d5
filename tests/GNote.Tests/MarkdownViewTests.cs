/*
 * Exercises MarkdownView end to end. WithView writes the markdown to a temporary file and opens it
 * as a TextDocument, waiting for indexing to finish. It then hosts a docked view in a shown form,
 * sets the font, loads the document and pumps messages before handing form and view to a test's
 * check. The checks read layout through the view's Diagnostic members: tagged line samples, line
 * count, scroll value and maximum, and total height. The last test runs SelfTest's markdown check
 * instead and parses numbers from its log file.
 */
using System.Text;
using GNote.App;
using GNote.Document;
using GNote.Markdown;
using Xunit;

namespace GNote.Tests;

public class MarkdownViewTests
{
    private const string Sample = "# 标题一\n\n段落 **粗体** 与 [链接](https://example.com)。\n\n- 第一项\n- 第二项\n\n1. 有序\n\n> 引用\n\n```\nint x = 1;\nreturn x;\n```\n\n| 列A | 列B |\n| --- | --- |\n| a1 | b1 |\n\n标题二\n===\n";

    [Fact]
    public void LoadLaysOutHeadingsListsCodeAndTable()
    {
        WithView(Sample, (form, view) =>
        {
            // Up to 100 sample lines are taken, so every block kind in Sample must be laid out
            // within that range.
            var samples = view.DiagnosticSamples(100).ToList();
            Assert.Contains(samples, s => s.Contains("heading") && s.Contains("标题一"));
            Assert.Contains(samples, s => s.Contains("heading") && s.EndsWith("标题二"));   // setext: the === line makes it a heading
            Assert.Contains(samples, s => s.Contains("text") && s.Contains("段落 粗体 与 链接。"));
            Assert.Contains(samples, s => s.Contains("list") && s.Contains("• 第二项"));
            Assert.Contains(samples, s => s.Contains("list") && s.Contains("1. 有序"));
            Assert.Contains(samples, s => s.Contains("quote") && s.Contains("引用"));
            Assert.Contains(samples, s => s.Contains("code") && s.Contains("return x;"));
            Assert.Contains(samples, s => s.Contains("table-head") && s.Contains("列A | 列B"));
            Assert.Contains(samples, s => s.Contains("table ") && s.Contains("a1 | b1"));
        });
    }

    [Fact]
    public void ResizeWrapsAgainAndScrollReachesTheEnd()
    {
        // Thirty long paragraphs give enough wrapped lines for the view to need a scroll range
        // even at the starting width of 900.
        string text = string.Concat(Enumerable.Repeat("这一段用来验证折行与滚动，文字足够长，窄窗口下会折成更多的行。\n\n", 30));
        WithView(text, (form, view) =>
        {
            int wide = view.DiagnosticLineCount;
            Assert.True(view.DiagnosticScrollMaximum > 0);
            // Narrowing from 900 to 420 must wrap the same paragraphs into more visual lines; Pump
            // lets the resize and relayout run first.
            form.Width = 420;
            Pump();
            Assert.True(view.DiagnosticLineCount > wide, $"{view.DiagnosticLineCount} <= {wide}");
            // Scrolling far past the end is expected to clamp to the maximum, which the next
            // assertion checks.
            view.ScrollForTest(1_000_000);
            Assert.Equal(view.DiagnosticScrollMaximum, view.DiagnosticScrollValue);
            Assert.True(view.DiagnosticScrollValue + view.ClientSize.Height >= view.DiagnosticTotalHeight + 1); // 最后一行连同下边距都进入视口
        });
    }

    [Fact]
    public void MarkdownCheckLogHasLayoutAndScroll()
    {
        string log = Path.Combine(Path.GetTempPath(), "gnote-mdcheck.log");
        // Removing the old log first keeps a stale file from an earlier run from satisfying the
        // assertions.
        File.Delete(log);
        SelfTest.RunMarkdownCheck();
        string[] lines = File.ReadAllLines(log);
        Assert.True(Value(lines, "layout lines") > 0);
        Assert.True(Value(lines, "total height") > 0);
        int max = Value(lines, "scroll max");
        Assert.True(max > 0);
        Assert.Equal(max, Value(lines, "scroll value"));
        Assert.Contains(lines, l => l.Contains("table-head"));
    }

    /// <summary>
    /// Takes the first line that starts with key, keeps the text after the first '=', trims it and
    /// drops thousands separators. For example, "scroll max = 1,234" gives 1234. A missing key
    /// makes First throw.
    /// </summary>
    private static int Value(string[] lines, string key)
        => int.Parse(lines.First(l => l.StartsWith(key)).Split('=')[1].Trim().Replace(",", ""));

    private static void WithView(string markdown, Action<Form, MarkdownView> check)
    {
        // A fresh GUID in the name keeps each call's file separate.
        string path = Path.Combine(Path.GetTempPath(), $"gnote-mdview-{Guid.NewGuid():N}.md");
        File.WriteAllText(path, markdown, new UTF8Encoding(false));
        try
        {
            using var document = TextDocument.Open(path);
            // Waits at most 500 × 10 ms, about five seconds, for background indexing; the
            // assertion fails the test if it is still running.
            for (int i = 0; i < 500 && document.IsIndexing; i++) Thread.Sleep(10);
            Assert.False(document.IsIndexing);
            using var form = new Form { Width = 900, Height = 600, ShowInTaskbar = false };
            var view = new MarkdownView { Dock = DockStyle.Fill };
            form.Controls.Add(view);
            form.Show();
            view.SetFont("Microsoft YaHei UI", 17);
            view.Load(document);
            Pump();
            Assert.True(view.DiagnosticLineCount > 0);
            check(form, view);
            form.Close();
        }
        finally
        {
            File.Delete(path);
        }
    }

    private static void Pump()
    {
        // Five rounds of DoEvents and a short sleep let queued window messages such as layout and
        // resize run on the test thread.
        for (int i = 0; i < 5; i++) { Application.DoEvents(); Thread.Sleep(10); }
    }
}
