/*
 * Presents an office file's extracted text as a sequential text source. The constructor records
 * the file's size, tags the source with the kind string and opens a text stream whose progress
 * callback stores a fraction. CompressedPosition scales that fraction, clamped to 0..1, by the
 * file size, so 0.25 of a 1000-byte file reports 250.
 */
using SolneRel.Core;
using SolneRel.Core.Documents;

namespace SolneRel.Pro.Core.Documents;

public sealed class OfficeTextSource : ISequentialTextSource {
  private readonly Stream _stream;
  private double _fraction;

  public OfficeTextSource(string path, OfficeKind kind, bool raw = false) {
    CompressedLength = new FileInfo(path).Length;
    Source = SidecarSource.FromFile(OfficeSidecarKinds.KindOf(kind, raw), path);
    _stream = OfficeText.OpenStream(path, kind, raw, f => _fraction = f);
  }

  public long CompressedLength { get; }
  public long CompressedPosition => (long)(Math.Clamp(_fraction, 0d, 1d) * CompressedLength);
  public SidecarSource Source { get; }

  /// <summary>
  /// Fills dest completely unless the stream ends first; at the end it returns a short count rather
  /// than throwing, and 0 once nothing is left.
  /// </summary>
  public int ReadBlock(Span<byte> dest) => _stream.ReadAtLeast(dest, dest.Length, false);
  public bool NeedsWholeCrc => false;
  public void VerifyComplete(long written, uint wholeCrc, Func<long, uint> suffixCrc) { }
  public ValueTask DisposeAsync() => _stream.DisposeAsync();
}
