/*
 * Describes one row of the pre-slicing readiness list and the overall result. Each item carries
 * its pass state, its tone and an optional action. The result bundles the items with a workspace
 * snapshot and the blocking status and summary messages.
 */
using System.Windows.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record SlicingReadinessItem(
    SlicingReadinessKind Kind,
    string Title,
    string Status,
    string Message,
    PpSemanticTone Tone,
    bool IsPassed,
    bool IsAdvisory = false,
    string ActionText = "",
    ICommand? ActionCommand = null,
    bool IsChecking = false,
    bool IsPending = false)
{
    /// <summary>
    /// Checking or pending wins over advisory, and advisory wins over passed. For example, a passed
    /// advisory item still shows "!".
    /// </summary>
    public string DisplayMark => IsChecking || IsPending
        ? "…"
        : IsAdvisory
        ? "!"
        : IsPassed
            ? "✓"
            : "×";

    /// <summary>
    /// An action appears only when there is both a command and non-blank text for it.
    /// </summary>
    public bool HasAction => ActionCommand is not null && !string.IsNullOrWhiteSpace(ActionText);
}

internal sealed record SlicingReadinessResult(
    bool CanSlice,
    DesktopDisplayMessage BlockingStatus,
    DesktopDisplayMessage BlockingSummary,
    ModelWorkspaceSnapshot Workspace,
    IReadOnlyList<SlicingReadinessItem> Items);
