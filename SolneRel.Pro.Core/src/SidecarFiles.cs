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
