/*
 * Declares the contract for choosing between local and account mode. Callers read the current mode
 * and whether a choice was made, switch or reset asynchronously, and subscribe to ModeChanged,
 * which carries a DesktopAppMode.
 */
using System.Text.Json;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.Content;

public interface IDesktopAppModeService
{
    DesktopAppMode CurrentMode { get; }

    bool HasCompletedSelection { get; }

    event EventHandler<DesktopAppMode>? ModeChanged;

    Task EnterLocalModeAsync(
        CancellationToken cancellationToken = default);

    Task EnterAccountModeAsync(
        CancellationToken cancellationToken = default);

    Task ResetSelectionAsync(
        CancellationToken cancellationToken = default);
}

public enum DesktopAppMode
{
    Local,
    Account
}
