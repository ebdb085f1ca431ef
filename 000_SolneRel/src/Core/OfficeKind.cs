/*
 * Office documents the program reads as text (SolneRel.Core.Documents.OfficeText).
 */
namespace SolneRel.Core;

public enum OfficeKind
{
    None,
    Docx,
    Xlsx,
    Pdf,
}
