/*
 * The JSON metadata of a .uwvz: what it was made from (one SidecarSource per source file, the
 * first being the primary one), when it was made, and the text encoding of its bytes. Stored
 * between the line index (or the extra sections) and the 16-byte UWVZMETA footer; see the layout
 * on SidecarBuilder.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace SolneRel.Pro.Core;

public sealed class SidecarMetadata
{
    /// <summary>Largest metadata a reader accepts; more means a damaged footer.</summary>
    private const long MaxLength = 64L * 1024 * 1024;

    private static readonly string[] Known = ["createdAt", "textEncoding", "sources"];

    /// <summary>The files the text was made from, in text order; the first is the primary one.</summary>
    public IReadOnlyList<SidecarSource> Sources { get; }

    /// <summary>The first (main) source, or null when the metadata names none.</summary>
    public SidecarSource? PrimarySource => Sources.Count > 0 ? Sources[0] : null;

    /// <summary>When the .uwvz was written (UTC ISO-8601 "O").</summary>
    public string? CreatedAt { get; }

    /// <summary>Web name of the encoding the stored bytes are in (e.g. "utf-8", "utf-16"); null when unknown.</summary>
    public string? TextEncoding { get; }

    /// <summary>Other top-level fields a converter added, carried as they are.</summary>
    private readonly JsonObject? _extra;

    public SidecarMetadata(IReadOnlyList<SidecarSource> sources, string? createdAt = null, string? textEncoding = null,
        JsonObject? extra = null)
    {
        Sources = sources;
        CreatedAt = createdAt;
        TextEncoding = textEncoding;
        _extra = extra;
    }

    /// <summary>The same metadata for a newly written file: same sources, a new creation time.</summary>
    internal SidecarMetadata Restamped() =>
        new(Sources, SidecarSource.Iso(DateTime.UtcNow), TextEncoding, (JsonObject?)_extra?.DeepClone());

    /// <summary>
    /// Reads the metadata of <paramref name="uwvzPath"/>; null when the file has no metadata footer.
    /// Throws <see cref="InvalidDataException"/> for metadata that is not the JSON the writer writes.
    /// </summary>
    public static SidecarMetadata? Read(string uwvzPath)
    {
        using var handle = File.OpenHandle(uwvzPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Read(handle);
    }

    internal static SidecarMetadata? Read(SafeFileHandle handle)
    {
        long fileLength = RandomAccess.GetLength(handle);
        long start = UwvzLayout.MetadataStart(handle, fileLength);
        if (start < 0) return null;
        long length = fileLength - UwvzLayout.MetaFooterLength - start;
        if (length > MaxLength) throw new InvalidDataException("uwvz metadata too large");
        var json = new byte[length];
        if (RandomAccess.Read(handle, json, start) != json.Length) throw new InvalidDataException("uwvz metadata truncated");
        try
        {
            return FromJson(JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("uwvz metadata is not an object"));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException("uwvz metadata unreadable: " + ex.Message, ex);
        }
    }

    /// <summary>The metadata as the UTF-8 JSON the file stores.</summary>
    internal byte[] ToJson()
    {
        var root = new JsonObject();
        if (CreatedAt is not null) root["createdAt"] = CreatedAt;
        if (TextEncoding is not null) root["textEncoding"] = TextEncoding;
        var sources = new JsonArray();
        foreach (var s in Sources) sources.Add(ToNode(s));
        root["sources"] = sources;
        if (_extra is not null)
            foreach (var (key, value) in _extra)
                if (!Known.Contains(key)) root[key] = value?.DeepClone();
        return Encoding.UTF8.GetBytes(root.ToJsonString());
    }

    private static SidecarMetadata FromJson(JsonObject root)
    {
        var sources = new List<SidecarSource>();
        if (root["sources"] is JsonArray array)
            foreach (var node in array)
                if (node is JsonObject o) sources.Add(FromNode(o));
        JsonObject? extra = null;
        foreach (var (key, value) in root)
            if (!Known.Contains(key)) (extra ??= new JsonObject())[key] = value?.DeepClone();
        return new SidecarMetadata(sources, root["createdAt"]?.GetValue<string>(),
            root["textEncoding"]?.GetValue<string>(), extra);
    }

    private static JsonObject ToNode(SidecarSource s)
    {
        var o = new JsonObject
        {
            ["kind"] = s.Kind, ["name"] = s.Name, ["compressedLength"] = s.CompressedLength,
            ["expandedLength"] = s.ExpandedLength, ["logicalOffset"] = s.LogicalOffset,
            ["logicalLength"] = s.LogicalLength, ["firstLine"] = s.FirstLine,
        };
        if (s.SourceMtime is not null) o["sourceMtime"] = s.SourceMtime;
        if (s.SourceCreatedTime is not null) o["sourceCreatedTime"] = s.SourceCreatedTime;
        if (s.Encoding is not null) o["encoding"] = s.Encoding.ToNode();
        return o;
    }

    private static SidecarSource FromNode(JsonObject o) =>
        new(o["kind"]?.GetValue<string>() ?? SidecarSource.KindPlain, o["name"]?.GetValue<string>() ?? "",
            Long(o, "compressedLength"), o["sourceMtime"]?.GetValue<string>(), o["sourceCreatedTime"]?.GetValue<string>(),
            Long(o, "expandedLength"), Long(o, "logicalOffset"), Long(o, "logicalLength"), Long(o, "firstLine", -1))
        {
            Encoding = o["encoding"] is { } e ? SourceEncoding.FromNode(e) : null,
        };

    private static long Long(JsonObject o, string key, long missing = 0) =>
        o[key] is JsonValue v && v.TryGetValue(out long n) ? n : missing;
}
