// Left out of the build (011_remove.txt): the earlier DuplicateSplitCollarAsync, moved unchanged from
// CadEditorViewModel.SplitCollarDraftRebuild.cs. It writes the copy into another application's project workspace
// (_vm.ProjectWorkspace/WorkspaceStore, ProjectItemRecord, CadWorkspaceRecord, CadProjectSuite, DesignItem,
// Design.AddItem/Save, ShowError, CadProjectProblem) that no part has; the built form in CadEditorViewModel.SplitCollarDraftRebuild.cs copies the
// set through the session like the sibling templates.
using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private async Task DuplicateSplitCollarAsync()
    {
        if (_sclEdit?.Committed is not { } inst || _sclResult is null) return;
        var dir = _vm.ProjectParentDirectory; if (dir is null) return;
        try
        {
            // Save/Duplicate follow the candidate result. `duplicate_suite` is the only deduped axis.
            var values = SplitCollarValues();
            var prepared = await _session.PrepareSplitCollarAsync(new SplitCollarUpdate(Guid.NewGuid(), values,
                _sclEdit.Revision, "duplicate_suite"){ SuiteName = _sclName, MemberNames = SplitCollarMemberNames(values),
                Origin = _sclOrigin, PreviewMembers = _sclMembers, EditSession = _sclEditSession });
            // The session is captured after the await, so the later checks and the accepted
            // candidate refer to the same edit session.
            var gate = _sclEdit;
            if (!ReferenceEquals(gate, _sclEdit) || gate.Committed is null) return;
            // A candidate that is not current is first synchronized into the document under the
            // same revision guard. If that fails, nothing is duplicated.
            if (!_session.IsSplitCollarCandidateCurrent(prepared))
            {
                if (!gate.CanUseCurrentResult || prepared.Document is null || _sclTicket is null
                    || !_session.SyncDocument(prepared.Document, gate.Revision, () => gate.CanUseCurrentResult)) return;
                gate.TryAccept(_sclTicket, prepared.Instance, true, new TemplateResultCapabilities(true, true));
                _sclCandidate = prepared;
                _sclResult = prepared.Instance;
                _sclMembers = prepared.Members;
            }

            var duplicate = prepared.Instance;
            // The new project uses the current project name. Its file name comes from
            // NextVariantName, based on the committed instance name.
            var root = new Brinelor.Desktop.Workspace.ProjectItemRecord(_vm.ProjectName,
                _vm.WorkspaceStore.InsertProject(_vm.ProjectName, false, dir), _vm.ProjectName) { IsProject = false };
            var project = new Brinelor.Desktop.Workspace.CadWorkspaceRecord(
                new CadProjectSuite(Guid.NewGuid(), _vm.ProjectName, [duplicate]),
                _vm.ProjectName, dir, NextVariantName(dir, inst.Name), null);
            var handle = _vm.ProjectWorkspace.AddCad(dir, project.Suite);
            var id = _vm.ProjectWorkspace.RecordFor(new ProjectItemKey(ProjectItemKind.CadProject, handle))!.Id;
            var created = _vm.ProjectWorkspace.CreateWorkspaceItem(id, ProjectItemKind.CadFile, project.FileName, project.FileName);
            var record = _vm.ProjectWorkspace.RecordFor(created)!;
            var item = new ProjectItemRecord(project.DisplayName, record.Id, project.FileName, ProjectItemKind.CadFile, 0, false, false, ItemState(record))
            { CanonicalPath = record.CanonicalPath, CreatedUtc = record.CreatedAtUtc, UpdatedUtc = record.UpdatedAtUtc };
            DesignItem root2 = Design.AddItem(new DesignItem(project.DisplayName, ProjectItemKind.CadFile, project.FileName) { Attachment = item.Key.ToString() });
            Design.Save(project, root, [root, item], new DesignItem(_vm.ProjectName, ProjectItemKind.CadProject, "project.selritiaproject") { Attachment = root.Key.ToString() });
            _vm.ProjectTree.Add(root); _vm.ProjectTree.Add(item);
        }
        // Failure is reported in the message box instead of a dead, silent override button.
        catch (IOException failure) { ShowError(CadProjectProblem.DuplicateText(failure)); }
        catch (Brinelor.Desktop.Cad.PartSetBlockedException blocked)
        {
            ShowError(PartSetBlockText(SplitCollarArgumentText(blocked.Message), blocked.Code));
        }
        catch (InvalidOperationException failure) { ShowError(SplitCollarArgumentText(failure.Message)); }
        catch { /* no active row or a cleanly rejected candidate */ }
    }

    // Earlier RebuildSplitCollarAsync, moved unchanged from CadEditorViewModel.SplitCollarDraftRebuild.cs: written against a
    // build API no part has (CanBuildSplitCollar/_device/_renderD/_renderS, CloneForCandidate, WithParameters,
    // SplitCollarUpdate.Migration/SplitCollarMigrationContext, SplitCollarValuesAndCommitted, SplitCollarDiagnosticModel,
    // PublishSplitCollarPreviewAsync); CadEditorViewModel.SplitCollarDraftRebuild.cs now runs PrimeSplitCollarBuild (CadEditorViewModel.SplitCollarBuild.cs).
    private async Task RebuildSplitCollarAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null, string? migration = null)
    {
        // The build needs a device and both renderers. Without them the call returns before
        // _sclRebuilding is set, so deferred drafts are not held.
        if (!CanBuildSplitCollar || _device is null || _renderD is null || _renderS is null) return;
        // While this is true, DeferSplitCollarDraftAsync keeps polling. The finally block always
        // clears it, including on failure or early return.
        _sclRebuilding = true;
        var edit = _sclEdit!;
        var values = input ?? SplitCollarValues();
        // The ticket binds this build to the hash of the values it used. TryAccept rejects it if
        // the session moved on.
        var ticket = edit.BeginBuild(CadTemplateInstance.Hash(values)).Ticket;
        UpdateSplitCollarEligibility();
        RefreshSplitCollarPanel();
        try
        {
            // The clone is only used to resolve a migration context when no stored context exists.
            var base_ = _session.CloneForCandidate();
            var previous = edit.Committed;
            // Member-body parameters are full-rebuilt too, so one Session owns file change and commit together.
            var candidate = await _session.PrepareSplitCollarAsync(
                new SplitCollarUpdate(
                    (CadPartSetTemplateInstance)edit.Committed.WithParameters(values, previous.ResultVersion, previous),
                    values, ticket.Revision)
                { SuiteName = _sclName, MemberNames = SplitCollarMemberNames(values), Origin = _sclOrigin,
                    Migration = migration is null ? null
                        : (_sclMigrationContext ?? SplitCollarMigrationContext.Resolve(base_, previous.Outputs, migration)),
                    PreviewMembers = _sclMembers, EditSession = _sclEditSession }, default);
            // A result that arrives after the session was replaced, or after it became applied, is
            // dropped without touching the preview.
            if (!ReferenceEquals(edit, _sclEdit) || edit.IsApplied) return;
            if (!edit.TryAccept(ticket, candidate.Instance, true, new TemplateResultCapabilities(true, true))) return;
            _sclCandidate = candidate; _sclResult = candidate.Instance; _sclTicket = ticket;
            _sclMembers = candidate.Members; _session.ShowPartSetPreview(candidate.Instance, candidate.Document);
        }
        catch (Exception full)
        {
            // Failures from a replaced session are ignored, so they do not overwrite the current
            // panel status.
            if (!ReferenceEquals(edit, _sclEdit)) return;
            // Viewport fallback also fills PreviewMembers with bounded real-member meshes, even with no
            // table stock. One table read prevents build order from changing every side effect.
            var fallback = SplitCollarValuesAndCommitted();
            var table = fallback.Table ?? SplitCollarMemberTable.Empty;
            // A diagnostic model is built only when the table has dormant print members or at
            // least one enabled part. Otherwise the view keeps its current state.
            if (table.DormantPrint.Count > 0 || table.Parts.Any(p => p.Enabled))
            {
                _sclDiagnostic = SplitCollarDiagnosticModel(fallback.Parameters, table, ticket.Revision);
                if (_sclDiagnostic is not null) NormalizeSplitCollarView();
            }
            if (_sclPanel is { } generation) { generation.IsBuilding = false; generation.SetFailureStatus(full, true); }
            RefreshViewportDimensions(); SchedulePreviewRefresh(true); RefreshDeskPlateItemCard(); return;
        }
        finally { _sclRebuilding = false; }
        // The preview is published only while the part is still unapplied. _sclPriorInput records
        // the values this preview stands for.
        if (edit.IsApplied) return;
        _sclPriorInput = SplitCollarValues();
        await PublishSplitCollarPreviewAsync(edit, ticket, migration);
    }
}
