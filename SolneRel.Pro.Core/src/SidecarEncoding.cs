/*
 * Whether a source file is shown through a converted (UTF-8) sidecar instead of a sidecar of its
 * raw bytes: text in any encoding but UTF-8 (UTF-16, the Japanese code pages, Latin-1).
 */
using SolneRel.Core;

namespace SolneRel.Pro.Core;

public static class SidecarEncoding
{
    /// <summary>Bytes at the start of the file the encoding is detected from.</summary>
    private const int SampleBytes = 256 * 1024;

    /// <summary>True when <paramref name="path"/> holds text that is not UTF-8 (UTF-32 is refused before this).</summary>
    public static bool FileNeedsTranscoding(string path)
    {
        var detected = DetectFile(path);
        return detected is not null && detected.Encoding.CodePage != 65001 && !detected.IsUtf32;
    }

    private static DetectedEncoding? DetectFile(string path)
    {
        try
        {
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var head = new byte[(int)Math.Min(SampleBytes, RandomAccess.GetLength(handle))];
            int n = RandomAccess.Read(handle, head, 0);
            return EncodingDetector.Detect(head.AsSpan(0, n), n < SampleBytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
