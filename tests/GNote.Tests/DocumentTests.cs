/*
 * Exercises the document layer against real files in the temp folder, each deleted in a finally
 * block. The tests cover encoding detection from head and tail blocks, and open, save-copy, edit
 * and overwrite round trips in each encoding. They also cover byte-per-char binary files, a line
 * index kept in step through CR/LF splits and joins, piece tables over bases past 2 GB, and
 * re-indexing after ReplaceWith. Documents index in the background, so most tests go through
 * OpenIndexed first.
 */
using System.Globalization;
using System.IO;
using System.Text;
using GNote.App;
using GNote.Document;
using Xunit;

namespace GNote.Tests;

public class DocumentTests
{
    /// <summary>
    /// A GUID in "N" form makes each path unique, so parallel tests never share a file.
    /// </summary>
    private static string TempPath() => Path.Combine(Path.GetTempPath(), "gnote-doc-" + Guid.NewGuid().ToString("N") + ".txt");

    /// <summary>
    /// Turns space-separated hex pairs into bytes: "EF BB BF" gives three bytes, while an empty
    /// string gives an empty array, which is how the no-BOM cases are written.
    /// </summary>
    private static byte[] Hex(string hex) => hex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray();

    private static TextDocument OpenIndexed(string path)
    {
        var document = TextDocument.Open(path);
        // Polls up to 1000 times at 10 ms, about ten seconds, and then fails if indexing has still
        // not finished.
        for (var i = 0; i < 1000 && document.IsIndexing; i++)
            Thread.Sleep(10);
        Assert.False(document.IsIndexing);
        return document;
    }

