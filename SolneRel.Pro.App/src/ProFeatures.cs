/*
 * Features this build turns on. Command Mode lets the search box take a uvg pipeline (with the
 * setting on as well).
 */
namespace SolneRel.Pro.App;

public static class ProFeatures
{
    public const bool CommandMode = true;
}
