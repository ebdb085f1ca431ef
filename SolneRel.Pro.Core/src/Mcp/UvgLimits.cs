/*
 * Reply caps default to 200 lines and 65,536 bytes; a requested line count may go up to 10,000.
 */
namespace SolneRel.Pro.Core.Mcp;

/// <summary>
/// 道具の返答の大きさの上限(行数とバイト数)。
/// </summary>
public sealed record UvgLimits(int MaxLines = UvgLimits.DefaultMaxLines, int MaxBytes = UvgLimits.DefaultMaxBytes)
{
    public const int DefaultMaxLines = 200;

    /// <summary>行数を求める引数の上限</summary>
    public const int MaxLinesCeiling = 10000;

    public const int DefaultMaxBytes = 65_536;
}