    /// <summary>打开 → 编码与文本正确 → 原样另存逐字节相同 → 编辑后覆盖保存（文件仍被打开着）→ 重新打开。</summary>
    [Theory]
    [InlineData(TextEncodingKind.Utf8, 65001, "", "\r\n")]
    [InlineData(TextEncodingKind.Utf8Bom, 65001, "EF BB BF", "\n")]
    [InlineData(TextEncodingKind.Gb18030, 54936, "", "\r\n")]
    [InlineData(TextEncodingKind.Utf16Le, 1200, "FF FE", "\r")]
    [InlineData(TextEncodingKind.Utf16Be, 1201, "FE FF", "\n")]
    [InlineData(TextEncodingKind.Ansi, 1252, "", "\r\n")]
    public void OpensEditsAndSavesInEachEncoding(TextEncodingKind kind, int codePage, string bom, string eol)
    {
        // The culture is saved so the finally block can restore it for other tests.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("en-US"); // 系统 ANSI = 1252
        EncodingDetector.EnsureProvider();
        var encoding = Encoding.GetEncoding(codePage);
        // The ANSI case uses only accented Latin letters, which that code page can hold; the
        // others mix CJK, a check mark and a character outside the BMP. The trailing "" means the
        // text ends with a break, giving an empty third line.
        var lines = kind == TextEncodingKind.Ansi ? new[] { "café crème", "naïve à", "" } : new[] { "中文 GNote ✓ 𠀀", "第二行", "" };
        // Join puts eol only between elements, so ["a","b",""] encodes as BOM + "a" eol "b" eol,
        // with nothing after the final break.
        byte[] Encode(string[] text) => Hex(bom).Concat(encoding.GetBytes(string.Join(eol, text))).ToArray();
        string path = TempPath(), copy = TempPath();
        try
        {
            File.WriteAllBytes(path, Encode(lines));
            using (var document = OpenIndexed(path))
            {
                Assert.Equal(kind, document.EncodingKind);
                Assert.Equal(eol, document.Eol);
                // LineCount counts the empty line after the final break, so three lines are
                // compared.
                Assert.Equal(lines, Enumerable.Range(0, (int)document.LineCount).Select(i => document.GetLineText(i)));

                document.SaveTo(copy);
                // An unedited save must reproduce the BOM, the encoding and the line endings byte
                // for byte.
                Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(copy));

                Assert.True(document.TryGetLineOffset(1, out var second));
                document.InsertText(second, lines[0].Substring(0, 3));
                document.DeleteRange(0, document.BufferEncoding.GetByteCount(lines[0].Substring(0, 1)));
                // The target is the file this document was opened from and still has open.
                document.SaveTo(path);
                lines = [lines[0].Substring(1), lines[0].Substring(0, 3) + lines[1], ""];
                Assert.Equal(lines[1], document.GetLineText(1));
            }
            // Checked after Dispose: the overwritten file keeps the original BOM and line break
            // style.
            Assert.Equal(Encode(lines), File.ReadAllBytes(path));
            using (var reopened = OpenIndexed(path))
            {
                Assert.Equal(kind, reopened.EncodingKind);
                Assert.Equal(lines, Enumerable.Range(0, (int)reopened.LineCount).Select(i => reopened.GetLineText(i)));
            }
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            File.Delete(path);
            File.Delete(copy);
        }
    }

    /// <summary>
    /// head and tail are the two probe blocks passed to Detect. In the UTF-8 case a multi-byte
    /// sequence begins at the end of head and finishes in tail. In the Binary case the NUL byte is
    /// in tail, not head.
    /// </summary>
    [Theory]
    [InlineData("EF BB BF 61", "", TextEncodingKind.Utf8Bom, 3)]
    [InlineData("FF FE 61 00", "", TextEncodingKind.Utf16Le, 2)]
    [InlineData("FE FF 00 61", "", TextEncodingKind.Utf16Be, 2)]
    [InlineData("FF FE 00 00 61 00 00 00", "", TextEncodingKind.Utf32Le, 4)]
    [InlineData("00 00 FE FF 00 00 00 61", "", TextEncodingKind.Utf32Be, 4)]
    [InlineData("61 E4 B8 AD E4", "B8 AD 61 E4 B8 AD", TextEncodingKind.Utf8, 0)] // 探测块截断在字符中间
    [InlineData("D6 D0 CE C4 0D 0A", "", TextEncodingKind.Gb18030, 0)]
    [InlineData("63 61 66 E9 0D 0A", "", TextEncodingKind.Ansi, 0)]
    [InlineData("61 62", "63 00 64", TextEncodingKind.Binary, 0)]
    public void DetectsEncoding(string head, string tail, TextEncodingKind kind, int bomLength)
    {
        var detection = EncodingDetector.Detect(Hex(head), Hex(tail));
        Assert.Equal((kind, bomLength), (detection.Kind, detection.BomLength));
    }

    [Fact]
    public void BinaryFileShowsEachByteAsOneCharAndSavesUnchanged()
    {
        // Bytes 0x80 to 0xFF and then a NUL, 129 in all; the NUL is what makes the file binary.
        var bytes = Enumerable.Range(0x80, 0x80).Select(b => (byte)b).Append((byte)0).ToArray();
        string path = TempPath(), copy = TempPath();
        try
        {
            File.WriteAllBytes(path, bytes);
            using var document = OpenIndexed(path);
            Assert.Equal(TextEncodingKind.Binary, document.EncodingKind);
            // Every byte comes back as the char with the same code, including the NUL.
            Assert.Equal(new string(bytes.Select(b => (char)b).ToArray()), document.GetLineText(0));
            // "é" is U+00E9, so in binary mode it is stored as the single byte E9 in front of the
            // original bytes.
            document.InsertText(0, "é");
            document.SaveTo(copy);
            Assert.Equal(new byte[] { 0xE9 }.Concat(bytes), File.ReadAllBytes(copy));
        }
        finally
        {
            File.Delete(path);
            File.Delete(copy);
        }
    }

    [Fact]
    public void SelfTestPassesOnMixedLineEndingsWithoutFinalBreak()
    {
        var text = new StringBuilder();
        string[] breaks = ["\r\n", "\n", "\r"];
        // 250,000 lines whose breaks cycle CRLF, LF, CR; the last line appended has no break.
        // SelfTest.Run returns 0 on success.
        for (var i = 0; i < 250_000; i++)
            text.Append("第 ").Append(i).Append(" 行").Append(breaks[i % 3]);
        var path = TempPath();
        File.WriteAllText(path, text.Append("末行没有换行").ToString(), new UTF8Encoding(false));
        try
        {
            Assert.Equal(0, SelfTest.Run(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>编辑在 \r\n 中间拆开或拼上换行之后，行数、每行起点与逐行读出的内容都等于重新扫描的结果。</summary>
    [Fact]
    public void IndexEqualsFreshScanAfterEditsThatSplitAndJoinCrLf()
    {
        var text = new StringBuilder();
        // Each line gets 0 to 49 trailing spaces, so line lengths vary, and every line ends in
        // CRLF.
        for (var i = 0; i < 4000; i++)
            text.Append("line ").Append(i).Append(' ', i % 50).Append("\r\n");
        var path = TempPath();
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        try
        {
            using var document = OpenIndexed(path);
            // Returns -1 for a line the index does not have.
            long Start(long line) => document.TryGetLineOffset(line, out var offset) ? offset : -1;
            // Each fragment begins with LF and ends with CR, so inside the paste every CR meets
            // the next LF and forms CRLF. Inserted between an existing CR and LF, the first and
            // last fragments also join with their neighbours.
            var paste = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 3000).Select(i => "\npasted " + i + "\r")));

            var line100 = Start(100);
            document.DeleteRange(line100 - 1, 1);      // 行首退格只删掉 \n，剩下单独的 \r
            AssertMatchesFreshScan(document);
            document.InsertText(line100 - 1, "\n");    // 补回 \n：\r 与 \n 重新合并
            AssertMatchesFreshScan(document);
            document.InsertText(Start(200) - 1, "X");  // 插进 \r 与 \n 之间：一个换行拆成两个
            AssertMatchesFreshScan(document);
            document.DeleteRange(Start(201) - 2, 1);   // 删掉 X：又合成一个
            AssertMatchesFreshScan(document);
            document.DeleteRange(Start(300) + 3, Start(2500) - 1 - (Start(300) + 3)); // 跨多个检查点，停在 \r 与 \n 之间
            AssertMatchesFreshScan(document);
            document.InsertBytes(Start(400) - 1, paste); // 大段粘贴，首尾与两侧拼成 \r\n
            AssertMatchesFreshScan(document);
            // Removes the first line together with its break; the lone CR appended next leaves an
            // empty final line.
            document.DeleteRange(0, Start(1));
            document.InsertText(document.TotalLength, "\r");
            AssertMatchesFreshScan(document);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>超过 2GB 的底稿（保存后重新指向的文件可以这么大）整个可读，在 2GB 之后插入也不丢字节。</summary>
    [Fact]
    public void PieceTableKeepsABaseFileOver2GB()
    {
        var path = TempPath();
        try
        {
            using (var stream = new FileStream(path, FileMode.Create))
            {
                // int.MaxValue + 10 bytes makes base offsets past 2 GB, which the piece's long
                // Start has to hold.
                stream.SetLength(int.MaxValue + 10L); // 稀疏文件，不真的写 2GB
                stream.Position = stream.Length - 4;
                stream.Write(Encoding.ASCII.GetBytes("TAIL"), 0, 4);
            }
            using var source = FileSource.Open(path);
            Assert.Equal(source.Length, new PieceTable(source).Length);
            var table = new PieceTable(null);
            // The table starts without a source and is pointed at the file afterwards.
            table.Rebind(source, 0);
            // Inserts at an offset beyond int.MaxValue, four bytes before the end, so "x" lands
            // directly in front of "TAIL".
            table.Insert(source.Length - 4, Encoding.ASCII.GetBytes("x"));
            var tail = new byte[5];
            Assert.Equal(source.Length + 1, table.Length);
            Assert.Equal(5, table.Read(table.Length - 5, tail));
            Assert.Equal("xTAIL", Encoding.ASCII.GetString(tail));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>ReplaceWith 之后，行数、行起点与读出的行都来自新缓冲区，编码随之更换，文档标为已修改。</summary>
    [Fact]
    public void ReplaceWithReindexesTheNewText()
    {
        string path = TempPath(), other = TempPath();
        try
        {
            // File.WriteAllText writes UTF-8 without BOM here, with a CRLF break; the replacement
            // file has a BOM and LF breaks.
            File.WriteAllText(path, "one\r\ntwo");
            File.WriteAllText(other, "first line\nb\nc\nd", new UTF8Encoding(true));
            using var document = OpenIndexed(path);
            Assert.Equal("two", document.GetLineText(1));
            using var replacement = OpenIndexed(other);
            // The handler is attached before ReplaceWith so a fast re-index cannot finish unseen.
            // Wait then allows up to ten seconds.
            using var indexed = new ManualResetEventSlim();
            document.IndexCompleted += (_, _) => indexed.Set();
            document.ReplaceWith(replacement);
            Assert.True(indexed.Wait(10_000));
            Assert.Equal(4, document.LineCount);
            Assert.Equal("b", document.GetLineText(1));
            Assert.Equal((TextEncodingKind.Utf8Bom, true), (document.EncodingKind, document.IsDirty));
        }
        finally
        {
            File.Delete(path);
            File.Delete(other);
        }
    }

    /// <summary>
    /// Rescans the raw bytes and compares line count, line starts, the line found for each line
    /// end, and the reader's bytes with the index. CRLF counts as one break, and a lone CR or LF
    /// counts as one each. For "a\r\nb\rc" the starts are 0, 3, 5 and the ends are 1, 4, 6; each
    /// end is the break's offset, or the length for the last line.
    /// </summary>
    private static void AssertMatchesFreshScan(TextDocument document)
    {
        var bytes = new byte[document.TotalLength];
        document.Buffer.Read(0, bytes);
        var starts = new List<long> { 0 };
        var ends = new List<long>();
        for (var i = 0; i < bytes.Length; i++)
        {
            if (bytes[i] != '\r' && bytes[i] != '\n')
                continue;
            ends.Add(i);
            if (bytes[i] == '\r' && i + 1 < bytes.Length && bytes[i + 1] == '\n')
                i++;
            starts.Add(i + 1);
        }
        ends.Add(bytes.Length);

        Assert.Equal(starts.Count, document.LineCount);
        // One reader is moved along in step with the loop and must be used up exactly after the
        // last line.
        var reader = document.CreateLineReader(0, 0, long.MaxValue);
        for (var line = 0; line < starts.Count; line++)
        {
            Assert.True(document.TryGetLineOffset(line, out var offset));
            Assert.Equal(starts[line], offset);
            // Looking up a line's end offset, its break byte or the end of the file, must return
            // that line and its start, so a break belongs to the line it ends.
            Assert.True(document.TryGetLineOfOffset(ends[line], out var found, out var lineStart));
            Assert.Equal((line, starts[line]), (found, lineStart));
            Assert.True(reader.MoveNext());
            // The reader's bytes exclude the line break.
            Assert.Equal(bytes.Skip((int)starts[line]).Take((int)(ends[line] - starts[line])), reader.Bytes.ToArray());
        }
        Assert.False(reader.MoveNext());
    }
}
