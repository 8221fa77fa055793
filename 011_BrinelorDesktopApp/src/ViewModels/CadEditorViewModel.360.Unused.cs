// Left out of the build (011_remove.txt): the earlier DuplicateSplitCollarAsync, moved unchanged from
// CadEditorViewModel.360.cs. It writes the copy into another application's project workspace
// (_vm.ProjectWorkspace/WorkspaceStore, ProjectItemRecord, CadWorkspaceRecord, CadProjectSuite, DesignItem,
// Design.AddItem/Save, ShowError, CadProjectProblem) that no part has; the built form in 360.cs copies the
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
}
