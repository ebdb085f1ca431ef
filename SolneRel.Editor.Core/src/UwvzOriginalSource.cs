using SolneRel.Pro.Core;

namespace SolneRel.Editor.Core;

/// <summary>
/// The original document behind a .uwvz file: its decompressed bytes, sped up by the
/// persisted line index when one is available.
/// </summary>
public sealed class UwvzOriginalSource : IByteRangeSource, IAsyncDisposable
{
    private readonly CompressedByteSource _compressed;
    /// <summary>
    /// The view is the plain decompressed source, or that source wrapped in the index seek table;
    /// every read and newline query goes through it.
    /// </summary>
    private readonly IByteRangeSource _view;

    /// <summary>The document's line count from the persisted index, or -1 when no index was loaded.</summary>
    public long TotalLines { get; }

    private UwvzOriginalSource(CompressedByteSource compressed, IByteRangeSource view, long totalLines)
    {
        _compressed = compressed;
        _view = view;
        TotalLines = totalLines;
    }

    /// <summary>
    /// Opens <paramref name="uwvzPath"/>, or returns null when it can't be opened as a
    /// compressed document.
    /// </summary>
    public static UwvzOriginalSource? TryOpen(string uwvzPath, string? sourcePath = null)
    {
        var compressed = CompressedByteSource.TryOpen(uwvzPath, sourcePath);
        if (compressed == null)
            return null;
        IByteRangeSource view = new CompressedByteRangeSource(compressed);
        // -1 means the line count is unknown until the bytes are scanned.
        long totalLines = -1;
        var index = PersistedLineIndex.TryLoad(uwvzPath, sourcePath);
        if (index != null)
        {
            // The index only adds newline lookup to reads; it holds no data of its own, so only
            // the compressed source is disposed.
            view = new IndexedByteRangeSource(view, new PersistedLineIndexCheckpoints(index));
            totalLines = index.TotalLines;
        }
        return new UwvzOriginalSource(compressed, view, totalLines);
    }

    /// <inheritdoc/>
    public long Length => _view.Length;

    /// <inheritdoc/>
    public int Read(long offset, Span<byte> buffer) => _view.Read(offset, buffer);

    /// <inheritdoc/>
    public long CountNewlines(long offset, long length) => _view.CountNewlines(offset, length);

    /// <inheritdoc/>
    public long OffsetAfterNthNewline(long offset, long length, long n) => _view.OffsetAfterNthNewline(offset, length, n);

    /// <inheritdoc/>
    public ValueTask DisposeAsync() => _compressed.DisposeAsync();
}
