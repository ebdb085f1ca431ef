/*
 * Reads newline-delimited JSON-RPC messages from a stream, dispatches each object (or each element
 * of a batch array) by its method name, and writes every reply as one compact JSON line, flushing
 * it at once. The tool list and the tool work come from the required init properties. Call runs a
 * named tool and returns an envelope object. Summarize turns that envelope into short text.
 * EnvelopeKey names the extra string property that every tool's output schema requires. Messages
 * without an id never get a reply, even when handling them fails, and Run returns 0 once input
 * ends.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolneRel.Pro.Core.Mcp
{
    /// <summary>MCP（Model Context Protocol）を標準入出力の行区切り JSON-RPC で話すサーバー。</summary>
    /// <remarks>
    /// 約束。
    /// ・ツールだけを出す（このアプリは資源や文面の雛形を覚えない）。
    /// ・stdout が応答の道なので、印字は stderr・戻り値で返す。
    /// </remarks>
    public sealed class McpStdioServer
    {
        /// <summary>
        /// Returned by initialize when the client sends no protocolVersion or one that is not in
        /// ProtocolVersions.
        /// </summary>
        const string FallbackProtocol = "2025-06-18";
        /// <summary>
        /// The client's requested version is echoed back only when it appears here as an exact
        /// string.
        /// </summary>
        static readonly string[] ProtocolVersions = { "2026-07-28", "2025-11-25", "2025-06-18", "2025-03-26", "2024-11-05" };
        /// <summary>
        /// Output must not be indented, because each reply has to occupy exactly one line of the
        /// stream; relaxed escaping leaves non-ASCII text such as Japanese unescaped.
        /// </summary>
        static readonly JsonWriterOptions Compact = new()
        {
            Indented = false,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>
        /// Carries a JSON-RPC error code so Handle reports it as given, instead of the -32603
        /// internal error used for every other exception.
        /// </summary>
        sealed class RpcException(int code, string message) : Exception(message)
        {
            public int Code { get; } = code;
        }

        public required string Name { get; init; }
        public required string Title { get; init; }
        public required string Version { get; init; }
        public required string Instructions { get; init; }
        public required string EnvelopeKey { get; init; }
        public required IReadOnlyList<McpTool> Tools { get; init; }
        public required Func<string, JsonObject, JsonObject> Call { get; init; }
        public required Func<JsonObject, string> Summarize { get; init; }

        /// <summary>標準入力の終わりまで、要求に答える。戻り値は終了コード。</summary>
        public int Run(Stream stdin, Stream stdout)
        {
            using var reader = new StreamReader(stdin, new UTF8Encoding(false));
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                // Blank or whitespace-only lines are skipped instead of being answered with a
                // parse error.
                if (line.Trim().Length == 0) { continue; }
                JsonNode? message;
                try { message = JsonNode.Parse(line); }
                catch (JsonException) { Send(stdout, Error(null, -32700, "JSON として読めません")); continue; }
                // Each batch element is handled and answered on its own line rather than collected
                // into one array reply; an empty array produces no output at all.
                if (message is JsonArray batch)
                {
                    foreach (var item in batch) { Handle(item as JsonObject, stdout); }
                    continue;
                }
                Handle(message as JsonObject, stdout);
            }
            return 0;
        }

        void Handle(JsonObject? message, Stream stdout)
        {
            // Non-object input, including non-object batch elements, gets the invalid-request code
            // -32600 with id null.
            if (message is null) { Send(stdout, Error(null, -32600, "要求の形が違います")); return; }
            // Cloned because a JsonNode can have only one parent and the id is attached to a new
            // response object later.
            var id = message["id"]?.DeepClone();
            var method = message["method"] is JsonValue m && m.TryGetValue<string>(out var text) ? text : null;
            // Messages with no string method, such as replies sent by the client, are dropped
            // without any answer.
            if (method is null) { return; }
            // JSON null and an absent id both read as null here, so "id": null is also treated as
            // a notification.
            var isNotification = id is null;
            try
            {
                // Any notifications/ method yields null and therefore no reply; an unknown method
                // throws -32601, which is sent only when the message had an id.
                var result = method switch
                {
                    "initialize" => Initialize(message["params"] as JsonObject),
                    "ping" => new JsonObject(),
                    "tools/list" => new JsonObject { ["tools"] = ToolList() },
                    "tools/call" => CallTool(message["params"] as JsonObject),
                    _ when method.StartsWith("notifications/", StringComparison.Ordinal) => null,
                    _ => throw new RpcException(-32601, "知らないメソッドです: " + method),
                };
                if (!isNotification && result is not null)
                {
                    Send(stdout, new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result });
                }
            }
            catch (RpcException e)
            {
                if (!isNotification) { Send(stdout, Error(id, e.Code, e.Message)); }
            }
            catch (Exception e)
            {
                // The exception type name and message go to the client as -32603, and the read
                // loop keeps serving later lines.
                if (!isNotification) { Send(stdout, Error(id, -32603, e.GetType().Name + ": " + e.Message)); }
            }
        }

        JsonObject Initialize(JsonObject? p)
        {
            var asked = p?["protocolVersion"] is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;
            // Example: a request for "1.0" is not in the list, so the reply states
            // FallbackProtocol.
            var version = asked is not null && ProtocolVersions.Contains(asked) ? asked : FallbackProtocol;
            return new JsonObject
            {
                ["protocolVersion"] = version,
                ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
                ["serverInfo"] = new JsonObject { ["name"] = Name, ["title"] = Title, ["version"] = Version },
                ["instructions"] = Instructions,
            };
        }

        /// <summary>
        /// Every tool advertises the same output schema; with EnvelopeKey "uvg" the required list
        /// is ["uvg","tool","status"].
        /// </summary>
        JsonArray ToolList()
        {
            var list = new JsonArray();
            foreach (var t in Tools)
            {
                list.Add(new JsonObject
                {
                    ["name"] = t.Name,
                    ["title"] = t.Title,
                    ["description"] = t.Description,
                    ["inputSchema"] = t.InputSchema.DeepClone(),
                    ["outputSchema"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            [EnvelopeKey] = new JsonObject { ["type"] = "string" },
                            ["tool"] = new JsonObject { ["type"] = "string" },
                            ["status"] = new JsonObject { ["type"] = "string", ["description"] = "ok 成功・missing_parameters 足りない引数・invalid_input 引数の誤り・failed 失敗・license_required ライセンスが要る" },
                        },
                        ["required"] = Strings(EnvelopeKey, "tool", "status"),
                    },
                    ["annotations"] = new JsonObject
                    {
                        ["title"] = t.Title,
                        ["readOnlyHint"] = t.ReadOnly,
                        ["destructiveHint"] = false,
                        ["idempotentHint"] = true,
                        ["openWorldHint"] = false,
                    },
                });
            }
            return list;
        }

        JsonObject CallTool(JsonObject? p)
        {
            var name = p?["name"] is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;
            // A missing, non-string or unlisted name fails with invalid params (-32602) before
            // Call runs.
            if (name is null || Tools.All(t => t.Name != name)) { throw new RpcException(-32602, "知らないツールです: " + name); }
            JsonObject args;
            // Missing arguments, JSON null and a missing params all become an empty object; any
            // other non-object value is rejected.
            if (p?["arguments"] is null) { args = new JsonObject(); }
            else if (p["arguments"] is JsonObject given) { args = given; }
            else { throw new RpcException(-32602, "arguments はオブジェクトで渡してください"); }
            var envelope = Call(name, args);
            // A missing or non-string status counts as failed, so isError is false only when
            // status is exactly "ok".
            var status = envelope["status"] is JsonValue s && s.TryGetValue<string>(out var word) ? word : "failed";
            // The second text block repeats the whole envelope as compact JSON for clients that
            // read only content.
            var inspector = Serialize(envelope);
            return new JsonObject
            {
                ["content"] = new JsonArray
                {
                    new JsonObject { ["type"] = "text", ["text"] = Summarize(envelope) },
                    new JsonObject { ["type"] = "text", ["text"] = inspector },
                },
                ["structuredContent"] = envelope,
                ["isError"] = status != "ok",
            };
        }

        /// <summary>
        /// Uses the same compact options as Send, so the returned text contains no line breaks.
        /// </summary>
        public static string Serialize(JsonNode node)
        {
            using var memory = new MemoryStream();
            using (var writer = new Utf8JsonWriter(memory, Compact)) { node.WriteTo(writer); }
            return Encoding.UTF8.GetString(memory.ToArray());
        }

        /// <summary>
        /// The cast sends the call to the IEnumerable overload instead of back into this one.
        /// </summary>
        public static JsonArray Strings(params string[] values) => Strings((IEnumerable<string>)values);

        public static JsonArray Strings(IEnumerable<string> values)
        {
            var array = new JsonArray();
            foreach (var value in values) { array.Add(JsonValue.Create(value)); }
            return array;
        }

        static void Send(Stream stdout, JsonObject message)
        {
            // The reply is built in memory and written in a single Write and Flush, so the client
            // receives a whole line at a time; GetBuffer avoids a copy, and Length bounds the
            // bytes actually written.
            using var memory = new MemoryStream();
            using (var writer = new Utf8JsonWriter(memory, Compact)) { message.WriteTo(writer); }
            memory.WriteByte((byte)'\n');
            stdout.Write(memory.GetBuffer(), 0, (int)memory.Length);
            stdout.Flush();
        }

        /// <summary>
        /// A null id is written as "id": null.
        /// </summary>
        static JsonObject Error(JsonNode? id, int code, string message) => new()
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
        };
    }
}
