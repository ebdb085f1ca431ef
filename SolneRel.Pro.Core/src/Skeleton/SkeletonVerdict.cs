/*
 * A three-way verdict stored in one byte, with explicit values 0, 1 and 2.
 */
namespace SolneRel.Pro.Core.Skeleton;

public enum SkeletonVerdict : byte {
  NoMatch = 0,
  Match = 1,
  Undecided = 2
}
