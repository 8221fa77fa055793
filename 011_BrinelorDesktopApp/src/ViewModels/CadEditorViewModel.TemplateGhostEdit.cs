namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// A part-set template edit is open, not yet applied, with its preview showing: the template view then narrows to
    /// that edit's members (419.cs), once the deferred generation has made them. Same session order and conditions as
    /// NewPartSetPreviewMembers (Templates.3.cs).
    /// </summary>
    private bool HasTemplateGhostEdit
    {
        get
        {
            var edit = _deskEdit ?? _doorEdit ?? _labelEdit ?? _boxEdit ?? _trayEdit ?? _penEdit ?? _lidEdit ?? _standEdit ?? _clipEdit ?? _windEdit
                ?? _hphEdit ?? _sdhEdit ?? _srkEdit ?? _tbrEdit ?? _bgcEdit ?? _lhkEdit ?? _kplEdit ?? _tcapEdit ?? _shwEdit ?? _pltEdit ?? _plnEdit
                ?? _pclEdit ?? _ffgEdit ?? _pfrEdit ?? _hpdEdit ?? _pcoEdit ?? _plqEdit ?? _ccsEdit ?? _hstEdit ?? _stcEdit ?? _emtEdit ?? _nkrEdit
                ?? _bmkEdit ?? _brhEdit ?? _bshEdit ?? _sclEdit;
            return edit is { IsApplied: false } && IsTemplatePreviewActive;
        }
    }
}
