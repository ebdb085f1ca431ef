/*
 * The -format stage: each kept line's match of the regex grep before it, rendered through a
 * template ($N, ${name}, ${line}, ${file}; RecordFormatter), as text, CSV or JSON records. With
 * All every match on a line gives a record, not only the first. FormatRecord is one match's
 * groups; JsonLines writes one record as one JSON object on one line.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolneRel.Pro.Core.Investigation;

/// <summary><c>-format TEMPLATE</c> — render the matches of the regex grep before it.</summary>
public sealed record FormatStage(string Template, bool All) : PipelineStage
{
    public override string Describe() => All ? $"-format {Template} --all" : $"-format {Template}";
}

/// <summary>One match of the format's regex on <paramref name="Line"/>: group 0 (the match) and each group.</summary>
public sealed record FormatRecord(long Line, string?[] Groups);

public static class JsonLines
{
    static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>One JSON object with string values, on one line (the keys are unique).</summary>
    public static string Record(IEnumerable<(string Key, string Value)> pairs)
    {
        var record = new JsonObject();
        foreach (var (key, value) in pairs)
            record[key] = value;
        return record.ToJsonString(Options);
    }
}
