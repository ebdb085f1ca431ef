namespace SolneRel.Pro.Core;

/// <summary>
/// ProductId defaults to null, so callers may omit it.
/// </summary>
public sealed record PolarValidateResult(
    bool Ok,
    string Status,
    DateTimeOffset? ExpiresAt,
    string? BenefitId,
    string? Error,
    string? ProductId = null);

/// <summary>
/// Unlike validation, Error here is non-nullable.
/// </summary>
public sealed record PolarActivateResult(
    bool Ok,
    string ActivationId,
    string Error);
