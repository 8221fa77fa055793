namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage
{
    /// <summary>
    /// Called once when the main window closes (SlicingPage.Shutdown form): from here on every
    /// deferred callback that checks _isShutdown stops, the feedback timer stops and the six 2D
    /// canvas bridges are detached, so the canvas keeps no editor alive.
    /// </summary>
    internal void Shutdown()
    {
        if (_isShutdown) return;
        _isShutdown = true;
        _designFeedbackTimer.Stop();
        _cookieCutterCanvasEvents?.Dispose();
        _handStampCanvasEvents?.Dispose();
        _stencilCanvasEvents?.Dispose();
        _embossToolCanvasEvents?.Dispose();
        _napkinRingCanvasEvents?.Dispose();
        _bookmarkCanvasEvents?.Dispose();
    }
}
