using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Selectable printer profile with its slicing engine, profile directory and approval state.</summary>
public sealed record PrinterProfileOption(
    string DisplayName,
    SlicerEngineKind Engine,
    string ProfileDirectoryName,
    string Mode,
    string Material,
    string Quality,
    string Printer,
    int ExtruderCount = 1,
    bool IsSlicingApproved = true,
    string? ApprovalMessage = null,
    int MaterialSlotCount = 1,
    bool IsSingleExtruderMultiMaterial = false,
    bool? HasHeatedBed = null) : INotifyPropertyChanged
{
    /// <summary>Returns compact secondary text that remains live-updatable without allocating row identity.</summary>
    public string SecondaryText => GetPresentation().SecondaryText;

    /// <summary>Returns compact status text that remains live-updatable without allocating row identity.</summary>
    public string ApprovalStatusText => GetPresentation().ApprovalStatusText;

    /// <summary>Returns the updated automation name after localized row copy changes.</summary>
    public string AutomationName => $"{DisplayName} · {SecondaryText} · {ApprovalStatusText}";

    /// <summary>Returns compact selected-content text that remains live-updatable.</summary>
    public override string ToString() => GetPresentation().SelectionText;

    /// <summary>Raised when localized preset row copy changes without rerunning the printer query.</summary>
    public event PropertyChangedEventHandler? PropertyChanged
    {
        // Handlers attach to the side state rather than the record, so record equality, hashing
        // and `with` copies never involve subscribers or localized text. A `with` copy gets its
        // own fresh state.
        add => GetPresentation().PropertyChanged += value;
        remove => GetPresentation().PropertyChanged -= value;
    }

    internal void RefreshLocalizedText(IDesktopLocalizationService texts)
    {
        ArgumentNullException.ThrowIfNull(texts);
        // A single-extruder multi-material profile takes precedence over the nozzle count, so the
        // slot count is shown instead of ExtruderCount.
        var secondaryText = IsSingleExtruderMultiMaterial
            ? texts.Format("Slice.PrinterProfile.MultiMaterial", MaterialSlotCount, ProfileDirectoryName)
            : ExtruderCount == 1
                ? texts.Format("Slice.PrinterProfile.SingleNozzle", ProfileDirectoryName)
                : texts.Format("Slice.PrinterProfile.MultiNozzle", ExtruderCount, ProfileDirectoryName);
        var approvalStatusText = texts[IsSlicingApproved
            ? "Slice.PrinterProfile.Approved"
            : "Slice.PrinterProfile.Review"];
        var selectionText = IsSlicingApproved
            ? DisplayName
            : texts.Format("Slice.PrinterProfile.SelectionReview", DisplayName);
        // Only values that differ raise notifications, so calling this again with the same service
        // stays silent.
        GetPresentation().Update(secondaryText, approvalStatusText, selectionText);
    }

    /// <summary>
    /// The state is keyed by reference, so two equal records still hold separate text and handlers.
    /// The first access seeds fixed English text, which stays until RefreshLocalizedText replaces
    /// it.
    /// </summary>
    private PresentationState GetPresentation() => Presentations.GetValue(this, option =>
    {
        var secondary = option.IsSingleExtruderMultiMaterial
            ? $"1 nozzle/{option.MaterialSlotCount} colors · {option.ProfileDirectoryName}"
            : option.ExtruderCount == 1
                ? $"1 nozzle · {option.ProfileDirectoryName}"
                : $"{option.ExtruderCount} nozzles · {option.ProfileDirectoryName}";
        return new PresentationState(
            option,
            secondary,
            option.IsSlicingApproved ? "Ready" : "Review",
            option.IsSlicingApproved ? option.DisplayName : $"{option.DisplayName} · Review");
    });

    private static readonly ConditionalWeakTable<PrinterProfileOption, PresentationState> Presentations = new();

    private sealed class PresentationState
    {
        private readonly PrinterProfileOption _owner;
        private string _secondaryText;
        private string _approvalStatusText;
        private string _selectionText;

        public PresentationState(PrinterProfileOption owner, string secondaryText, string approvalStatusText, string selectionText)
        {
            _owner = owner;
            _secondaryText = secondaryText;
            _approvalStatusText = approvalStatusText;
            _selectionText = selectionText;
        }

        internal string SecondaryText => _secondaryText;
        internal string ApprovalStatusText => _approvalStatusText;
        internal string SelectionText => _selectionText;
        internal event PropertyChangedEventHandler? PropertyChanged;

        internal void Update(string secondaryText, string approvalStatusText, string selectionText)
        {
            // The non-short-circuit `|` makes both setters run and raise their own events even
            // when the first one reports a change.
            var changed = SetField(ref _secondaryText, secondaryText, nameof(SecondaryText))
                | SetField(ref _approvalStatusText, approvalStatusText, nameof(ApprovalStatusText));
            // An empty property name tells bindings that every property changed, which refreshes
            // content bound through ToString. It is left out of `changed` because AutomationName
            // does not include the selection text.
            SetField(ref _selectionText, selectionText, string.Empty);
            if (changed)
            {
                // AutomationName is computed from the other two values, so it is raised once after
                // both have settled.
                PropertyChanged?.Invoke(_owner, new PropertyChangedEventArgs(nameof(PrinterProfileOption.AutomationName)));
            }
        }

        private bool SetField(ref string field, string value, string propertyName)
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return false;
            }
            field = value;
            PropertyChanged?.Invoke(_owner, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}

/// <summary>Closes the print-submit and application-close operation window atomically.</summary>
internal sealed class PrintOperationLifecycle
{
    /// <summary>
    /// 0 means idle, 1 means a submission is running and 2 means the app is closing. Each begin
    /// call succeeds only from 0, so a submission and a close can never both hold the window.
    /// </summary>
    private int _state;

    public bool TryBeginSubmission() => Interlocked.CompareExchange(ref _state, 1, 0) == 0;

    public bool TryBeginClosing() => Interlocked.CompareExchange(ref _state, 2, 0) == 0;

    /// <summary>
    /// This resets only from 1, so a late end never clears a close that is in progress, and the
    /// same holds the other way for CancelClosing.
    /// </summary>
    public void EndSubmission() => Interlocked.CompareExchange(ref _state, 0, 1);

    public void CancelClosing() => Interlocked.CompareExchange(ref _state, 0, 2);
}

/// <summary>One completed off-thread geometry-analysis request or its terminal non-result.</summary>
internal sealed record QuickPrintGeometryOutcome(
    QuickPrintGeometryAnalysis? Analysis,
    Exception? Error,
    bool Cancelled);

/// <summary>Allows one in-flight geometry request and discards results replaced by a newer model request.</summary>
internal sealed class QuickPrintGeometrySession
{
    private CancellationTokenSource? _current;

    /// <summary>Cancels the current flight at a model, printer, or authentication boundary.</summary>
    public void Invalidate()
    {
        // The field is cleared before cancelling, so a flight that finishes during cancellation
        // sees it was replaced and returns null.
        var current = _current;
        _current = null;
        current?.Cancel();
    }

    /// <summary>Runs analysis off the UI thread and returns null when a newer request replaced it.</summary>
    public async Task<QuickPrintGeometryOutcome?> RunAsync(
        Func<CancellationToken, Task<QuickPrintGeometryAnalysis>> analyze,
        CancellationToken cancellationToken)
    {
        // Any earlier flight is cancelled first, so at most one request is linked at a time.
        Invalidate();
        // The linked source also trips when the caller's token is cancelled, so both kinds of
        // cancellation end up in the cancelled outcome.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _current = request;
        QuickPrintGeometryOutcome outcome;
        try
        {
            var analysis = await analyze(request.Token);
            // An analysis that finished after cancellation is still reported as cancelled rather
            // than as a result.
            request.Token.ThrowIfCancellationRequested();
            outcome = new QuickPrintGeometryOutcome(analysis, null, false);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            outcome = new QuickPrintGeometryOutcome(null, null, true);
        }
        catch (Exception exception)
        {
            outcome = new QuickPrintGeometryOutcome(null, exception, false);
        }
        // A newer RunAsync or Invalidate replaced this request, so its outcome is dropped. The
        // source is still disposed by `using`.
        if (!ReferenceEquals(_current, request))
        {
            return null;
        }
        _current = null;
        return outcome;
    }
}

/// <summary>Preserves an automatic support selection until the person changes the support control.</summary>
internal sealed class QuickPrintSupportPreference
{
    private bool _hasUserChoice;

    /// <summary>Resets the explicit support choice for a newly selected model.</summary>
    public void BeginModel()
    {
        _hasUserChoice = false;
    }

    /// <summary>Records an explicit support choice for the current model.</summary>
    public void RecordUserChoice()
    {
        _hasUserChoice = true;
    }

    /// <summary>Returns whether geometry may fill support without erasing explicit or already-stacked support.</summary>
    public bool ShouldEnable(bool hasOverhang, bool enabled)
    {
        // Support is switched on only when there is an overhang, it is currently off and the
        // person has not chosen for this model. The method never asks for support to be turned
        // off.
        return hasOverhang && !enabled && !_hasUserChoice;
    }
}

/// <summary>Owns the linear Quick-Print path while its header stays alive across wizard steps.</summary>
internal sealed class QuickPrintWizardState : ObservableObject
{
    private QuickPrintWizardStep _step;
    private string? _reviewedArtifactId;
    private bool _isSubmitting;

    /// <summary>Gets the active linear Quick-Print step.</summary>
    public QuickPrintWizardStep Step
    {
        get => _step;
        private set
        {
            if (SetProperty(ref _step, value))
            {
                OnPropertyChanged(nameof(IsActive));
                OnPropertyChanged(nameof(CanExit));
            }
        }
    }

    /// <summary>Gets the immutable review identity carried by the exact armed send.</summary>
    public string? ReviewedArtifactId
    {
        get => _reviewedArtifactId;
        private set => SetProperty(ref _reviewedArtifactId, value);
    }

    /// <summary>Gets the shared network-submit fence.</summary>
    public bool IsSubmitting
    {
        get => _isSubmitting;
        private set
        {
            if (SetProperty(ref _isSubmitting, value))
            {
                OnPropertyChanged(nameof(CanExit));
            }
        }
    }

    /// <summary>Gets whether the header exit affordance is visible.</summary>
    public bool IsActive => Step != QuickPrintWizardStep.None;

    /// <summary>Gets whether the person may leave without abandoning a network submit.</summary>
    public bool CanExit => IsActive && !IsSubmitting;

    /// <summary>Enters printer selection and clears prior step-local evidence.</summary>
    public void Start()
    {
        // Restarting is refused while a send is running, so the in-flight artifact's state is
        // kept.
        if (IsSubmitting)
        {
            return;
        }
        ReviewedArtifactId = null;
        IsSubmitting = false;
        Step = QuickPrintWizardStep.PickPrinter;
    }

    /// <summary>Advances from a confirmed printer to model selection.</summary>
    public bool PrinterSelected()
    {
        if (Step != QuickPrintWizardStep.PickPrinter)
        {
            return false;
        }
        Step = QuickPrintWizardStep.PickModel;
        return true;
    }

    /// <summary>Advances from a confirmed model to editable slice settings.</summary>
    public bool ModelSelected()
    {
        if (Step != QuickPrintWizardStep.PickModel)
        {
            return false;
        }
        // Choosing a model again always discards any earlier review.
        ReviewedArtifactId = null;
        Step = QuickPrintWizardStep.Confirm;
        return true;
    }

    /// <summary>Advances only after the bounded slice completed for the reviewed model and profile.</summary>
    public bool SliceCompleted(string artifactId)
    {
        // A blank id throws instead of returning false, so a slice result without an identity can
        // never arm Send.
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactId);
        if (Step != QuickPrintWizardStep.Confirm)
        {
            return false;
        }
        ReviewedArtifactId = artifactId;
        Step = QuickPrintWizardStep.Send;
        return true;
    }

    /// <summary>Arms submission only for the currently reviewed immutable artifact.</summary>
    public bool BeginSubmitting(string artifactId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactId);
        // The comparison is ordinal and exact. After ReviewedArtifactId is cleared to null it
        // matches no valid id, so a send started before an invalidation is refused.
        if (IsSubmitting || Step != QuickPrintWizardStep.Send || !string.Equals(ReviewedArtifactId, artifactId, StringComparison.Ordinal))
        {
            return false;
        }
        IsSubmitting = true;
        return true;
    }

    /// <summary>Releases an admitted send whose network attempt failed without changing the reviewed artifact.</summary>
    public void SubmissionFailed()
    {
        // The step and the reviewed id stay as they are, so the same artifact can be sent again.
        IsSubmitting = false;
    }

    /// <summary>Applies only a task already admitted by exactly one Send-step activation.</summary>
    public void Complete()
    {
        // Completion is ignored unless this is the Send step and a submission was admitted, so a
        // late or duplicate completion does not move a new flow to Done.
        if (!IsSubmitting || Step != QuickPrintWizardStep.Send)
        {
            return;
        }
        IsSubmitting = false;
        Step = QuickPrintWizardStep.Done;
    }

    /// <summary>Invalidates send authority after printer transport or profile selection changes.</summary>
    public void InvalidateArtifact()
    {
        // This acts only in Confirm or Send and always lands on Confirm, which forces a fresh
        // slice before sending. It does nothing while a submit is running.
        if (!IsActive || IsSubmitting || Step is QuickPrintWizardStep.PickPrinter or QuickPrintWizardStep.PickModel or QuickPrintWizardStep.Done)
        {
            return;
        }
        ReviewedArtifactId = null;
        Step = QuickPrintWizardStep.Confirm;
    }

    /// <summary>Cancels Quick Print and returns to ordinary scene authority.</summary>
    public bool Exit()
    {
        if (!CanExit)
        {
            return false;
        }
        ReviewedArtifactId = null;
        IsSubmitting = false;
        Step = QuickPrintWizardStep.None;
        return true;
    }

    /// <summary>Closes the terminal summary without implying a second print attempt.</summary>
    public void Finish()
    {
        // Unlike Exit, this does not check the step, so it also closes from any step other than
        // Done, unless a send is running.
        if (IsSubmitting)
        {
            return;
        }
        ReviewedArtifactId = null;
        IsSubmitting = false;
        Step = QuickPrintWizardStep.None;
    }

    /// <summary>Preserves either prerequisite in place and invalidates the bounded review carried by send.</summary>
    public bool ReturnToSelection(bool changePrinter)
    {
        if (!IsActive || IsSubmitting || Step == QuickPrintWizardStep.Done)
        {
            return false;
        }
        ReviewedArtifactId = null;
        // Going back keeps the other selection in place, and the step-order checks then require
        // going forward again through Confirm.
        Step = changePrinter ? QuickPrintWizardStep.PickPrinter : QuickPrintWizardStep.PickModel;
        return true;
    }

    /// <summary>Checks whether an asynchronous result still belongs to the reviewed artifact.</summary>
    public bool IsReviewedArtifact(string? artifactId)
    {
        // Blank ids never match, even while no artifact has been reviewed.
        return !string.IsNullOrWhiteSpace(artifactId) && string.Equals(ReviewedArtifactId, artifactId, StringComparison.Ordinal);
    }
}
