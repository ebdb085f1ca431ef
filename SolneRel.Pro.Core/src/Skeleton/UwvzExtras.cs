/*
 * Finds the typed sections appended to a .uwvz file and returns their kinds and byte ranges, but
 * only when the trailer listing them was written for the same source uwbs. KeyOf rebuilds that
 * source fingerprint from the file's own header and block offset table. Read then tries each
 * trailer end that TrailerEnds proposes, and TryReadAt checks magic, size, checksum, version, key
 * and entry bounds in that order. The first trailer passing every check wins, and when none does
 * the result is an empty array.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Runtime.InteropServices;
using System.Linq;

namespace SolneRel.Pro.Core.Skeleton;

/// <summary>
/// A small typed section stored at the end of a .uwvz file. Readers built before
/// the kind existed simply do not see it. Kinds:
/// 1 = skeleton.pak.gz (gzipped skeleton archive), 2 = marks (".uws" layer,
/// overlays aside), 3 = the declined address-collision container, and
/// 4 = the layer info (UTF-8 JSON {"name":"...","zId":N} for shared-base layers).
/// </summary>
public static class UwvzExtras
{
    public const int KindSkeleton = 1;
    public const int KindMarks = 2;
    public const int KindDeclined = 3;

    /// <summary>Layer info section: the .uwp layer metadata as UTF-8 JSON.</summary>
    public const int KindInfo = 4;

    /// One typed section; its bytes lie before the trailer.
    /// Stored as [kind][offset][length].
    public readonly record struct Entry(int Kind, long Offset, long Length);

    /// <summary>Fingerprint of the uwbs a map or marks file overlays. A layer whose
    /// entry does not match belongs to another release and is ignored.</summary>
    public readonly record struct Key(long SourceLength, int BlockSize, int BlockCount, ulong OffsetsHash)
    {
        /// <summary>
        /// BlockCount is offsets.Length - 1 because the table holds one more offset than there are
        /// blocks, so 4 offsets mean 3 blocks. The hash covers the longs' in-memory bytes, so KeyOf
        /// reads the table the same raw way to get a matching value.
        /// </summary>
        public static Key Of(long sourceLength, int blockSize, long[] offsets) =>
            new(sourceLength, blockSize, offsets.Length - 1,
                XxHash3.HashToUInt64(MemoryMarshal.AsBytes<long>(offsets)));
    }

    /// <summary>Every usable layer of the file, in any order, empty when there is none.</summary>
    public static Entry[] Read(string path, Key key)
    {
        try
        {
            // Sharing write and delete lets the file be opened while another process is still
            // writing or replacing it. Only IO and access errors become an empty result; other
            // exceptions propagate.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return Read(fs, key) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>The key of the uwbs the .uwvz file was built from, or null when its header is unusable.</summary>
    public static Key? KeyOf(string uwvzPath)
    {
        try
        {
            using var fs = new FileStream(uwvzPath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            var head = new byte[UwvzLayout.HeaderLength];
            // The header must be fully present, start with SidecarBuilder.Magic and hold 5 in its
            // int32 at byte 4, or no key is produced.
            if (fs.ReadAtLeast(head, head.Length, false) != head.Length ||
                !SidecarBuilder.Magic.SequenceEqual(head.AsSpan(0, 4)) ||
                BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4)) != UwvzLayout.Version)
                return null;
            long sourceLength = BinaryPrimitives.ReadInt64LittleEndian(head.AsSpan(8));
            int blockSize = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(24));
            int blockCount = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(28));
            long offsetsPos = BinaryPrimitives.ReadInt64LittleEndian(head.AsSpan(40));
            // Rejects an offset table that would run past the file end. The 1L keeps blockCount +
            // 1 in long arithmetic, so 1000 blocks need 8008 bytes from offsetsPos.
            if (blockSize <= 0 || blockCount < 0 || offsetsPos <= 0 ||
                offsetsPos + (blockCount + 1L) * 8 > fs.Length)
                return null;
            var offsets = new long[blockCount + 1];
            fs.Position = offsetsPos;
            fs.ReadExactly(MemoryMarshal.AsBytes(offsets.AsSpan()));
            return Key.Of(sourceLength, blockSize, offsets);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private const int MetaFooterSize = 16;
    private const int Version = 1;
    private const int EntrySize = 20;
    private const int KeySize = 24;
    private static ReadOnlySpan<byte> Magic => "UWVZXSEC"u8;
    private static ReadOnlySpan<byte> MetaMagic => "UWVZMETA"u8;

    /// <summary>The layers of the file stored for this uwbs. A 16-byte metadata footer
    /// may follow the trailer; every candidate trailer end is tried in turn and the
    /// first valid trailer wins.</summary>
    private static Entry[]? Read(FileStream fs, Key key)
    {
        var len = fs.Length;
        foreach (var end in TrailerEnds(fs, len))
        {
            var layers = TryReadAt(fs, end, key);
            if (layers != null) return layers;
        }
        return null;
    }


    /// <summary>Candidate trailer ends: when a metadata footer closes the file, the
    /// position before it and the offset it declares; otherwise the file end.</summary>
    private static IEnumerable<long> TrailerEnds(FileStream fs, long len)
    {
        // A footer is recognised only by the UWVZMETA magic in its last 8 bytes, and its first 8
        // bytes hold the declared trailer end.
        if (len >= MetaFooterSize)
        {
            var foot = new byte[MetaFooterSize];
            fs.Position = len - MetaFooterSize;
            if (fs.ReadAtLeast(foot, MetaFooterSize, false) == MetaFooterSize &&
                MetaMagic.SequenceEqual(foot.AsSpan(8)))
            {
                // When a footer is present the file end itself is never tried. The trailer just
                // before the footer comes first, then the declared offset if it lies strictly
                // inside the file.
                yield return len - MetaFooterSize;
                var declared = BinaryPrimitives.ReadInt64LittleEndian(foot);
                if (declared > 0 && declared < len) yield return declared;
                yield break;
            }
        }
        yield return len;
    }

    /// <summary>The layers of one trailer, or null for a corrupt, wrong-key or torn one.</summary>
    private static Entry[]? TryReadAt(FileStream fs, long end, Key key)
    {
        if (end < 12) return null;
        var head = new byte[12];
        fs.Position = end - 12; // [int32 size][magic]
        if (fs.ReadAtLeast(head, 12, false) != 12 || !Magic.SequenceEqual(head.AsSpan(4))) return null;
        int size = BinaryPrimitives.ReadInt32LittleEndian(head);
        // The body must hold the 32-byte fixed part plus the 8-byte checksum, is capped at 1 MiB,
        // and must fit before the 12-byte tail.
        if (size < 32 + 8 || size > 1024 * 1024 || size > end - 12) return null;
        var buf = new byte[size];
        fs.Position = end - 12 - size;
        if (fs.ReadAtLeast(buf, size, false) != size) return null;
        // The body's last 8 bytes are an XxHash3 of everything before them. Checking it first
        // rejects torn or corrupt trailers before any field is trusted.
        var s = buf.AsSpan(0, size - 8);
        if (BinaryPrimitives.ReadUInt64LittleEndian(buf.AsSpan(size - 8)) != XxHash3.HashToUInt64(s))
            return null;
        if (BinaryPrimitives.ReadInt32LittleEndian(s) != Version) return null;
        // The fixed part is int32 version, int64 source length, int32 block size, int32 block
        // count, uint64 offsets hash and int32 entry count, followed by the 20-byte entries.
        var fileKey = new Key(
            BinaryPrimitives.ReadInt64LittleEndian(s[4..]),
            BinaryPrimitives.ReadInt32LittleEndian(s[12..]),
            BinaryPrimitives.ReadInt32LittleEndian(s[16..]),
            BinaryPrimitives.ReadUInt64LittleEndian(s[20..]));
        // A trailer written for a different source uwbs fails here, so the caller gets no sections
        // from it.
        if (fileKey != key) return null;
        int count = BinaryPrimitives.ReadInt32LittleEndian(s[28..]);
        // The entries must fill the body exactly. For example, 2 entries need 32 + 40 = 72 bytes
        // before the checksum, so size must be 80.
        if (count < 0 || 32 + count * EntrySize != s.Length) return null;
        var layers = new Entry[count];
        // Every section must end at or before the start of the trailer body. A single out-of-range
        // entry discards the whole trailer.
        long regionLimit = (end - 12) - size;
        for (int i = 0; i < count; i++)
        {
            var e = s[(32 + i * EntrySize)..];
            var layer = new Entry(
                BinaryPrimitives.ReadInt32LittleEndian(e),
                BinaryPrimitives.ReadInt64LittleEndian(e[4..]),
                BinaryPrimitives.ReadInt64LittleEndian(e[12..]));
            if (layer.Offset < 0 || layer.Length < 0 || layer.Offset + layer.Length > regionLimit)
                return null;
            layers[i] = layer;
        }
        return layers;
    }
}
