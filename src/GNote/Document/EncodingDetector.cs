using System.Text;
namespace GNote.Document;
// SKELETON
public static class EncodingDetector
{
    public readonly record struct Detection(TextEncodingKind Kind, int BomLength, Encoding Encoding);
    public static void EnsureProvider() { }
    public static Detection Detect(ReadOnlySpan<byte> head, ReadOnlySpan<byte> tail) => throw new NotImplementedException();
    public static string DetectEol(ReadOnlySpan<byte> head, TextEncodingKind kind) => throw new NotImplementedException();
    public static Encoding GetEncoding(TextEncodingKind kind) => throw new NotImplementedException();
    public static byte[] GetPreamble(TextEncodingKind kind) => throw new NotImplementedException();
}
