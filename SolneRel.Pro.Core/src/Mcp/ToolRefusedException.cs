/*
 * Carries a tool refusal's status code and message, plus the names of any missing arguments.
 */
namespace SolneRel.Pro.Core.Mcp;

/// <summary>道具が受付で止まった理由。Status に状態、Missing に足りない引数名を持つ。</summary>
public sealed class ToolRefusedException(string status, string message, IReadOnlyList<string>? missing = null) : Exception(message)
{
    public string Status { get; } = status;
    public IReadOnlyList<string>? Missing { get; } = missing;
}
