/*
 * Supplies the application icon in two forms: a lazily extracted shared instance read from the
 * running executable, and fresh sized copies loaded from an embedded resource that fall back to
 * the shared instance when loading fails.
 */
using System.Drawing;

namespace GNote.App;

/// <summary>共享的应用图标。从自身可执行文件提取并缓存，调用方共用一份；
/// 这里不转移所有权，也不能被 Dispose。</summary>
internal static class AppIcon
{
    private static Icon? _cached;
    private static bool _loaded;

    public static Icon? Shared
    {
        get
        {
            // _loaded is set before the extraction attempt, so a failed extraction is remembered
            // as null and never retried.
            if (_loaded)
                return _cached;
            _loaded = true;
            try { _cached = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { _cached = null; }
            return _cached;
        }
    }

    /// <summary>从嵌入资源加载指定尺寸的图标副本；资源缺失或加载失败时
    /// 返回共享图标。</summary>
    public static Icon? LoadSized(int size)
    {
        try
        {
            using var stream = typeof(AppIcon).Assembly.GetManifestResourceStream("GNote.logo.ico");
            if (stream is null)
                return Shared;
            return new Icon(stream, new Size(size, size));
        }
        catch (Exception) { return Shared; }
    }
}
