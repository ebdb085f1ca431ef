using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Hashing;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

/// <summary>
/// Freshness record of a single-compressed-member text source that generation caches
/// (plain / gz / zstd / bz2 / xz / lzma / br / docx): its kind and stream length plus
/// the exact mtime and on-disk size that produced it.
/// </summary>
/// <param name="Kind">One of the KindX values; only these drive a decoder at open.</param>
/// <param name="Name">Inner/decoded file name reported to the UI (the file name for plain gz/zst).</param>
/// <param name="CompressedLength">
/// On-disk size the sources were produced from; part of freshness so a resized file
/// is a miss even when its mtime does not move.
/// </param>
/// <param name="SourceMtime">Mtime (UTC ISO-8601 O) the sources were produced from.</param>
/// <param name="SourceCreatedTime">Optional: creation time (UTC ISO-8601 O).</param>
public sealed record SidecarSource(string Kind, string Name, long CompressedLength,
    string? SourceMtime = null, string? SourceCreatedTime = null,
    long ExpandedLength = 0, long LogicalOffset = 0, long LogicalLength = 0,
    long FirstLine = -1)
{
    /// <summary>Uncompressed plain text.</summary>
    public const string KindPlain = "plain";
    /// <summary>Gzip single member.</summary>
    public const string KindGzip = "gz";
    /// <summary>One gzip-compatible ZIP entry.</summary>
    public const string KindZipEntry = "zipEntry";
    /// <summary>Compliant generic PBF framing of a protobuf source.</summary>
    public const string KindPbf = "pbf";
    /// <summary>Bzip2 single member; serviced through EngineBzip2Stream.</summary>
    public const string KindBzip2 = "bz2";
    /// <summary>xz single member; serviced through EngineXzStream.</summary>
    public const string KindXz = "xz";
    /// <summary>Legacy .lzma raw stream; serviced through EngineLzmaStream.</summary>
    public const string KindLzma = "lzma";
    /// <summary>Zstandard single member; serviced through EngineZstdStream.</summary>
    public const string KindZstd = "zst";
    /// <summary>LZ4 frame; serviced through EngineLz4Stream.</summary>
    public const string KindLz4 = "lz4";
    /// <summary>Brotli stream; serviced through EngineBrotliStream.</summary>
    public const string KindBrotli = "br";
    /// <summary>DOCX/OOXML word-processing package; serviced as streamed word/document.xml text.</summary>
    public const string KindDocx = "docx";
    /// <summary>XLSX single-sheet text package; serviced as first-worksheet TSV text.</summary>
    public const string KindXlsx = "xlsx";
    /// <summary>Tab-preserving XLSX adapter, selected by the `raw` / `asv` extension.</summary>
    public const string KindXlsxRaw = "xlsxRaw";
    /// <summary>PDF extracted text streamed as ordinary, generation-cached text.</summary>
    public const string KindPdf = "pdf";

    /// <summary>Kind string of a format.</summary>
    public static string KindOf(CompressedKind kind) => kind switch
    {
        CompressedKind.Gzip => KindGzip, CompressedKind.Bzip2 => KindBzip2,
        CompressedKind.Xz => KindXz, CompressedKind.Lzma => KindLzma,
        CompressedKind.Zstd => KindZstd, CompressedKind.Lz4 => KindLz4,
        CompressedKind.Brotli => KindBrotli, _ => KindPlain,
    };

    /// <summary>Format of a kind string; None for plain and packaged kinds.</summary>
    public static CompressedKind CompressedKindOf(string kind) => kind switch
    {
        KindGzip => CompressedKind.Gzip, KindBzip2 => CompressedKind.Bzip2,
        KindXz => CompressedKind.Xz, KindLzma => CompressedKind.Lzma,
        KindZstd => CompressedKind.Zstd, KindLz4 => CompressedKind.Lz4,
        KindBrotli => CompressedKind.Brotli, _ => CompressedKind.None,
    };

    /// <summary>Source record stamped from a file's current length and timestamps.</summary>
    public static SidecarSource FromFile(string kind, string path, string name = null)
    {
        // Length and both timestamps come from one Info call, so the stamped values describe a
        // single observation of the file.
        var info = LinkedFile.Info(path);
        // When no inner name is given, the record falls back to the file name of the path, which
        // covers plain and single-member compressed sources.
        return new SidecarSource(kind, name ?? Path.GetFileName(path), info.Length,
            Iso(info.LastWriteTimeUtc), Iso(info.CreationTimeUtc));
    }

    /// <summary>UTC round-trip ("O") formatting of a timestamp; ticks are preserved.</summary>
    public static string Iso(DateTime utc) => utc.ToUniversalTime().ToString("O");

    /// <summary>
    /// Source freshness: kind, inner name, on-disk size and mtime. Redundant at open
    /// (the generation already validates the source key — length + ns timestamp),
    /// but still the contract for sidecar-only member-index consumers.
    /// </summary>
    public bool Matches(SidecarSource other) =>
        Kind == other.Kind && Name == other.Name &&
        CompressedLength == other.CompressedLength && SourceMtime == other.SourceMtime;

    /// <summary>Source encoding a gz-kind (or PDF) source was transcoded from; null = UTF-8 pass-through.</summary>
    public SourceEncoding Encoding { get; init; }

    /// <summary>True when the source was transcoded from a non-UTF-8 encoding (UTF-8 pass-through has an empty name).</summary>
    public bool Transcoded => Encoding is { Name.Length: > 0 };
}
