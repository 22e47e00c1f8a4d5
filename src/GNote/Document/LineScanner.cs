namespace GNote.Document;
// SKELETON
public static class LineScanner
{
    public static int CountNewlines(ReadOnlySpan<byte> data) => throw new NotImplementedException();
}
