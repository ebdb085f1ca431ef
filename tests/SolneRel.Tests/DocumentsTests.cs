/*
 * Tests of issue 3: opening, indexing and searching documents (base engine and the Pro layer).
 */
using System.Text;
using SolneRel.Core;

namespace SolneRel.Tests;

public sealed class DocumentsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("uvg-docs-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task Open_IndexesAndReadsLines_Utf8BomCrlf()
    {
        var text = string.Concat(Enumerable.Range(0, 5000).Select(i => $"行 {i}\r\n")) + "last";
        var path = Write("a.log", [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(text)]);
        await using var s = DocumentSession.Open(path);
        Assert.Equal(3, s.Document.BomLength);
        Assert.Equal(NewlineStyle.Crlf, s.NewlineStyle);
        Assert.False(s.IsIndexed);
        await s.BuildIndexAsync();
        Assert.True(s.IsIndexed);
        Assert.Equal(5001, s.Document.TotalLines);
        Assert.Equal("行 0", s.Document.GetLine(0));
        Assert.Equal("行 4321", s.Document.GetLine(4321));
        Assert.Equal("last", s.Document.GetLine(5000));
        long at = s.Document.LineStartOffset(2048);
        Assert.Equal(2048, s.Document.LineIndexOfOffset(at + 3));
        Assert.Equal("行 2048", s.Document.GetLineAtOffset(at + 3));
    }

    [Fact]
    public async Task Open_Utf16LeWithBom_CountsTwoByteLineBreaks()
    {
        var path = Write("u16.log", [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes("a\n\u0a0a b\nc\n")]);
        await using var s = DocumentSession.Open(path);
        await s.BuildIndexAsync();
        Assert.Equal(2, s.Document.BomLength);
        Assert.Equal(3, s.Document.TotalLines);
        Assert.Equal("\u0a0a b", s.Document.GetLine(1));
    }
}
