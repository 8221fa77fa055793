/*
 * Handles two confirmations in the CAD editor. One asks whether to discard an applied nameplate
 * draft that cannot yet produce output before an undo or redo. The other migrates a pattern
 * coaster's committed identity: it builds dialog lines showing each role's fingerprint and size,
 * the changed parameters and the version plan, then asks the user. After the answer it checks
 * again that the edit, its committed outputs and the draft values are unchanged before rebuilding.
 * An in-flight pair of instance id and migration token stops a second migration of the same inputs
 * from starting while one runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Clipper2Lib;
using PriraFen.Modeling;
using Avalonia.Media;
using TorviNia.AiClient;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Printing;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Importing;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using System.Diagnostics.CodeAnalysis;
using Brinelor.Desktop.AiCad;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>CAD 編輯子 VM。</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
        /// <summary>Asks whether an unapplied nameplate edit should be discarded before undo/redo; returns false when the user keeps editing.</summary>
        async Task<bool> ConfirmNameplateHistoryDraftAsync(bool undo)
        {
            // Returns true, letting undo/redo proceed, when there is nothing to lose: no nameplate
            // edit, an edit that is not applied, one that can already output, or no open panel.
            if (_nameplateEdit is not { } edit || !edit.IsApplied || edit.CanOutput || _nameplatePanel is null) return true;
            var texts = ControlLanguageSubscription.ResolveTexts();
            var discard = undo ? "discard-undo" : "discard-redo";
            var choice = await DeskPlateDialog.AskAsync(
                texts["Nameplate.Ui.HistoryDraft.Title"],
                texts[undo ? "Nameplate.Ui.HistoryDraft.Undo" : "Nameplate.Ui.HistoryDraft.Redo"],
                "continue", texts["Nameplate.Ui.HistoryDraft.Continue"],
                [(discard, texts[undo ? "Nameplate.Ui.HistoryDraft.DiscardUndo" : "Nameplate.Ui.HistoryDraft.DiscardRedo"], "danger")]);
            // The dialog is awaited, so another edit may have replaced this one. The reference
            // check stops a late answer from reloading a different edit; false keeps the user
            // editing.
            if (choice != discard || !ReferenceEquals(edit, _nameplateEdit)) return false;
            // The draft is reset from the document's template node with the same instance id. If
            // that node or TemplateSettings is missing, nothing is reloaded, but true is still
            // returned so the undo/redo goes ahead.
            var template = _session.Document.Procedural?.Program.Nodes
                .FirstOrDefault(n => n.Template?.InstanceId == edit.InstanceId)?.Template;
            if (template is not null && TemplateSettings is { } settings)
                ReloadNameplateFrom(edit, settings, template);
            return true;
        }

        /// <summary>Confirms and runs the pattern coaster identity migration; true only when the committed result is ready afterwards.</summary>
        async Task<bool> ConfirmPatternCoasterMigrationAsync(
            string how,
            IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? draft,
            bool asked = false)
        {
            // False here means no migration was run, so callers treat the identity as unchanged.
            if (_pcoEdit is not { } edit || edit.Committed is null || _pcoPanel is null) return false;
            var identity = PatternCoasterIdentityOf(edit.Committed);
            // Skips the migration when the identity needs none, or when it can only migrate with
            // new parameter values and no draft was given.
            if (!PatternCoasterNeedsMigration(identity)
                || (!identity.Migratable && draft is null)) return false;
            var committed = edit.Committed;
            // Maps each committed role to its geometry fingerprint with ordinal keys. ToDictionary
            // throws if two outputs share a role.
            var providedFingerprints = committed.Outputs.ToDictionary(o => o.Role,
                o => o.GeometryFingerprint, StringComparer.Ordinal);
            // The token combines the draft, fingerprints and both versions. The same token
            // computed again after the dialog means none of these inputs moved.
            var token = PatternCoasterParameterResolver.MigrationToken(draft,
                providedFingerprints, committed.GeneratorVersion, committed.ResultVersion);
            if (PatternCoasterMigrationInFlight(committed.InstanceId, token)) return false;

            // An awaited rebuild result is reused only when its prior input has the same values as
            // the draft. Otherwise the new fingerprints and sizes stay unknown and show as "after
            // build".
            var awaited = _pcoAwait;
            CadPartSetTemplateInstance? newResult = draft is not null
                && awaited is { } awaiting
                && PatternCoasterSameValues(awaiting.PriorInput, draft)
                    ? awaiting.Instance : null;
            const string style = "C";
            var roles = PatternCoasterTemplateDefinition.Members(style);
            bool paramsChanged = draft is not null && !PatternCoasterSameInput(draft, committed);
            // For each style role, records the current revision and whether the expected
            // fingerprint differs from the committed one. Without a draft the expected value comes
            // from the identity's current fingerprints; a null expected fingerprint counts as
            // unchanged.
            var versions = roles.ToDictionary(r => r, role =>
            {
                var current = committed.Output(role)?.Revision;
                var result = draft is null ? identity.Current?.GetValueOrDefault(role) : newResult?.Output(role)?.GeometryFingerprint;
                return (current, changed: result is not null && result != committed.Output(role)?.GeometryFingerprint);
            }, StringComparer.Ordinal);
            // Plans the new instance and member versions with migration treated as confirmed,
            // since the dialog presents the plan the user is asked to accept.
            var plan = PatternCoasterParameterResolver.VersionPlan(
                committed.ResultVersion, paramsChanged, migrationConfirmed: true, versions);
            // The opening rule line uses different text for a "pending" identity; any other state
            // also names the current geometry rule.
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts["PatternCoaster.Identity.Confirm.Rule"],
                    identity.State == "pending"
                        ? CadTexts.Format("PatternCoaster.Identity.Confirm.RulePending", PatternCoasterIdentityReason(identity))
                        : CadTexts.Format("PatternCoaster.Identity.Confirm.RuleUnknown", PatternCoasterIdentityReason(identity),
                            PatternCoasterRuleName(PatternCoasterGeometryRules.Current)),
                    "Design.PatternCoaster.Identity.Confirm.Rule"),
            };
            foreach (var role in roles)
            {
                var oldLine = committed.Output(role);
                var newFingerprint = draft is not null
                    ? newResult?.Output(role)?.GeometryFingerprint : identity.Current?.GetValueOrDefault(role);
                var title = PatternCoasterRoleName(role, style);
                // Shows "new member" when no output exists for the role, "same" when the
                // fingerprints match, and otherwise old→new short fingerprints, with "after build"
                // when the new one is unknown.
                var value = oldLine is null
                    ? CadTexts["PatternCoaster.Identity.Confirm.NewMember"]
                    : newFingerprint is not null && newFingerprint == oldLine.GeometryFingerprint
                        ? CadTexts[identity.State == "pending" ? "PatternCoaster.Identity.Confirm.SignatureSame" : "PatternCoaster.Identity.Confirm.SignatureSameUnknown"]
                        : CadTexts.Format("PatternCoaster.Identity.Confirm.SignatureChanged",
                            PatternCoasterShortFingerprint(oldLine.GeometryFingerprint),
                            newFingerprint is null ? CadTexts["PatternCoaster.Identity.Confirm.AfterBuild"] : PatternCoasterShortFingerprint(newFingerprint));
                lines.Add(new(CadTexts.Format("PatternCoaster.Identity.Confirm.SignatureOf", title), value, $"Design.PatternCoaster.Identity.Confirm.Signature.{role}"));
                lines.Add(new(CadTexts.Format("PatternCoaster.Identity.Confirm.ShapeOf", title), PatternCoasterShape(role), $"Design.PatternCoaster.Identity.Confirm.Shape.{role}"));
            }
            // Lists at most eight distinct changed parameters. The null-forgiving draft access
            // holds because paramsChanged is only true when a draft exists.
            lines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Identity.Confirm.Params"],
                paramsChanged ? string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],
                    draft!.Where(p => !Equals(committed.Parameters.GetValueOrDefault(p.Key), p.Value)).Select(p => $"{PatternCoasterFieldLabel(p.Key)} {ValueText(p.Value)}").Distinct().Take(8)) : CadTexts["PatternCoaster.Identity.Confirm.Unchanged"],
                "Design.PatternCoaster.Identity.Confirm.Params"));
            lines.Add(new(CadTexts["PatternCoaster.Identity.Confirm.Versions"],
                CadTexts.Format("PatternCoaster.Identity.Confirm.VersionsValue", plan.InstanceFrom, plan.InstanceTo,
                    string.Join(CadTexts["PatternCoaster.Arg.ReadingSeparator"], plan.Members.Select(p => $"{PatternCoasterRoleName(p.Key, style)} {p.Value.From}→{p.Value.To}"))),
                "Design.PatternCoaster.Identity.Confirm.Versions"));
            lines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Identity.Confirm.Records"],
                CadTexts["PatternCoaster.Identity.Confirm.RecordsValue"], "Design.PatternCoaster.Identity.Confirm.Records"));
            // When asked is true the caller has already confirmed, so the dialog is skipped.
            var how2 = asked ? "confirm" : await AskPatternCoasterAsync(
                CadTexts["PatternCoaster.Identity.Confirm.Title"],
                CadTexts.Format("PatternCoaster.Identity.Confirm.Body", _pcoName), "confirm", CadTexts["PatternCoaster.Identity.Confirm.Action"],
                [], lines);
            if (how2 != "confirm" || !ReferenceEquals(_pcoEdit, edit)) return false;
            var currentCommitted = edit.Committed;
            // Rebuilds the token from live state. With a draft it uses the panel's current values,
            // so edits made while the dialog was open change the token.
            var current = currentCommitted is null ? null
                : currentCommitted.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
            var currentToken = PatternCoasterParameterResolver.MigrationToken(draft is null ? null : PatternCoasterValues(), current ?? new Dictionary<string, string>(), edit.Committed?.GeneratorVersion ?? 0, edit.Committed?.ResultVersion ?? 0);
            // A changed token or changed panel values make the confirmation stale. The status line
            // says so, and no rebuild happens.
            if (currentToken != token
                || (draft is not null && !PatternCoasterSameValues(PatternCoasterValues(), draft)))
            {
                _pcoPanel?.SetLocalizedStatus(() => CadTexts["PatternCoaster.Identity.Confirm.Stale"]);
                return false;
            }
            // Checked again because another migration of the same inputs may have started during
            // the dialog.
            if (PatternCoasterMigrationInFlight(committed.InstanceId, token)) return false;

            _pcoMigrationInFlight = (committed.InstanceId, token);
            try { await RebuildPatternCoasterAsync(draft ?? committed.Parameters, how); }
            finally
            {
                // Clears the marker only if it still holds this run's pair, so a newer migration's
                // marker is left in place.
                if (PatternCoasterMigrationInFlight(committed.InstanceId, token)) _pcoMigrationInFlight = null;
            }
            // Reports success only for the same edit, with a committed result whose identity is
            // now ready.
            return ReferenceEquals(_pcoEdit, edit) && edit.Committed is { } result && PatternCoasterIdentityOf(result).Ready;

            // Saved size of the member against the awaited result's size (HandStamp/EmbossTool form).
            string PatternCoasterShape(string role)
            {
                // Compares the member's saved size in the committed result with the awaited
                // result. Either side falls back to placeholder text when its size is unknown.
                var fromValue = PatternCoasterSavedSize(committed, role);
                var toValue = newResult is not null ? PatternCoasterSavedSize(newResult, role) : null;
                var from = fromValue is null ? CadTexts["PatternCoaster.Identity.Confirm.OldUnknown"] : CadTexts.Format("PatternCoaster.Identity.Confirm.OldFromMesh", CstT3(fromValue));
                var to = toValue is null ? CadTexts["PatternCoaster.Identity.Confirm.AfterBuild"] : CstT3(toValue);
                return CadTexts.Format("PatternCoaster.Identity.Confirm.ShapeValue", from, to);
            }

            // Formats numbers with up to two decimals in invariant culture, so 3.456 becomes
            // "3.46" and 2.0 becomes "2". Booleans show as 1 or 0.
            static string ValueText(TorviNia.Core.Templates.TemplateParameterValue value) => value switch
            {
                TorviNia.Core.Templates.TemplateNumberValue n => n.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                TorviNia.Core.Templates.TemplateIntegerValue i => i.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                TorviNia.Core.Templates.TemplateEnumValue e => e.Value,
                TorviNia.Core.Templates.TemplateTextValue t => t.Value,
                TorviNia.Core.Templates.TemplateBooleanValue b => b.Value ? "1" : "0",
                _ => value.ToString() ?? ""
            };
        }
}
