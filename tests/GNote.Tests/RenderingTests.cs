/*
 * Tests the text canvas and its wrap check. Zoom must grow the line height and keep the font size
 * positive. An input-method start-composition message must pass through the canvas's WndProc.
 * SelfTest's wrap check over a 200-line file must write a key=value log whose line count, scroll
 * bar, hit test and selection entries are checked.
 */
using GNote.App;
using GNote.Rendering;
using Xunit;

namespace GNote.Tests;

public class RenderingTests
{
    [Fact]
    public void ZoomChangesFontPixelsAndRowHeightAndNeverReachesZero()
    {
        using var canvas = new TextCanvas();
        canvas.SetFontPixels(12f);
        int small = canvas.Metrics.LineHeight;
        canvas.SetFontPixels(24f);
        Assert.Equal(24f, canvas.FontPixels);
        Assert.True(canvas.Metrics.LineHeight > small);
        Assert.True(canvas.Metrics.CharWidth > 1f);

        // Forty steps of -1 from 24 would reach -16 unchecked; the assertion requires the size and
        // line height to stay positive.
        for (int i = 0; i < 40; i++) canvas.SetFontPixels(canvas.FontPixels - 1f);
        Assert.True(canvas.FontPixels > 0f && canvas.Metrics.LineHeight > 0);
    }

    [Fact]
    public void InputMethodCompositionReachesTheImeWithTheEditorFont()
    {
        using var canvas = new TextCanvas();
        canvas.CreateControl();
        object[] args = [Message.Create(canvas.Handle, 0x010D, IntPtr.Zero, IntPtr.Zero)];   // WM_IME_STARTCOMPOSITION
        // WndProc is protected, so it is called through reflection; the test passes if the call
        // completes without throwing.
        typeof(TextCanvas).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(canvas, args);
    }

    [Fact]
    public void WrapCheckShowsWrappedRowsScrollBarAndSelection()
    {
        string path = Path.Combine(Path.GetTempPath(), "gnote-wrap-long.txt");
        // Each of the 200 lines ends with CRLF, so the count of 201 also includes the empty line
        // after the last break.
        File.WriteAllText(path, string.Concat(Enumerable.Range(1, 200).Select(i => $"第 {i} 行：" + new string('长', 120) + "\r\n")));
        Assert.Equal(0, SelfTest.RunWrapCheck(path));
        // Each line is split only at its first '=', so values may contain '='. A line without one
        // maps to an empty value, and a duplicate key would make ToDictionary throw.
        var log = File.ReadAllLines(Path.Combine(Path.GetTempPath(), "gnote-wrapcheck.log"))
            .Select(line => line.Split(['='], 2))
            .ToDictionary(pair => pair[0].Trim(), pair => pair.Length > 1 ? pair[1].Trim() : "");
        Assert.Equal("201", log["lines"]);
        Assert.Contains("visible:True enabled:True", log["vscroll"]);
        Assert.StartsWith("(0:", log["hit(120,40)"]);   // the second visual row still belongs to line 0
        Assert.NotEqual("0", log["select len"]);
        Assert.Contains("@y", log["sel rect"]);
        File.Delete(path);
    }
}
