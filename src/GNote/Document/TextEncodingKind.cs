/*
 * Lists the text encodings a document can carry, with UTF-8 split by byte-order mark, plus Binary.
 */
namespace GNote.Document;

public enum TextEncodingKind
{
    Utf8,
    Utf8Bom,
    Utf16Le,
    Utf16Be,
    Utf32Le,
    Utf32Be,
    Gb18030,
    Ansi,
    Binary
}
