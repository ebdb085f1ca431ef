namespace SolneRel.Pro.Core.Skeleton;

public sealed partial class BlockFeed
{
    /// <summary>Bytes a consumer reads ahead of the block it was handed (the byte source's read-ahead window).</summary>
    private const int Ahead = 2 * 1024 * 1024;
}
