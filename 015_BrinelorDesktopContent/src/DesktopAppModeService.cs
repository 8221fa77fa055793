/*
 * Keeps the desktop app's mode (local or account) and whether the user has finished choosing it,
 * reading both once from the settings store at construction and writing each later change back to
 * it. Both Enter methods use one shared path that saves the mode, marks the choice complete and
 * may raise ModeChanged. Resetting clears only the completion flag.
 */
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.Content;

public sealed class DesktopAppModeService : IDesktopAppModeService
{
    private readonly DesktopApplicationSettingsStore _settingsStore;

    public DesktopAppModeService(
        DesktopApplicationSettingsStore settingsStore
    )
    {
        _settingsStore = settingsStore;

        DesktopApplicationSettings settings =
            _settingsStore.Load();

        CurrentMode = settings.Mode;
        HasCompletedSelection =
            settings.HasCompletedModeSelection;
    }

    public DesktopAppMode CurrentMode { get; private set; }

    public bool HasCompletedSelection { get; private set; }

    public event EventHandler<DesktopAppMode>? ModeChanged;

    public Task EnterLocalModeAsync(
        CancellationToken cancellationToken = default
    )
    {
        return ChangeModeAsync(
            DesktopAppMode.Local,
            cancellationToken
        );
    }

    public Task EnterAccountModeAsync(
        CancellationToken cancellationToken = default
    )
    {
        return ChangeModeAsync(
            DesktopAppMode.Account,
            cancellationToken
        );
    }

    public async Task ResetSelectionAsync(
        CancellationToken cancellationToken = default
    )
    {
        DesktopApplicationSettings settings =
            _settingsStore.Load();

        await _settingsStore.SaveAsync(
            settings with
            {
                HasCompletedModeSelection = false
            },
            cancellationToken
        ).ConfigureAwait(false);

        // No event is raised here and CurrentMode keeps its value, but because
        // HasCompletedSelection is now false, the next Enter call raises ModeChanged even if it
        // picks the same mode.
        HasCompletedSelection = false;
    }

    private async Task ChangeModeAsync(
        DesktopAppMode mode,
        CancellationToken cancellationToken
    )
    {
        DesktopApplicationSettings settings =
            _settingsStore.Load();

        // Entering local mode swaps a Library or Profile startup page for Home. For example, a
        // saved Library page becomes Home under Local but stays Library under Account.
        DesktopStartupPage startupPage =
            mode == DesktopAppMode.Local &&
            settings.StartupPage is
                DesktopStartupPage.Library or
                DesktopStartupPage.Profile
                ? DesktopStartupPage.Home
                : settings.StartupPage;

        // The save is awaited before the in-memory state changes, so a save that fails or is
        // cancelled leaves CurrentMode, HasCompletedSelection and listeners untouched.
        await _settingsStore.SaveAsync(
            settings with
            {
                Mode = mode,
                HasCompletedModeSelection = true,
                StartupPage = startupPage
            },
            cancellationToken
        ).ConfigureAwait(false);

        // This is computed before the properties are updated. The event fires on a real mode
        // switch or on the first completed choice, so re-entering the current mode after a choice
        // raises nothing.
        bool shouldRaise =
            CurrentMode != mode ||
            !HasCompletedSelection;

        CurrentMode = mode;
        HasCompletedSelection = true;

        if (shouldRaise)
        {
            ModeChanged?.Invoke(this, mode);
        }
    }
}
