/*
 * Defines an immutable line and column position and a mutable per-tab view snapshot that pairs
 * such positions with the scroll offsets.
 */
namespace GNote.Rendering;

/// <summary>文本中的位置：行号与显示列（制表符按 TabSize 列计）。</summary>
public readonly record struct TextPosition(long Line, int Column)
{
    public static TextPosition Zero => default;

    public override string ToString() => $"({Line}:{Column})";
}

/// <summary>一个标签的视图状态：滚动位置、光标与选区，切换标签和会话恢复时使用。</summary>
public sealed class ViewState
{
    public long FirstVisibleLine { get; set; }
    public int HorizontalOffset { get; set; }
    public TextPosition Caret { get; set; }
    public TextPosition SelectionAnchor { get; set; }
    public bool HasSelection { get; set; }
}
