/*
 * Immutable positional record holding a validation outcome; ProductId defaults to null when
 * omitted.
 */
namespace SolneRel.Pro.Core;

public sealed record PolarValidateResult(
    bool Ok,
    string Status,
    DateTimeOffset? ExpiresAt,
    string? BenefitId,
    string? Error,
    string? ProductId = null);
