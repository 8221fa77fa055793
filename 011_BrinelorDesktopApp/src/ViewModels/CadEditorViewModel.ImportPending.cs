namespace Brinelor.Desktop.App.ViewModels;

// An art import is pending while a staged import or an adoption waiting for confirmation exists.
public sealed partial class CadEditorViewModel
{
    internal bool IsEmbossToolImportPending => _emtImport is not null || _emtAdopt is not null;

    internal bool IsCookieCutterImportPending => _ccsImport is not null || _ccsAdopt is not null;

    internal bool IsBookmarkImportPending => _bmkImport is not null || _bmkAdopt is not null;

    internal bool IsNapkinRingImportPending => _nkrImport is not null || _nkrAdopt is not null;

    internal bool IsHandStampImportPending => _hstImport is not null || _hstAdopt is not null;

    internal bool IsStencilImportPending => _stcImport is not null || _stcAdopt is not null;

    private bool PhotoPlaqueImportPending => _plqImport is not null || _plqAdopt is not null;

    // A photo plaque holds output while an import runs, an adoption waits or a crop is open.
    private bool IsPhotoPlaqueImporting => _plqImport is not null;

    private bool IsPhotoPlaqueAdoptPending => _plqAdopt is not null;

    private bool IsPhotoPlaqueCropping => _plqCrop is not null;

    private bool PhotoPlaqueOutputPending => IsPhotoPlaqueImporting || IsPhotoPlaqueAdoptPending || IsPhotoPlaqueCropping;
}
