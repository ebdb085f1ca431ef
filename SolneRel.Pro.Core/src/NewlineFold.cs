/*
 * Three newline folding modes; None is zero and so the default.
 */
namespace SolneRel.Pro.Core;

public enum NewlineFold { None, CrLf, Cr }
