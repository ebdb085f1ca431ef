/*
 * The order rules of an output pipeline, and the shape its output takes. grep, head and tail
 * chains give lines; seq gives sequences, and range straight after it turns each sequence into
 * the block from its first line to its last; a trailing uniq ranks values over whatever came
 * before; sort orders lines by a key, or orders a ranking by count or value; format renders the
 * matches of the regex grep before it as records. mask stages only change the printed text and
 * may stand anywhere. Errors come in Japanese and English.
 */
namespace SolneRel.Pro.Core.Investigation;

public static class PipelineRules
{
    /// <summary>
    /// The output shape of <paramref name="spec"/>, or the first rule it breaks (Japanese,
    /// English; the shape is then meaningless).
    /// </summary>
    public static (PipelineShape Shape, string? Error, string? ErrorEn) Validate(PipelineSpec spec)
    {
        var shape = PipelineShape.Lines;
        bool any = false;
        PipelineStage? previous = null;
        foreach (var stage in spec.Stages)
        {
            if (stage is MaskStage)
                continue;
            any = true;
            // Only sort (of the ranking) may follow uniq, and nothing may follow sort or format.
            if (previous is SortStage or FormatStage)
                return Fail(shape, $"{stage.Describe()} は -sort の後に書けません（-sort は最後の段です）",
                    $"{stage.Describe()} cannot follow -sort (-sort is the last stage)");
            if (previous is UniqStage && stage is not SortStage)
                return Fail(shape, $"{stage.Describe()} は -uniq の後に書けません（-uniq は最後の段です）",
                    $"{stage.Describe()} cannot follow -uniq (-uniq is the last stage)");
            switch (stage)
            {
                case GrepStage grep:
                    if (grep.Pattern.Length == 0)
                        return Fail(shape, "grep の語が空です", "The grep pattern is empty");
                    if (shape != PipelineShape.Lines)
                        return Fail(shape, "grep は seq・range の後に書けません（grep で絞ってから seq を書いてください）",
                            "grep cannot follow seq or range (narrow with grep before seq)");
                    break;
                case HeadStage { Count: < 1 }:
                case TailStage { Count: < 1 }:
                    return Fail(shape, $"{stage.Describe()}: 件数は 1 以上です", $"{stage.Describe()}: the count must be at least 1");
                case HeadStage or TailStage:
                    // Counted in the current unit: lines, sequences or blocks.
                    break;
                case SeqStage seq:
                    if (seq.Words.Count < 2)
                        return Fail(shape, "seq には語を 2 つ以上並べてください", "seq needs at least two words");
                    if (seq.Words.Any(w => w.Length == 0))
                        return Fail(shape, "seq に空の語があります", "seq has an empty word");
                    if (shape != PipelineShape.Lines)
                        return Fail(shape, "seq は 1 つだけ書けます（range の後にも書けません）",
                            "Only one seq is allowed (and none after range)");
                    shape = PipelineShape.Sequences;
                    break;
                case RangeStage range:
                    if (previous is not SeqStage)
                        return Fail(shape, "range は seq のすぐ後に書いてください", "range must directly follow seq");
                    if (range.MaxLines < 1)
                        return Fail(shape, "range の最大行数は 1 以上です", "The range line cap must be at least 1");
                    shape = PipelineShape.Blocks;
                    break;
                case UniqStage uniq:
                    var (ok, ja, en) = Tally.TryCompile(uniq.KeyPattern, out _);
                    if (!ok)
                        return Fail(shape, "uniq: " + ja, "uniq: " + en);
                    shape = PipelineShape.Ranking;
                    break;
                case SortStage sort:
                    if (shape == PipelineShape.Ranking)
                    {
                        if (sort.Key is not (SortStage.ByCount or SortStage.ByValue))
                            return Fail(shape, "-uniq の後の -sort は count か value です",
                                "After -uniq, -sort takes count or value");
                    }
                    else if (shape == PipelineShape.Lines)
                    {
                        var (sorted, ja2, en2) = Tally.TryCompile(sort.Key, out _);
                        if (!sorted)
                            return Fail(shape, "sort: " + ja2, "sort: " + en2);
                        shape = PipelineShape.SortedLines;
                    }
                    else
                    {
                        return Fail(shape, "-sort は seq・range の後に書けません", "-sort cannot follow seq or range");
                    }
                    break;
                case FormatStage:
                    if (shape != PipelineShape.Lines)
                        return Fail(shape, "-format は grep の後に書いてください", "-format must follow grep stages");
                    if (FormatSource(spec, spec.Stages.ToList().IndexOf(stage)) == null)
                        return Fail(shape, "-format の前に、( ) のある正規表現の検索を書いてください",
                            "Write a regex search with ( ) before -format");
                    shape = PipelineShape.Records;
                    break;
                default:
                    return Fail(shape, $"この段は検索では使えません: {stage.Describe()}",
                        $"This stage cannot be used in a search: {stage.Describe()}");
            }
            previous = stage;
        }
        if (!any)
            return Fail(shape, "段がありません（grep・seq・head・tail を 1 つ以上）",
                "The pipeline has no stage (grep, seq, head or tail)");
        return (shape, null, null);
    }

    /// <summary>
    /// The grep whose matches the format stage at <paramref name="formatIndex"/> renders: the last
    /// regex grep before it that keeps matching lines and has a ( ) group; null when there is none.
    /// </summary>
    public static GrepStage? FormatSource(PipelineSpec spec, int formatIndex)
    {
        for (int i = formatIndex - 1; i >= 0; i--)
            if (spec.Stages[i] is GrepStage { Regex: true, Invert: false } grep && RecordFormatter.GroupCount(grep.Pattern) > 0)
                return grep;
        return null;
    }

    static (PipelineShape, string?, string?) Fail(PipelineShape shape, string ja, string en) => (shape, ja, en);
}
