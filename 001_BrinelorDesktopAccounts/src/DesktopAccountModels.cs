/*
 * Enumerations shared by the account code: the two account regions, and the outcome codes reported
 * by sign-in, refresh and sign-out operations.
 */
namespace Brinelor.Desktop.Accounts;

public enum DesktopAccountRegion
{
    China,
    Global
}

public enum DesktopAccountOperationCode
{
    ConfigurationUnavailable,
    InvalidInput,
    Superseded,
    SignedIn,
    SignedInPersistenceFailed,
    SignedInPersistenceUnsupported,
    AuthenticationRejected,
    ServiceUnavailable,
    InvalidResponse,
    NotSignedIn,
    SessionValid,
    SessionExpired,
    SessionRefreshed,
    CredentialsRejected,
    RefreshUnavailable
}
