/*
 * Two workflows of the CAD editor's template panels are handled here. One asks the user to confirm
 * moving a bushing's identity rule, then rebuilds it. The other brings an SVG pattern into the
 * coaster template. The bushing path fingerprints the committed state into a token before the
 * dialog and again after it, and it records that token in `_bshMigrationInFlight` so the same
 * migration cannot run twice at once. The SVG path either restores a missing SVG source into the
 * committed instance or writes new parameters. After each await it calls `owned()`, so a closed or
 * replaced edit session is dropped rather than changed.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PatternCoaster;
using TorviNia.Core.Templates;
using TorviNia.Core.Models;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Returns true only when a confirmed rebuild leaves the same edit session with a ready
    /// identity. With a null `draft`, the committed parameters are rebuilt. With a `draft`, those
    /// values are applied, so a non-migratable identity can still move when the user is editing.
    /// </summary>
    private async Task<bool> MigrateBushingIdentityAsync(IReadOnlyDictionary<string, TemplateParameterValue>? draft, string how)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? declared = _bshEdit;
        if (declared?.Committed is not { } committed || _bshPanel is null) return false;
        BushingIdentityState prior = BushingIdentityOf(committed);
        if (!BushingNeedsMigration(prior)) return false;
        // A non-migratable identity can only be moved together with new draft values, never by
        // itself.
        if (!prior.Migratable && draft is null) return false;
        CadPartSetTemplateOutput? output = committed.Output("bushing");
        string? previous = output?.GeometryFingerprint;
        int preResult = committed.ResultVersion;
        int preRevision = output?.Revision ?? 1;
        // This token captures the state the dialog will describe. It is compared again after the
        // dialog, so a confirmation given for one state is not applied to another.
        string preToken = BushingParameterResolver.MigrationToken(draft, previous, committed.GeneratorVersion, preResult, preRevision);
        if (BushingMigrationInFlight(committed.InstanceId, preToken)) return false;
        (BushingCandidate Candidate, TemplateBuildTicket Ticket, IReadOnlyDictionary<string, TemplateParameterValue> Values)? pending = _bshAwait;
        // A pending background candidate is reused only when it was built from semantically equal
        // values. Its fingerprint can then be shown before any rebuild.
        CadPartSetTemplateInstance? adopted = draft is not null && pending is not null && BushingParameterResolver.SameSemantics(pending.Value.Values, draft) ? pending.Value.Candidate.Instance : null;
        CadPartSetTemplateInstance? after = adopted;
        BushingStructure structure = BushingParameterResolver.Structure(draft ?? committed.Parameters);
        // `memberInput` is true only when the draft really changes the inputs. Otherwise the
        // version plan can treat the change as identity-only.
        bool memberInput = draft is not null && !BushingSameInput(draft, committed);
        string? beforeSignature = draft is not null ? after?.Output("bushing")?.GeometryFingerprint : prior.Current;
        // A rebuild is needed when the new fingerprint is unknown, when there is no committed
        // bushing output, or when the fingerprint differs. For example, a draft with no adopted
        // candidate gives a null signature, so it rebuilds.
        bool rebuild = beforeSignature is null || output is null || beforeSignature != previous;
        BushingVersionPlan plan = BushingParameterResolver.VersionPlan(preResult, preRevision, memberInput, rebuild, true);
        // The signature text picks one of three cases: a new member when there is no output,
        // "same" when the fingerprints match, and otherwise old→new. When the new fingerprint is
        // still unknown, the text says it will come after the build.
        string signature = output is null ? BshT("Design.Bushing.Identity.Confirm.NewMember") : beforeSignature is not null && beforeSignature == previous ? BshT("Design.Bushing.Identity.Confirm.SignatureSame") : BshF("Design.Bushing.Identity.Confirm.SignatureChanged", BushingShortFingerprint(previous), beforeSignature is null ? BshT("Design.Bushing.Identity.Confirm.AfterBuild") : BushingShortFingerprint(beforeSignature));
        List<DeskPlateLine> lines =
        [
            new DeskPlateLine(BshT("Design.Bushing.Identity.Confirm.Rule"), BushingIdentityText(prior), "Design.Bushing.Identity.Confirm.Rule"){WrapLabel = true},
            new DeskPlateLine(BshF("Design.Bushing.Identity.Confirm.SignatureOf", BushingRoleName(structure)), signature, "Design.Bushing.Identity.Confirm.Signature"){WrapLabel = true},
            new DeskPlateLine(BshT("Design.Bushing.Identity.Confirm.Versions"), BshF("Design.Bushing.Identity.Confirm.VersionsValue", plan.InstanceFrom, plan.InstanceTo, BshF(plan.IdentityOnly ? "Design.Bushing.Identity.Confirm.MemberIdentity" : "Design.Bushing.Identity.Confirm.MemberVersion", BushingRoleName(structure), plan.MemberFrom, plan.MemberTo)), "Design.Bushing.Identity.Confirm.Versions"){WrapLabel = true},
            new DeskPlateLine(BshT("Design.Bushing.Identity.Confirm.Records"), BshT("Design.Bushing.Identity.Confirm.RecordsValue"), "Design.Bushing.Identity.Confirm.Records"){WrapLabel = true},
        ];
        string result = await AskBushingAsync(BshT("Design.Bushing.Identity.Confirm.Title"), BshF("Design.Bushing.Identity.Confirm.Body", _bshName), "confirm", BshT("Design.Bushing.Identity.Confirm.Action"), [], lines);
        // The session may have been replaced while the dialog was open. Acting then would migrate
        // an instance the user no longer has open.
        if (result != "confirm" || !ReferenceEquals(declared, _bshEdit)) return false;

        CadPartSetTemplateOutput? schemaNow = declared.Committed?.Output("bushing");
        // The token is rebuilt from the current panel values and committed state. Any commit or
        // edit made during the dialog changes it, and the migration is then refused as stale.
        string expected = BushingParameterResolver.MigrationToken(draft is null ? null : BushingValues(), schemaNow?.GeometryFingerprint, declared.Committed?.GeneratorVersion ?? 0, declared.Committed?.ResultVersion ?? 0, schemaNow?.Revision ?? 1);
        if (expected != preToken || draft is not null && !BushingParameterResolver.SameSemantics(BushingValues(), draft))
        {
            _bshPanel?.SetLocalizedStatus(() => BshT("Design.Bushing.Identity.Confirm.Stale"));
            return false;
        }

        // This is checked again because another migration may have started during the dialog.
        if (BushingMigrationInFlight(committed.InstanceId, preToken)) return false;
        _bshMigrationInFlight = (committed.InstanceId, preToken);
        try { await RebuildBushingAsync(draft ?? committed.Parameters, how); }
        finally
        {
            // The flag is cleared only if it still holds this migration's key, so a newer
            // migration's marker is not wiped.
            if (BushingMigrationInFlight(committed.InstanceId, preToken))
                _bshMigrationInFlight = null;
        }
        CadPartSetTemplateInstance? committedNow = ReferenceEquals(declared, _bshEdit) ? declared.Committed : null;
        return committedNow is not null && BushingIdentityOf(committedNow).Ready;
    }

    /// <summary>
    /// Both paths finish by refreshing the UI. Every await is followed by an `owned()` check, and
    /// `drop()` is called when the edit no longer belongs to this import.
    /// </summary>
    private async Task ImportPatternCoasterSvgAsync(string name, string source, TemplateEditSession<CadPartSetTemplateInstance> edit, Func<bool> owned, Action drop, PatternCoasterSvgAdoption? adopt, HolidayPendantSvgResult parsed, TemplateSettingsViewModel vm)
    {
        string id = PatternCoasterParameterResolver.SvgContentId(source);
        CadPartSetTemplateInstance? committed = edit.Committed;
        // This is the restore case. The committed parameters already name this SVG's content id,
        // but the committed instance has no source text for it. The parameters stay as they are,
        // and only the source is put back.
        if (committed is not null && PatternCoasterParameterResolver.SvgResource(committed.Parameters)?.Id == id && committed.PatternSources?.ContainsKey(id) != true)
        {
            // The restored instance carries only this one SVG source, keyed by its content id with
            // ordinal comparison.
            CadPartSetTemplateInstance restored = committed with { PatternSources = new Dictionary<string, string>(StringComparer.Ordinal) { [id] = source } };
            restored.Validate();
            CadDocument document = await _session.PreparePartSetAsync(restored, default, false);
            if (!owned())
            {
                drop();
                return;
            }
            _pcoSvgSources[id] = source;
            // The restored instance goes through the edit session's build-ticket path before the
            // commit. Any in-flight candidate and its ticket are then discarded.
            TemplateBuildTicket ticket = edit.BeginBuild(restored.InputFingerprint).Item1;
            edit.TryAccept(ticket, restored, true, new TemplateResultCapabilities(true, true));
            _pcoCandidate = null;
            _pcoTicket = null;
            // `_pcoCommitting` stays true only for the commit. The lambda passed to
            // `CommitPartSet` reads it, and the `finally` block resets it even when the commit
            // throws.
            _pcoCommitting = true;
            try
            {
                _session.CommitPartSet(restored, document, Guid.NewGuid(), () => _pcoCommitting);
                edit.ConfirmCommitted(restored);
            }
            finally
            {
                // The document is recorded even on failure, so later change detection compares
                // against what the session now holds.
                _pcoObservedDocument = _session.Document;
                _pcoCommitting = false;
            }
            _pcoResult = restored;
            _pcoImport = null;
            _pcoImportNote = (PpNoticeKind.Info, () => CadTexts.Format("PatternCoaster.Import.Restored", name));
            // The panel values may differ from the restored instance's inputs, for example after
            // edits made during the await. A build is then scheduled so the result follows the
            // panel.
            if (!PatternCoasterSameInput(PatternCoasterValues(), restored))
                SchedulePatternCoasterBuild();
            UpdatePatternCoasterEligibility();
            RefreshPatternCoasterPanel();
            RefreshObjectTree();
            RefreshDeskPlateItemCard();
            return;
        }

        // Each pass snapshots the panel values and evaluates the model. If the values changed
        // during the awaits, the pass starts again, so the updates are never merged into outdated
        // values.
        string key;
        while (true)
        {
            Dictionary<string, TemplateParameterValue> before = PatternCoasterValues();
            Dictionary<string, TemplateParameterValue> updates = new(StringComparer.Ordinal)
            {
                ["pt.src"] = new TemplateEnumValue("svg"),
                ["pt.res"] = new TemplateTextValue(PatternCoasterParameterResolver.FormatSvgResource(new PatternCoasterSvgResource(id, name, 1, adopt))),
            };
            // Only a mode of "none" is replaced with "engrave". Any other mode the user chose is
            // kept.
            if (PatternCoasterParameterResolver.Mode(before) == "none")
                updates["pt.mode"] = new TemplateEnumValue("engrave");
            // When the file does not declare known units, a unit of "file" is switched to "fit".
            // Other unit choices are left alone.
            if (!parsed.Units.UnitKnown && PatternCoasterParameterResolver.E(before, "pt.unit") == "file")
                updates["pt.unit"] = new TemplateEnumValue("fit");
            Dictionary<string, TemplateParameterValue> applied = PatternCoasterParameterResolver.Apply(before, updates);
            PatternCoasterInputs inputs = (await PatternCoasterInputsAsync(applied, CancellationToken.None)) with { SvgSource = source };
            if (!owned())
            {
                drop();
                return;
            }
            // The model is built off the UI thread; ownership is checked again afterwards because
            // the edit may have been closed or replaced while it ran.
            // The device is read on the UI thread and passed into the evaluation (the siblings' form).
            var device = PatternCoasterCurrentDevice();
            // The evaluation's validity decides whether the import note is informational or a
            // warning.
            PatternCoasterModel model = await Task.Run(() => PatternCoasterEvaluator.EvaluateCached(inputs, device));
            if (!owned())
            {
                drop();
                return;
            }
            // A mismatch here means the panel was edited while the evaluation ran. The loop
            // recomputes from the new values.
            if (!PatternCoasterSameValues(PatternCoasterValues(), before))
                continue;

            _pcoSvgSources[id] = source;
            _pcoImport = null;
            bool valid = model.IsValid;
            key = adopt is null ? "PatternCoaster.Import.Valid" : "PatternCoaster.Import.Adopted";
            _pcoImportNote = valid
                ? (PpNoticeKind.Info, () => CadTexts.Format(key, name))
                : (PpNoticeKind.Warning, () => CadTexts.Format("PatternCoaster.Import.Invalid", name));
            // The updates change nothing canonical, for example when the same SVG is imported
            // again. A build is still scheduled so the newly cached source gets used.
            if (PatternCoasterParameterResolver.Canonical(applied) == PatternCoasterParameterResolver.Canonical(before))
            {
                SchedulePatternCoasterBuild();
                RefreshPatternCoasterPanel();
                return;
            }
            // Only the update keys are written. The import is then reported as a step change
            // measured against the pre-import snapshot.
            SetPatternCoasterValues(updates);
            vm.RefreshResolution();
            _pcoNote = valid ? () => CadTexts.Format(key, name) : () => CadTexts.Format("PatternCoaster.Import.Invalid", name);
            PatternCoasterStepChanged("import", before);
            return;
        }
    }
}
