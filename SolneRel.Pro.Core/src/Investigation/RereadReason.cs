/*
 * Reasons for a reread; None is zero, making it the default value.
 */
namespace SolneRel.Pro.Core.Investigation;

public enum RereadReason {
  None,
  Context,
  NoTexts,
  Unsupported,
  Blocks
}
