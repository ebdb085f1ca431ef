/*
 * Command-line file checks that an edition can hook: RejectFile gives a (Japanese, English)
 * reason to refuse a path, or null to take it.
 */
namespace SolneRel.Core.Cli;

public static class UvfCli
{
    /// <summary>拒否理由（日本語, English）を返すと、そのファイルは使わない。</summary>
    public static Func<string, (string Ja, string En)?> RejectFile { get; set; } = _ => null;
}
