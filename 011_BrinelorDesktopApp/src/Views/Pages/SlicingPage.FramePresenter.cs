namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage
{
    /// <summary>
    /// On shutdown the workspace stops handing frames to this page's previews: both presenters
    /// the slicing workspace awaits before showing a frame are cleared.
    /// </summary>
    private void ReleaseWorkspaceFramePresenter()
    {
        if (Workspace is not { } viewModel) return;
        viewModel.WorkspaceFramePresenter = null;
        viewModel.GCodeFramePresenter = null;
    }
}
