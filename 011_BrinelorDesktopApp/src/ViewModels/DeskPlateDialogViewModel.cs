/*
 * Backs a popup dialog whose caller awaits a task that resolves to the key of the chosen action,
 * to the picked row's key, or to null on cancel or when a newer dialog replaces it. AskAsync
 * resets the dialog, builds one button per option tuple that calls Complete with that option's
 * key, and opens it. AskPickAsync adds a table of rows on top of that and keeps confirm disabled
 * until Pick selects a row. Expire turns an open dialog into a close-only notice while its caller
 * keeps waiting. DeskPlateNumber and DeskPlateProgress forward edits to callbacks, but values
 * pushed through Show do not fire them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>A keyed actionable desk-plate value with rejection-local draft feedback.</summary>
public sealed class DeskPlateNumber : ObservableObject
{
    private readonly Action<double> _changed;
    private readonly Action<string, string?>? _drafted;
    private double? _value;
    private bool _showing;
    private object? _draftRevision;

    public DeskPlateNumber(string automationId, string label, string unit,
        double minimum, double maximum, double step, int decimals,
        Action<double> changed, Action<string, string?>? drafted = null)
    {
        _changed = changed; _drafted = drafted;
        AutomationId = automationId; Label = label; Unit = unit;
        Minimum = minimum; Maximum = maximum; Step = step; DecimalPlaces = decimals;
    }

    public string AutomationId { get; }
    public string Label { get; }
    public string Unit { get; }
    public double Minimum { get; }
    public double Maximum { get; }
    public double Step { get; }
    public int DecimalPlaces { get; }

    public double? Value
    {
        get => _value;
        set
        {
            // Equals compares the boxed nullable values, so setting 2.5 over 2.5 (or null over
            // null) raises no notification and skips the callback.
            if (Equals(_value, value)) return;
            _value = value;
            OnPropertyChanged(nameof(Value));
            // A null value never reaches the callback, and neither does any value set during Show.
            if (!_showing && value is double actual) _changed(actual);
        }
    }

    public string? RawDraftText { get; private set; }
    public object? DraftRevision
    {
        get => _draftRevision;
        private set => SetProperty(ref _draftRevision, value);
    }

    /// <summary>
    /// The flag keeps a displayed value from echoing back as an edit, and finally clears it even if
    /// a change handler throws.
    /// </summary>
    public void Show(double? value) { _showing = true; try { Value = value; } finally { _showing = false; } }
    public void ReportDraft(string? raw, string? error)
    {
        // A null report while no draft is held is dropped, so the drafted callback fires only when
        // a draft appears, changes or clears.
        if (raw is null && RawDraftText is null) return;
        RawDraftText = raw;
        _drafted?.Invoke(raw, error);
    }
    /// <summary>
    /// Unlike ReportDraft, this sets the text without invoking the drafted callback.
    /// </summary>
    public void RestoreDraft(string? raw) => RawDraftText = raw;
    public void DiscardDraft()
    {
        RawDraftText = null;
        // A fresh object never equals the old one, so every discard raises a DraftRevision change
        // even when the text was already null.
        DraftRevision = new();
    }
}

/// <summary>A desk-plate progress capability.</summary>
public sealed partial class DeskPlateProgress : ObservableObject
{
    private readonly Action<int> _changed;
    private bool _showing;

    public DeskPlateProgress(string automationId, Action<int> changed)
    { _changed = changed; AutomationId = automationId; _label = ""; }

    public string AutomationId { get; }
    [ObservableProperty]
    private double _value;

    [ObservableProperty]
    private string _label;

    public void Show(double value, string label)
    { _showing = true; try { Value = value; Label = label; } finally { _showing = false; } }

    partial void OnValueChanged(double value)
    { if (!_showing) _changed((int)Math.Round(Math.Clamp(value, 0, 100), MidpointRounding.AwayFromZero)); }
}

/// <summary>One face's normal and up vectors.</summary>
public readonly record struct TemplateFaceView(System.Numerics.Vector3 Normal, System.Numerics.Vector3 Up);

/// <summary>A selectable table row of a pick dialog.</summary>
public sealed partial class DeskPlatePickRow : ObservableObject
{
    public DeskPlatePickRow(string key, string title, string detail, string automationId)
    { Key = key; Title = title; Detail = detail; AutomationId = automationId; CoverTone = "blue"; }

    public string Key { get; }
    public string Title { get; }
    public string Detail { get; }
    public string AutomationId { get; }
    public ICommand? Select { get; internal set; }
    public string? CoverId { get; init; }
    public string CoverTone { get; init; }
    public bool HasCover => CoverId is not null;
    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>Action-centered app popup projected as a desk plate.</summary>
public sealed partial class DeskPlateDialogViewModel : ObservableObject
{
    private TaskCompletionSource<string?>? _completion;
    private Func<DeskPlatePickRow, string>? _pickConfirmText;
    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPickRows))]
    private IReadOnlyList<DeskPlatePickRow> _pickRows = Array.Empty<DeskPlatePickRow>();
    public bool HasPickRows => PickRows.Count > 0;
    public DeskPlatePickRow? SelectedPick => PickRows.FirstOrDefault(r => r.IsSelected);

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private string _message = "";

    [ObservableProperty]
    private string _confirmText = "";

    public string ConfirmKey { get; private set; } = "";

    [ObservableProperty]
    private string _cancelText = "";

    [ObservableProperty]
    private IReadOnlyList<DeskPlateAction> _options = Array.Empty<DeskPlateAction>();

    [ObservableProperty]
    private IReadOnlyList<DeskPlateLine> _details = Array.Empty<DeskPlateLine>();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasImages))]
    private IReadOnlyList<DeskPlateImage> _images = Array.Empty<DeskPlateImage>();
    public bool HasImages => Images.Count > 0;

    [ObservableProperty]
    private bool _isConfirmEnabled = true;
    public bool HasConfirm => ConfirmText.Length > 0;

    /// <summary>Opens the popup and returns the chosen actionable key, or null.</summary>
    public Task<string?> AskAsync(string title, string message, string confirmKey, string confirmText,
        IEnumerable<(string Key, string Label, string Role)> options,
        IEnumerable<DeskPlateLine>? details = null, string? cancel = null,
        bool confirmEnabled = true, IEnumerable<DeskPlateImage>? images = null)
    {
        // A still-pending earlier caller is resolved with null before its source is replaced, so
        // its await does not hang.
        _completion?.TrySetResult(null);
        // Continuations run asynchronously, so the awaiting caller's code does not run inline
        // inside Complete while the dialog is still being reset.
        _completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pickConfirmText = null;
        PickRows = Array.Empty<DeskPlatePickRow>();
        Title = title; Message = message; ConfirmKey = confirmKey; ConfirmText = confirmText;
        CancelText = cancel ?? ControlLanguageSubscription.ResolveTexts()["Template.Host.Cancel"];
        // An empty confirm key disables confirm even when confirmEnabled is true.
        IsConfirmEnabled = confirmEnabled && confirmKey.Length > 0;
        Details = details?.ToArray() ?? Array.Empty<DeskPlateLine>();
        Images = images?.ToArray() ?? Array.Empty<DeskPlateImage>();
        // A "disabled" option gets no command and the "soft" role; every other option completes
        // with its own key, and its automation id is derived from that key.
        Options = options.Select(o => o.Role == "disabled"
            ? new DeskPlateAction(o.Label, null, $"Design.DeskPlate.Dialog.{o.Key}",
                "soft")
            : new DeskPlateAction(o.Label, new RelayCommand(() => Complete(o.Key)),
                $"Design.DeskPlate.Dialog.{o.Key}", o.Role)).ToArray();
        // HasConfirm is computed from ConfirmText and has no generated notification, so it is
        // raised by hand.
        OnPropertyChanged(nameof(HasConfirm));
        IsOpen = true;
        return _completion.Task;
    }

    /// <summary>Opens the popup with a table of rows of which exactly one can be picked.</summary>
    public Task<string?> AskPickAsync(string title, string message,
        IReadOnlyList<DeskPlatePickRow> rows, string idleConfirmText,
        Func<DeskPlatePickRow, string> confirmText,
        IEnumerable<(string Key, string Label, string Role)> options,
        IEnumerable<DeskPlateLine>? details = null, string? cancel = null)
    {
        // AskAsync runs first because it clears _pickConfirmText and PickRows, which are set
        // below; confirm starts disabled until a row is picked.
        var completion = AskAsync(title, message, "pick", idleConfirmText, options,
            details, cancel, confirmEnabled: false);
        // Each row's Select command calls Pick with that row.
        foreach (var row in rows) row.Select = new RelayCommand(() => Pick(row));
        _pickConfirmText = confirmText;
        PickRows = rows;
        return completion;
    }

    public void Pick(DeskPlatePickRow row)
    {
        // Stale commands are ignored: rows not in the current table, or any row once the pick
        // dialog has completed or expired.
        if (_pickConfirmText is null || !PickRows.Contains(row)) return;
        // Selection is exclusive; each row is compared by reference, so only the picked row stays
        // selected.
        foreach (var other in PickRows) other.IsSelected = ReferenceEquals(other, row);
        ConfirmText = _pickConfirmText(row);
        IsConfirmEnabled = true;
        // SelectedPick is computed from the rows' flags, so its change is raised by hand.
        OnPropertyChanged(nameof(SelectedPick));
    }

    public void Expire(string message, string closeText)
    {
        if (!IsOpen) return;
        _pickConfirmText = null;
        PickRows = Array.Empty<DeskPlatePickRow>();
        // The pending task is left unresolved, so the caller keeps waiting until the user closes
        // the notice, which yields null through Cancel.
        Message = message; ConfirmText = ""; ConfirmKey = ""; IsConfirmEnabled = false;
        Options = Array.Empty<DeskPlateAction>();
        Details = Array.Empty<DeskPlateLine>(); Images = Array.Empty<DeskPlateImage>();
        CancelText = closeText;
        OnPropertyChanged(nameof(HasConfirm));
    }
    /// <summary>
    /// In pick mode the result is the selected row's key, or null if none is selected; otherwise it
    /// is ConfirmKey.
    /// </summary>
    public void Confirm() => Complete(_pickConfirmText is null ? ConfirmKey : SelectedPick?.Key);
    public void Cancel() => Complete(null);
    private void Complete(string? key)
    {
        IsOpen = false;
        _pickConfirmText = null;
        PickRows = Array.Empty<DeskPlatePickRow>();
        // The source is detached before it is resolved, so a later AskAsync cannot resolve this
        // caller a second time.
        var completion = _completion;
        _completion = null;
        completion?.TrySetResult(key);
    }
}
