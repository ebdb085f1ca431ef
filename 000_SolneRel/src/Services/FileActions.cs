/*
 * File-level rules that an edition can change: OriginalOf maps a derived file (such as an index
 * beside a log) back to the file it was made from, or gives null for a path that is no such file.
 */
namespace SolneRel.Services;

public static class FileActions
{
    /// <summary>元ファイルの解決。null を返すパスは派生ファイルではない。</summary>
    public static Func<string, string?> OriginalOf { get; set; } = _ => null;
}
