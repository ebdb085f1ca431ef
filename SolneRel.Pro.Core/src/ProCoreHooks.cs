/*
 * Runs once when the assembly loads and changes shared CLI state: both index extensions are
 * dropped from wildcard matching, a bilingual help rule is appended, and file rejection is hooked.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using SolneRel.Core.Cli;

namespace SolneRel.Pro.Core;

public static class ProCoreHooks
{
    private static int _installed;

    public const string IndexExtension = ".uwvz";
    public const string LegacyIndexExtension = ".uwvidx";

    [ModuleInitializer]
    public static void Install()
    {
        // Exchange returns the previous flag, so any repeat call exits before appending the help
        // rule a second time.
        if (Interlocked.Exchange(ref _installed, 1) == 1) return;

        FileSet.ExcludeFromWildcards(IndexExtension, LegacyIndexExtension);

        CliHelpTopics.ExtraFileRules.Add((
            "・.uwvz はワイルドカードでは拾いません（名前を書けば使えます）",
            "- Wildcards never pick up .uwvz files (write the name to use one)"));

        UvfCli.RejectFile = path =>
        {
            // The comparison ignores case, so "A.UWVZ" is rejected; a null result, including for
            // .uwvidx paths, means the file is accepted.
            if (!path.EndsWith(IndexExtension, StringComparison.OrdinalIgnoreCase)) return null;
            return (
                ".uwvz は UwVGrep のファイルです（無料版では開けません）",
                ".uwvz files belong to UwVGrep (the free edition cannot open them)");
        };
    }
}
