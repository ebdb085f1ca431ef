using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolneRel.Pro.Core;

/// <summary>The source encoding (and line-ending convention) a gz forward-decode — or a PDF's extracted text — was transcoded from.</summary>
/// <param name="Name">Canonical encoding name, e.g. "ibm930-kana"; empty on the sidecar for UTF-8 pass-through.</param>
/// <param name="Bom">Byte-order-mark kind (BomUtf8..BomUtf32BigEndian, <see cref="SolneRel.Core.TextTranscoder" />), 0 = NoBom. A BOM is carried, never surfaced as text (FORMATS.md §3).</param>
/// <param name="OriginalLength">Compressed member size — what the converted length expands from.</param>
/// <param name="Newline">Line convention: <c>Lf</c>|<c>Crlf</c>|<c>Cr</c>|<c>Lfcr</c>|<c>Mixed</c>, null = unknown (EBCDIC sources always carry one: the code-page decoder reveals nothing about line endings). Metadata only — the fixed-width contract forbids folding, so like the BOM it is never applied to the display lines.</param>
public sealed record SourceEncoding(string Name, int Bom, long OriginalLength, string Newline = null)
{
    /// <summary>UTF-8 pass-through (empty name, no BOM); written to the sidecar as absent.</summary>
    public static SourceEncoding Utf8 { get; } = new("", 0, 0);

    /// <summary>Canonical fold tag for this record's <see cref="Newline" />; <c>None</c> when unknown.</summary>
    public NewlineFold Fold => NewlineFolding.FromName(Newline);

    /// <summary>Sidecar subtree for this encoding ("encoding": {name, bom, originalLength}).</summary>
    internal JsonObject ToNode()
    {
        // Newline is added only when known, so an unknown convention is absent from the JSON and
        // reads back as null through FromNode.
        JsonObject node = new()
        {
            ["name"] = Name, ["bom"] = Bom, ["originalLength"] = OriginalLength,
        };
        // Newline is omit-if-unknown (absent reads back null).
        if (Newline != null) node["newline"] = Newline;
        // The returned subtree holds name, bom and originalLength, plus newline when known. For
        // example, {"name":"ibm930-kana","bom":0,"originalLength":1024,"newline":"Crlf"}.
        return node;
    }

    /// <summary>Reads a sidecar encoding subtree; null if absent (UTF-8 pass-through).</summary>
    internal static SourceEncoding FromNode(JsonNode node)
    {
        // An encoding subtree with no name, or with an empty name, reads as null, so an empty name
        // is the UTF-8 pass-through marker. A record written with an empty Name therefore never
        // round-trips as a SourceEncoding.
        if (node is not JsonObject obj || obj["name"]?.GetValue<string>() is not { Length: > 0 } name) return null;
        // Bom is narrowed from long to int without a check, so a stored value outside the int
        // range wraps instead of failing.
        return new SourceEncoding(name, (int)Num(obj, "bom"), Num(obj, "originalLength"),
            obj["newline"]?.GetValue<string>());
    }

    /// <summary>
    /// Reads a JSON number as a long and falls back to 0 when the key is missing, holds a string or
    /// other non-number, or has a fractional or out-of-range value that long.TryParse rejects. For
    /// example, 12.5 or "7" both read as 0, and 42 reads as 42.
    /// </summary>
    static long Num(JsonObject o, string key)
    {
        // A missing key yields a null node, which takes the 0 fallback below.
        JsonNode n = o[key];
        return n != null && n.GetValueKind() == JsonValueKind.Number
            && long.TryParse(n.ToJsonString(), out long v) ? v : 0;
    }
}
