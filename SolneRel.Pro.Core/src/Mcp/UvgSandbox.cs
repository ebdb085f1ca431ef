/*
 * Confines paths given to file tools to a fixed set of allowed folders. Create turns each folder
 * into its real path once, and Resolve turns every incoming path into its real path the same way.
 * Resolve accepts a path only if IsUnder places it within a root, so links and case variants
 * cannot lead outside. RealPath walks a path segment by segment, following links and fixing letter
 * case. A null from Resolve means refuse, and Refusal gives the message for it.
 */
namespace SolneRel.Pro.Core.Mcp;

/// <summary>
/// ファイルを触る道具に閉じ込め枠を掛ける。許可したフォルダの外を指す場所は一律に止める。
/// 受け取った場所は必ず解決して使う。許可は作る時に決め、その後変えない。
/// </summary>
public sealed class UvgSandbox
{
    /// <summary>
    /// Real paths of the allowed folders, without duplicates and in the given order; the first one
    /// is the base for relative paths.
    /// </summary>
    private readonly List<string> _roots;

    private UvgSandbox(List<string> roots) => _roots = roots;

    /// <summary>許可するフォルダ群から枠を作る。存在しないフォルダは渡し間違いとして投げる。</summary>
    public static UvgSandbox Create(IEnumerable<string> folders)
    {
        var roots = new List<string>();
        foreach (var raw in folders)
        {
            // Empty entries are skipped, so input that is all empty gives no roots, and Resolve
            // then accepts only through alsoAllowed.
            if (raw.Length == 0)
                continue;
            var full = Path.GetFullPath(raw);
            if (!Directory.Exists(full))
                throw new ArgumentException($"許可フォルダがありません: {raw}");
            var real = RealPath(full) ?? throw new ArgumentException($"許可フォルダの実際の場所をたどれません: {raw}");
            if (!roots.Contains(real, StringComparer.Ordinal))
                roots.Add(real);
        }
        return new UvgSandbox(roots);
    }

    public IReadOnlyList<string> Roots => _roots;

    /// <summary>
    /// 受け取った場所を調べて、使える実際の場所にする。枠の外、たどれない場所なら null —
    /// 呼び手はそこで引き受けない。alsoAllowed:渡された場所の下も許可する。
    /// </summary>
    public string? Resolve(string path, string? alsoAllowed = null)
    {
        if (path.Length == 0 || path.Contains('\0'))
            return null;
        // 相対は先頭の許可フォルダから測る。_roots は GetFullPath 済みの絶対パスなので起点として安全。
        var full = Path.IsPathRooted(path) || _roots.Count == 0
            ? Path.GetFullPath(path)
            : Path.GetFullPath(path, _roots[0]);
        // The check runs on the real path, so a link inside a root that points outside is caught.
        var real = RealPath(full);
        if (real == null)
            return null;
        if (_roots.Any(root => IsUnder(real, root)))
            return real;
        if (alsoAllowed != null)
        {
            // The extra folder is traced the same way; if it cannot be traced, it allows nothing.
            var also = RealPath(Path.GetFullPath(alsoAllowed));
            if (also != null && IsUnder(real, also))
                return real;
        }
        return null;
    }

    /// <summary>Resolve が null を返した時に返す文。</summary>
    public string Refusal(string path) =>
        $"許可フォルダの外なので使えません: {path}。許可フォルダ: {string.Join("・", _roots)}";

    /// <summary>path が root そのものか、その下にあるか(文字単位で比べる)。</summary>
    public static bool IsUnder(string path, string root)
    {
        if (string.Equals(path, root, StringComparison.Ordinal))
            return true;
        // Appending the separator keeps siblings out: with root /data/a, /data/ab fails while
        // /data/a/b passes. A root that already ends in a separator, such as a drive root, is used
        // as is.
        var prefix = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// パスの実際の場所。記号連鎖を辿り、大文字小文字だけ違う階層は実在の名前に直す。
    /// 記号連鎖は 40 段で止める。たどれなければ null。
    /// </summary>
    public static string? RealPath(string fullPath) => RealPath(fullPath, 0);

    /// <summary>実際の場所にあるフォルダ realDir の直下の子 name の実際の場所。記号連鎖ならその先を解く。</summary>
    public static string? RealChild(string realDir, string name)
    {
        var path = Path.Combine(realDir, name);
        try
        {
            // A link is resolved from realDir and then traced fully; a plain entry is returned as
            // combined, with no case fix or existence check.
            var link = (Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path)).LinkTarget;
            if (link != null)
                return RealPath(Path.GetFullPath(link, realDir));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        return path;
    }

    private static string? RealPath(string fullPath, int depth)
    {
        // Each followed link adds a level of recursion, so a loop of links ends in null after 40
        // levels.
        if (depth > 40)
            return null;
        var root = Path.GetPathRoot(fullPath) ?? "";
        var parts = fullPath[root.Length..].Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        var cur = OperatingSystem.IsWindows() ? root.ToUpperInvariant() : root;
        for (var i = 0; i < parts.Length; i++)
        {
            var name = parts[i];
            var p = Path.Combine(cur, name);
            // 記号連鎖(シンボリックリンク/ジャンクション)は辿る
            string? target;
            bool exists;
            try
            {
                var isDir = Directory.Exists(p);
                exists = isDir || File.Exists(p);
                FileSystemInfo info = isDir ? new DirectoryInfo(p) : new FileInfo(p);
                target = info.LinkTarget;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
            if (target != null)
            {
                // 先を解き、そこから続ける
                var resolved = RealPath(Path.GetFullPath(target, cur), depth + 1);
                if (resolved == null)
                    return null;
                cur = resolved;
                continue;
            }
            if (!exists)
            {
                // 無い階層から先はそのままつないで返す
                var segs = new List<string>([p]);
                segs.AddRange(parts.Skip(i + 1));
                return Path.Combine(segs.ToArray());
            }
            // A name with * or ? would act as a pattern in the enumeration, so its spelling is
            // kept.
            if (name.IndexOfAny(['*', '?']) < 0)
            {
                // 大文字小文字だけ違う実在の名前があれば、その名前に直す
                try
                {
                    var parent = new DirectoryInfo(cur);
                    var entries = parent.EnumerateFileSystemInfos(name, _anyCase).Select(x => x.Name).ToList();
                    // An exact match wins; otherwise the first case-insensitive match replaces the
                    // name, so docs becomes Docs.
                    if (!entries.Contains(name, StringComparer.Ordinal) && entries.Count > 0)
                        p = Path.Combine(cur, entries[0]);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return null;
                }
            }
            cur = p;
        }
        return cur;
    }

    /// <summary>
    /// Unlike the default options, hidden and system entries are not skipped.
    /// </summary>
    private static readonly EnumerationOptions _anyCase = new()
    {
        MatchCasing = MatchCasing.CaseInsensitive,
        AttributesToSkip = FileAttributes.None,
        RecurseSubdirectories = false
    };
}
