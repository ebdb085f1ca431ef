using SolneRel.Core;

namespace SolneRel.Pro.Core.Investigation;

/// <summary>Mapping between <see cref="OutputFormat"/> values, their option names,
/// file extensions, source kinds and compressed writers.</summary>
public static class OutputFormats
{
    /// <summary>Parses an option name (e.g. <c>gz</c>, <c>zip</c>, <c>txt</c>).</summary>
    public static OutputFormat Parse(string name) => name switch
    {
        "gz" => OutputFormat.Gzip,
        "bz2" => OutputFormat.Bzip2,
        "xz" => OutputFormat.Xz,
        "lzma" => OutputFormat.Lzma,
        "zst" => OutputFormat.Zstd,
        "lz4" => OutputFormat.Lz4,
        "br" => OutputFormat.Brotli,
        "zip" => OutputFormat.Zip,
        "txt" => OutputFormat.Text,
        _ => throw new ArgumentException($"unknown format: {name} (use one of {string.Join(' ', Names)})"),
    };

    /// <summary>The file extension of a format, or "" for plain text.</summary>
    public static string Extension(OutputFormat format) => format switch
    {
        OutputFormat.Gzip => ".gz",
        OutputFormat.Bzip2 => ".bz2",
        OutputFormat.Xz => ".xz",
        OutputFormat.Lzma => ".lzma",
        OutputFormat.Zstd => ".zst",
        OutputFormat.Lz4 => ".lz4",
        OutputFormat.Brotli => ".br",
        OutputFormat.Zip => ".zip",
        _ => "",
    };

    /// <summary>The format matching a path's extension, or plain text.</summary>
    public static OutputFormat FromPath(string path)
    {
        // The first matching extension in enum order wins, and the match is case-insensitive, so
        // "LOG.GZ" is Gzip.
        foreach (var format in Enum.GetValues<OutputFormat>())
        {
            // Text is skipped because its extension is "", which every path ends with.
            if (format != OutputFormat.Text && path.EndsWith(Extension(format), StringComparison.OrdinalIgnoreCase))
                return format;
        }
        // Any unknown or missing extension, e.g. ".log" or ".tar", falls back to plain text.
        return OutputFormat.Text;
    }

    /// <summary>The format matching a source kind, or plain text.</summary>
    public static OutputFormat FromSourceKind(string kind) => kind switch
    {
        "gz" => OutputFormat.Gzip,
        "bz2" => OutputFormat.Bzip2,
        "xz" => OutputFormat.Xz,
        "lzma" => OutputFormat.Lzma,
        "zst" => OutputFormat.Zstd,
        "lz4" => OutputFormat.Lz4,
        "br" => OutputFormat.Brotli,
        "zipEntry" => OutputFormat.Zip,
        _ => OutputFormat.Text,
    };

    /// <summary>The compressed writer kind for a format (none for text and zip).</summary>
    public static CompressedKind CompressedKindOf(OutputFormat format) => format switch
    {
        OutputFormat.Gzip => CompressedKind.Gzip,
        OutputFormat.Bzip2 => CompressedKind.Bzip2,
        OutputFormat.Xz => CompressedKind.Xz,
        OutputFormat.Lzma => CompressedKind.Lzma,
        OutputFormat.Zstd => CompressedKind.Zstd,
        OutputFormat.Lz4 => CompressedKind.Lz4,
        OutputFormat.Brotli => CompressedKind.Brotli,
        _ => CompressedKind.None,
    };

    /// <summary>Wraps <paramref name="file"/> in the format's compressor, or returns it
    /// as-is for uncompressed formats.</summary>
    public static Stream Wrap(Stream file, OutputFormat format, bool leaveOpen)
    {
        // Zip maps to None here as well, so Wrap returns the bare file for it; OutputSink handles
        // zip separately.
        var kind = CompressedKindOf(format);
        if (kind == CompressedKind.None) return file;
        // The final 0 is passed to CompressedWriters unchanged.
        return CompressedWriters.Create(file, kind, leaveOpen, 0);
    }

    /// <summary>All option names accepted by <see cref="Parse"/>.</summary>
    public static readonly string[] Names = ["txt", "gz", "bz2", "xz", "lzma", "zst", "lz4", "br", "zip"];
}
