/*
 * Names six pipeline shapes; Lines is zero and so the default value.
 */
namespace SolneRel.Pro.Core.Investigation;

public enum PipelineShape {
  Lines,
  SortedLines,
  Ranking,
  Sequences,
  Blocks,
  Records
}
