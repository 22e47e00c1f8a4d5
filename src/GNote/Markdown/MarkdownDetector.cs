/*
 * Decides whether a path is Markdown from its extension alone, compared case-insensitively against
 * a fixed list.
 */
namespace GNote.Markdown;

/// <summary>Markdown 文档识别：仅凭扩展名判定。</summary>
internal static class MarkdownDetector
{
    /// <summary>渲染的文件大小上限（字节）。</summary>
    public const long MaxRenderBytes = 2 * 1024 * 1024;

    private static readonly string[] Extensions = [".md", ".markdown", ".mdown", ".mkd", ".mkdn", ".mdx"];

    public static bool IsMarkdown(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        string extension = Path.GetExtension(path);
        // Path.GetExtension keeps the dot, so "README.MD" matches ".md"; a name without an
        // extension gives "" and is rejected.
        return extension.Length > 0 && Extensions.Any(item => string.Equals(extension, item, StringComparison.OrdinalIgnoreCase));
    }
}
