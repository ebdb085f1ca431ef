/*
 * Declares eight license states as enum values, numbered from zero by default.
 */
namespace SolneRel.Pro.Core;

public enum ProLicenseState {
  Unactivated,
  Trial,
  Active,
  Grace,
  Revoked,
  Expired,
  Invalid,
  NeedsRecheck
}
