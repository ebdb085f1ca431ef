/*
 * Three open modes; None is the zero value an unset field holds.
 */
namespace SolneRel.Pro.Core.Investigation;

public enum OpenMode {
  None,
  GuiOnly,
  AfterCli
}
