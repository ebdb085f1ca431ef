/*
 * Two command-line switch strings kept as constants, both with the same prefix.
 */
namespace SolneRel.Pro.Core.Investigation;

public static class GuiArguments {
  public const string Pipeline = "--uvp-pipeline";
  public const string Open = "--uvp-open";
}
