/*
 * Reads an allow-list file line by line, trimming each line and keeping only directories that
 * exist, in first-seen order and without duplicates. A file that fails the size check gives an
 * empty list. Callers that get an empty list can use EmptyFolder instead, which returns a folder
 * under the temp directory named after the product.
 */
using SolneRel.Core;

namespace SolneRel.Pro.Core.Mcp;

/// <summary>
/// `--allow-file &lt;path&gt;`: ファイル（1 行 1 フォルダ）から読み取りを許す対象を読む共通口。
/// `#` で始まる行と空行、重複は読み飛ばす。
/// <para>
/// 上限を超えるファイルや読めないファイルからは 1 つも許可しない。空の結果なら、許可先が無いので、
/// 呼ぶ側は空のフォルダに差し替える。
/// </para>
/// </summary>
public static class McpAllowFile
{
    public const string Option = "--allow-file";

    /// <summary>読める値。ファイルが上限を超えるか読めなければ空。存在しないフォルダは skipped に渡して除く。</summary>
    public static List<string> Read(string path, Action<string>? skipped = null)
    {
        var values = new List<string>();
        // The 16 * 1024 * 1024 = 16,777,216 limit is passed to both calls, and a file that fails
        // this check yields no entries at all.
        if (!SmallFile.CanRead(path, 16 * 1024 * 1024))
        {
            return values;
        }

        foreach (var raw in SmallFile.ReadLines(path, 16 * 1024 * 1024))
        {
            var value = raw.Trim();
            // Trimming comes first, so "  # note" counts as a comment and "C:\a " matches "C:\a";
            // Contains compares ordinally, so entries differing only in case both stay.
            if (value.Length == 0 || value.StartsWith('#') || values.Contains(value))
            {
                continue;
            }

            // 存在しないフォルダは許可先に含めず、黙って通さない。
            if (Directory.Exists(value))
            {
                values.Add(value);
            }
            else
            {
                skipped?.Invoke(value);
            }
        }

        // 空なら、呼ぶ側で空のフォルダに差し替えて扱う。
        return values;
    }

    /// <summary>空のフォルダを 1 つ返す（無ければ作る）。</summary>
    public static string EmptyFolder(string product)
    {
        // The same product always gives the same path, and CreateDirectory does nothing if the
        // folder exists, so repeated calls share one folder.
        var path = Path.Combine(Path.GetTempPath(), product + "-mcp-empty");
        Directory.CreateDirectory(path);
        return path;
    }
}
