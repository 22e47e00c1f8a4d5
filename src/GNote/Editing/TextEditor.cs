/*
 * Applies edits to a TextDocument and keeps undo and redo stacks of EditStep records holding the
 * offset, the removed bytes, the inserted bytes and the caret position supplied with the edit.
 * Replace clamps the range, reads the bytes it will remove, deletes and then inserts, pushes a
 * step and clears redo. Undo runs a step backwards by deleting the inserted bytes and restoring
 * the removed ones, and Redo runs it forwards again. Replace, Undo and Redo all do nothing while
 * the document is read-only.
 */
using GNote.Document;

namespace GNote.Editing;

/// <summary>
/// 一个标签的编辑器：所有改动经 TextDocument.InsertBytes / DeleteRange 落到文档，
/// 每次 Insert / Delete / Replace 记为一个撤销步骤（被删的字节 + 插入的字节 + 编辑时的光标）。
/// </summary>
public sealed class TextEditor
{
    private readonly TextDocument _document;
    private readonly Stack<EditStep> _undo = new();
    private readonly Stack<EditStep> _redo = new();

    public TextEditor(TextDocument document) => _document = document;

    public TextDocument Document => _document;

    public void Insert(long offset, byte[] bytes, long caretOffset) => Replace(offset, 0, bytes, caretOffset);

    public void Delete(long offset, int length, long caretOffset) => Replace(offset, length, [], caretOffset);

    public void Replace(long offset, int length, byte[] bytes, long caretOffset)
    {
        if (_document.IsReadOnly) return;
        offset = Math.Clamp(offset, 0, _document.Buffer.Length);
        // Example: offset 95 with length 10 in a 100-byte document removes 5 bytes.
        length = (int)Math.Clamp(length, 0, _document.Buffer.Length - offset);
        if (length == 0 && bytes.Length == 0) return;

        // The removed bytes must be read before Apply deletes them, since Undo restores them.
        var removed = ReadBytes(offset, length);
        // removed.Length is used instead of length, because ReadBytes may return fewer bytes.
        Apply(offset, removed.Length, bytes);
        _undo.Push(new EditStep(offset, removed, bytes, caretOffset));
        // A new edit makes the redo history invalid.
        _redo.Clear();
    }

    public bool Undo(out long caretOffset)
    {
        caretOffset = 0;
        if (_undo.Count == 0 || _document.IsReadOnly) return false;
        var step = _undo.Pop();
        // Undo deletes the inserted bytes at the same offset and puts the removed bytes back.
        Apply(step.Offset, step.Inserted.Length, step.Removed);
        _redo.Push(step);
        // Undo restores the caret that was recorded with the edit.
        caretOffset = step.CaretOffset;
        return true;
    }

    public bool Redo(out long caretOffset)
    {
        caretOffset = 0;
        if (_redo.Count == 0 || _document.IsReadOnly) return false;
        var step = _redo.Pop();
        Apply(step.Offset, step.Removed.Length, step.Inserted);
        _undo.Push(step);
        // Redo places the caret just after the inserted bytes.
        caretOffset = step.Offset + step.Inserted.Length;
        return true;
    }

    private void Apply(long offset, int removeLength, byte[] insert)
    {
        // Deleting before inserting keeps the offset valid for both steps.
        if (removeLength > 0) _document.DeleteRange(offset, removeLength);
        if (insert.Length > 0) _document.InsertBytes(offset, insert);
    }

    private byte[] ReadBytes(long offset, int length)
    {
        var bytes = new byte[length];
        var total = 0;
        while (total < length)
        {
            var read = _document.Buffer.Read(offset + total, bytes.AsSpan(total));
            if (read <= 0) break;
            total += read;
        }
        // The array is shrunk to the bytes actually read, if the buffer ended early.
        if (total < length) Array.Resize(ref bytes, total);
        return bytes;
    }

    private sealed record EditStep(long Offset, byte[] Removed, byte[] Inserted, long CaretOffset);
}
