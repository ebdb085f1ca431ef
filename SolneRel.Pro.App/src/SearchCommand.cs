/*
 * "uvg PATTERN [-i -E -w -v] [STAGE...] FILE...": the search the window's Command line window and the
 * results window's command line bar print. CommandQueryParser reads the pattern and the stages as
 * Command Mode reads them; the licence must allow viewing before any file is read. Each file (or its
 * .uwvz) opens as the window opens it (ProDocuments.Open, the line index made in memory when the file
 * has none) and InvestigationEngine runs the stages, its first scan capped at the environment's hit
 * ceiling. Standard output gets the kept lines as "LINE:TEXT" (sequences and blocks separated by
 * "--"), the tally table of a -uniq as its CSV (Tally.ToCsv), or the records of a -format, with the
 * masks applied; with several files each line starts with "FILE:". Nothing is written beside the
 * files: a compressed file with no .uwvz converted from it is reported and not searched. The exit
 * code is CliExit.Found when something was found, NotFound when nothing was, and Error on a usage
 * error, a refused licence or a file that could not be searched.
 */
using System.Text;
using SolneRel.Core.Cli;
using SolneRel.Pro.Core;
using SolneRel.Pro.Core.Investigation;

namespace SolneRel.Pro.App;

internal static class SearchCommand
{
    /// <summary>Bytes of line texts the engine keeps after its first scan (as for uvg mcp).</summary>
    private const long TextBudgetBytes = 512L << 20;

    public static int Run(IReadOnlyList<string> args, CliEnvironment env)
    {
        bool ja = env.Japanese;
        if (!env.License().CanView)
        {
            env.StdErr.WriteLine(ja
                ? "この検索には UwVGrep のライセンスが必要です（試用中も可）。" + UvgLicenseIds.HowToGetViewJa
                : "This search needs a UwVGrep licence (a trial works too). " + UvgLicenseIds.HowToGetViewEn);
            return CliExit.Error;
        }

        var (parsed, names) = CommandQueryParser.ParseArguments(args, int.MaxValue);
        var files = FileSet.Expand(names);
        if (!parsed.Ok || files.Count == 0)
        {
            if (!parsed.Ok) env.StdErr.WriteLine(parsed.Error(ja));
            env.StdErr.WriteLine(ja ? "使い方: uvg 検索語 [-i -E -w -v] [段...] ファイル..." : "Usage: uvg PATTERN [-i -E -w -v] [STAGE...] FILE...");
            return CliExit.Error;
        }
        var spec = new PipelineSpec(parsed.Query!.Stages.Select(s => s.Stage).ToList());
        if (Check(spec) is { } error)
        {
            env.StdErr.WriteLine(ja ? error.Ja : error.En);
            return CliExit.Error;
        }

        using var output = new StreamWriter(env.StdOut, new UTF8Encoding(false), 1 << 16, leaveOpen: true) { NewLine = "\n" };
        bool found = false, failed = false;
        foreach (var file in files)
        {
            try
            {
                if (!File.Exists(file)) throw new FileNotFoundException(ja ? "ファイルがありません" : "no such file");
                // A compressed file is searched through the .uwvz that uvg convert makes from it, never as it is.
                if (SolneRel.Core.CompressedInput.Probe(file).Kind != SolneRel.Core.CompressedKind.None && ProDocuments.ConvertedFor(file) is null)
                    throw new InvalidDataException(ja ? $"圧縮されています。先に uvg convert {file} で .uwvz を作ってください"
                        : $"compressed; make its .uwvz first: uvg convert {file}");
                found |= SearchAsync(file, files.Count > 1 ? file + ":" : "", spec, env, output).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                output.Flush();
                env.StdErr.WriteLine($"{file}: {ex.Message}");
                failed = true;
            }
        }
        output.Flush();
        return failed ? CliExit.Error : found ? CliExit.Found : CliExit.NotFound;
    }

