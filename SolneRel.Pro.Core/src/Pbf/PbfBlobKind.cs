/*
 * Internal three-value blob classification, ending with a catch-all Other.
 */
namespace SolneRel.Pro.Core.Pbf;

internal enum PbfBlobKind {
  Header,
  Data,
  Other
}
