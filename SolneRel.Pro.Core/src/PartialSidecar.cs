/*
 * The state of a .uwvz build that has not finished: the temporary file, the blocks written so far
 * (offsets, checksums), the running line count and checkpoints, and what the tail will record.
 * SidecarBuilder fills it in, SidecarAppender advances it block by block, and a stopped build can
 * be resumed from it (or discarded). Fraction and ScannedTo may be read from any thread.
 */
using SolneRel.Core;

namespace SolneRel.Pro.Core;

public sealed class PartialSidecar
{
    private int _nextBlock;

    /// <summary>The temporary file being written; empty once it was moved into place or discarded.</summary>
    public string TmpPath { get; set; } = "";

    /// <summary>Where the finished file goes; empty means the source's default .uwvz path.</summary>
    public string UwvzPath { get; set; } = "";

    /// <summary>The source file the blocks are read from (null for a build from memory).</summary>
    public string? SourcePath { get; set; }

    /// <summary>Plain length the finished file will hold (the source length when the build started).</summary>
    public long SourceLength { get; set; }

    /// <summary>The source stamp recorded in the header (last write time ticks; 0 when there is no source file).</summary>
    public long SourceTicks { get; set; }

    public int BlockSize { get; set; }

    /// <summary>Blocks the finished file will have: SourceLength / BlockSize, rounded up.</summary>
    public int BlockCount { get; set; }

    /// <summary>Compressed block offsets; BlockCount+1 entries, the first being the header length.</summary>
    public long[] Offsets { get; set; } = [UwvzLayout.HeaderLength];

    /// <summary>XxHash3 of each compressed block.</summary>
    public ulong[] Checksums { get; set; } = [];

    /// <summary>First block not yet written.</summary>
    public int NextBlock => Volatile.Read(ref _nextBlock);

    /// <summary>Source bytes covered by the written blocks.</summary>
    public long ScannedTo => Math.Min((long)NextBlock * BlockSize, SourceLength);

    /// <summary>Line breaks in the written blocks.</summary>
    public long NewlineCount { get; private set; }

    /// <summary>Last byte of the written blocks.</summary>
    public byte LastByte { get; private set; }

    /// <summary>Whether the written blocks end with a line break.</summary>
    public bool EndsWithSeparator { get; private set; }

    public LineSeparator Separator { get; set; } = LineSeparator.Lf;

    public int BomLength { get; set; }

    /// <summary>Line breaks between two checkpoints.</summary>
    public int BlockLines { get; set; }

    /// <summary>Byte offset after every BlockLines-th line break of the written blocks.</summary>
    public List<long> Checkpoints { get; } = new();

    /// <summary>The metadata the finished file records.</summary>
    public SidecarMetadata? Metadata { get; set; }

    /// <summary>Lines of the whole text once every block is written (a last line without a break counts).</summary>
    internal long TotalLines => NewlineCount + (SourceLength > BomLength && !EndsWithSeparator ? 1 : 0);

    /// <summary>Share of the source written so far.</summary>
    public double Fraction => SourceLength <= 0 ? 1.0 : (double)ScannedTo / SourceLength;

    /// <summary>
    /// Whether an appender can take up this build: the temporary file is there, blocks are missing,
    /// and the source has not changed since the build started.
    /// </summary>
    public bool CanResume
    {
        get
        {
            if (TmpPath.Length == 0 || NextBlock >= BlockCount || !File.Exists(TmpPath)) return false;
            if (SourcePath is null) return true;
            try { return SidecarFiles.SourceKey(SourcePath) == (SourceLength, SourceTicks); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>Commits one fully written block: the running counts after it and the next block's index.</summary>
    public void Advance(long newlineCount, byte lastByte, int nextBlock, bool endsWithSeparator)
    {
        NewlineCount = newlineCount;
        LastByte = lastByte;
        EndsWithSeparator = endsWithSeparator;
        Volatile.Write(ref _nextBlock, nextBlock);
    }

    /// <summary>Deletes the temporary file and marks the build as over.</summary>
    public void Discard()
    {
        var tmp = TmpPath;
        TmpPath = "";
        if (tmp.Length == 0) return;
        try { File.Delete(tmp); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
