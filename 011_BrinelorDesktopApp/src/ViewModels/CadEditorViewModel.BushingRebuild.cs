/*
 * Rebuilds the bushing template instance from the panel's values or from an explicit input map.
 * The values are evaluated, turned into a candidate through the design session, and then
 * committed, shown as a preview, or held as a draft awaiting a migration note. Every await is
 * followed by checks that the same edit object, panel, build revision and project owner are still
 * current, so stale results are dropped or retried. Failures become field errors, lock-block
 * dialogs and status text, and once a build has begun the finally block refreshes eligibility,
 * panel, viewport dimensions and object tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// A null input means the current panel values are used. The migration text reaches the update
    /// only when a committed instance already exists.
    /// </summary>
    private async Task RebuildBushingAsync(IReadOnlyDictionary<string, TemplateParameterValue>? input = null, string? migration = null)
    {
        var vm = _bshPanel;
        var edit = _bshEdit;
        // Planning only blocks panel-driven rebuilds (null input). Explicit input skips that
        // check, and the queue wait below.
        if (vm == null || edit == null || edit.DraftErrors.Count > 0 || _bshConfirming || input == null && BushingPlanning(edit)) return;
        if (input == null && BushingQueueBusy)
        {
            // Queued steps are awaited one at a time, and the rebuild is abandoned if the edit or
            // panel was swapped during any wait.
            while (_bshStepQueue is { IsCompleted: false } queued)
            {
                await queued;
                if (!ReferenceEquals(edit, _bshEdit) || !ReferenceEquals(vm, _bshPanel)) return;
            }
            // The guards are checked again because draft errors, confirmation or planning may have
            // changed while the queue drained.
            if (edit.DraftErrors.Count > 0 || _bshConfirming || BushingPlanning(edit)) return;
        }
        // Cancels any pending delayed rebuild so it does not start a second build for the same
        // values.
        _bshDelay?.Cancel();
        // The values are copied into a dictionary with ordinal keys, so the hash and the
        // same-input comparison work on exact key strings.
        Dictionary<string, TemplateParameterValue> values = new(input ?? BushingValues(), StringComparer.Ordinal);
        // When an applied instance already has these exact inputs and no migration is requested,
        // the committed values are reloaded instead of rebuilding, and any pending note is shown
        // once and cleared.
        if (migration == null && edit.IsApplied)
        {
            var priorInput = edit.Committed;
            if (priorInput != null && BushingSameInput(values, priorInput))
            {
                ReloadBushingFrom(priorInput, "Design.Bushing.Host.SameInput");
                if (_bshNote is { } keptNote)
                {
                    vm.AppendLocalizedStatus(keptNote);
                    _bshNote = null;
                }
                return;
            }
        }
        var hash = CadTemplateInstance.Hash(values);
        // BeginBuild ties this build to a ticket and a cancellation token. Later TryAccept and
        // TryFail calls, and the revision comparisons, use the ticket to tell whether this build
        // is still the newest.
        var (ticket, token) = edit.BeginBuild(hash);
        var buildRevision = edit.Revision;
        vm.IsBuilding = true;
        BshStatus(vm, "Design.Bushing.Host.Building");
        UpdateBushingEligibility();
        _bshBlocked = null;
        // The owner is captured so a project reload during the awaits is detected. In that case
        // the build is retried rather than applied to the new project.
        var owner = CadProjectOwner;
        var applied = false;
        try
        {
            var fits = await BushingProfilesAsync(token);
            var model = await BushingEvaluator.EvaluateAsync(
                    BushingInputsFor(values, null, fits), token);
            if (owner != CadProjectOwner) { RetryBushingAfterReload(edit, ticket); return; }
            // The evaluation is cached under its key even when the panel has changed. It becomes
            // the panel's last evaluation only if no newer revision started.
            RememberBushingEvaluation(BushingEvalKey(values, null), model);
            if (ReferenceEquals(vm, _bshPanel))
            {
                if (edit.Revision == ticket.Revision) _bshLastEvaluation = model;
                vm.RefreshResolution();
            }
            // An incomplete model never produces a result. A drawable one still gets a diagnostic
            // mesh, and the throw below hands the first validation issue to the general catch.
            if (!model.CanComplete)
            {
                if (model.Drawable)
                {
                    // The mesh is built on a worker thread. A model without a mesh yields null,
                    // which clears the diagnostic.
                    var mesh = await Task.Run(() => model.Mesh is null ? ((CadMeshData Mesh, CadRigidPose PrintFrame)?)null
                        : (BushingGenerator.BuildMember(model, token), BushingGenerator.PrintFrame(model)), token);
                    if (ReferenceEquals(edit, _bshEdit) && edit.Revision == ticket.Revision)
                    {
                        _bshDiagnostic = mesh is { } resolvedMesh ? (model, resolvedMesh.Mesh, resolvedMesh.PrintFrame) : null;
                        NormalizeBushingView();
                        SchedulePreviewRefresh(true);
                    }
                }
                else if (ReferenceEquals(edit, _bshEdit))
                {
                    _bshDiagnostic = null;
                    NormalizeBushingView();
                    SchedulePreviewRefresh(true);
                }
                // The fallback issue carries the mesh-invalid code, which the catch later excludes
                // from field targeting, so body.outerDiameter is not marked for it.
                var issue = BushingValidation(model)?.FirstOrDefault()
                    ?? new TemplateValidationIssue("body.outerDiameter", "N-BSH-MESH-INVALID",
                        BushingGenerator.Fail());
                throw new BushingGenerationException(issue.ParameterId, issue.Code, issue.Message);
            }
            // With a committed instance the update carries the migration. Without one it reuses
            // the previous preview item id.
            var kept = edit.IsApplied ? edit.Committed : null;
            var update = new BushingUpdate(edit.InstanceId, values, buildRevision)
            {
                Raw = null,
                SuiteName = _bshName,
                MemberName = BushingMemberName(),
                Origin = _bshOrigin,
                PreviewItemId = kept == null ? _bshItemId : null,
                FitProfiles = fits,
                FitService = _bshFitSource.Status,
                MigrationHow = kept == null ? null : migration,
                VersionBase = BushingVersionBaseFor(kept, values, migration),
            };
            var candidate = await _session.PrepareBushingAsync(update, token);
            // For a part set not yet applied, PlaceNewPartSet may move the instance. If a
            // different instance comes back, its origin is kept and the candidate is prepared
            // again at that origin, reusing the first candidate's item id.
            if (!edit.IsApplied && candidate.Document is { } prepared && PlaceNewPartSet(candidate.Instance, prepared) is var placed && !ReferenceEquals(placed, candidate.Instance))
            {
                _bshOrigin = placed.Origin;
                candidate = await _session.PrepareBushingAsync(update with
                {
                    Origin = _bshOrigin,
                    PreviewItemId = candidate.ItemId,
                }, token);
            }

            if (owner != CadProjectOwner) { RetryBushingAfterReload(edit, ticket); return; }
            // NoChange means nothing is accepted. The committed values are reloaded into the panel
            // only if this edit is still current.
            if (candidate.NoChange)
            {
                if (ReferenceEquals(edit, _bshEdit) && edit.Committed is { } committed)
                {
                    ReloadBushingFrom(committed, "Design.Bushing.Host.SameInput");
                }
                return;
            }
            // The result is dropped silently if the edit was replaced or TryAccept rejects the
            // ticket.
            if (!ReferenceEquals(edit, _bshEdit) ||
                !edit.TryAccept(ticket, candidate.Instance, true,
                    new TemplateResultCapabilities(true, true))) return;
            _bshSwitchDraftNote = null;
            _bshFailure = null; _bshLockBlock = null;
            // A candidate awaiting migration is shown only through the diagnostic slot and stored
            // in _bshAwait. It is neither committed nor recorded as the result.
            if (candidate.AwaitingMigration)
            {
                // 몸체안 변경 설명을 기다리는 보이기 전용 초안이다.
                _bshDiagnostic = (model, candidate.Instance.Output("bushing").Mesh, candidate.Instance.Output("bushing").PrintFrame);
                _bshAwait = (candidate, ticket, values);
                NormalizeBushingView();
                vm.SetLocalizedStatus(() => BshT("Design.Bushing.Identity.DraftAwaiting"));
                if (_bshNote is { } previewNote)
                {
                    vm.AppendLocalizedStatus(previewNote);
                    _bshNote = null;
                }
                vm.ClearGenerationIssues();
                return;
            }
            _bshDiagnostic = null;
            _bshAwait = null;
            _bshResult = candidate.Instance;
            _bshCandidate = candidate;
            _bshTicket = ticket;
            _bshItemId = candidate.ItemId;
            // From here on the candidate counts as accepted. The catch uses this flag to decide
            // whether a failed commit must invalidate the edit.
            applied = true;
            if (vm.IsApplied)
            {
                CommitBushingCandidate(candidate, ticket, kept, migration != null);
            }
            else
            {
                _session.ShowPartSetPreview(candidate.Instance, candidate.Document);
                FrameNewTemplatePreview(edit.InstanceId);
            }
            NormalizeBushingView();
            _bshPriorInput = BushingValues();
            // Version and applied state are copied into locals because the status lambda runs
            // again later for localization and must show this build's values.
            int resultVersion = candidate.Instance.ResultVersion;
            bool wasApplied = vm.IsApplied;
            vm.SetLocalizedStatus(() => wasApplied ? BshF("Design.Bushing.Host.Updated", resultVersion) : BshT("Design.Bushing.Host.PreviewValid"));
            if (wasApplied && _bshMembersNote is { } members) vm.AppendLocalizedStatus(members);
            if (_bshNote is { } note)
            {
                vm.AppendLocalizedStatus(note);
                _bshNote = null;
            }
            vm.ClearGenerationIssues();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (BushingStaleResultException)
        {
            // A stale result is retried only if this build is still the current revision of the
            // current edit.
            if (ReferenceEquals(edit, _bshEdit) && edit.Revision == ticket.Revision)
                RetryBushingAfterReload(edit, ticket);
        }
        catch (Exception exception)
        {
            if (!ReferenceEquals(edit, _bshEdit)) return;
            if (!edit.TryFail(ticket))
            {
                // TryFail refusing the ticket ends handling, except when the accepted candidate of
                // the current revision failed during commit or preview.
                if (!applied || edit.Revision != ticket.Revision) return;
                // 적용판 생성이 실패하면 문서는 항목 재구성 중 지워졌다.
                // 적용판 표식을 남겨 두면 편집 탭에 값을 아무리 적어도 값 적용과 판 굳히기가 영원히 닫힌다.
                edit.Invalidate();
                vm.IsBuilding = false;
            }
            _bshAwait = null;
            CadFailureDiagnostics.ReportTemplateFailure("Bushing", exception);
            // A lock block replaces the normal failure path. The dialog runs without being
            // awaited, and the finally block still runs after the return.
            if (CadDesignSession.TryGetBushingLockBlock(exception, out var lockBlock) && lockBlock != null)
            {
                _bshLockBlock = lockBlock;
                _bshBlocked = BushingArgumentText(lockBlock.Message);
                _bshFailure = new ValueTuple<string?, Func<string?>, IReadOnlyList<string>>(null, () => BushingArgumentText(lockBlock.Message), Array.Empty<string>());
                _bshNote = null;
                vm.ClearGenerationIssues();
                _ = ShowBushingLockBlockAsync(lockBlock, BushingLockTrigger.Rebuild);
                return;
            }
            // The field comes from a host failure, or from a generation exception whose code is
            // not the mesh-invalid fallback.
            var field = (exception as TemplateHostFailureException)?.Field
                ?? (exception is BushingGenerationException { Code: not "N-BSH-MESH-INVALID" } generator ? generator.Field : null);
            var reason = BushingFailureText(exception);
            if (exception is PartSetBlockedException) _bshBlocked = reason;
            // A field the panel does not show is dropped, so only the whole-build reason is
            // reported.
            if (field != null && !vm.Fields.ContainsKey(field)) field = null;
            var corrections = (exception as TemplateHostFailureException)?.Correction is { } correction
                ? new[] { correction } : Array.Empty<string>();
            _bshFailure = new ValueTuple<string?, Func<string?>, IReadOnlyList<string>>(
                field, () => BushingFailureText(exception), corrections);
            _bshNote = null;
            // The field is only located when the panel reports the failure as newly shown and a
            // field exists.
            if (vm.ReportBuildFailure(field) && field != null)
                BushingLocate(field);
            vm.ReportGenerationIssues(new[]
            {
                new TemplateGenerationIssueReport(field, exception.Message,
                    corrections.FirstOrDefault(), BushingFailureKey)
                { Code = (exception as BushingGenerationException)?.Code ?? (exception as PartSetBlockedException)?.Code, PresentationMessage = (exception as TemplateHostFailureException)?.Presentation }
            }, true);
            // 부품 세트 차단을 값 검증 실패로 번역해 필드를 짚으면 붉은 줄과 배지가 사유와 어긋나고, 없는 필드는 '확인할 값 없음'이 된다.
            var keptVersion = edit.Committed?.ResultVersion;
            bool wholeReason = exception is PartSetBlockedException || field == null;
            vm.SetLocalizedStatus(() => BushingKeptStatus(keptVersion, wholeReason, exception, vm));
            // The switch-draft note is added only when its hash matches the values of this failed
            // build.
            if (_bshSwitchDraftNote is { } seededParam && seededParam.Hash == CadTemplateInstance.Hash(values))
                vm.AppendLocalizedStatus(seededParam.Note);
        }
        finally
        {
            // IsBuilding is cleared only by the build that is still current, so a newer
            // overlapping build keeps its busy flag.
            if (ReferenceEquals(edit, _bshEdit) && edit.Revision == ticket.Revision) vm.IsBuilding = false;
            UpdateBushingEligibility();
            RefreshBushingPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }
}
