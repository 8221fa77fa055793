namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The array draft starts from the selection: a circular array turns around the selected
    /// object's centre on the plate (its height stays as drafted).
    /// </summary>
    private void SyncWorkspaceArrayDraftFromSelection()
    {
        if (WorkspaceSnapshot?.SelectedObject is not { } selected)
        {
            return;
        }

        WorkspaceArrayCenterX = (selected.Bounds.MinX + selected.Bounds.MaxX) / 2;
        WorkspaceArrayCenterY = (selected.Bounds.MinY + selected.Bounds.MaxY) / 2;
    }
}
