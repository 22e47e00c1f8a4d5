/*
 * Drives TextCanvas and TextEditor together on real temp files, as a user would: typed strings,
 * keys, selections, undo and redo. Keys go through the canvas's protected OnKeyDown, reached by
 * reflection, so no focus or message loop is needed. Caret columns count a tab as TabSize cells;
 * "x\tyz" puts the caret at 1 + 4 + 2 = 7. The last test runs SelfTest's format check and reads
 * its log.
 */
using GNote.App;
using GNote.Document;
using GNote.Rendering;
using Xunit;

namespace GNote.Tests;

public class EditingTests
{
    /// <summary>A TextCanvas on a TextDocument, joined as MainForm joins them.</summary>
    private static (Form Form, TextCanvas Canvas, TextDocument Document) Open(string text)
    {
        string path = Path.Combine(Path.GetTempPath(), "gnote-editing-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(path, text);
        var document = TextDocument.Open(path);
        // Waits up to 500 × 10 ms, about five seconds, for background indexing.
        for (int i = 0; i < 500 && document.IsIndexing; i++) Thread.Sleep(10);
        var form = new Form { Width = 600, Height = 400, ShowInTaskbar = false };
        var canvas = new TextCanvas { Dock = DockStyle.Fill };
        form.Controls.Add(canvas);
        // The form is shown before SetDocument, so the canvas already has a handle and a docked
        // size.
        form.Show();
        canvas.SetDocument(document, null, new GNote.Editing.TextEditor(document));
        return (form, canvas, document);
    }

    /// <summary>
    /// Reads the whole document as text, from byte 0 to TotalLength.
    /// </summary>
    private static string All(TextCanvas canvas) => canvas.GetTextRange(0, canvas.Document!.TotalLength);

    private static void Key(TextCanvas canvas, Keys key) =>
        typeof(TextCanvas).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(canvas, [new KeyEventArgs(key)]);

    [Fact]
    public void TypingThenUndoAndRedoRestoreTextAndCaret()
    {
        var (form, canvas, document) = Open("ab\r\n");
        using (form)
        using (document)
        {
            canvas.InsertString("x");
            canvas.InsertString("\tyz");
            Assert.Equal("x\tyzab\r\n", All(canvas));
            Assert.Equal(new TextPosition(0, 7), canvas.Caret);

            // Each InsertString is one undo step, so one undo removes all of "\tyz" and puts the
            // caret back at column 1.
            canvas.UndoEdit();
            Assert.Equal("xab\r\n", All(canvas));
            Assert.Equal(new TextPosition(0, 1), canvas.Caret);
            canvas.UndoEdit();
            canvas.UndoEdit(); // nothing left: no change
            Assert.Equal("ab\r\n", All(canvas));
            // Undo returns false once the history is empty.
            Assert.False(canvas.Editor!.Undo(out _));

            canvas.RedoEdit();
            canvas.RedoEdit();
            Assert.Equal("x\tyzab\r\n", All(canvas));
            Assert.Equal(new TextPosition(0, 7), canvas.Caret);

            // A new edit empties the redo list.
            canvas.UndoEdit();
            canvas.InsertString("!");
            Assert.False(canvas.Editor.Redo(out _));
            Assert.Equal("x!ab\r\n", All(canvas));
        }
    }

    [Fact]
    public void BackspaceAndDeleteRemoveWholeCharactersAndLineBreaks()
    {
        var (form, canvas, document) = Open("a😀b😀c\r\nd\r\ne");
        using (form)
        using (document)
        {
            // In UTF-8, "a" is byte 0, the first emoji is bytes 1 to 4 and "b" is byte 5, so
            // offset 5 falls right after the emoji. Back must remove all four bytes, the whole
            // surrogate pair.
            canvas.SelectByteRange(5, 5);   // right after the first emoji (four bytes)
            Key(canvas, Keys.Back);
            Assert.Equal("ab😀c\r\nd\r\ne", All(canvas));
            // After that deletion the second emoji starts at byte 2, directly after "ab".
            canvas.SelectByteRange(2, 2);   // right before the second one
            Key(canvas, Keys.Delete);
            Assert.Equal("abc\r\nd\r\ne", All(canvas));

            canvas.GoToLine(1);
            Key(canvas, Keys.Back);         // at a line's start: the whole \r\n
            Assert.Equal("abcd\r\ne", All(canvas));
            Key(canvas, Keys.End);
            Key(canvas, Keys.Delete);       // at a line's end
            Assert.Equal("abcde", All(canvas));
        }
    }

    [Fact]
    public void CaretStaysInViewAlongALongLineAndAfterEditsInALargeWrappedFile()
    {
        // A 500-character line is wide enough that End has to scroll horizontally.
        var (form, canvas, document) = Open(new string('x', 500) + "\r\nshort");
        using (form)
        using (document)
        {
            Key(canvas, Keys.End);
            Assert.True(canvas.HorizontalOffset > 0);
            Key(canvas, Keys.Home);
            Assert.Equal(0, canvas.HorizontalOffset);
        }

        // Over 512 KB the wrap index is not rebuilt per edit; a stale one must not steer the view.
        (form, canvas, document) = Open(string.Concat(Enumerable.Repeat(new string('w', 100) + "\r\n", 6000)));
        using (form)
        using (document)
        {
            canvas.WordWrap = true;
            canvas.SelectByteRange(document.TotalLength, document.TotalLength);
            for (int i = 0; i < 50; i++) Key(canvas, Keys.Enter);
            Assert.Equal(6050, canvas.Caret.Line);
            // The caret's line must fall between the first visible line and the last fully visible
            // one.
            Assert.InRange(canvas.Caret.Line - canvas.FirstVisibleLine, 0, canvas.VisibleLineCount - 1);
        }
    }

    [Fact]
    public void SelectionAcrossATabMapsToTheRightBytes()
    {
        var (form, canvas, document) = Open("a\tbc\r\nd");
        using (form)
        using (document)
        {
            canvas.TabSize = 4;
            // Byte 1 is the tab and byte 2 is "b", so the selection is "\tb". The caret sits after
            // it at column 1 + 4 + 1 = 6.
            canvas.SelectByteRange(1, 3);
            Assert.Equal("\tb", canvas.GetSelectedText());
            Assert.Equal(new TextPosition(0, 6), canvas.Caret);

            // Deleting the selection removes exactly those bytes.
            canvas.DeleteSelection();
            Assert.Equal("ac\r\nd", All(canvas));
            // The caret goes back to the start of the removed range.
            Assert.Equal(new TextPosition(0, 1), canvas.Caret);
        }
    }

    [Fact]
    public void FormatCheckShowsEachToolbarStep()
    {
        // RunFormatCheck returns 0 and writes one log line per toolbar step. Each line is a
        // numbered label padded to a fixed width, then the resulting text with CR and LF written
        // out as escapes.
        Assert.Equal(0, SelfTest.RunFormatCheck());
        string[] log = File.ReadAllLines(Path.Combine(Path.GetTempPath(), "gnote-fmtcheck.log"));
        Assert.Equal(@"1 heading  : # 标题一行\r\n第二行文字\r\n第三行", log[0]);
        Assert.Equal(@"2 bold     : # 标题一行\r\n**第二行文字**\r\n第三行", log[1]);
        Assert.Equal(@"3 bullet   : # 标题一行\r\n- **第二行文字**\r\n- 第三行", log[2]);
        Assert.Equal(@"4 toggle   : # 标题一行\r\n**第二行文字**\r\n第三行", log[3]);
        Assert.Equal(@"5 code     : # 标题一行\r\n```\r\n**第二行文字**\r\n第三行\r\n```", log[4]);
        string cell = Loc.TS("内容");
        // The table step appends to the code step's text, and the cell and header words come
        // through Loc.TS, so the check holds in any language.
        Assert.Equal(log[4].Replace("5 code ", "6 table") + $@"\r\n| {Loc.TS("列 1")} | {Loc.TS("列 2")} |\r\n| --- | --- |\r\n| {cell} | {cell} |", log[5]);
        // The 13-character prefix ("5 code     : ") is skipped, so only the seventh step's text is
        // compared with the fifth's.
        Assert.Equal(log[4].Substring(13), log[6].Substring(13));
    }
}
