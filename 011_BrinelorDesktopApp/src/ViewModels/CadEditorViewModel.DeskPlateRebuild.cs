/*
 * Rebuilds the desk-plate part set from the panel's current parameter values, then either shows it
 * as a preview or commits it. Each build is tied to a ticket from the edit state, and only a build
 * whose ticket is still accepted stores its result, candidate, ticket and item ids. The steps run
 * in order: parameters are resolved, art is loaded, fonts are settled, generation runs on the
 * thread pool, and the candidate is prepared against the session document. Failures are reported
 * to the panel, naming a field only when the panel has it.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.AiClient;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Does nothing when there is no panel or edit, the draft has errors, or a confirmation is
    /// pending.
    /// </summary>
    private async Task RebuildDeskPlateAsync()
    {
        var vm = _deskPanel;
        var edit = _deskEdit;
        if (vm is null || edit is null || edit.DraftErrors.Count > 0 || _deskConfirming)
        {
            return;
        }

        _deskDelay?.Cancel();
        var values = DeskPlateValues();
        // The ticket is later handed to TryAccept or TryFail, and its Revision is compared in
        // finally; the token cancels every await below.
        var (ticket, token) = edit.BeginBuild(CadTemplateInstance.Hash(values));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.BuildingSuite");
        UpdateDeskPlateEligibility();
        // Clears any block left by an earlier failed build; the catch sets it again only for
        // PartSetBlockedException.
        _deskBlocked = null;
        try
        {
            var resolved = DeskPlateParameterResolver.Resolve(values, _deskFace);
            if (!resolved.IsValid)
            {
                // Only the first issue is thrown, with that parameter's correction action or null
                // when it has none.
                var issue = resolved.Issues[0];
                throw new DeskPlateGenerationException(
                    issue.ParameterId,
                    issue.Code,
                    issue.Message,
                    resolved.CorrectionActions.GetValueOrDefault(issue.ParameterId));
            }
            var (texts, vectorRegions) = await LoadDeskPlateArtAsync(values, token);
            // The main font is the key of the first non-subtitle text loaded; with none, it is the
            // fontMain value when no main face is set, otherwise the font of a probe outline of
            // "A". The subtitle font below follows the same rule.
            var usableFont = texts.Where(p => !CadPartSetTemplateInstance.IsSubtitle(p.Key)).Select(p => p.Value.Font.Key).FirstOrDefault() ??
                             (_deskMainFace is null
                                 ? DeskPlateParameterResolver.T(values, "fontMain")
                                 : (await DeskOutlineAsync("probe", "A", false, "", token)).Font.Key);
            var usableSubtitleFont = texts.Where(p => CadPartSetTemplateInstance.IsSubtitle(p.Key)).Select(p => p.Value.Font.Key).FirstOrDefault() ??
                                      (_deskSubFace is null
                                          ? DeskPlateParameterResolver.T(values, "fontSub")
                                          : (await DeskOutlineAsync("probe", "A", true, "", token)).Font.Key);
            // Writes the fonts actually used back into the values, so both the request and
            // SetDeskPlateValues carry them.
            values["fontMain"] = new TemplateTextValue(usableFont);
            values["fontSub"] = new TemplateTextValue(usableSubtitleFont);
            var roles = DeskPlateGenerator.RolesFor(DeskPlateParameterResolver.E(values, "structure"));
            // A role keeps the item id it already has (an applied set's members stay the same
            // items) and a new role gets a fresh one; member names follow the suite and the role,
            // one per role, keyed by exact role name.
            var itemIds = roles.ToDictionary(r => r, r => _deskItemIds.TryGetValue(r, out var id) ? id : Guid.NewGuid(), StringComparer.Ordinal);
            var names = roles.ToDictionary(r => r, r => _deskSuiteName + (r == "body" ? "" : " · " + DeskRole(r)), StringComparer.Ordinal);
            // A set not yet applied gets version 1. An applied one gets the stored version, plus 1
            // only if the committed result has an input fingerprint: stored 3 with a fingerprint
            // gives 4, and without one gives 3.
            var resultVersion = edit.IsApplied
                ? _deskResultVersion + (edit.Committed?.InputFingerprint is not null ? 1 : 0)
                : 1;
            var request = new DeskPlateGenerationRequest(
                edit.InstanceId, values, texts, vectorRegions, itemIds, names, _deskOrigin, _deskSuiteName, resultVersion)
            { PreviousQr = _deskLastQr };
            token.ThrowIfCancellationRequested();
            // The generator is copied to a local so the thread-pool lambda uses the instance
            // current at this point.
            var generator = _deskGenerator;
            var result = await Task.Run(() => generator.Generate(request), token);
            var document = DeskPatternSourcesSnapshot() is { } patternSources
                ? result with { PatternSources = patternSources }
                : result;
            var (replacement, preview) =
                await PrepareDeskPlateCandidateAsync(document, token);
            if (!edit.IsApplied)
            {
                // A new set may be moved by PlaceNewPartSet; if a different document comes back,
                // its origin is kept and the candidate is prepared again, because the first
                // preview matched the old placement.
                var normalized = PlaceNewPartSet(document, preview);
                if (!ReferenceEquals(normalized, document))
                {
                    document = normalized;
                    _deskOrigin = normalized.Origin;
                    (replacement, preview) =
                        await PrepareDeskPlateCandidateAsync(document, token);
                }
            }

            // A replacement that is not the session's document while this edit is still current
            // means the project changed mid-build, and the failure path runs.
            if (!ReferenceEquals(replacement, _session.Document) && ReferenceEquals(edit, _deskEdit))
            {
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            }
            // A stale edit or a refused ticket skips all stored state and goes straight to
            // finally.
            if (ReferenceEquals(edit, _deskEdit) &&
                edit.TryAccept(ticket, document, true, new TemplateResultCapabilities(true, true)))
            {
                _deskResult = document;
                _deskCandidate = preview;
                _deskTicket = ticket;
                _deskItemIds = itemIds;
                if (vm.IsApplied)
                {
                    CommitDeskPlate(document, preview, ticket);
                }
                else
                {
                    _session.ShowPartSetPreview(document, preview);
                    // 首次生成（尚未"应用"）：展示模板预览对象，并把镜头对齐到它。
                    FrameNewTemplatePreview(edit.InstanceId);
                }
                SetDeskPlateValues(new Dictionary<string, TemplateParameterValue>
                {
                    ["fontMain"] = values["fontMain"],
                    ["fontSub"] = values["fontSub"]
                });
                // Copied into locals so the status lambda shows this build's numbers even if it
                // runs again later.
                var displayVersion = document.ResultVersion;
                var displayCount = document.Outputs.Count;
                var displayWasApplied = vm.IsApplied;
                vm.SetLocalizedStatus(() => displayWasApplied
                    ? CadTexts.Format("DeskPlate.Host.Updated", displayVersion, displayCount)
                    : CadTexts["Template.Host.PreviewValid.DeskPlate"]);
                var displayNotes = document.Notes.ToArray();
                if (displayNotes.Length != 0)
                {
                    vm.AppendLocalizedStatus(() => string.Join(" ", displayNotes));
                }
                if (_deskAdaptNote is { } adaptNote)
                {
                    // The adapt note is shown once and then cleared.
                    vm.AppendLocalizedStatus(adaptNote);
                    _deskAdaptNote = null;
                }
                ClearDeskPlateGeometryErrors(vm);
                return;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Failures of a stale edit or ticket are dropped without any report.
            if (ReferenceEquals(edit, _deskEdit) && edit.TryFail(ticket))
            {
                CadFailureDiagnostics.ReportTemplateFailure("DeskPlate", ex);
                var field = (ex as TemplateHostFailureException)?.Field ?? (ex as DeskPlateGenerationException)?.Field;
                var detail = DeskPlateFailureDetail(ex);
                if (ex is PartSetBlockedException)
                {
                    _deskBlocked = detail;
                }
                // A field the panel does not show is dropped, so the failure is reported against
                // the whole set.
                if (field is not null && !vm.Fields.ContainsKey(field))
                {
                    field = null;
                }
                _deskAdaptNote = null;
                vm.ReportBuildFailure(field);
                // A generation exception reports each of its own issues; any other exception gives
                // one report built from its message.
                vm.ReportGenerationIssues(
                    ex is DeskPlateGenerationException generation
                        ? generation.Issues.Select(i => new TemplateGenerationIssueReport(
                            i.Field, i.Message, i.Correction, "Error.Detail.InvalidState") { Code = i.Code })
                        : new[] { new TemplateGenerationIssueReport(
                            field, ex.Message, (ex as TemplateHostFailureException)?.Correction,
                            "DeskPlate.Host.MeshFailed") { PresentationMessage = (ex as TemplateHostFailureException)?.Presentation, Code = (ex as PartSetBlockedException)?.Code } },
                    false);
                var keptVersion = edit.Committed?.ResultVersion;
                var wholeReason = ex is PartSetBlockedException || field is null;
                vm.SetLocalizedStatus(() => DeskPlateKeptStatus(keptVersion, wholeReason, ex, vm));
            }
        }
        finally
        {
            // IsBuilding is cleared only if no newer build has moved the edit's revision on.
            if (ReferenceEquals(edit, _deskEdit) && edit.Revision == ticket.Revision)
            {
                vm.IsBuilding = false;
            }
            UpdateDeskPlateEligibility();
            RefreshDeskPlatePanel();
        }
    }
}
