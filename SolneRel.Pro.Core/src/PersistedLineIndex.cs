/*
 * The line index stored in a .uwvz (its line-index section, see the layout on SidecarBuilder):
 * how many lines the text has and the byte offset after every BlockLines-th line break, so a view
 * can seek to a line without scanning the whole file. Written by SidecarBuilder.WriteTailFor.
 */
using System.Buffers.Binary;
using System.IO.Hashing;
using System.Runtime.InteropServices;

namespace SolneRel.Pro.Core;

public sealed class PersistedLineIndex
{
    /// <summary>Fixed part of the section: magic, blockLines, bomLength, fileLength, newlines, totalLines, count, reserved.</summary>
    internal const int FixedLength = 48;

    private readonly long[] _checkpoints;

    /// <summary>Plain (decompressed) length of the text the index covers.</summary>
    public long FileLength { get; }

    /// <summary>Lines of the text; a last line without a line break counts, an empty text has none.</summary>
    public long TotalLines { get; }

    /// <summary>Line breaks in the text.</summary>
    public long NewlineCount { get; }

    /// <summary>Line breaks between two adjacent checkpoints.</summary>
    public int BlockLines { get; }

    /// <summary>Length of the byte-order mark the text starts with.</summary>
    public int BomLength { get; }

    public int CheckpointCount => _checkpoints.Length;

    private PersistedLineIndex(long fileLength, long totalLines, long newlineCount, int blockLines, int bomLength, long[] checkpoints)
    {
        FileLength = fileLength;
        TotalLines = totalLines;
        NewlineCount = newlineCount;
        BlockLines = blockLines;
        BomLength = bomLength;
        _checkpoints = checkpoints;
    }

    /// <summary>Checkpoint <paramref name="k"/>: the byte offset just after line break number (k+1)·BlockLines.</summary>
    public long GetCheckpoint(int k) => _checkpoints[k];

    /// <summary>
    /// Loads the line index of <paramref name="uwvzPath"/>; null when the file has none, is damaged,
    /// or (with <paramref name="sourcePath"/>) was built from another version of the source.
    /// </summary>
    public static PersistedLineIndex? TryLoad(string uwvzPath, string? sourcePath)
    {
        try
        {
            if (!File.Exists(uwvzPath)) return null;
            using var handle = File.OpenHandle(uwvzPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (!UwvzLayout.TryReadHeader(handle, out var header)) return null;
            if (sourcePath is not null && SidecarFiles.SourceKey(sourcePath) != (header.SourceLength, header.SourceTicks))
                return null;

            long fileLength = RandomAccess.GetLength(handle);
            long at = header.LineIndexOffset;
            if (at < header.DirEnd || at > fileLength - FixedLength) return null;
            var head = new byte[FixedLength];
            if (RandomAccess.Read(handle, head, at) != FixedLength || !head.AsSpan(0, 8).SequenceEqual(UwvzLayout.LineIndexMagic))
                return null;
            int blockLines = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(8));
            int bomLength = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(12));
            long covered = BinaryPrimitives.ReadInt64LittleEndian(head.AsSpan(16));
            long newlines = BinaryPrimitives.ReadInt64LittleEndian(head.AsSpan(24));
            long totalLines = BinaryPrimitives.ReadInt64LittleEndian(head.AsSpan(32));
            int count = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(40));
            if (blockLines <= 0 || count < 0 || covered != header.SourceLength
                || at + FixedLength + count * 8L + 8 > fileLength) return null;

            var checkpoints = new long[count];
            var body = MemoryMarshal.AsBytes(checkpoints.AsSpan());
            if (RandomAccess.Read(handle, body, at + FixedLength) != body.Length) return null;
            Span<byte> stored = stackalloc byte[8];
            if (RandomAccess.Read(handle, stored, at + FixedLength + body.Length) != 8) return null;
            var hash = new XxHash3();
            hash.Append(head);
            hash.Append(body);
            if (hash.GetCurrentHashAsUInt64() != BinaryPrimitives.ReadUInt64LittleEndian(stored)) return null;
            if (!BitConverter.IsLittleEndian)
                for (int i = 0; i < count; i++) checkpoints[i] = BinaryPrimitives.ReverseEndianness(checkpoints[i]);
            return new PersistedLineIndex(covered, totalLines, newlines, blockLines, bomLength, checkpoints);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Writes the line-index section (fixed part, checkpoints, XxHash3) at the stream's position.</summary>
    internal static void Write(Stream output, long fileLength, long newlineCount, long totalLines, int blockLines,
        int bomLength, IReadOnlyList<long> checkpoints)
    {
        var buffer = new byte[FixedLength + checkpoints.Count * 8L + 8];
        var span = buffer.AsSpan();
        UwvzLayout.LineIndexMagic.CopyTo(span);
        BinaryPrimitives.WriteInt32LittleEndian(span[8..], blockLines);
        BinaryPrimitives.WriteInt32LittleEndian(span[12..], bomLength);
        BinaryPrimitives.WriteInt64LittleEndian(span[16..], fileLength);
        BinaryPrimitives.WriteInt64LittleEndian(span[24..], newlineCount);
        BinaryPrimitives.WriteInt64LittleEndian(span[32..], totalLines);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], checkpoints.Count);
        for (int i = 0; i < checkpoints.Count; i++)
            BinaryPrimitives.WriteInt64LittleEndian(span[(FixedLength + i * 8)..], checkpoints[i]);
        int hashed = buffer.Length - 8;
        BinaryPrimitives.WriteUInt64LittleEndian(span[hashed..], XxHash3.HashToUInt64(span[..hashed]));
        output.Write(buffer);
    }
}
