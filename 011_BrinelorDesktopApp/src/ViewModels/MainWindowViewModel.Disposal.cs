/*
 * Disposal sets the shared _isDisposing flag, which the discovery loop and the cloud-only catalog
 * refresh also check, so their work stops applying results once teardown begins.
 */
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Detaches from the longer-lived services the constructor subscribed to (printer manager,
    /// device catalog, language texts, CAD editor), cancels the operations still running and waits
    /// for the queued settings writes. A second call does nothing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_isDisposing)
        {
            return;
        }

        // The flag is set before the first await, so a repeated call returns at the guard above
        // and the discovery loop's while condition stops it.
        _isDisposing = true;
        _printerManager.SessionChanged -= OnPrinterManagerSessionChanged;
        if (_printerManager.DeviceCatalog is not null)
        {
            _printerManager.DeviceCatalog.Changed -= OnPrinterDeviceCatalogChanged;
        }

        Texts.PropertyChanged -= OnWorkspaceLanguageChanged;
        CadEditor.ReferencePreferenceChanged -= CadEditor_OnReferencePreferenceChanged;
        CadEditor.DesignSourceChanged -= CadEditorOnDesignSourceChanged;
        CadEditor.TemplateFontPreferenceChanged -= PersistRecentTemplateFonts;
        CadEditor.TemplateFavoritesChanged -= PersistTemplateFavorites;
        CadEditor.TemplateAccent.CustomColorChanged -= PersistTemplateAccent;
        CadEditor.EditorModeChanged -= PersistCadEditorMode;

        // This ends the discovery loop's delay with an exception the loop swallows, and cancels
        // any catalog refresh using the same token.
        _automaticDeviceDiscoveryCancellation.Cancel();
        foreach (var cancellation in new[]
                 {
                     _designTemplatePreviewImageCancellation, _meshDiagnosisCancellation, _meshOptimizationCancellation,
                     _modelingTaskCancellation, _onlineTemplatePhotoPreviewCancellation, _onlineTemplateResourceCancellation,
                     _printPreparationCheckCancellation, _printerConnectionCancellation, _printerFirmwareOperationCancellation,
                     _slicingOperationCancellation, _timelapseDownloadCancellation
                 })
        {
            // Unlike the discovery source, any of these may be null, which is skipped.
            cancellation?.Cancel();
        }

        // Awaited last, so disposal finishes only after queued settings writes are flushed.
        await FlushApplicationSettingsPersistenceAsync();
    }
}
