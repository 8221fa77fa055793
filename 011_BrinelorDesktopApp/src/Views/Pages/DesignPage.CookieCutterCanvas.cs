namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage
{
    /// <summary>
    /// Posted when a 2D editing session asks for focus, so the shared canvas receives its keys;
    /// skipped once the page has shut down or before the editor content exists.
    /// </summary>
    private void FocusCookieCutterCanvas()
    {
        if (_isShutdown || !DeferredEditor.IsContentCreated) return;
        CookieCutterCanvas.Focus();
    }
}
