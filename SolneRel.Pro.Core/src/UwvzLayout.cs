/*
 * The fixed parts of the .uwvz layout that every reader shares: the 72-byte header (its fields
 * and the checks a reader makes on them) and the two magic tags of the tail. The whole layout is
 * described once, on the writer (SidecarBuilder.cs); this file only reads and writes it.
 */
using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;

namespace SolneRel.Pro.Core;

public static class UwvzLayout
{
    /// <summary>The layout version in header bytes 4..8; any other value means "rebuild".</summary>
    public const int Version = 5;

    /// <summary>Length of the header; the first block starts here.</summary>
    public const int HeaderLength = 72;

    /// <summary>Length of the metadata footer at the very end: int64 metadata start, then "UWVZMETA".</summary>
    internal const int MetaFooterLength = 16;

    /// <summary>Tag at the start of the line-index section.</summary>
    internal static ReadOnlySpan<byte> LineIndexMagic => "UWVZLIDX"u8;

    /// <summary>Tag that closes the file when it carries metadata.</summary>
    internal static ReadOnlySpan<byte> MetaMagic => "UWVZMETA"u8;

    /// <summary>The header fields (see the layout on <see cref="SidecarBuilder"/>).</summary>
    internal readonly record struct Header(long SourceLength, long SourceTicks, int BlockSize, int BlockCount,
        long LineIndexOffset, long DirOffset)
    {
        public long HashOffset => DirOffset + (BlockCount + 1L) * 8;
        public long DirEnd => HashOffset + BlockCount * 8L;
    }

    /// <summary>
    /// True when <paramref name="path"/> is a .uwvz of the current layout whose header and
    /// directory hang together; false for an old or damaged file, or one that can't be read.
    /// </summary>
    public static bool IsCurrentVersion(string path)
    {
        try
        {
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return TryReadHeader(handle, out _);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Reads and checks the header: magic, version, lengths, and a directory inside the file.</summary>
    internal static bool TryReadHeader(SafeFileHandle handle, out Header header)
    {
        header = default;
        Span<byte> head = stackalloc byte[HeaderLength];
        if (RandomAccess.Read(handle, head, 0) != HeaderLength) return false;
        if (!head[..4].SequenceEqual(SidecarBuilder.Magic) || BinaryPrimitives.ReadInt32LittleEndian(head[4..]) != Version)
            return false;
        header = new Header(
            BinaryPrimitives.ReadInt64LittleEndian(head[8..]),
            BinaryPrimitives.ReadInt64LittleEndian(head[16..]),
            BinaryPrimitives.ReadInt32LittleEndian(head[24..]),
            BinaryPrimitives.ReadInt32LittleEndian(head[28..]),
            BinaryPrimitives.ReadInt64LittleEndian(head[32..]),
            BinaryPrimitives.ReadInt64LittleEndian(head[40..]));
        long fileLength = RandomAccess.GetLength(handle);
        var h = header;
        return BinaryPrimitives.ReadInt64LittleEndian(head[64..]) == HeaderLength
            && h.SourceLength >= 0 && h.BlockSize > 0 && h.BlockCount >= 0
            && h.BlockCount == (h.SourceLength + h.BlockSize - 1) / h.BlockSize
            && h.DirOffset >= HeaderLength
            && BinaryPrimitives.ReadInt64LittleEndian(head[48..]) == h.HashOffset
            && BinaryPrimitives.ReadInt64LittleEndian(head[56..]) == h.DirEnd
            && h.DirEnd <= fileLength;
    }

    /// <summary>Writes the header fields into <paramref name="dest"/> (72 bytes).</summary>
    internal static void WriteHeader(Span<byte> dest, Header h)
    {
        dest[..HeaderLength].Clear();
        SidecarBuilder.Magic.CopyTo(dest);
        BinaryPrimitives.WriteInt32LittleEndian(dest[4..], Version);
        BinaryPrimitives.WriteInt64LittleEndian(dest[8..], h.SourceLength);
        BinaryPrimitives.WriteInt64LittleEndian(dest[16..], h.SourceTicks);
        BinaryPrimitives.WriteInt32LittleEndian(dest[24..], h.BlockSize);
        BinaryPrimitives.WriteInt32LittleEndian(dest[28..], h.BlockCount);
        BinaryPrimitives.WriteInt64LittleEndian(dest[32..], h.LineIndexOffset);
        BinaryPrimitives.WriteInt64LittleEndian(dest[40..], h.DirOffset);
        BinaryPrimitives.WriteInt64LittleEndian(dest[48..], h.HashOffset);
        BinaryPrimitives.WriteInt64LittleEndian(dest[56..], h.DirEnd);
        BinaryPrimitives.WriteInt64LittleEndian(dest[64..], HeaderLength);
    }

    /// <summary>
    /// Where the metadata JSON starts, from the footer at the file's end; -1 when the file has no
    /// footer.
    /// </summary>
    internal static long MetadataStart(SafeFileHandle handle, long fileLength)
    {
        if (fileLength < HeaderLength + MetaFooterLength) return -1;
        Span<byte> foot = stackalloc byte[MetaFooterLength];
        if (RandomAccess.Read(handle, foot, fileLength - MetaFooterLength) != MetaFooterLength
            || !foot[8..].SequenceEqual(MetaMagic)) return -1;
        long start = BinaryPrimitives.ReadInt64LittleEndian(foot);
        return start >= HeaderLength && start <= fileLength - MetaFooterLength ? start : -1;
    }
}
