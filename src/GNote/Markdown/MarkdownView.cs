using GNote.Document;
using GNote.Rendering;
namespace GNote.Markdown;
// SKELETON
internal sealed class MarkdownView : Control
{
    public TextTheme Theme { get; set; } = TextTheme.Light;
    public void SetFont(string family, float pixels) { }
    public void Load(TextDocument document) { }
    public void Unload() { }
    public void Reload() { }
    internal int DiagnosticLineCount => 0;
    internal double DiagnosticLastRenderMs => 0;
    internal long DiagnosticSourceLines => 0;
    internal float DiagnosticTotalHeight => 0;
    internal int DiagnosticScrollMaximum => 0;
    internal int DiagnosticScrollValue => 0;
    internal IEnumerable<string> DiagnosticSamples(int count) => [];
    internal void ScrollForTest(int pixels) { }
}
