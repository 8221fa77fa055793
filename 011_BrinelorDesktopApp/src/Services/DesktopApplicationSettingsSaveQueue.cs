/*
 * Applies application settings changes to the store one at a time, in the order they were queued.
 * Each public Queue method wraps its values in a function that rewrites the settings record.
 * QueueUpdateAsync chains that function behind the current pending save under a lock, so each
 * update reads what the earlier ones wrote. A failed save does not block later ones, and its
 * exception reaches only the task returned to the caller that queued it. FlushAsync waits until no
 * further save has been queued behind the one it awaited.
 */
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Groups the toggles that QueueAsync writes together in one update.
/// </summary>
internal readonly record struct ImmediateApplicationSettings(
    bool AutoSaveSlicingProjects,
    bool AutoOpenRecentSlicingProject,
    DesktopRenderingModePreference RenderingMode,
    bool InvertViewportHorizontalRotation,
    bool InvertViewportVerticalRotation,
    bool InvertViewportWheelZoom);

internal sealed class DesktopApplicationSettingsSaveQueue
{
    private readonly DesktopApplicationSettingsStore _store;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Tail of the save chain, replaced only under _syncRoot. It starts completed, so the first
    /// queued update runs without waiting.
    /// </summary>
    private Task _pendingSave = Task.CompletedTask;

    public DesktopApplicationSettingsSaveQueue(DesktopApplicationSettingsStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public Task QueueAsync(ImmediateApplicationSettings values)
    {
        return QueueUpdateAsync(settings => settings with
        {
            AutoSaveSlicingProjects = values.AutoSaveSlicingProjects,
            AutoOpenRecentSlicingProject = values.AutoOpenRecentSlicingProject,
            DebugGpuRenderingEnabled = values.RenderingMode == DesktopRenderingModePreference.Automatic,
            RenderingMode = values.RenderingMode,
            InvertViewportHorizontalRotation = values.InvertViewportHorizontalRotation,
            InvertViewportVerticalRotation = values.InvertViewportVerticalRotation,
            InvertViewportWheelZoom = values.InvertViewportWheelZoom
        });
    }

    public Task QueueLayoutAsync(bool collapsed, double panelWidth)
    {
        return QueueUpdateAsync(settings => settings with
        {
            IsNavigationCollapsed = collapsed,
            SlicingPreparePanelWidthDip = DesktopLayoutPreferences.NormalizePanelWidth(panelWidth)
        });
    }

    public Task QueueEditorModeAsync(DesktopCadEditorModePreference mode)
    {
        // Any value outside these two members, such as an out-of-range cast, is ignored and the
        // store is not touched.
        var valid = mode is DesktopCadEditorModePreference.Simple or DesktopCadEditorModePreference.Professional;
        return valid
            ? QueueUpdateAsync(settings => settings with { EditorMode = mode })
            : Task.CompletedTask;
    }

    public Task QueueRecentTemplateFontsAsync(IReadOnlyList<DesktopTemplateFontPreference> fonts)
    {
        // Keeps at most the first eight entries, in the order given.
        return QueueUpdateAsync(settings => settings with
        {
            RecentTemplateFonts = fonts.Take(8).ToArray()
        });
    }

    public Task QueueTemplateFavoritesAsync(
        IReadOnlyList<DesktopTemplateFontPreference> fonts,
        IReadOnlyList<string> recentPatterns,
        IReadOnlyList<string> favoritePatterns)
    {
        return QueueUpdateAsync(settings => settings with
        {
            FavoriteTemplateFonts = fonts
                .Where(font => font.IsValid)
                .Distinct()
                .Take(24)
                .ToArray(),
            RecentTemplatePatterns = DesktopTemplatePatternPreference.Sanitize(
                recentPatterns,
                12),
            FavoriteTemplatePatterns = DesktopTemplatePatternPreference.Sanitize(
                favoritePatterns,
                48)
        });
    }

    public Task QueueTemplateAccentAsync(string? color)
    {
        return QueueUpdateAsync(settings => settings with
        {
            TemplateAccentColorHex = DesktopApplicationSettings.IsValidAccentColor(color) ? color : null
        });
    }

    public Task QueueAppearanceAsync(
        DesktopThemePreference theme,
        DesktopUiScalePreference scale,
        DesktopStartupPage startup)
    {
        return QueueUpdateAsync(settings => settings with
        {
            Theme = theme,
            UiScale = scale,
            StartupPage = startup
        });
    }

    private Task QueueUpdateAsync(Func<DesktopApplicationSettings, DesktopApplicationSettings> update)
    {
        // Reading and replacing the tail together keeps two callers from chaining behind the same
        // previous save. Without that, their updates could run against the store concurrently.
        lock (_syncRoot)
        {
            var previous = _pendingSave;
            _pendingSave = SaveAfterAsync(previous, update);
            return _pendingSave;
        }
    }

    public async Task FlushAsync()
    {
        // Saves may be queued while this method awaits, so it loops until the tail it awaited is
        // still the current one.
        while (true)
        {
            Task pendingSave;
            lock (_syncRoot)
            {
                pendingSave = _pendingSave;
            }

            try
            {
                await pendingSave.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // the caller that requested the save owns notification and recovery
            }

            lock (_syncRoot)
            {
                // Reference equality shows that nothing was queued during the await. Otherwise the
                // loop awaits the newer tail.
                if (ReferenceEquals(pendingSave, _pendingSave))
                {
                    break;
                }
            }
        }
    }

    private async Task SaveAfterAsync(
        Task previousSave,
        Func<DesktopApplicationSettings, DesktopApplicationSettings> update)
    {
        try
        {
            // Waiting for the previous save keeps the order. Its failure is ignored here because
            // its own caller already holds that task.
            await previousSave.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // a previous failed update must not permanently drop later layout changes
        }

        await _store.UpdateAsync(update).ConfigureAwait(false);
    }
}
