/*
 * DocumentTab bundles a document with its own editor and view state. DocumentWorkspace keeps the
 * ordered list of tabs and the index of the active one, which is -1 when there are no tabs. Add,
 * Remove and Activate change the active tab and then call Rebalance. Rebalance trims each
 * document's chunks in the shared cache: the active tab keeps a larger count and every other tab a
 * smaller one. Every change except DisposeAll raises Changed.
 */
using GNote.Document;
using GNote.Editing;
using GNote.Rendering;

namespace GNote.Workspace;

/// <summary>
/// 一个打开的文档标签：独立的文档、编辑器状态（光标/选区/撤销）与视图状态（滚动/换行）。
/// </summary>
public sealed class DocumentTab
{
    public DocumentTab(TextDocument document, string? displayPath = null)
    {
        Document = document;
        // Without an explicit display path, the tab shows the document's file path.
        DisplayPath = displayPath ?? document.FilePath;
        // Each tab gets its own editor, so cursor, selection and undo history are not shared
        // between tabs.
        Editor = new TextEditor(document);
    }

    public TextDocument Document { get; }
    public TextEditor Editor { get; }
    public ViewState View { get; set; } = new();

    /// <summary>标签上展示的打开路径，可异于实际文件路径（用于生成的文档，如 Markdown 源码端）。</summary>
    public string DisplayPath { get; }

    public bool Preview { get; set; }

    public string Title => Document.DisplayName;
    public bool IsDirty => Document.IsDirty;
    public override string ToString() => Title;
}

/// <summary>
/// 多标签工作区：维护标签列表与活动标签，并按活动状态回收各文档的缓存区块；
/// 通过事件通知 UI 重建标签条并刷新标题/菜单/标尺。
/// </summary>
public sealed class DocumentWorkspace
{
    private readonly List<DocumentTab> _tabs = [];
    private int _activeIndex = -1;

    public IReadOnlyList<DocumentTab> Tabs => _tabs;
    public int Count => _tabs.Count;
    public int ActiveIndex => _activeIndex;
    /// <summary>
    /// Null when the index is -1 or out of range.
    /// </summary>
    public DocumentTab? Active => _activeIndex is >= 0 and var i && i < _tabs.Count ? _tabs[i] : null;

    public event EventHandler? Changed;

    // 每个标签在全局 ChunkCache.Shared 中保留的区块数：
    // 激活标签保留更多区块，后台标签只保留少量区块。
    private const int ActiveKeepChunks = 32;
    private const int InactiveKeepChunks = 2;

    private void Rebalance()
    {
        foreach (var t in _tabs)
        {
            int src = t.Document.SourceId;
            // Documents with a negative source id are skipped, and their cache entries are left
            // alone.
            if (src < 0) continue;
            bool active = ReferenceEquals(t, Active);
            ChunkCache.Shared.TrimSource(src, active ? ActiveKeepChunks : InactiveKeepChunks);
        }
    }

    public DocumentTab Add(TextDocument document, int index = -1)
    {
        var tab = new DocumentTab(document);
        // An out-of-range index appends the tab, so Add(doc, 5) with 3 tabs places it at index 3.
        // The new tab always becomes active.
        if (index < 0 || index >= _tabs.Count)
        {
            _tabs.Add(tab);
            _activeIndex = _tabs.Count - 1;
        }
        else
        {
            _tabs.Insert(index, tab);
            _activeIndex = index;
        }
        Rebalance();
        Changed?.Invoke(this, EventArgs.Empty);
        return tab;
    }

    public void Remove(DocumentTab tab)
    {
        int idx = _tabs.IndexOf(tab);
        if (idx < 0) return;
        _tabs.RemoveAt(idx);
        // Removing a tab at or before the active one moves the active index back one, clamped at
        // 0. With tabs A, B and C and B active, removing B activates A; removing A while A is
        // active activates B.
        if (_tabs.Count == 0)
            _activeIndex = -1;
        else if (idx <= _activeIndex)
            _activeIndex = Math.Max(0, _activeIndex - 1);
        if (_activeIndex >= _tabs.Count)
            _activeIndex = _tabs.Count - 1;
        Rebalance();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Activate(int index)
    {
        if (index < 0 || index >= _tabs.Count || index == _activeIndex)
            return;
        _activeIndex = index;
        Rebalance();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Move(int from, int to)
    {
        if (from < 0 || from >= _tabs.Count || to < 0 || to >= _tabs.Count || from == to)
            return;
        var tab = _tabs[from];
        var active = Active;
        _tabs.RemoveAt(from);
        _tabs.Insert(to, tab);
        // Finds the previously active tab again so that it stays active after the move. For
        // example, moving A from index 0 to 2 in A, B, C with C active gives B, C, A with active
        // index 1.
        _activeIndex = _tabs.IndexOf(active!);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public int IndexOf(DocumentTab tab) => _tabs.IndexOf(tab);

    public void DisposeAll()
    {
        // Disposes every document, then clears the list without raising Changed or trimming the
        // cache.
        foreach (var t in _tabs)
            t.Document.Dispose();
        _tabs.Clear();
        _activeIndex = -1;
    }
}
