/*
 * The single-stream compression formats a text source can come in (None = not compressed). Added
 * by the .uwvz area for the source records of Sidecar.cs; the document area's CompressedInput
 * detects them.
 */
namespace SolneRel.Core;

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
}
