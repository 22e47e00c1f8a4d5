/*
 * Classifies the first and last bytes of a file into a TextEncodingKind. A byte order mark is
 * checked first; after that, any zero byte means Binary, then strict UTF-8, then strict GB18030,
 * and anything else is ANSI. Strict decoding uses exception fallbacks and allows a tail that
 * begins in the middle of a character. DetectEol decodes the head with the detected kind to find
 * the first line break. GetEncoding maps each kind to the Encoding used for both decoding and
 * saving, and GetPreamble returns that Encoding's byte order mark.
 */
using System.Globalization;
using System.Text;

namespace GNote.Document;

/// <summary>识别文件编码与换行方式，并给出保存时各编码种类所用的 Encoding 与 BOM。</summary>
public static class EncodingDetector
{
    public readonly record struct Detection(TextEncodingKind Kind, int BomLength, Encoding Encoding);

    // GB18030 与各 ANSI 代码页来自 System.Text.Encoding.CodePages。
    static EncodingDetector() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>注册代码页提供程序：第一次调用本类任何成员时静态构造已完成注册。</summary>
    public static void EnsureProvider()
    {
    }

    /// <summary>head 为文件开头，tail 为文件末尾（文件短到 head 已是全部时为空）。</summary>
    public static Detection Detect(ReadOnlySpan<byte> head, ReadOnlySpan<byte> tail)
    {
        // The UTF-32 LE mark FF FE 00 00 must be tested before the UTF-16 LE mark FF FE, which it
        // begins with.
        var kind = head switch
        {
            [0xEF, 0xBB, 0xBF, ..] => TextEncodingKind.Utf8Bom,
            [0xFF, 0xFE, 0, 0, ..] => TextEncodingKind.Utf32Le,
            [0, 0, 0xFE, 0xFF, ..] => TextEncodingKind.Utf32Be,
            [0xFF, 0xFE, ..] => TextEncodingKind.Utf16Le,
            [0xFE, 0xFF, ..] => TextEncodingKind.Utf16Be,
            _ when head.IndexOf((byte)0) >= 0 || tail.IndexOf((byte)0) >= 0 => TextEncodingKind.Binary,
            _ when Decodes(65001, head, tail) => TextEncodingKind.Utf8,
            _ when Decodes(54936, head, tail) => TextEncodingKind.Gb18030,
            _ => TextEncodingKind.Ansi
        };
        // 缓冲区不含 BOM，UTF-8 BOM 文件按无 BOM 的 UTF-8 解码。
        var encoding = GetEncoding(kind == TextEncodingKind.Utf8Bom ? TextEncodingKind.Utf8 : kind);
        // BomLength is 3 for Utf8Bom, 2 for UTF-16, 4 for UTF-32 and 0 for every other kind.
        return new Detection(kind, GetPreamble(kind).Length, encoding);
    }

    /// <summary>head 中第一个换行；没有换行时为 "\r\n"。</summary>
    public static string DetectEol(ReadOnlySpan<byte> head, TextEncodingKind kind)
    {
        var text = GetEncoding(kind).GetString(head.ToArray());
        var i = text.IndexOfAny(['\r', '\n']);
        if (i < 0)
            return "\r\n";
        if (text[i] == '\n')
            return "\n";
        // A \r that is the last character of head counts as "\r", even if a \n follows just beyond
        // it.
        return i + 1 < text.Length && text[i + 1] == '\n' ? "\r\n" : "\r";
    }

    /// <summary>保存用的编码：恰好 Utf8Bom、UTF-16 与 UTF-32 的 GetPreamble 带 BOM。
    /// Ansi 取当前区域的 ANSI 代码页（Windows 上即系统 ANSI，如 936/1252）；Binary 用逐字节对应的 Latin-1。</summary>
    public static Encoding GetEncoding(TextEncodingKind kind) => kind switch
    {
        TextEncodingKind.Utf8Bom => new UTF8Encoding(true),
        TextEncodingKind.Utf16Le => new UnicodeEncoding(false, true),
        TextEncodingKind.Utf16Be => new UnicodeEncoding(true, true),
        TextEncodingKind.Utf32Le => new UTF32Encoding(false, true),
        TextEncodingKind.Utf32Be => new UTF32Encoding(true, true),
        TextEncodingKind.Gb18030 => Encoding.GetEncoding(54936),
        TextEncodingKind.Ansi => Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage),
        TextEncodingKind.Binary => Encoding.GetEncoding(28591),
        _ => new UTF8Encoding(false)
    };

    public static byte[] GetPreamble(TextEncodingKind kind) => GetEncoding(kind).GetPreamble();

    /// <summary>head 与 tail 都能按该代码页无误解码。head 在 tail 非空时可能截断在字符中间；
    /// tail 的开头可能落在字符中间，最多跳过 3 个字节再试。</summary>
    private static bool Decodes(int codePage, ReadOnlySpan<byte> head, ReadOnlySpan<byte> tail)
    {
        var encoding = Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        // Head is not flushed when a tail exists, so a sequence cut off at head's end is not
        // counted as an error.
        if (!Decodes(encoding, head, flush: tail.IsEmpty))
            return false;
        // Tries skips of 0 to 3; for example, a UTF-8 tail that begins with two continuation bytes
        // fails at 0 and 1 and succeeds at 2.
        for (var skip = 0; skip < Math.Min(4, tail.Length); skip++)
        {
            if (Decodes(encoding, tail.Slice(skip), flush: true))
                return true;
        }
        // Reached only if every skip failed, so a non-empty tail means false.
        return tail.IsEmpty;
    }

    private static bool Decodes(Encoding encoding, ReadOnlySpan<byte> data, bool flush)
    {
        try
        {
            // Each call uses a fresh decoder, so no partial state carries over from head into
            // tail.
            encoding.GetDecoder().GetCharCount(data.ToArray(), 0, data.Length, flush);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }
}
