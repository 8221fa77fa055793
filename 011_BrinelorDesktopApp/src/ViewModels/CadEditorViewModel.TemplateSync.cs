/*
 * Keeps the knob pull and napkin ring editors in step with the session document after changes made
 * elsewhere. Each method compares the current document with the one it last observed, which is
 * held in a per-editor field, and chooses the smallest reaction that fits. It closes the editor on
 * a project change or when an applied instance has disappeared, and only refreshes views when the
 * part collections are unchanged. It re-anchors a preview whose instance is gone, refreshes when
 * the instance still matches the editor's last commit, and otherwise reloads the editor from the
 * document.
 */
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Follows a document change made outside the knob pull editor (FlowerFrog form): another
    /// project closes it, a removed part set ends it, a foreign commit reloads it.
    /// </summary>
    private void SynchronizeKnobPullSession()
    {
        // Skipped while the editor's own commit is running, so that commit's document change is
        // not taken as a foreign one.
        if (_kplCommitting || _kplEdit is not { } edit || _kplPanel is null) return;
        var document = _session.Document;
        if (document.ProjectId != edit.ProjectId) { CloseKnobPull(); return; }
        // Because the observed document is recorded here, each document instance is handled only
        // once.
        if (ReferenceEquals(document, _kplObservedDocument)) return;
        var previous = _kplObservedDocument;
        _kplObservedDocument = document;
        // When the objects, procedural data and items are the very same references as before, only
        // the viewport dimensions need updating.
        if (previous is not null && ReferenceEquals(previous.Objects, document.Objects) &&
            ReferenceEquals(previous.Procedural, document.Procedural) &&
            ReferenceEquals(previous.Items, document.Items))
        {
            RefreshViewportDimensions();
            return;
        }
        var anchor = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // A preview that has not been applied only needs re-anchoring when its instance is gone
        // from the part sets.
        if (!edit.IsApplied)
        {
            if (anchor is null) ReanchorKnobPullPreviewAsync(edit);
            return;
        }
        if (anchor is null)
        {
            // Read before CloseKnobPull, so the status can say whether the removed instance had
            // been committed.
            var committedAway = edit.CanOutput;
            CloseKnobPull();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(committedAway ? CadTexts["KnobPull.Host.Removed"]
                : CadTexts["KnobPull.Host.RemovedPending"]));
            return;
        }
        var committed = edit.Committed;
        // A matching input fingerprint and result version show that the instance is still the
        // editor's last commit, so the editor keeps its state.
        if (committed is not null && anchor.InputFingerprint == committed.InputFingerprint &&
            anchor.ResultVersion == committed.ResultVersion)
        { UpdateKnobPullEligibility(); RefreshKnobPullPanel(); RefreshViewportDimensions(); }
        else
        {
            // CanOutput being false means unsaved draft steps are lost by the reload, which the
            // status key reports.
            var discardedDraft = !edit.CanOutput;
            DropKnobPullPendingSteps();
            ReloadKnobPullFrom(anchor, discardedDraft ? "KnobPull.Host.SyncedDraftDropped" : "Template.Host.Synced");
        }
    }

    /// <summary>The napkin ring's form of <see cref="SynchronizeKnobPullSession"/> (HandStamp form).</summary>
    private void SynchronizeNapkinRingSession()
    {
        if (_nkrCommitting || _nkrEdit is not { } edit || _nkrPanel is null) return;
        var document = _session.Document;
        if (document.ProjectId != edit.ProjectId) { CloseNapkinRing(); return; }
        if (ReferenceEquals(document, _nkrObservedDocument)) return;
        var previous = _nkrObservedDocument;
        _nkrObservedDocument = document;
        if (previous is not null && ReferenceEquals(previous.Objects, document.Objects) &&
            ReferenceEquals(previous.Procedural, document.Procedural) &&
            ReferenceEquals(previous.Items, document.Items))
        {
            RefreshViewportDimensions();
            // Unlike the knob pull form, the napkin ring also refreshes its saved state here and
            // after a reload.
            RefreshNapkinRingSavedState();
            return;
        }
        var anchor = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        if (!edit.IsApplied)
        {
            if (anchor is null) ReanchorNapkinRingPreviewAsync(edit);
            return;
        }
        if (anchor is null)
        {
            var pending = !edit.CanOutput;
            CloseNapkinRing();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(CadTexts[pending
                ? "Design.NapkinRing.Host.RemovedPending"
                : "Design.NapkinRing.Host.Removed"]), false);
            return;
        }
        if (edit.Committed is { } saved && anchor.InputFingerprint == saved.InputFingerprint
            && anchor.ResultVersion == saved.ResultVersion)
        {
            UpdateNapkinRingEligibility();
            RefreshNapkinRingPanel();
            RefreshViewportDimensions();
            return;
        }
        var dropped = !edit.CanOutput;
        DropNapkinRingPendingSteps();
        ReloadNapkinRingFrom(anchor, dropped ? "Design.NapkinRing.Host.SyncedDraftDropped" : "Template.Host.Synced");
        RefreshNapkinRingSavedState();
    }
}
