using System.IO.Compression;
using System.Text;
using SolneRel.Core;

namespace SolneRel.Pro.Core.Investigation;

/// <summary>
/// Crash-safe execution output (a view, exports): <c>Create</c> a sink next to the
/// final path, write into <see cref="Stream"/> (the temp file, wrapped in the
/// format's compressor or a zip entry), then <c>Commit</c> to move the temp file
/// over the target. Disposing WITHOUT a commit closes and deletes the temp file, so
/// an aborted run (any exception) leaves neither a partially written export nor a
/// temp file behind. The compressor's footer is on disk before the move, so a
/// committed export is a complete archive.
/// </summary>
public sealed class OutputSink : IAsyncDisposable
{
    private readonly string _path, _tmp;
    private readonly FileStream _file;
    private readonly ZipArchive? _zip;
    private readonly bool _overwrite;
    private bool _committed, _closed;

    /// <summary>The stream to write the execution output into.</summary>
    public Stream Stream { get; }
    /// <summary>The resolved output format (<see cref="OutputFormat"/>): explicit, or by
    /// target path extension.</summary>
    public OutputFormat Format { get; }

    private OutputSink(string path, OutputFormat format, bool overwrite, string? zipEntryName)
    {
        _path = path;
        _overwrite = overwrite;
        Format = format;
        // The random suffix keeps concurrent sinks for the same target apart, and CreateNew fails
        // rather than reuse a leftover temp file.
        _tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        _file = new FileStream(_tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
        if (format == OutputFormat.Zip)
        {
            // leaveOpen keeps the temp file usable after the archive is disposed, so
            // CloseInnerAsync can still dispose the file itself last.
            _zip = new ZipArchive(_file, ZipArchiveMode.Create, leaveOpen: true, Encoding.UTF8);
            // Without an explicit name the entry is the target's file name minus its extension,
            // e.g. "out.log.zip" gives "out.log".
            var entryName = zipEntryName ?? Path.GetFileNameWithoutExtension(path);
            Stream = _zip.CreateEntry(entryName, CompressionLevel.Fastest).Open();
            return;
        }
        // A failing compressor leaves the constructor throwing, so nothing would dispose the sink;
        // the temp file is closed and deleted here.
        try { Stream = OutputFormats.Wrap(_file, format, leaveOpen: true); }
        catch { _file.Dispose(); File.Delete(_tmp); throw; }
    }

    /// <summary>The output format for a target path: .gz / .bz2 / .xz / .lzma / .zst /
    /// .lz4 / .br / .zip wrap the file in the matching codec
    /// (<see cref="CompressedWriters"/>), anything else is plain text.</summary>
    public static OutputFormat FormatFor(string path) => OutputFormats.FromPath(path);

    public static OutputSink Create(
        string path, bool overwrite = false, OutputFormat? format = null, string? zipEntryName = null)
    {
        // This check happens before the temp file exists; the final move repeats the overwrite
        // rule, so a file appearing meanwhile still makes the commit fail.
        if (File.Exists(path) && !overwrite)
            throw new IOException($"output already exists: {path}");
        return new OutputSink(path, format ?? FormatFor(path), overwrite, zipEntryName);
    }

    /// <summary>Finishes the output and moves the temp file over the target. After this,
    /// disposal leaves the committed file alone.</summary>
    public async Task CommitAsync()
    {
        await CloseInnerAsync();
        // The move happens only after CloseInnerAsync, so the codec footer and zip central
        // directory are on disk before the target appears.
        File.Move(_tmp, _path, _overwrite);
        // Set after the move: if the move throws, disposal still deletes the temp file.
        _committed = true;
    }

    /// <summary>Synchronous commit, for callers that can't await.</summary>
    public void Commit() => CommitAsync().GetAwaiter().GetResult();

    private async Task CloseInnerAsync()
    {
        if (_closed) return;
        // Set before closing, so a close that throws is not retried on disposal.
        _closed = true;
        // For plain text Stream is the file itself and is disposed once, below; the wrapper or
        // entry must be disposed first to write its trailing data.
        if (!ReferenceEquals(Stream, _file)) await Stream.DisposeAsync();   // finish the compression
        _zip?.Dispose();
        await _file.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Close errors during abandonment are swallowed so that the temp file is still deleted.
        try { await CloseInnerAsync(); } catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidDataException) { }
        if (_committed) return;
        try { if (File.Exists(_tmp)) File.Delete(_tmp); }
        catch (IOException) { }   // a rare lock must not turn abandonment into an unhandled failure
    }
}
