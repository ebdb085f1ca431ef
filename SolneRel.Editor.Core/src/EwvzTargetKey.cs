/*
 * Which .uwvz an .ewvz edit layer belongs to: the .uwvz's length, its last-write time and a hash
 * of its fixed 72-byte header. Written into the .ewvz prefix and compared on every open.
 */
using System.IO.Hashing;
using SolneRel.Pro.Core;

namespace SolneRel.Editor.Core;

/// <summary>The identity of the .uwvz an edit layer was made against.</summary>
public readonly record struct EwvzTargetKey(long UwvzFileLength, long UwvzMtimeUtcTicks, ulong UwvzHeaderHash)
{
    /// <summary>Size of the .uwvz header the hash covers.</summary>
    private const int UwvzHeaderSize = UwvzLayout.HeaderLength;

    /// <summary>Reads the key of the .uwvz at <paramref name="uwvzPath"/>.</summary>
    public static EwvzTargetKey From(string uwvzPath)
    {
        var info = new FileInfo(uwvzPath);
        using var fs = new FileStream(uwvzPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var head = new byte[(int)Math.Min(UwvzHeaderSize, fs.Length)];
        fs.ReadExactly(head);
        return new EwvzTargetKey(info.Length, info.LastWriteTimeUtc.Ticks, XxHash3.HashToUInt64(head));
    }
}
