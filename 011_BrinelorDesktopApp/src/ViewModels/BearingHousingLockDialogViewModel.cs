/*
 * State for two dialogs that are never open together: a block dialog that may offer an unlock, and
 * an unlock dialog listing member actions. Each Show method first closes whatever is open, then
 * fills the bound properties and stores callbacks. Setting either open flag to false runs its
 * change hook, which raises IsOpen and then calls Closed to invoke and clear the stored closed
 * callback.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Jobs;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record BearingHousingDialogLine(
    string Text,
    bool IsMuted,
    string AutomationId);

public sealed partial class BearingHousingLockDialogViewModel : ObservableObject
{
    private System.Action? _unlockRequested;
    private System.Action? _closed;

    [ObservableProperty] private bool _isBlockOpen;
    [ObservableProperty] private string _blockTitle = "";
    [ObservableProperty] private IReadOnlyList<BearingHousingDialogLine> _blockLines = System.Array.Empty<BearingHousingDialogLine>();
    [ObservableProperty] private string _closeText = "";
    [ObservableProperty] private string _unlockText = "";
    [ObservableProperty] private bool _canUnlock;

    [ObservableProperty] private bool _isUnlockOpen;
    [ObservableProperty] private string _unlockTitle = "";
    [ObservableProperty] private IReadOnlyList<BearingHousingDialogLine> _unlockLines = System.Array.Empty<BearingHousingDialogLine>();
    [ObservableProperty] private IReadOnlyList<DeskPlateAction> _members = System.Array.Empty<DeskPlateAction>();
    [ObservableProperty] private string _cancelText = "";

    /// <summary>
    /// Computed from both flags, so each flag's change hook raises its notification by hand.
    /// </summary>
    public bool IsOpen => IsBlockOpen || IsUnlockOpen;

    internal void ShowBlock(
        string title,
        IReadOnlyList<BearingHousingDialogLine> lines,
        string closeText,
        string unlockText,
        bool canUnlock,
        System.Action unlockRequested,
        System.Action closed)
    {
        // CloseAll clears the old callbacks before hiding the old dialog, so a dialog replaced
        // this way never runs its closed callback.
        CloseAll();
        BlockTitle = title;
        BlockLines = lines;
        CloseText = closeText;
        UnlockText = unlockText;
        CanUnlock = canUnlock;
        _unlockRequested = unlockRequested;
        _closed = closed;
        IsBlockOpen = true;
    }

    internal void ShowUnlock(
        string title,
        IReadOnlyList<BearingHousingDialogLine> lines,
        IReadOnlyList<DeskPlateAction> members,
        string cancelText,
        System.Action closed)
    {
        CloseAll();
        UnlockTitle = title;
        UnlockLines = lines;
        Members = members;
        CancelText = cancelText;
        _closed = closed;
        IsUnlockOpen = true;
    }

    public void RequestUnlock()
    {
        if (!IsBlockOpen || !CanUnlock)
            return;

        // Both callbacks are cleared before the flag drops, so Closed finds nothing to run and
        // only the unlock callback fires, not the closed one.
        var unlock = _unlockRequested;
        _unlockRequested = null;
        _closed = null;
        IsBlockOpen = false;
        unlock?.Invoke();
    }

    public void CloseBlock()
    {
        // Unlike RequestUnlock, this keeps the stored callbacks, so the change hook runs the
        // closed callback.
        if (IsBlockOpen)
            IsBlockOpen = false;
    }

    public void CancelUnlock()
    {
        if (IsUnlockOpen)
            IsUnlockOpen = false;
    }

    internal void CloseAll()
    {
        // Clearing before lowering the flags means closing through here never invokes a closed
        // callback.
        _unlockRequested = null;
        _closed = null;
        if (IsBlockOpen)
            IsBlockOpen = false;
        if (IsUnlockOpen)
            IsUnlockOpen = false;
        Members = System.Array.Empty<DeskPlateAction>();
    }

    private void Closed()
    {
        // Waits until neither dialog is open before running the callback.
        if (IsOpen)
            return;

        var closed = _closed;
        _closed = null;
        _unlockRequested = null;
        closed?.Invoke();
    }

    partial void OnIsBlockOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(IsOpen));
        if (!value)
            Closed();
    }

    partial void OnIsUnlockOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(IsOpen));
        if (!value)
            Closed();
    }
}
