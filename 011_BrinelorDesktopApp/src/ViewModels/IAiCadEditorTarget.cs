namespace Brinelor.Desktop.App.ViewModels;

/// <summary>The CAD editor as the AI CAD view models drive it (served by
/// <see cref="CadEditorAiCadTarget"/>).</summary>
public interface IAiCadEditorTarget
{
    void ShowCandidate(TorviNia.Core.Models.CadDocument candidate);
    void ChangeViewAngle();
    Task<bool> UndoApplyAsync(CancellationToken token = default);
    bool CanUndoApply { get; }
    Task OpenLocalProjectAsync(string localProjectId, CancellationToken token = default);
}
