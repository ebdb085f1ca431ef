using System.Text.Json.Nodes;

namespace SolneRel.Pro.Core.Mcp;

/// <summary>
/// MCP サーバが返すツールの共通項目（名前・見出し・説明・引数の形・読むだけか）。
/// </summary>
public sealed record McpTool(
    string Name,
    string Title,
    string Description,
    JsonObject InputSchema,
    bool ReadOnly = true);
