/*
 * Help text pieces that an edition adds to: ExtraFileRules are printed, one a line, under the
 * rules for the files a command takes, in the user's language.
 */
namespace SolneRel.Core.Cli;

public static class CliHelpTopics
{
    /// <summary>ファイル指定の追加ルール（日本語, English）。</summary>
    public static List<(string Ja, string En)> ExtraFileRules { get; } = new();

    /// <summary>The extra file rules in one language, one a line.</summary>
    public static string FileRulesText(bool japanese) =>
        string.Join(Environment.NewLine, ExtraFileRules.Select(r => japanese ? r.Ja : r.En));
}
