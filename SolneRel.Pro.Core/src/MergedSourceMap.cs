/*
 * Per-file numbering of a merged .uwvz (one that holds several source files one after another):
 * which inner file a line of the merged text belongs to, and its line number inside that file.
 * It is built from the first line the writer recorded for each source (SidecarSource.FirstLine),
 * or, for a source without one, from its logical offset in the merged text. A .uwvz holding one
 * file has no map (For returns null).
 */
using System.Globalization;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

public sealed class MergedSourceMap
{
    readonly long[] _first;
    readonly string[] _names;

    MergedSourceMap(long[] first, string[] names)
    {
        _first = first;
        _names = names;
    }

    /// <summary>The map of <paramref name="uwvzPath"/> from its metadata; null for one file or unreadable metadata.</summary>
    public static MergedSourceMap? For(DocumentSession session, string uwvzPath)
    {
        try { return For(session, uwvzPath, null); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The map over <paramref name="session"/> (the merged text) for <paramref name="sources"/>
    /// (read from <paramref name="uwvzPath"/> when null); null when there are fewer than two.
    /// </summary>
    public static MergedSourceMap? For(DocumentSession session, string uwvzPath, IReadOnlyList<SidecarSource>? sources)
    {
        sources ??= SidecarMetadata.Read(uwvzPath)?.Sources;
        if (sources is not { Count: > 1 })
            return null;
        var first = new long[sources.Count];
        for (int i = 0; i < sources.Count; i++)
        {
            var source = sources[i];
            first[i] = source.FirstLine >= 0 ? source.FirstLine
                : session.Document.LineIndexOfOffset(session.Document.BomLength + source.LogicalOffset);
            // Files follow one another, so the numbering never goes back.
            if (i > 0 && first[i] < first[i - 1])
                first[i] = first[i - 1];
        }
        return new MergedSourceMap(first, [.. sources.Select(s => s.Name)]);
    }

    /// <summary>Number of inner files.</summary>
    public int Count => _names.Length;

    /// <summary>Inner file names, in order.</summary>
    public IReadOnlyList<string> Names => _names;

    /// <summary>The merged line where file <paramref name="index"/> starts.</summary>
    public long FirstLineOf(int index) => _first[index];

    /// <summary>The inner file holding merged line <paramref name="line"/> (0-based).</summary>
    public int IndexOf(long line)
    {
        int at = Array.BinarySearch(_first, line);
        if (at < 0)
            return Math.Max(0, ~at - 1);
        // Empty files share a first line with the next; the line belongs to the last of them.
        while (at + 1 < _first.Length && _first[at + 1] == line)
            at++;
        return at;
    }

    /// <summary>The inner file and the 0-based line inside it.</summary>
    public (string Name, long Line) Locate(long line)
    {
        int index = IndexOf(line);
        return (_names[index], line - _first[index]);
    }

    /// <summary>"file:line" for a merged line (0-based), the line shown 1-based in <paramref name="culture"/>.</summary>
    public string NumberText(long line, CultureInfo? culture = null)
    {
        var (name, within) = Locate(line);
        return Path.GetFileName(name) + ":" + (within + 1).ToString("N0", culture ?? CultureInfo.CurrentCulture);
    }
}
