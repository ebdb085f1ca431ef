/*
 * A random-access byte source with a total length, read into a caller-sized span starting at a
 * given offset.
 */
namespace SolneRel.Pro.Core;

public interface IBlockSource {
  long Length { get; }
  void ReadBlock(long offset, Span<byte> dest);
}
