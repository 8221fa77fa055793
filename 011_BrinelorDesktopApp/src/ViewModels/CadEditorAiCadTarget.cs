/*
 * Adapts the CAD editor view model to IAiCadEditorTarget by forwarding candidate display,
 * view-angle, apply and undo calls directly to the editor. Local AI projects are looked up in the
 * project store and opened either from their saved file or from a stored snapshot.
 */
using Avalonia.Controls;
using Brinelor.Desktop.AiCad;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// CAD host adapter.
/// </summary>
public sealed class CadEditorAiCadTarget : IAiCadEditorTarget
{
    private readonly CadEditorViewModel _editor;
    private readonly AiCadProjectStore _projects;

    public CadEditorAiCadTarget(CadEditorViewModel editor, AiCadProjectStore projects)
    {
        _editor = editor;
        _projects = projects;
    }

    /// <summary>
    /// Assigned by the host; while it is null, local projects always open from their snapshot.
    /// </summary>
    public Func<string, CancellationToken, Task>? OpenProjectFileAsync { get; set; }
    public void ShowCandidate(TorviNia.Core.Models.CadDocument candidate)
        => _editor.ShowAiCandidate(candidate);
    public void ChangeViewAngle() => _editor.RequestAiCadViewAngle();
    public Task ApplyCandidateAsync(string designId, int version, bool toNewProject,
        CancellationToken token)
        => _editor.ApplyAiCandidateAsync(designId, version, toNewProject, token);
    public Task<bool> UndoApplyAsync(CancellationToken token) => _editor.UndoAiApplyAsync(token);
    public bool CanUndoApply => _editor.CanUndoAiApply;
    public async Task OpenLocalProjectAsync(string localProjectId, CancellationToken token)
    {
        // An unknown project id throws InvalidOperationException with PROJECT_MISSING.
        var project = _projects.Find(localProjectId) ??
                      throw new InvalidOperationException("PROJECT_MISSING");
        // The saved file is used only if a location is recorded, the project has no dirty reason,
        // the file exists and an opener is set.
        if (project.SavedLocationToken is { } token0 && project.Dirty == AiCadDirtyReason.None && File.Exists(token0) &&
            OpenProjectFileAsync is { } opener)
        {
            await opener(token0, token);
            // The editor is bound to the AI project only when the project has a document id.
            if (project.DocumentId is { } guid)
            {
                _editor.BindAiLocalProject(project.ProjectId, guid, project.DesignId, project.FromVersion);
            }
            return;
        }

        // The fallback path reads the stored snapshot and opens it with the project's design,
        // version and display name.
        var snapshot = await _projects.ReadSnapshotAsync(project, token);
        _editor.OpenAiLocalSnapshot(snapshot, project.ProjectId, project.DesignId,
            project.FromVersion, project.DisplayName);
    }
}
