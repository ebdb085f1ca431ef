/*
 * Holds the outcome of a licence-key activation: the activation id on success, or an error
 * message.
 */
namespace SolneRel.Pro.Core;

/// <summary>
/// ActivateAsync fills in an empty string rather than null for whichever field does not apply.
/// </summary>
public sealed record PolarActivateResult(
    bool Ok,
    string ActivationId,
    string Error);
