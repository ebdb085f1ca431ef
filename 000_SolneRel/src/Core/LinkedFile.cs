/*
 * File facts through symbolic links: a sidecar is stamped with the length and times of the file a
 * link points at, not of the link itself.
 */
namespace SolneRel.Core;

public static class LinkedFile
{
    /// <summary>The <see cref="FileInfo"/> of the final target of <paramref name="path"/> (the file itself when it is no link).</summary>
    public static FileInfo Info(string path)
    {
        var info = new FileInfo(path);
        if (info.LinkTarget is not null && info.ResolveLinkTarget(returnFinalTarget: true) is FileInfo target)
            return target;
        if (!info.Exists) throw new FileNotFoundException("File not found.", path);
        return info;
    }
}
