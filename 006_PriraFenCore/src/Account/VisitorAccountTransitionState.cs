/*
 * Pure transitions over an immutable visitor and pending-login pair, so callers must keep the
 * returned record. Whether visitor status survives is decided at login, failure, cancel,
 * completion and restart.
 */
namespace PriraFen.Core.Account;

public sealed record VisitorAccountTransitionState(bool IsVisitor, bool IsAccountLoginPending);

public enum VisitorAuthenticationFailureDestination
{
  StandardLogin = 0,
  RecoverableLogin = 1,
  VisitorHome = 2,
}

public static class VisitorAccountTransitionPolicy
{
  public static VisitorAccountTransitionState EnterVisitor() => new(true, false);

  /// <summary>
  /// Only a visitor gets a pending login; a non-visitor gets both flags cleared.
  /// </summary>
  public static VisitorAccountTransitionState BeginAccountLogin(VisitorAccountTransitionState current) =>
    current.IsVisitor ? new(true, true) : new(false, false);

  public static VisitorAccountTransitionState PreserveAfterAuthenticationFailure(VisitorAccountTransitionState current) =>
    current;

  /// <summary>
  /// A pending login outranks visitor status: (true, true) gives RecoverableLogin, (true, false)
  /// gives VisitorHome, and (false, false) gives StandardLogin.
  /// </summary>
  public static VisitorAuthenticationFailureDestination ResolveAuthenticationFailureDestination(
    VisitorAccountTransitionState current) =>
    current.IsAccountLoginPending
      ? VisitorAuthenticationFailureDestination.RecoverableLogin
      : current.IsVisitor
        ? VisitorAuthenticationFailureDestination.VisitorHome
        : VisitorAuthenticationFailureDestination.StandardLogin;

  /// <summary>
  /// Only (false, false) stays a non-visitor; any other pair, even (false, true), becomes a visitor
  /// with no pending login.
  /// </summary>
  public static VisitorAccountTransitionState CancelAccountLogin(VisitorAccountTransitionState current) =>
    !current.IsVisitor && !current.IsAccountLoginPending ? new(false, false) : new(true, false);

  public static VisitorAccountTransitionState CompleteAccountLogin(VisitorAccountTransitionState current) =>
    new(false, false);

  /// <summary>
  /// With no authenticated account, or with the preserve flag set, this acts as cancel. For
  /// example, (true, true) with an account and no flag ends as (false, false).
  /// </summary>
  public static VisitorAccountTransitionState RecoverAfterRestart(
    VisitorAccountTransitionState current,
    bool hasAuthenticatedAccount,
    bool preserveExplicitVisitor = false) =>
    !hasAuthenticatedAccount || preserveExplicitVisitor
      ? CancelAccountLogin(current)
      : new(false, false);

  public static VisitorAccountTransitionState CompleteAccountLogout() => new(false, false);
}
