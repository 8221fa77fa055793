using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Apply-and-close of the napkin ring (the FinishBookmarkAsync form): waits for a batch commit and
    /// every queued step, passes the lifecycle gate, rebuilds when needed, confirms a pending
    /// migration, applies and closes. Each await is followed by a check that the session is unchanged.
    /// </summary>
    private async Task FinishNapkinRingAsync()
    {
        var edit = _nkrEdit;
        var vm = _nkrPanel;
        if (edit is null || vm is null) return;
        if (_nkrBatchCommitting)
        {
            await _nkrBatchCommitDone;
            if (!ReferenceEquals(edit, _nkrEdit) || vm != _nkrPanel) return;
        }
        // A step that finishes can queue another one, so the loop runs until none is pending.
        while (_nkrStepQueue is { IsCompleted: false } pending)
        {
            await pending;
            if (!ReferenceEquals(edit, _nkrEdit) || vm != _nkrPanel) return;
        }
        var finishTarget = edit.IsApplied ? NkrT("Design.NapkinRing.Target.Finish") : CadTexts["Template.Settings.ApplyEnd"];
        if (!await PassNapkinRingLifecycleGateAsync(finishTarget) || !ReferenceEquals(edit, _nkrEdit) || !ReferenceEquals(vm, _nkrPanel)) return;
        if (edit.DraftErrors.Count > 0) { NapkinRingLocate(edit.DraftErrors.Keys.First()); return; }
        // The request counter makes an older finish give up when a newer one started during the rebuild.
        var request = ++_nkrFinishRequest;
        var revision = edit.Revision;
        vm.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult) await RebuildNapkinRingAsync();
        }
        finally { vm.CancelErrorLocation(); }
        if (request != _nkrFinishRequest || !ReferenceEquals(edit, _nkrEdit) || edit.Revision != revision) return;
        if (!edit.CanUseCurrentResult) return;
        // A pending migration on an applied candidate needs confirmation first.
        if (edit.IsApplied && _nkrAwait is { } wait && ReferenceEquals(edit.Candidate, wait.Result) &&
            (!await ConfirmNapkinRingMigrationAsync("edit", wait.Values) || !ReferenceEquals(edit, _nkrEdit) || !edit.CanOutput)) return;
        if (!edit.IsApplied)
        {
            if (!await RefreshNapkinRingPreviewCandidateAsync(edit)) return;
            ApplyNapkinRing();
        }
        if (edit.CanOutput)
        {
            // The note and the committed instance are read before CloseNapkinRing ends the session.
            var note = _nkrMembersNote;
            var final = edit.Committed;
            var pendingNoop = final is not null && NapkinRingNeedsMigration(NapkinRingIdentityOf(final));
            CloseNapkinRing();
            if (pendingNoop) SetCadDisplayStatus(DesktopDisplayMessage.Raw(NkrT("Design.NapkinRing.Identity.UnchangedPending")));
            else if (note is not null) SetCadDisplayStatus(DesktopDisplayMessage.Raw(note()));
        }
    }

    // A "set:field=value;…" correction from an issue (the HolidayPendant/PatternCoaster Correct form),
    // applied through the fix path so drafts are resolved and the step is recorded.
    private void CorrectNapkinRing(string? action)
    {
        if (action is null || _nkrPanel is not { } vm) return;
        try
        {
            ApplyNapkinRingSet(HolidayPendantCorrect(NapkinRingValues(), action));
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            vm.SetFailureStatus(ex);
        }
    }
}