    /// <summary>The first thing in <paramref name="spec"/> that cannot run (stage order, a regex, a mask or a template), or null.</summary>
    private static (string Ja, string En)? Check(PipelineSpec spec)
    {
        var (_, ja, en) = PipelineRules.Validate(spec);
        if (ja is not null) return (ja, en ?? ja);
        foreach (var stage in spec.Stages)
        {
            switch (stage)
            {
                case GrepStage grep:
                    try { InvestigationEngine.Matcher(grep); }
                    catch (ArgumentException ex) { return ($"正規表現が正しくありません: {grep.Pattern}（{ex.Message}）", $"Invalid regular expression: {grep.Pattern} ({ex.Message})"); }
                    break;
                case MaskStage mask when OutputMasker.Check(mask.Pattern) is { } bad:
                    return bad;
                case FormatStage format when RecordFormatter.Check(format.Template, PipelineRules.FormatSource(spec, spec.Stages.ToList().IndexOf(format))!.Pattern) is { } bad:
                    return bad;
            }
        }
        return null;
    }

    /// <summary>Runs <paramref name="spec"/> over one file and prints its result; true when something was found.</summary>
    private static async Task<bool> SearchAsync(string file, string prefix, PipelineSpec spec, CliEnvironment env, TextWriter o)
    {
        bool ja = env.Japanese;
        var session = ProDocuments.Open(file) ?? throw new InvalidDataException(ja ? "開けません" : "cannot be opened");
        try
        {
            if (!session.IsIndexed) await session.BuildIndexAsync();
            int maxHits = env.DefaultMaxHits();
            var result = await InvestigationEngine.RunAsync(session, spec, null, CancellationToken.None, maxHits,
                false, TextBudgetBytes, null, null, null);
            Print(result, spec, session, prefix, ja, o);
            o.Flush();
            foreach (var (noticeJa, noticeEn) in result.Notices)
                env.StdErr.WriteLine($"{file}: {(ja ? noticeJa : noticeEn)}");
            if (result.HitLimitReached)
                env.StdErr.WriteLine(ja ? $"{file}: 検索は {maxHits:N0} 件で止めました" : $"{file}: the search stopped at {maxHits:N0} hits");
            if (result.TallyLimitReached)
                env.StdErr.WriteLine(ja ? $"{file}: 種類が多すぎるため {result.Ranking!.Dropped:N0} 件は数えていません"
                    : $"{file}: {result.Ranking!.Dropped:N0} not counted: too many distinct values");
            return result.Count > 0;
        }
        finally
        {
            await ProDocuments.CleanupAsync(session);
            await session.DisposeAsync();
        }
    }

    /// <summary>Writes the result in its shape's form, each line after <paramref name="prefix"/>.</summary>
    private static void Print(InvestigationResult result, PipelineSpec spec, SolneRel.Core.DocumentSession session,
        string prefix, bool ja, TextWriter o)
    {
        if (result.Shape == PipelineShape.Ranking)
        {
            string key = spec.Stages.OfType<UniqStage>().Last().KeyPattern;
            foreach (var row in Tally.ToCsv(result.Ranking!, Tally.KeyName(key, ja), ja).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                o.WriteLine(prefix + row);
            return;
        }

        var reader = BulkLineReader.For(session);
        var masker = OutputMasker.For(spec);
        IReadOnlyList<long> lines = result.Lines;
        IReadOnlyList<string>? texts = result.Texts;
        IEnumerable<int> units = [lines.Count];
        if (result.Shape == PipelineShape.Blocks)
        {
            (lines, texts) = InvestigationEngine.ReadBlockLines(reader, result.Blocks, CancellationToken.None);
            units = result.Blocks.Select(b => (int)(b.Last - b.First + 1));
        }
        else if (result.Shape == PipelineShape.Sequences)
            units = result.Sequences.Select(s => s.Length);
        texts ??= reader.Map(result.Hits, t => t, null, CancellationToken.None).SelectMany(page => page).ToList();

        var formatter = result.Shape == PipelineShape.Records ? RecordFormatter.For(spec, false) : null;
        string name = Path.GetFileName(session.DisplayName);
        int i = 0;
        foreach (int size in units)
        {
            if (i > 0) o.WriteLine(prefix + "--");
            for (int end = i + size; i < end; i++)
            {
                if (formatter is null)
                    o.WriteLine($"{prefix}{lines[i] + 1}:{masker?.Apply(texts[i]) ?? texts[i]}");
                else if (formatter.RenderFirst(texts[i], name, lines[i] + 1, masker) is { } record)
                    o.WriteLine(prefix + record);
            }
        }
    }
}
