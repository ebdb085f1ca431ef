/*
 * "uvg convert FILE...": builds FILE.uwvz beside each file (the raw bytes in zstd blocks, the line
 * index and the metadata; SidecarBuilder; a compressed input is stored as its text), so that
 * "uvg mcp" and the window can read it without the file. Wildcards are expanded, files the command
 * line refuses (a .uwvz itself) are reported, and the exit code is CliExit.Found when every file was
 * converted, CliExit.Error otherwise.
 */
using SolneRel.Core;
using SolneRel.Core.Cli;
using SolneRel.Pro.Core;
using SolneRel.Pro.Core.Investigation;

namespace SolneRel.Pro.App;

internal static class ConvertCommand
{
    /// <summary>Bytes at the start of a file its encoding and line break are detected from.</summary>
    private const int SampleBytes = 256 * 1024;

    public static int Run(IReadOnlyList<string> args, TextWriter output, TextWriter error)
    {
        bool ja = Program.Japanese;
        var files = FileSet.Expand(args);
        if (files.Count == 0)
        {
            error.WriteLine(ja ? "使い方: uvg convert ファイル..." : "Usage: uvg convert FILE...");
            return CliExit.Error;
        }

        int exit = CliExit.Found;
        foreach (var file in files)
        {
            if (UvfCli.RejectFile(file) is { } reason)
            {
                error.WriteLine($"{file}: {(ja ? reason.Ja : reason.En)}");
                exit = CliExit.Error;
                continue;
            }
            try
            {
                var made = SidecarFiles.CompressedCachePathFor(file);
                if (CompressedInput.Probe(file).Kind != CompressedKind.None)
                {
                    // A compressed input is stored as its text (decoded to UTF-8), as the window opens it.
                    InvestigationIo.CreateTranscodedSidecarAsync(file, CancellationToken.None).GetAwaiter().GetResult();
                    var index = PersistedLineIndex.TryLoad(made, null);
                    long written = new FileInfo(made).Length;
                    output.WriteLine(ja
                        ? $"{made}: テキスト {index?.FileLength:N0} バイト, {index?.TotalLines:N0} 行 → {written:N0} バイト"
                        : $"{made}: {index?.FileLength:N0} bytes of text, {index?.TotalLines:N0} lines -> {written:N0} bytes");
                    continue;
                }
                var result = ConvertAsync(file).GetAwaiter().GetResult();
                output.WriteLine(ja
                    ? $"{made}: {result.SourceLength:N0} バイト, {result.TotalLines:N0} 行, {result.BlockCount:N0} ブロック → {result.CompressedLength:N0} バイト"
                    : $"{made}: {result.SourceLength:N0} bytes, {result.TotalLines:N0} lines, {result.BlockCount:N0} blocks -> {result.CompressedLength:N0} bytes");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                error.WriteLine($"{file}: {(ex is FileNotFoundException or DirectoryNotFoundException ? (ja ? "ファイルがありません" : "no such file") : ex.Message)}");
                exit = CliExit.Error;
            }
        }
        return exit;
    }

    /// <summary>Builds <paramref name="file"/>.uwvz with the encoding, BOM and line break detected from its start.</summary>
    private static async Task<SidecarBuildResult> ConvertAsync(string file)
    {
        DetectedEncoding detected;
        NewlineStyle newline;
        await using (var head = new FileByteSource(file))
        {
            detected = EncodingDetector.Detect(head, SampleBytes);
            newline = EncodingDetector.DetectNewline(head, SampleBytes);
        }
        // The Pro layer refuses UTF-32 (its line breaks are 4-byte units).
        if (detected.IsUtf32)
            throw new InvalidDataException(Program.Japanese ? "UTF-32 のファイルは変換できません" : "UTF-32 files cannot be converted");
        return await SidecarBuilder.BuildAsync(file, detected.BomLength, LineSeparator.For(newline, detected.Encoding),
            SidecarBuilder.DefaultBlockLines, encoding: detected.Encoding);
    }
}
