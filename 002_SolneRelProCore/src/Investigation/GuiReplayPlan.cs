/*
 * What the window must show when uvg hands a pipeline over to it (--uvp-pipeline): the output
 * shape the pipeline ends in, and the stages after the search that the results window applies.
 */
namespace SolneRel.Pro.Core.Investigation;

public sealed record GuiReplayPlan(PipelineShape Shape, IReadOnlyList<PipelineStage> Stages);
