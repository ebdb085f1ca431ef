/*
 * Bundles a pipeline spec with optional request settings that PipelineJson serializes and parses.
 */
using System.Text.Json.Nodes;
using SolneRel.Core.Cli;

namespace SolneRel.Pro.Core.Investigation;

public sealed record GuiRequest(
    PipelineSpec Spec,
    int? Limit = null,
    string? ResultPath = null,
    bool Csv = false,
    string? CsvHeader = null,
    string? Source = null);
