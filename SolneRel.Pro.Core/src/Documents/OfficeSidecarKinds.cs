/*
 * Converts between OfficeKind values and short kind strings in both directions. Only Xlsx uses the
 * raw flag, and reading the name back drops it, since both "xlsx" and "xlsxRaw" give Xlsx. Unknown
 * strings give None, which is what IsOfficeKind tests for.
 */
using SolneRel.Core;

namespace SolneRel.Pro.Core.Documents;

public static class OfficeSidecarKinds {
  public static string KindOf(OfficeKind kind, bool raw) => kind switch {
    OfficeKind.Docx => "docx",
    OfficeKind.Xlsx => raw ? "xlsxRaw" : "xlsx",
    OfficeKind.Pdf => "pdf",
    _ => throw new ArgumentOutOfRangeException(nameof(kind))
  };

  public static OfficeKind KindOf(string sourceKind) => sourceKind switch {
    "docx" => OfficeKind.Docx,
    "xlsx" or "xlsxRaw" => OfficeKind.Xlsx,
    "pdf" => OfficeKind.Pdf,
    _ => OfficeKind.None
  };

  public static bool IsOfficeKind(string sourceKind) => KindOf(sourceKind) != OfficeKind.None;
}
