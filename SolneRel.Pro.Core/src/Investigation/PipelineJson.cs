/*
 * Converts a GuiRequest to and from a JSON object holding a version number, a stages array and
 * optional top-level limit, result, csv, csvHeader and source fields. Serialize turns each known
 * stage record into an object tagged by a "type" string, and DeserializeRequest maps those same
 * tags back to stage records. The two switches must therefore list the same stage kinds and
 * property names, or a round trip fails. Deserialize is the shortcut for callers that need only
 * the stages.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolneRel.Core.Cli;

namespace SolneRel.Pro.Core.Investigation;

public static class PipelineJson
{
    /// <summary>
    /// Wraps the spec in a GuiRequest with all defaults, so the output carries only version and
    /// stages.
    /// </summary>
    public static string Serialize(PipelineSpec spec)
        => Serialize(new GuiRequest(spec));

    public static string Serialize(GuiRequest request)
    {
        // Builds the JSON array for a seq stage's words; the cast picks the implicit
        // string-to-JsonNode conversion so each word is added as a string value.
        static JsonArray Strings(IEnumerable<string> words)
        {
            JsonArray a = new();
            foreach (string w in words) a.Add((JsonNode?)w);
            return a;
        }

        JsonArray stages = new();
        foreach (PipelineStage st in request.Spec.Stages)
        {
            JsonArray arr = stages;
            // Any stage type not listed throws NotSupportedException naming the type, so no stage
            // is silently left out of the output.
            JsonObject node = st switch
            {
                GrepStage g => new JsonObject
                {
                    ["type"] = "grep",
                    ["pattern"] = g.Pattern,
                    ["ignoreCase"] = g.IgnoreCase,
                    ["regex"] = g.Regex,
                    ["word"] = g.Word,
                    ["invert"] = g.Invert,
                    ["context"] = g.Context,
                },
                HeadStage h => new JsonObject { ["type"] = "head", ["count"] = h.Count },
                TailStage t => new JsonObject { ["type"] = "tail", ["count"] = t.Count },
                UniqStage u => new JsonObject { ["type"] = "uniq", ["key"] = u.KeyPattern },
                SortStage s => new JsonObject { ["type"] = "sort", ["key"] = s.Key },
                SeqStage q => new JsonObject { ["type"] = "seq", ["words"] = Strings(q.Words) },
                RangeStage r => new JsonObject { ["type"] = "range", ["max"] = r.MaxLines },
                MaskStage m => new JsonObject
                {
                    ["type"] = "mask",
                    ["pattern"] = m.Pattern,
                    ["replacement"] = m.Replacement,
                },
                FormatStage f => new JsonObject
                {
                    ["type"] = "format",
                    ["template"] = f.Template,
                    ["all"] = f.All,
                },
                _ => throw new NotSupportedException(st.GetType().Name),
            };
            arr.Add(node);
        }

        JsonObject root = new()
        {
            ["version"] = 1,
            ["stages"] = stages,
        };
        // Optional fields are written only when set, and csv only when true; an empty spec with
        // default settings serializes to {"version":1,"stages":[]}.
        if (request.Limit is int limit) root["limit"] = limit;
        if (request.ResultPath is string result) root["result"] = result;
        if (request.Csv) root["csv"] = true;
        if (request.CsvHeader is string header) root["csvHeader"] = header;
        if (request.Source is string source) root["source"] = source;
        return root.ToJsonString();
    }

    /// <summary>
    /// Discards limit, result, csv, csvHeader and source, keeping only the parsed stages.
    /// </summary>
    public static PipelineSpec Deserialize(string json) => DeserializeRequest(json).Spec;

    public static GuiRequest DeserializeRequest(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        // Each optional field is read only when present with the expected JSON kind, and any other
        // kind gives null instead of an error; a number that does not fit an int, such as 3.5,
        // still makes GetInt32 throw.
        int? limit = root.TryGetProperty("limit", out JsonElement li) &&
                     li.ValueKind == JsonValueKind.Number
            ? li.GetInt32()
            : null;
        string? resultPath = root.TryGetProperty("result", out JsonElement rp) &&
                      rp.ValueKind == JsonValueKind.String
            ? rp.GetString()
            : null;
        // Only a literal JSON true enables csv; false, a missing field or a string "true" all give
        // false.
        bool csv = root.TryGetProperty("csv", out JsonElement cs) &&
                   cs.ValueKind == JsonValueKind.True;
        string? csvHeader = root.TryGetProperty("csvHeader", out JsonElement ch) &&
                            ch.ValueKind == JsonValueKind.String
            ? ch.GetString()
            : null;
        string? source = root.TryGetProperty("source", out JsonElement so) &&
                         so.ValueKind == JsonValueKind.String
            ? so.GetString()
            : null;
        List<PipelineStage> stages = [];
        // Unlike the optional fields, stages is required: a missing property throws
        // KeyNotFoundException and a non-array value makes EnumerateArray throw.
        foreach (JsonElement el in doc.RootElement.GetProperty("stages").EnumerateArray())
        {
            // A null type becomes "" and reaches the InvalidDataException arm below.
            string type = el.GetProperty("type").GetString() ?? "";
            // Every property of a stage is required; a missing one throws KeyNotFoundException and
            // a wrong kind makes its getter throw, while null strings become "".
            stages.Add(type switch
            {
                "grep" => new GrepStage(
                    el.GetProperty("pattern").GetString() ?? "",
                    el.GetProperty("ignoreCase").GetBoolean(),
                    el.GetProperty("regex").GetBoolean(),
                    el.GetProperty("word").GetBoolean(),
                    el.GetProperty("invert").GetBoolean(),
                    el.GetProperty("context").GetInt32()),
                "head" => new HeadStage(el.GetProperty("count").GetInt32()),
                "tail" => new TailStage(el.GetProperty("count").GetInt32()),
                "uniq" => new UniqStage(el.GetProperty("key").GetString() ?? ""),
                "sort" => new SortStage(el.GetProperty("key").GetString() ?? ""),
                "seq" => new SeqStage(
                    el.GetProperty("words").EnumerateArray()
                        .Select(w => w.GetString() ?? "")
                        .ToList()),
                "range" => new RangeStage(el.GetProperty("max").GetInt32()),
                "mask" => new MaskStage(
                    el.GetProperty("pattern").GetString() ?? "",
                    el.GetProperty("replacement").GetString() ?? ""),
                "format" => new FormatStage(
                    el.GetProperty("template").GetString() ?? "",
                    el.GetProperty("all").GetBoolean()),
                _ => throw new InvalidDataException($"unknown stage type: {type}"),
            });
        }

        // The stages keep the order of the JSON array.
        return new GuiRequest(new PipelineSpec(stages), limit, resultPath, csv, csvHeader, source);
    }
}
