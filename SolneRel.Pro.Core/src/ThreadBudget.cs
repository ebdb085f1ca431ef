/*
 * The number of threads search and decompression may use: UVP_MAX_THREADS when it holds a
 * positive number, else the configured count, else one per processor.
 */
namespace SolneRel.Pro.Core;

public static class ThreadBudget
{
    /// <summary>
    /// Resolves the thread count from <paramref name="environmentValue"/> (UVP_MAX_THREADS) and
    /// <paramref name="configured"/>; an unusable variable is reported through
    /// <paramref name="warn"/> and ignored. The result is at least 1.
    /// </summary>
    public static int Resolve(string? environmentValue, int configured, Action<string>? warn)
    {
        if (!string.IsNullOrWhiteSpace(environmentValue))
        {
            if (int.TryParse(environmentValue.Trim(), out int fromEnv) && fromEnv > 0) return fromEnv;
            warn?.Invoke($"UVP_MAX_THREADS={environmentValue} is not a positive number; ignored");
        }
        return configured > 0 ? configured : Math.Max(1, Environment.ProcessorCount);
    }
}
