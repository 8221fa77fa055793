using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows.Input;
using Telrabex.SharpEngine;
using Telrabex.Vulkan;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AvaloniaEdit.Document;
using Microsoft.Extensions.Logging.Abstractions;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Importing;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Asks the user to consent to rebuilding the committed plant-clip part set and rebuilds on
    /// consent. Returns false when there is nothing to migrate, the user declines, the edit changed
    /// or the state went stale. Returns true only if the same edit is still open afterwards and its
    /// new identity is ready.
    /// </summary>
    private async Task<bool> ConfirmPlantClipMigrationAsync(string how, IReadOnlyDictionary<string, TemplateParameterValue>? draft, bool asked = false)
    {
        var edit = _pclEdit;
        var committed = edit?.Committed;
        // With no open edit, no committed result or no panel there is nothing to preview, so this
        // returns false without asking.
        if (edit is null || committed is null || _pclPanel is null) return false;

        var identity = PlantClipIdentityOf(committed);
        // A null draft means a pure rule migration of the committed parameters, which is only
        // offered when the identity says it is migratable.
        if (!PlantClipNeedsMigration(identity) || (!identity.Migratable && draft is null))
            return false;
        var committedSignatures = committed.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        var committedVersion = committed.ResultVersion;
        // The token folds together the draft, every member's committed fingerprint and both
        // versions, so any change to these between preview and consent yields a different token.
        var migrationToken = PlantClipParameterResolver.MigrationToken(draft, committedSignatures, committed.GeneratorVersion, committedVersion);
        // A rebuild already running for this instance and token must not be started twice, for
        // example by a second click while the first dialog's rebuild is still awaited.
        if (PlantClipMigrationInFlight(committed.InstanceId, migrationToken)) return false;
        var pending = _pclAwait;
        // A pending rebuild result is reused for the preview only when it was built from exactly
        // these draft values. Otherwise shapes and versions show as unknown until after the build.
        var result = draft is not null && pending is { } pendingRebuild && PlantClipSameValues(pendingRebuild.Params, draft)
            ? pendingRebuild.Last : null;
        var style = PlantClipParameterResolver.E(draft ?? committed.Parameters, "style");
        var members = PlantClipTemplateDefinition.Members(style);
        var paramsChanged = draft is not null && !PlantClipSameInput(draft, committed);
        // The natural version rule — the same PlantClipParameterResolver.VersionPlan the product runs —
        // so the previewed and the actual versions agree by construction.
        var changes = members.ToDictionary(r => r,
            r => (result?.Output(r)?.Revision is { } g ? (int?)g : null, identity.Current?.TryGetValue(r, out var f) == true && f != committedSignatures[r]),
            StringComparer.Ordinal);
        var plan = PlantClipParameterResolver.VersionPlan(committedVersion, paramsChanged, true, changes);
        // The user's one trust decision: which detection rule computed their signature vocabulary —
        // the name+rule token styles are stored under and migration matches on — stated before
        // they consent. The version status line is the confirm dialog's own computed subtitle
        // (every modal card, these included, reports what it computed); the per-member records
        // card below disclaims exactly what the status line does not show. A design change the
        // user cannot see cannot trigger a migration they can't see.
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["PlantClip.Identity.Confirm.Rule"], identity.State == "pending"
                ? CadTexts.Format("PlantClip.Identity.Confirm.RulePending", PlantClipIdentityReason(identity))
                : CadTexts.Format("PlantClip.Identity.Confirm.RuleUnknown",
                    PlantClipIdentityReason(identity), PlantClipRuleName(PlantClipGeometryRules.Current)),
                "Design.PlantClip.Identity.Confirm.Rule"),
        };
        foreach (var role in members)
        {
            var was = committed.Output(role);
            var now = draft is not null ? result?.Output(role)?.GeometryFingerprint
                : (identity.Current is { } cur ? cur.GetValueOrDefault(role) : null);
            var who = PlantClipRoleName(role, style);
            var note = was is null ? CadTexts["PlantClip.Identity.Confirm.NewMember"]
                : now is not null && now == was.GeometryFingerprint
                    ? CadTexts[identity.State == "pending" ? "PlantClip.Identity.Confirm.SignatureSame" : "PlantClip.Identity.Confirm.SignatureSameUnknown"]
                : CadTexts.Format("PlantClip.Identity.Confirm.SignatureChanged",
                    PlantClipShortFingerprint(was.GeometryFingerprint),
                    now is null ? CadTexts["PlantClip.Identity.Confirm.AfterBuild"] : PlantClipShortFingerprint(now));
            lines.Add(new DeskPlateLine(CadTexts.Format("PlantClip.Identity.Confirm.SignatureOf", who), note, $"Design.PlantClip.Identity.Confirm.Signature.{role}"));
            // Consent is about what the user sees change (feedback 5327) — the silhouette, not the
            // content signature (below, for diagnostics only): a role the rebuild did not produce,
            // or whose outline is the same, says so; a role whose shape changed states why it gets
            // a version, outside the vessel lineage.
            lines.Add(new DeskPlateLine(CadTexts.Format("PlantClip.Identity.Confirm.ShapeOf", who),
                PlantClipShapeNote(role), $"Design.PlantClip.Identity.Confirm.Shape.{role}"));
        }
        // Lists at most eight distinct changed parameter names. Keys present in the draft but
        // absent from the committed set count as changed.
        lines.Add(new DeskPlateLine(CadTexts["PlantClip.Identity.Confirm.Params"], paramsChanged
            ? string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],
                draft!.Where(p => !committed.Parameters.TryGetValue(p.Key, out var value) || !value.Equals(p.Value))
                    .Select(p => PlantClipFieldLabel(p.Key)).Distinct().Take(8))
            : CadTexts["PlantClip.Identity.Confirm.Unchanged"], "Design.PlantClip.Identity.Confirm.Params"));
        lines.Add(new DeskPlateLine(CadTexts["PlantClip.Identity.Confirm.Versions"],
            CadTexts.Format("PlantClip.Identity.Confirm.VersionsValue",
                plan.InstanceFrom, plan.InstanceTo, string.Join(CadTexts["PlantClip.Arg.ReadingSeparator"], plan.Members.Select(m =>
                    $"{PlantClipRoleName(m.Key, style)} v{m.Value.BodyFrom}→v{m.Value.BodyTo}{(m.Value.ClipBodyDiffers ? CadTexts["PlantClip.Identity.VersionRebuilt"] : CadTexts["PlantClip.Identity.VersionHeld"])}"))),
            "Design.PlantClip.Identity.Confirm.Versions"));
        lines.Add(new DeskPlateLine(CadTexts["PlantClip.Identity.Confirm.Records"],
            CadTexts["PlantClip.Identity.Confirm.RecordsValue"],
            "Design.PlantClip.Identity.Confirm.Records"));
        // A reconciliation that rebuilds exactly one member — at the member's own command — already carries the user's consent (asked: they pressed migrate under the dependency notice; feedback 5326). Everything else asks here.
        var answer = asked ? "confirm" : await AskPlantClipAsync(
            CadTexts["PlantClip.Identity.Confirm.Title"],
            CadTexts.Format("PlantClip.Identity.Confirm.Body", _pclName),
            "confirm",
            CadTexts["PlantClip.Identity.Confirm.Action"],
            [],
            lines);
        // The dialog is awaited, so the user may have closed or replaced the edit meanwhile.
        // Checking reference identity keeps a consent given for one edit from rebuilding another.
        if (answer != "confirm" || !ReferenceEquals(_pclEdit, edit)) return false;

        // Recomputes the token from the current state after consent. If the committed outputs,
        // versions or live parameter values moved while the dialog was open, what the user
        // approved no longer matches, so the rebuild is refused with a stale notice.
        if (PlantClipParameterResolver.MigrationToken(draft is null ? null : PlantClipValues(), edit.Committed?.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal) ?? new Dictionary<string, string>(),
                edit.Committed?.GeneratorVersion ?? 0, edit.Committed?.ResultVersion ?? 0) != migrationToken
            || (draft is not null && !PlantClipSameValues(PlantClipValues(), draft)))
        {
            _pclPanel?.SetLocalizedStatus(() => CadTexts["PlantClip.Dependencies.Stale"]);
            return false;
        }
        // Checked again after the await, because another confirmation may have started the same
        // migration while this dialog was open.
        if (PlantClipMigrationInFlight(committed.InstanceId, migrationToken)) return false;
        _pclMigrationInFlight = (committed.InstanceId, migrationToken);
        try { await RebuildPlantClipAsync(draft ?? committed.Parameters, how); }
        finally { if (PlantClipMigrationInFlight(committed.InstanceId, migrationToken)) _pclMigrationInFlight = null; }
        return ReferenceEquals(_pclEdit, edit) && _pclEdit!.Committed is { } final && PlantClipIdentityOf(final).Ready;

        // Saved size against the built size (475's PlantClipStepScope.ShapeText).
        string PlantClipShapeNote(string role)
        {
            IReadOnlyList<double>? saved = PlantClipSavedSize(committed, role);
            IReadOnlyList<double>? built = result is not null
                ? PlantClipSavedSize(result, role)
                : draft is null && identity.Current?.GetValueOrDefault(role) is not null && PlantClipSavedSize(committed, role) is { } known && identity.SameSignature(role)
                    ? known : null;
            string oldText = saved is null ? CadTexts["PlantClip.Identity.Confirm.OldUnknown"] : CadTexts.Format("PlantClip.Identity.Confirm.OldFromMesh", PcT3(saved));
            string newText = built is null ? CadTexts["PlantClip.Identity.Confirm.AfterBuild"] : PcT3(built);
            // Sizes that match within 1e-6 on every axis are shown once as unchanged.
            if (saved is not null && built is not null && saved.Zip(built).All(p => Math.Abs(p.First - p.Second) <= 1E-06))
                return CadTexts.Format("PlantClip.Identity.Confirm.ShapeSame", oldText);
            return CadTexts.Format("PlantClip.Identity.Confirm.ShapeValue", oldText, newText);
        }
    }
}
