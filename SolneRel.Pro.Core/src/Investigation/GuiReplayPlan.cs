/*
 * What the window must show when uvg hands a pipeline over to it (--uvp-pipeline): the output
 * shape the pipeline ends in, the grep that runs as the window's search, and the stages after it
 * that the results window applies. A pipeline that starts with a sequence searches for any of its
 * words, so the sequence is found among those lines.
 */
using System.Text.RegularExpressions;

namespace SolneRel.Pro.Core.Investigation;

public sealed record GuiReplayPlan(PipelineShape Shape, IReadOnlyList<PipelineStage> Stages, GrepStage Search, GuiRequest Request)
{
    /// <summary>
    /// The plan of <paramref name="request"/>, or null with the rule it breaks (Japanese, English).
    /// </summary>
    public static (GuiReplayPlan? Plan, string? ErrorJa, string? ErrorEn) For(GuiRequest request)
    {
        var (shape, ja, en) = PipelineRules.Validate(request.Spec);
        if (ja is not null) return (null, ja, en);
        var stages = request.Spec.Stages.ToList();
        int at = stages.FindIndex(s => s is not MaskStage);
        GrepStage search;
        if (stages[at] is GrepStage first)
        {
            search = first;
            stages.RemoveAt(at);
        }
        else if (stages[at] is SeqStage seq)
        {
            search = new GrepStage(string.Join('|', seq.Words.Select(Regex.Escape)), Regex: true);
        }
        else
        {
            return (null, $"検索の段がありません: {stages[at].Describe()}", $"No search stage before {stages[at].Describe()}");
        }
        return (new GuiReplayPlan(shape, stages, search, request), null, null);
    }
}
