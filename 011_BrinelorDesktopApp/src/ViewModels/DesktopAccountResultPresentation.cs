/*
 * Turns the outcome of an account operation into what the login panel shows: a resource-backed
 * message and a notice severity. Create maps each result code to a resource key, a
 * PpLoginNoticeKind and format arguments, then wraps the key and arguments in a
 * DesktopDisplayMessage inside this record. The region display name reaches the message only for
 * the three signed-in codes.
 */
using System;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

internal sealed record DesktopAccountResultPresentation(
    DesktopDisplayMessage Message,
    PpLoginNoticeKind NoticeKind)
{
    /// <summary>
    /// regionDisplayName is read only for SignedIn, SignedInPersistenceFailed and
    /// SignedInPersistenceUnsupported, where it becomes the single format argument; every other
    /// code gets an empty argument array and ignores it.
    /// </summary>
    internal static DesktopAccountResultPresentation Create(
        DesktopAccountOperationResult result,
        string regionDisplayName)
    {
        // Several codes share text. ConfigurationUnavailable and ServiceUnavailable both use the
        // service-unavailable key with Warning, and SessionExpired and CredentialsRejected both
        // show the expired-session key with Danger. Any code without an arm throws
        // ArgumentOutOfRangeException carrying that code, so a new DesktopAccountOperationCode
        // value needs an arm here before it can be shown.
        var (key, notice, arguments) = result.Code switch
        {
            DesktopAccountOperationCode.ConfigurationUnavailable =>
                ("Account.Runtime.ServiceUnavailable", PpLoginNoticeKind.Warning, Array.Empty<object>()),
            DesktopAccountOperationCode.InvalidInput =>
                ("Account.Runtime.InvalidInput", PpLoginNoticeKind.Danger, Array.Empty<object>()),
            DesktopAccountOperationCode.Superseded =>
                ("Account.Runtime.Superseded", PpLoginNoticeKind.Info, Array.Empty<object>()),
            DesktopAccountOperationCode.SignedIn =>
                ("Account.Runtime.SignedIn", PpLoginNoticeKind.Info, new object[] { regionDisplayName }),
            DesktopAccountOperationCode.SignedInPersistenceFailed =>
                ("Account.Runtime.SignedInSaveFailed", PpLoginNoticeKind.Warning, new object[] { regionDisplayName }),
            DesktopAccountOperationCode.SignedInPersistenceUnsupported =>
                ("Account.Runtime.SignedInSaveUnsupported", PpLoginNoticeKind.Warning, new object[] { regionDisplayName }),
            DesktopAccountOperationCode.AuthenticationRejected =>
                ("Account.Runtime.AuthenticationRejected", PpLoginNoticeKind.Danger, Array.Empty<object>()),
            DesktopAccountOperationCode.ServiceUnavailable =>
                ("Account.Runtime.ServiceUnavailable", PpLoginNoticeKind.Warning, Array.Empty<object>()),
            DesktopAccountOperationCode.InvalidResponse =>
                ("Account.Runtime.InvalidResponse", PpLoginNoticeKind.Danger, Array.Empty<object>()),
            DesktopAccountOperationCode.NotSignedIn =>
                ("Account.Runtime.NotSignedIn", PpLoginNoticeKind.Info, Array.Empty<object>()),
            DesktopAccountOperationCode.SessionValid =>
                ("Account.Runtime.SessionValid", PpLoginNoticeKind.Info, Array.Empty<object>()),
            DesktopAccountOperationCode.SessionExpired or
            DesktopAccountOperationCode.CredentialsRejected =>
                ("Account.Runtime.SessionExpired", PpLoginNoticeKind.Danger, Array.Empty<object>()),
            DesktopAccountOperationCode.SessionRefreshed =>
                ("Account.Runtime.SessionRefreshed", PpLoginNoticeKind.Info, Array.Empty<object>()),
            DesktopAccountOperationCode.RefreshUnavailable =>
                ("Account.Runtime.RefreshUnavailable", PpLoginNoticeKind.Warning, Array.Empty<object>()),
            _ => throw new ArgumentOutOfRangeException(nameof(result), result.Code, null)
        };

        return new DesktopAccountResultPresentation(
            DesktopDisplayMessage.Resource(key, arguments),
            notice);
    }
}
