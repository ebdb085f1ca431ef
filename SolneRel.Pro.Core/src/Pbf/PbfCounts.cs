/*
 * Holds node, way and relation totals, and Add sums another set of counts into them field by
 * field.
 */
namespace SolneRel.Pro.Core.Pbf;

/// <summary>Element counts of a file.</summary>
internal struct PbfCounts
{
    public long Nodes;
    public long Ways;
    public long Relations;

    public void Add(in PbfCounts other)
    {
        Nodes += other.Nodes;
        Ways += other.Ways;
        Relations += other.Relations;
    }
}
