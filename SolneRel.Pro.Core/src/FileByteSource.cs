/*
 * Serves positional reads through one handle that lets other processes write to or delete the
 * file. Length is measured once when the file is opened, so later growth is never read.
 */
using System.IO;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

/// <summary>
/// Random-access reads over a file with pread-style reads: no file-position state
/// and safe to call from many threads at once.
/// </summary>
public sealed class FileByteSource : IByteSource, IAsyncDisposable
{
    private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _handle;

    public long Length { get; }

    public FileByteSource(string path)
    {
        _handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, FileOptions.SequentialScan);
        Length = RandomAccess.GetLength(_handle);
    }

    public int Read(long offset, Span<byte> buffer)
    {
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        if (offset >= Length || buffer.Length == 0) return 0;
        // Clamps to the bytes left before Length: Length 100, offset 90 and a 32-byte buffer give
        // 10.
        var toRead = (int)Math.Min(Length - offset, buffer.Length);
        var total = 0;
        while (total < toRead)
        {
            var n = RandomAccess.Read(_handle, buffer.Slice(total, toRead - total), offset + total);
            // A zero return means the file ended early; stop and return the short count rather
            // than loop forever.
            if (n <= 0) break;
            total += n;
        }
        return total;
    }

    public ValueTask DisposeAsync()
    {
        _handle.Dispose();
        return ValueTask.CompletedTask;
    }
}
