/*
 * The files a command names. A name with * or ? is expanded in its folder; extensions that an
 * edition excludes are never picked up by a wildcard, though a name written out in full still is.
 */
namespace SolneRel.Core.Cli;

public static class FileSet
{
    private static readonly HashSet<string> Excluded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>ワイルドカードで拾わない拡張子を足す（".uwvz" のように点から書く）。</summary>
    public static void ExcludeFromWildcards(params string[] extensions)
    {
        lock (Excluded) foreach (var e in extensions) Excluded.Add(e);
    }

    /// <summary>Each argument as it is, or, when it holds a wildcard, the files it matches, sorted.</summary>
    public static List<string> Expand(IEnumerable<string> args)
    {
        var files = new List<string>();
        foreach (var arg in args)
        {
            if (arg.IndexOfAny(['*', '?']) < 0) { files.Add(arg); continue; }
            string dir = Path.GetDirectoryName(arg) is { Length: > 0 } d ? d : ".";
            if (!Directory.Exists(dir)) { files.Add(arg); continue; }
            var found = Directory.EnumerateFiles(dir, Path.GetFileName(arg))
                .Where(f => { lock (Excluded) return !Excluded.Contains(Path.GetExtension(f)); })
                .Select(f => dir == "." && !arg.StartsWith('.') ? Path.GetFileName(f) : f)
                .Order(StringComparer.Ordinal);
            files.AddRange(found);
        }
        return files;
    }
}
