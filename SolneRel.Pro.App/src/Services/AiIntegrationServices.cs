/*
 * Lists the assistant targets and the integration states each one can report.
 */
using System.Text.Json;

namespace SolneRel.Pro.App.Services;

public enum AiTool
{
    Claude,
    ClaudeDesktop,
    Codex,
    Gemini,
    VsCode,
}

public enum AiToolState
{
    /// <summary>
    /// As value zero, Unknown is what an unset state defaults to.
    /// </summary>
    Unknown,
    Missing,
    Available,
    Installed,
    HandRegistered,
    Unreadable
}
