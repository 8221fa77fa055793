/*
 * Display states of the system news view: loading, empty, failed or showing content.
 */
namespace PriraFen.Core.Chat;

public enum SystemNewsPresentationState
{
  Loading = 0,
  Empty = 1,
  Failed = 2,
  Content = 3,
}
