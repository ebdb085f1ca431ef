/*
 * Command Mode in the main view's search box: a query written as uvg's command line is, without
 * the file. The first stage is the search ("PATTERN [-i] [-E] [-w] [-v]"), the others are uvg's
 * stage options: -grep PATTERN [flags], -head N, -tail N, -uniq KEY, -sort KEY, -seq A,B,
 * -range [--range-max N], -format TEMPLATE, -mask PATTERN TEXT. The first stage runs as the view's
 * search; the rest go to the results window. uvg's own command line is read by the same rules,
 * each pattern, key or template being one argument, with the files after the stages.
 */
using SolneRel.Core;
using SolneRel.Pro.Core.Investigation;

namespace SolneRel.Pro.Core;

/// <summary>One stage: its pipeline form, and for a grep stage the search it runs.</summary>
public sealed record CommandStage(PipelineStage Stage, SearchOptions Options, bool Invert);

public sealed record CommandQuery(IReadOnlyList<CommandStage> Stages);

public static class CommandQueryParser
{
    /// <summary>The outcome of <see cref="Parse"/>: a query, or an error in either language.</summary>
    public sealed record Result(CommandQuery? Query, string? ErrorJa, string? ErrorEn)
    {
        public bool Ok => Query is not null;
        public string Error(bool ja) => (ja ? ErrorJa : ErrorEn) ?? "";
    }

    private static readonly string[] StageOptions = { "-grep", "-head", "-tail", "-uniq", "-sort", "-seq", "-range", "-format", "-mask" };

    /// <summary>True when the text holds one of uvg's stage options after the search.</summary>
    public static bool LooksLikeCommand(string text) =>
        Tokens(text).Skip(1).Any(t => StageOptions.Contains(t));

    /// <summary>
    /// Reads "PATTERN [-i] [-E] [-w] [-v] [-C N] [-grep P [flags]] [-head N] ..." (uvg's syntax without
    /// the file); a quoted word may hold spaces.
    /// </summary>
    public static Result Parse(string text, int maxStages) => Parse(Tokens(text), maxStages);

    /// <summary>
    /// Reads uvg's command line as the shell split it: "PATTERN [flags] [stages] FILE...", each pattern,
    /// key or template one argument. The files begin at the first argument that no stage takes.
    /// </summary>
    public static (Result Result, IReadOnlyList<string> Files) ParseArguments(IReadOnlyList<string> args, int maxStages)
    {
        int k = 1;
        while (k < args.Count)
        {
            int take = args[k] switch
            {
                "-i" or "-E" or "-w" or "-v" or "-range" => 1,
                "-mask" => 3,
                "-C" or "--range-max" => 2,
                var t when StageOptions.Contains(t) => 2,
                _ => 0,
            };
            if (take == 0) break;
            k = Math.Min(k + take, args.Count);
        }
        return (Parse(args.Take(k).ToList(), maxStages), args.Skip(k).ToList());
    }

    private static Result Parse(IReadOnlyList<string> tokens, int maxStages)
    {
        var groups = new List<List<string>> { new() { "-grep" } };
        foreach (var t in tokens)
        {
            // -range may stand without words, so the option after it starts the next stage.
            if (StageOptions.Contains(t) && (groups[^1].Count > 1 || groups[^1][0] == "-range")) groups.Add(new() { t });
            else groups[^1].Add(t);
        }
        if (groups.Count > maxStages)
            return Fail($"段は {maxStages} 個までです", $"At most {maxStages} stages");
        var stages = new List<CommandStage>();
        foreach (var g in groups)
        {
            var words = g.Skip(1).ToList();
            CommandStage? stage = g[0] switch
            {
                "-grep" => Grep(words),
                "-head" when Count(words) is int n => Plain(new HeadStage(n)),
                "-tail" when Count(words) is int n => Plain(new TailStage(n)),
                "-uniq" when words.Count > 0 => Plain(new UniqStage(string.Join(' ', words))),
                "-sort" when words.Count == 1 => Plain(new SortStage(words[0])),
                "-seq" when words.Count == 1 => Plain(new SeqStage(words[0].Split(',', StringSplitOptions.RemoveEmptyEntries))),
                "-range" when words.Count == 0 => Plain(new RangeStage()),
                "-range" when words.Count == 2 && words[0] == "--range-max" && Count([words[1]]) is int n => Plain(new RangeStage(n)),
                "-format" when words.Count > 0 => Plain(new FormatStage(string.Join(' ', words), false)),
                "-mask" when words.Count == 2 => Plain(new MaskStage(words[0], words[1])),
                _ => null,
            };
            string shown = string.Join(' ', g);
            if (stage is null) return Fail($"読めない段があります: {shown}", $"Cannot read the stage: {shown}");
            stages.Add(stage);
        }
        return new Result(new CommandQuery(stages), null, null);
    }

    /// <summary>The query in uvg's option form, for the status line.</summary>
    public static string Describe(CommandQuery query, bool ja) =>
        (ja ? "コマンド: " : "Command: ") + OptionText(query);

    /// <summary>The stages as uvg's options: the search first, then each stage's option form.</summary>
    public static string OptionText(CommandQuery query) =>
        string.Join(" ", query.Stages.Select((s, i) => i > 0 && s.Stage is GrepStage ? "-grep " + s.Stage.Describe() : s.Stage.Describe()));

    private static List<string> Tokens(string text)
    {
        var tokens = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in text)
        {
            if (c == '"') { quoted = !quoted; any = true; continue; }
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any) tokens.Add(cur.ToString());
                cur.Clear();
                any = false;
                continue;
            }
            cur.Append(c);
            any = true;
        }
        if (any) tokens.Add(cur.ToString());
        return tokens;
    }

    private static Result Fail(string ja, string en) => new(null, ja, en);

    private static int? Count(List<string> words) =>
        words.Count == 1 && int.TryParse(words[0], out int n) && n > 0 ? n : null;

    private static CommandStage Plain(PipelineStage s) => new(s, new SearchOptions("", false, false), false);

    private static CommandStage? Grep(List<string> words)
    {
        bool i = false, e = false, w = false, v = false;
        int context = 0;
        var pattern = new List<string>();
        for (int k = 0; k < words.Count; k++)
        {
            switch (words[k])
            {
                case "-i": i = true; break;
                case "-E": e = true; break;
                case "-w": w = true; break;
                case "-v": v = true; break;
                case "-C" when k + 1 < words.Count && int.TryParse(words[k + 1], out context): k++; break;
                default: pattern.Add(words[k]); break;
            }
        }
        if (pattern.Count == 0) return null;
        return FromGrep(new GrepStage(string.Join(' ', pattern), i, e, w, v, context));
    }

    private static CommandStage FromGrep(GrepStage g)
    {
        // A whole-word search runs as a regex with word bounds around the (escaped) text.
        var rx = g.Word ? @"\b" + (g.Regex ? g.Pattern : System.Text.RegularExpressions.Regex.Escape(g.Pattern)) + @"\b" : g.Pattern;
        return new CommandStage(g, new SearchOptions(rx, g.Regex || g.Word, g.IgnoreCase), g.Invert);
    }
}
