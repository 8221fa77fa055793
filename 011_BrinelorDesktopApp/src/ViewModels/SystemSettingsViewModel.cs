/*
 * Turns update-check results and update failures into localized display messages. It also decides
 * which failures are worth a crash report. A result is classed by the three states of
 * IsUpdateAvailable, and an available update also lists its changed components. Failures are
 * classed by exception type in switch arms that match in order, so an exception goes to the first
 * arm its type satisfies.
 */
using System.IO;
using System.Net.Http;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;

namespace Brinelor.Desktop.App.ViewModels;

internal static class DesktopUpdateResultPresentation
{
    internal static DesktopDisplayMessage Create(DesktopUpdateCheckResult result, IDesktopLocalizationService texts)
    {
        // A null IsUpdateAvailable gives a message with only the version, and an empty string when
        // the version is unknown.
        if (result.IsUpdateAvailable is null)
        {
            return DesktopDisplayMessage.Resource(
                "Updates.NoActivation",
                DesktopDisplayMessage.Raw(result.ProductVersion ?? string.Empty));
        }

        if (result.IsUpdateAvailable is false)
        {
            return DesktopDisplayMessage.Resource(
                "Updates.Current",
                DesktopDisplayMessage.Raw(result.Channel),
                DesktopDisplayMessage.Raw(result.ProductVersion ?? string.Empty));
        }

        // Known component ids map to their own keys, and every other id shares the Other label.
        // For ["app-core", "x"] the text is the AppCore label, a comma, then the Other label. An
        // empty list gives an empty string.
        var changedComponents = string.Join(
            ", ",
            result.ChangedComponentIds.Select(componentId => texts[componentId switch
            {
                "app-core" => "Settings.Update.Component.AppCore",
                "profile-pack" => "Settings.Update.Component.ProfilePack",
                "slicer-orca" => "Settings.Update.Component.SlicerOrca",
                "update-manager" => "Settings.Update.Component.UpdateManager",
                _ => "Settings.Update.Component.Other"
            }]));

        // Both the available and the downgrade case pass the same version and component arguments;
        // only the resource key differs.
        return DesktopDisplayMessage.Resource(
            result.IsDowngrade ? "Updates.Older" : "Updates.Available",
            DesktopDisplayMessage.Raw(result.ProductVersion ?? string.Empty),
            DesktopDisplayMessage.Raw(changedComponents));
    }
}

internal static class DesktopUpdateFailurePresentation
{
    /// <summary>
    /// SoftwareClientRejectedException is tested first, so it wins over any later arm it also
    /// matches. FileNotFoundException and other IOException subclasses fall to ReadState, because
    /// no earlier arm matches them. Unmatched types report the exception's type name along with its
    /// message.
    /// </summary>
    internal static DesktopDisplayMessage CreateCheckFailure(Exception exception) => exception switch
    {
        SoftwareClientRejectedException => WithDetail("Settings.Update.Failure.ServerRejected", exception),
        HttpRequestException => WithDetail("Settings.Update.Failure.Network", exception),
        CryptographicException => WithDetail("Settings.Update.Failure.Signature", exception),
        JsonException or InvalidDataException => WithDetail("Settings.Update.Failure.InvalidFeed", exception),
        UnauthorizedAccessException => WithDetail("Settings.Update.Failure.TrustState", exception),
        IOException => WithDetail("Settings.Update.Failure.ReadState", exception),
        InvalidOperationException => WithDetail("Settings.Update.Failure.UnsafeCheck", exception),
        _ => DesktopDisplayMessage.Resource(
            "Settings.Update.Failure.UnexpectedCheck",
            DesktopDisplayMessage.Raw(exception.GetType().Name),
            DesktopErrorPresentation.CreateMessage(exception))
    };

    /// <summary>
    /// FileNotFoundException comes before IOException so a missing manager gets its own key, which
    /// carries no detail text.
    /// </summary>
    internal static DesktopDisplayMessage CreateManagerFailure(Exception exception) => exception switch
    {
        FileNotFoundException => DesktopDisplayMessage.Resource("Settings.Update.Failure.ManagerMissing"),
        UnauthorizedAccessException => WithDetail("Settings.Update.Failure.ManagerPermission", exception),
        System.ComponentModel.Win32Exception => WithDetail("Settings.Update.Failure.ManagerStart", exception),
        IOException => WithDetail("Settings.Update.Failure.ManagerState", exception),
        InvalidOperationException => WithDetail("Settings.Update.Failure.ManagerEntry", exception),
        _ => DesktopDisplayMessage.Resource(
            "Settings.Update.Failure.UnexpectedManager",
            DesktopDisplayMessage.Raw(exception.GetType().Name),
            DesktopErrorPresentation.CreateMessage(exception))
    };

    private static DesktopDisplayMessage WithDetail(string key, Exception exception) =>
        DesktopDisplayMessage.Resource(key, DesktopErrorPresentation.CreateMessage(exception));

    /// <summary>
    /// Signature and feed-format failures always count as crashes. Other types count unless they
    /// are, or derive from, one of the listed types. So a FileNotFoundException or
    /// TaskCanceledException returns false, and a NullReferenceException returns true.
    /// </summary>
    internal static bool ShouldReportCrash(Exception exception) =>
        exception is CryptographicException or JsonException or InvalidDataException ||
        exception is not (HttpRequestException or IOException or UnauthorizedAccessException or
        InvalidOperationException or System.ComponentModel.Win32Exception or OperationCanceledException);
}
