/*
 * Builds and reads paging cursors for size-limited read tools: a cursor is the tool name plus its
 * full argument object, serialized as JSON and base64url-encoded. Attach copies the original
 * arguments, overwrites the position keys and stores the cursor under nextCursor. Follow decodes
 * the cursor passed to the continuation tool and calls back only when the named tool is in the
 * allowed set.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using McpText = SolneRel.Pro.Core.Mcp.McpStdioServer;

namespace SolneRel.Pro.Core.Mcp;

/// <summary>
/// 返す量に上限を付けた読み取りツールの続きを取る口。cursor にツール名と、どこまで返したかを含む引数を持たせる。
/// 続きを取るときは、許されたツールを指す cursor だけを受ける。
/// </summary>
public static class McpCursor
{
    /// <summary>続きがあるときだけ応答に入る項目名。</summary>
    public const string Field = "nextCursor";

    /// <summary>cursor は URL に渡しても壊れない形（base64url、末尾の = なし）で運ぶ。</summary>
    public static string Encode(string tool, JsonObject arguments)
    {
        // DeepClone leaves the caller's object unchanged and lets the copy join a new parent,
        // since a JsonNode can have only one parent.
        var t = new JsonObject { ["t"] = tool, ["a"] = arguments.DeepClone() };
        // Example: standard base64 "ab+/cw==" becomes "ab-_cw".
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(McpText.Serialize(t)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>cursor に入っていたツール名と、次に取るための引数。読めない cursor なら null。</summary>
    public static (string Tool, JsonObject Arguments)? Decode(string? cursor)
    {
        // Null, empty, or longer than 4,194,304 characters is rejected before any decoding.
        if (string.IsNullOrEmpty(cursor) || cursor.Length > 4 * 1024 * 1024)
        {
            return null;
        }

        try
        {
            var s = cursor.Replace('-', '+').Replace('_', '/');
            // Restores the dropped padding: a length of 6 gets (4 - 2) % 4 = 2 "=" signs, and a
            // length of 8 gets (4 - 0) % 4 = 0.
            s = s.PadRight(s.Length + ((4 - s.Length % 4) % 4), '=');
            var doc = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(s))) as JsonObject;
            return doc is not null
                && doc["t"] is JsonValue t && t.TryGetValue<string>(out var tool)
                && doc["a"] is JsonObject a
                ? (tool, (JsonObject)a.DeepClone())
                : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>呼んだ引数に位置を上書きして次の cursor を作り、応答に添える。</summary>
    public static void Attach(JsonObject envelope, string tool, JsonObject arguments, params (string Key, long Value)[] position)
    {
        // Position keys overwrite keys of the same name, so arguments with offset 0 and ("offset",
        // 200) give offset 200 in the next cursor; new keys are added.
        var next = (JsonObject)arguments.DeepClone();
        foreach (var (key, value) in position)
        {
            next[key] = value;
        }

        envelope[Field] = Encode(tool, next);
    }

    /// <summary>続きを取るツールの定義。</summary>
    public static McpTool Tool(string name, string product) => new(
        Name: name,
        Title: "続きを取る",
        Description: "前の応答の nextCursor を渡すと、その続きを返す（" + product + " の、返す量に上限のあるツール共通）。応答の形は元のツールと同じ。"
            + "使うとき: 応答に nextCursor があり、続きが要るとき。nextCursor が無くなれば最後まで取り終わっている。"
            + "使わないとき: 最初の 1 回（元のツールを呼ぶ）・条件を変えたいとき（元のツールを呼び直す）。読むだけ。",
        InputSchema: new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["cursor"] = new JsonObject { ["type"] = "string", ["description"] = "前の応答の nextCursor（そのまま渡す）" },
            },
            ["required"] = McpText.Strings("cursor"),
            ["additionalProperties"] = false,
        });

    /// <summary>cursor が指すツールを、cursor に入っていた引数で呼ぶ。</summary>
    /// <returns>読めない cursor か、許されていないツールを指す cursor なら null。それ以外は呼んだツールの応答。</returns>
    public static JsonObject? Follow(JsonObject arguments, IReadOnlyCollection<string> allowed, Func<string, JsonObject, JsonObject> call)
    {
        // A missing or non-string cursor passes null to Decode; a failed decode falls back to
        // default, whose Tool is null, so no call is made.
        var (tool, next) = Decode(arguments["cursor"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null) ?? default;
        return tool is not null && allowed.Contains(tool) ? call(tool, next) : null;
    }
}
