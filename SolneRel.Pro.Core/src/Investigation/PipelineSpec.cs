/*
 * A whole output pipeline: the stages in the order they are written on the command line or sent
 * by an MCP client. PipelineRules decides whether the order is allowed and what shape comes out;
 * InvestigationEngine runs it.
 */
namespace SolneRel.Pro.Core.Investigation;

/// <summary>The ordered stages of one pipeline.</summary>
public sealed record PipelineSpec(IReadOnlyList<PipelineStage> Stages);
