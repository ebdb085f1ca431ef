/*
 * Declares two enum values, AtCreate (zero) and Off (one), by default numbering.
 */
namespace SolneRel.Pro.Core.Skeleton;

public enum ExtraMode { AtCreate, Off }
