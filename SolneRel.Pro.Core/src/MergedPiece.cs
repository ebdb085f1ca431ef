/*
 * One input of a merged bundle (ConcatTextSource): a plain file, a compressed file, one entry of a
 * zip archive, or an office document, with the kind it is read as and the encoding and line
 * separator found at its start.
 */
using System.IO.Compression;
using SolneRel.Core;
using SolneRel.Pro.Core.Documents;

namespace SolneRel.Pro.Core;

public sealed class MergedPiece
{
    /// <summary>Bytes looked at to detect a piece's encoding and newline.</summary>
    private const int HeadBytes = 64 * 1024;

    /// <summary>A <see cref="SidecarSource"/> kind string.</summary>
    public required string Kind { get; init; }
    /// <summary>The file on disk (for a zip entry, the archive).</summary>
    public required string Path { get; init; }
    /// <summary>The name shown and recorded for the piece.</summary>
    public required string Name { get; init; }
    /// <summary>The entry's full name inside the archive, for a zip entry.</summary>
    public string? Entry { get; init; }
    /// <summary>Bytes the piece takes on disk (compressed size for a zip entry).</summary>
    public long CompressedLength { get; init; }
    /// <summary>The encoding found at the piece's start (null before detection).</summary>
    public DetectedEncoding? Encoding { get; private set; }
    public LineSeparator LineSeparator { get; private set; } = LineSeparator.Lf;

    /// <summary>
    /// The pieces of <paramref name="files"/> in order: a zip archive gives one piece per file
    /// entry (those <paramref name="includeEntry"/> accepts, by full name), everything else one
    /// piece. <paramref name="names"/> replaces the shown names of the files, one per file;
    /// <paramref name="rawSheets"/> keeps tabs in spreadsheet cells.
    /// </summary>
    public static List<MergedPiece> Expand(IReadOnlyList<string> files, IReadOnlyList<string>? names,
        Func<string, bool>? includeEntry, Action<double>? progress, bool rawSheets)
    {
        var pieces = new List<MergedPiece>();
        for (int i = 0; i < files.Count; i++)
        {
            var path = files[i];
            var name = names is not null && i < names.Count ? names[i] : System.IO.Path.GetFileName(path);
            var kind = CompressedInput.Probe(path).Kind;
            if (kind == CompressedKind.Zip)
            {
                using var zip = ZipFile.OpenRead(path);
                foreach (var entry in zip.Entries)
                {
                    if (entry.FullName.EndsWith('/') || includeEntry?.Invoke(entry.FullName) == false) continue;
                    pieces.Add(new MergedPiece
                    {
                        Kind = SidecarSource.KindZipEntry, Path = path, Name = entry.FullName, Entry = entry.FullName,
                        CompressedLength = entry.CompressedLength,
                    });
                }
            }
            else
            {
                var office = System.IO.Path.GetExtension(path).ToLowerInvariant() switch
                {
                    ".docx" => OfficeKind.Docx, ".xlsx" => OfficeKind.Xlsx, ".pdf" => OfficeKind.Pdf, _ => OfficeKind.None,
                };
                pieces.Add(new MergedPiece
                {
                    Kind = office != OfficeKind.None ? OfficeSidecarKinds.KindOf(office, rawSheets) : SidecarSource.KindOf(kind),
                    Path = path, Name = name, CompressedLength = LinkedFile.Info(path).Length,
                });
            }
            progress?.Invoke((i + 1.0) / files.Count);
        }
        var head = new byte[HeadBytes];
        foreach (var piece in pieces)
        {
            int n = ConcatTextSource.ReadHead(piece, head);
            var detected = EncodingDetector.Detect(head.AsSpan(0, n), n < head.Length);
            piece.Encoding = detected;
            piece.LineSeparator = LineSeparator.For(
                EncodingDetector.DetectNewline(head.AsSpan(detected.BomLength, n - detected.BomLength), detected.Encoding), detected.Encoding);
        }
        return pieces;
    }

    /// <summary>The source record of this piece at its place in the merged text.</summary>
    public SidecarSource ToSource(long logicalOffset, long logicalLength, long firstLine = -1)
        => SidecarSource.FromFile(Kind, Path, Name) with
        {
            CompressedLength = CompressedLength,
            ExpandedLength = logicalLength,
            LogicalOffset = logicalOffset,
            LogicalLength = logicalLength,
            FirstLine = firstLine,
        };
}
