/*
 * Lists the assistant targets; AiToolState lists the integration states each one can report.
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
