/*
 * Saved searches offered in the predefined-filter combo. A template's pattern may hold
 * placeholders written {name:type}; picking such a filter selects the first placeholder in the
 * search box for the user to type over. The templates are added once to the settings.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SolneRel.Services;

public sealed class PredefinedFilter
{
    public string Name { get; set; } = "";
    public string Pattern { get; set; } = "";
    public bool IsRegex { get; set; }
    public bool IgnoreCase { get; set; }
    /// <summary>A short group name shown under the name (empty for the user's own filters).</summary>
    public string Category { get; set; } = "";

    [JsonIgnore] public string PredefinedName => Name;
    [JsonIgnore] public string PredefinedCategory => Category;
}

public static partial class PredefinedTemplates
{
    [GeneratedRegex(@"\{[A-Za-z_][A-Za-z0-9_]*:[A-Za-z]+\}")]
    private static partial Regex Placeholder();

    private static IEnumerable<PredefinedFilter> Templates(bool ja)
    {
        string cat = ja ? "テンプレート" : "Template";
        yield return new() { Name = ja ? "エラー行" : "Error lines", Pattern = @"\b(ERROR|FATAL|CRITICAL)\b", IsRegex = true, Category = cat };
        yield return new() { Name = ja ? "警告以上" : "Warnings and worse", Pattern = @"\b(WARN|WARNING|ERROR|FATAL)\b", IsRegex = true, Category = cat };
        yield return new() { Name = ja ? "例外とスタックトレース" : "Exceptions and stack traces", Pattern = @"(Exception|^\s+at\s)", IsRegex = true, Category = cat };
        yield return new() { Name = ja ? "IP アドレス" : "IP address", Pattern = @"\b\d{1,3}(\.\d{1,3}){3}\b", IsRegex = true, Category = cat };
        yield return new() { Name = ja ? "単語を含む行" : "Lines with a word", Pattern = @"\b{word:text}\b", IsRegex = true, IgnoreCase = true, Category = cat };
        yield return new() { Name = ja ? "時刻で始まる行" : "Lines at a time", Pattern = @"^.*{time:HH:mm}", IsRegex = true, Category = cat };
    }

    /// <summary>Adds each template the settings have never held; true when something was added.</summary>
    public static bool AddOnce(AppSettings settings, bool ja)
    {
        bool added = false;
        foreach (var t in Templates(ja).Zip(Templates(false)))
        {
            // Recorded by the English name, so a change of language does not add them again.
            if (settings.TemplatesAdded.Contains(t.Second.Name)) continue;
            settings.TemplatesAdded.Add(t.Second.Name);
            settings.PredefinedFilters.Add(t.First);
            added = true;
        }
        return added;
    }

    /// <summary>The start and length of the first {name:type} placeholder in the filter's pattern, or null.</summary>
    public static (int Start, int Length)? FirstPlaceholder(PredefinedFilter f)
    {
        var m = Placeholder().Match(f.Pattern ?? "");
        return m.Success ? (m.Index, m.Length) : null;
    }
}
