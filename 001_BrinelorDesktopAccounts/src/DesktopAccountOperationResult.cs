/*
 * Immutable records for the signed-in account state and for the outcome of an account operation;
 * SignedOut is the empty state a session starts from and returns to.
 */
namespace Brinelor.Desktop.Accounts;

public sealed record DesktopAccountSnapshot(
    bool IsAuthenticated,
    string Account,
    string UserId,
    DateTimeOffset? ExpiresAt,
    bool CanRefresh,
    DesktopAccountRegion? Region = null)
{
    public static DesktopAccountSnapshot SignedOut { get; } = new(
        false,
        string.Empty,
        string.Empty,
        null,
        false);
}

public sealed record DesktopAccountOperationResult(
    bool Succeeded,
    DesktopAccountOperationCode Code,
    int? HttpStatusCode = null);
