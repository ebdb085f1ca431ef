/*
 * Tiers that a benefit id or legacy key prefix resolves to.
 */
namespace SolneRel.Pro.Core;

/// <summary>
/// Seals include each tier's number, so reordering unseals stored rows.
/// </summary>
public enum LicenseTier {
  /// <summary>
  /// Returned when no id or prefix matches.
  /// </summary>
  None,
  View,
  EditUpgrade,
  Trial
}
