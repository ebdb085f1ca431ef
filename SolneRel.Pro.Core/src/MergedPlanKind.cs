/*
 * Six plan outcomes; Reuse is zero and so the default value.
 */
namespace SolneRel.Pro.Core;

public enum MergedPlanKind {
  Reuse, Append, Rebuild, Create, Keep, Conflict
}
