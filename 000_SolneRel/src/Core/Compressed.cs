/*
 * Compressed inputs: which format a file is (from its first bytes, or its extension for formats
 * without a signature: .lzma and .br), and how many threads decoding may use.
 */
namespace SolneRel.Core;

/// <summary>A compressed format the open flow reads as text; Zip is an archive of several files.</summary>
public enum CompressedKind
{
    None,
    Gzip,
    Bzip2,
    Xz,
    Lzma,
    Zstd,
    Lz4,
    Brotli,
    Zip,
}

/// <summary>What a file on disk is, as far as compression goes.</summary>
public sealed record CompressedInput(string Path, CompressedKind Kind)
{
    /// <summary>Looks at the first bytes of <paramref name="path"/> (and its extension where a format has no signature).</summary>
    public static CompressedInput Probe(string path)
    {
        Span<byte> head = stackalloc byte[6];
        int n;
        using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1))
            n = f.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        head = head[..n];
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        var kind = head switch
        {
            [0x1F, 0x8B, ..] => CompressedKind.Gzip,
            [(byte)'B', (byte)'Z', (byte)'h', ..] => CompressedKind.Bzip2,
            [0xFD, (byte)'7', (byte)'z', (byte)'X', (byte)'Z', 0x00] => CompressedKind.Xz,
            [0x28, 0xB5, 0x2F, 0xFD, ..] => CompressedKind.Zstd,
            [0x04, 0x22, 0x4D, 0x18, ..] => CompressedKind.Lz4,
            [(byte)'P', (byte)'K', 0x03, 0x04, ..] when ext is not (".docx" or ".xlsx") => CompressedKind.Zip,
            [0x5D, 0x00, 0x00, ..] when ext == ".lzma" => CompressedKind.Lzma,
            _ when ext == ".br" && n > 0 => CompressedKind.Brotli,
            _ => CompressedKind.None,
        };
        return new CompressedInput(path, kind);
    }
}

public static class CompressedFormats
{
    /// <summary>Threads decoding may use in all (follows the search's thread budget).</summary>
    public static int DecodeThreads { get; set; } = Math.Max(1, Environment.ProcessorCount);

    /// <summary>One compressed stream of one file (not an archive of several).</summary>
    public static bool IsSingleStream(CompressedKind kind) => kind is not (CompressedKind.None or CompressedKind.Zip);

    /// <summary>
    /// The threads each file's decoder gets when <paramref name="threads"/> are shared by files
    /// decoded at once: all of them for one compressed file, else an even share (at least one).
    /// </summary>
    public static int DecodeThreadsFor(IEnumerable<CompressedKind> kinds, int threads)
    {
        int compressed = kinds.Count(IsSingleStream);
        return compressed <= 1 ? Math.Max(1, threads) : Math.Max(1, threads / Math.Min(compressed, threads));
    }
}

/// <summary>CRC-32 (IEEE, as in gzip and zip): start from uint.MaxValue, Update over the bytes, Finish.</summary>
public static class Crc32
{
    private static readonly uint[] Table = MakeTable();

    public static uint Update(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    public static uint Finish(uint crc) => ~crc;

    private static uint[] MakeTable()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }
}
