/*
 * Progress of a command that reads several files (uvg convert): the reader plans the files and
 * their bytes, then reports each file done; a line "files a/b, p%" is rewritten on the writer.
 */
namespace SolneRel.Core.Cli;

public sealed class CommandProgress(TextWriter writer)
{
    private int _files, _filesDone;
    private long _bytes, _bytesDone;

    /// <summary>The progress of the command running now, or null when nothing shows progress.</summary>
    public static CommandProgress? Current { get; set; }

    public void Plan(int files, long totalBytes)
    {
        _files = files;
        _bytes = totalBytes;
        _filesDone = 0;
        _bytesDone = 0;
    }

    public void FileDone(long bytes)
    {
        _filesDone++;
        _bytesDone += bytes;
        double p = _bytes > 0 ? (double)_bytesDone / _bytes : 1;
        writer.Write($"\rfiles {_filesDone}/{_files}, {p:P0}");
        if (_filesDone >= _files) writer.WriteLine();
        writer.Flush();
    }
}
