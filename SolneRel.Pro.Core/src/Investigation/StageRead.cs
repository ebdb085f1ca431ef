/*
 * Six ways a stage reads its input; None is zero and so the default.
 */
namespace SolneRel.Pro.Core.Investigation;

public enum StageRead {
  None,
  FullScan,
  HeadScan,
  Texts,
  Ranges,
  Joined
}
