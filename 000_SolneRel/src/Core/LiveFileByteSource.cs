/*
 * The byte source of a session over a file on disk. The file is opened shared (a writer may keep
 * appending, and the file may be renamed or deleted), its length is taken at open and re-read
 * only by Refresh, so a growing log shows more bytes only when the session asks (tail mode).
 */
namespace SolneRel.Core;

public sealed class LiveFileByteSource : IByteSource, INotifyDataArrived
{
    private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _handle;
    private long _length;
    private readonly long _openedLength;
    private readonly DateTime _openedWriteUtc;

    public LiveFileByteSource(string path)
    {
        Path = path;
        _handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        _length = _openedLength = RandomAccess.GetLength(_handle);
        _openedWriteUtc = File.GetLastWriteTimeUtc(path);
    }

    public string Path { get; }

    public long Length => Volatile.Read(ref _length);

    /// <summary>Raised by <see cref="Refresh"/> when the file grew.</summary>
    public event EventHandler? DataArrived;

    public int Read(long offset, Span<byte> buffer)
    {
        long length = Length;
        if (offset >= length || buffer.IsEmpty) return 0;
        if (buffer.Length > length - offset) buffer = buffer[..(int)(length - offset)];
        int total = 0;
        while (total < buffer.Length)
        {
            int n = RandomAccess.Read(_handle, buffer[total..], offset + total);
            if (n <= 0) break;
            total += n;
        }
        return total;
    }

    /// <summary>
    /// Re-reads the file's length. A file that grew exposes the new bytes and raises
    /// <see cref="DataArrived"/>; true when it grew.
    /// </summary>
    public bool Refresh()
    {
        long now;
        try { now = RandomAccess.GetLength(_handle); }
        catch (IOException) { return false; }
        if (now <= Length) return false;
        Volatile.Write(ref _length, now);
        DataArrived?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>How the file on disk differs from what was opened.</summary>
    public FileChange CheckChange()
    {
        try
        {
            var info = new FileInfo(Path);
            if (!info.Exists) return FileChange.Deleted;
            if (info.Length < Length) return FileChange.Truncated;
            if (info.Length > _openedLength) return FileChange.Appended;
            return info.LastWriteTimeUtc != _openedWriteUtc ? FileChange.Replaced : FileChange.None;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return FileChange.Deleted;
        }
    }

    public ValueTask DisposeAsync()
    {
        _handle.Dispose();
        return ValueTask.CompletedTask;
    }
}
