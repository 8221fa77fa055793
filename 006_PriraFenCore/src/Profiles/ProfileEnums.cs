/*
 * Follow button states, and library save results where a save can succeed with cleanup still
 * pending.
 */
namespace PriraFen.Core.Profiles;

public enum FollowRelationButtonState
{
  Follow = 0,
  Followed = 1,
  Mutual = 2,
}

public enum LibrarySaveResult
{
  Failed = 0,
  Saved = 1,
  SavedWithCleanupPending = 2,
}
