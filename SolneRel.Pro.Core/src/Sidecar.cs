using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Hashing;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

/// <summary>Sidecar file names next to a cache file. Pure naming, no pixels.</summary>
public static class SidecarFiles
{
    /// <summary>Compressed cache sidecar extension.</summary>
    public const string CompressedCacheExtension = ".uwvz";
    /// <summary>Line-offset / relayout index extension.</summary>
    public const string IndexExtension = ".uwvidx";

    /// <summary>Path of the compressed cache sidecar of a source file.</summary>
    public static string CompressedCachePathFor(string sourcePath) => sourcePath + CompressedCacheExtension;

    /// <summary>Path of the generation index of a cache file.</summary>
    public static string IndexPathFor(string sourcePath) => sourcePath + IndexExtension;

    /// <summary>
    /// The source key sidecars are stamped/validated with — identical to what rotates
    /// the generation, so a sidecar freshness check surfaces as a miss (stale).
    /// </summary>
    public static (long sourceLength, long lastWriteUtcTicks) SourceKey(string sourcePath)
    {
        // Length and LastWriteTimeUtc.Ticks together form the key, so a rewrite that keeps the
        // same size but moves the mtime still reads as stale. A resize that keeps the mtime also
        // reads as stale.
        var info = LinkedFile.Info(sourcePath);
        // Ticks carry the full 100 ns resolution of DateTime, so two writes within the same second
        // still give different keys.
        return (info.Length, info.LastWriteTimeUtc.Ticks);
    }
}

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

/// <summary>The source encoding (and line-ending convention) a gz forward-decode — or a PDF's extracted text — was transcoded from.</summary>
/// <param name="Name">Canonical encoding name, e.g. "ibm930-kana"; empty on the sidecar for UTF-8 pass-through.</param>
/// <param name="Bom">Byte-order-mark kind (BomUtf8..BomUtf32BigEndian, <see cref="SolneRel.Core.TextTranscoder" />), 0 = NoBom. A BOM is carried, never surfaced as text (FORMATS.md §3).</param>
/// <param name="OriginalLength">Compressed member size — what the converted length expands from.</param>
/// <param name="Newline">Line convention: <c>Lf</c>|<c>Crlf</c>|<c>Cr</c>|<c>Lfcr</c>|<c>Mixed</c>, null = unknown (EBCDIC sources always carry one: the code-page decoder reveals nothing about line endings). Metadata only — the fixed-width contract forbids folding, so like the BOM it is never applied to the display lines.</param>
public sealed record SourceEncoding(string Name, int Bom, long OriginalLength, string Newline = null)
{
    /// <summary>UTF-8 pass-through (empty name, no BOM); written to the sidecar as absent.</summary>
    public static SourceEncoding Utf8 { get; } = new("", 0, 0);

    /// <summary>Canonical fold tag for this record's <see cref="Newline" />; <c>None</c> when unknown.</summary>
    public NewlineFold Fold => NewlineFolding.FromName(Newline);

    /// <summary>Sidecar subtree for this encoding ("encoding": {name, bom, originalLength}).</summary>
    internal JsonObject ToNode()
    {
        // Newline is added only when known, so an unknown convention is absent from the JSON and
        // reads back as null through FromNode.
        JsonObject node = new()
        {
            ["name"] = Name, ["bom"] = Bom, ["originalLength"] = OriginalLength,
        };
        // Newline is omit-if-unknown (absent reads back null).
        if (Newline != null) node["newline"] = Newline;
        // The returned subtree holds name, bom and originalLength, plus newline when known. For
        // example, {"name":"ibm930-kana","bom":0,"originalLength":1024,"newline":"Crlf"}.
        return node;
    }

    /// <summary>Reads a sidecar encoding subtree; null if absent (UTF-8 pass-through).</summary>
    internal static SourceEncoding FromNode(JsonNode node)
    {
        // An encoding subtree with no name, or with an empty name, reads as null, so an empty name
        // is the UTF-8 pass-through marker. A record written with an empty Name therefore never
        // round-trips as a SourceEncoding.
        if (node is not JsonObject obj || obj["name"]?.GetValue<string>() is not { Length: > 0 } name) return null;
        // Bom is narrowed from long to int without a check, so a stored value outside the int
        // range wraps instead of failing.
        return new SourceEncoding(name, (int)Num(obj, "bom"), Num(obj, "originalLength"),
            obj["newline"]?.GetValue<string>());
    }

    /// <summary>
    /// Reads a JSON number as a long and falls back to 0 when the key is missing, holds a string or
    /// other non-number, or has a fractional or out-of-range value that long.TryParse rejects. For
    /// example, 12.5 or "7" both read as 0, and 42 reads as 42.
    /// </summary>
    static long Num(JsonObject o, string key)
    {
        // A missing key yields a null node, which takes the 0 fallback below.
        JsonNode n = o[key];
        return n != null && n.GetValueKind() == JsonValueKind.Number
            && long.TryParse(n.ToJsonString(), out long v) ? v : 0;
    }
}
