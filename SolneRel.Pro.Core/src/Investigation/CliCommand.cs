/*
 * Lists the command-line commands and output formats, and holds the exit codes as constants: 0 for
 * Found, 1 for NotFound and 2 for Error.
 */
namespace SolneRel.Pro.Core.Investigation;

public enum CliCommand {
  Search,
  Convert,
  Cat,
  Extract,
  Replace,
  Help,
  Version,
  Tune,
  Info,
  Files,
  BuildExtra,
  ExtraStatus
}

public static class CliExit {
  public const int Found = 0;
  public const int NotFound = 1;
  public const int Error = 2;
}

public enum OutputFormat {
  Text,
  Gzip,
  Zip,
  Bzip2,
  Xz,
  Lzma,
  Zstd,
  Lz4,
  Brotli
}
