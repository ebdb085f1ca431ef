/*
 * Values already worked out in memory, handed out as the one-page stream that
 * BulkLineReader.Map would give, so the text stages take one path for both.
 */
using System.Collections;

namespace SolneRel.Pro.Core.Investigation;

/// <summary>A page stream of exactly one page.</summary>
public sealed class PreloadedPages<TPage>(TPage page) : IEnumerable<TPage>
{
    public IEnumerator<TPage> GetEnumerator()
    {
        yield return page;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
