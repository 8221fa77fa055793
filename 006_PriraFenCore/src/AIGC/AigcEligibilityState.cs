/*
 * Lists the states of an AIGC eligibility check: not yet known, refreshing, allowed, denied, or a
 * failed refresh.
 */
namespace PriraFen.Core.AIGC;

public enum AigcEligibilityState
{
  Unknown = 0,
  Refreshing = 1,
  Allowed = 2,
  Denied = 3,
  RefreshFailed = 4,
}
