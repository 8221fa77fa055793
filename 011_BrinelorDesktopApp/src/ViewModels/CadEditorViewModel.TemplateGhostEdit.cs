namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// A part-set template edit is open, not yet applied, with its preview showing: the template view then narrows to
    /// that edit's members (CadEditorViewModel.ToothbrushRackFieldChanges.cs), once the deferred generation has made them. Same session order and conditions as
    /// NewPartSetPreviewMembers (CadEditorViewModel.Templates.Reedit.cs).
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

    /// <summary>
    /// The item ids of the open part-set edit's set once it is applied, as the document holds it: while its panel stays
    /// open the template view narrows to them (CadEditorViewModel.ToothbrushRackFieldChanges.cs). Empty with no applied edit or when the set is gone.
    /// </summary>
    private IReadOnlySet<Guid> AppliedPartSetMembers()
    {
        var edit = _deskEdit ?? _doorEdit ?? _labelEdit ?? _boxEdit ?? _trayEdit ?? _penEdit ?? _lidEdit ?? _standEdit ?? _clipEdit ?? _windEdit
            ?? _hphEdit ?? _sdhEdit ?? _srkEdit ?? _tbrEdit ?? _bgcEdit ?? _lhkEdit ?? _kplEdit ?? _tcapEdit ?? _shwEdit ?? _pltEdit ?? _plnEdit
            ?? _pclEdit ?? _ffgEdit ?? _pfrEdit ?? _hpdEdit ?? _pcoEdit ?? _plqEdit ?? _ccsEdit ?? _hstEdit ?? _stcEdit ?? _emtEdit ?? _nkrEdit
            ?? _bmkEdit ?? _brhEdit ?? _bshEdit ?? _sclEdit;
        if (edit is not { IsApplied: true }) return new HashSet<Guid>();

        return Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(_session.PreviewDocument)
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance.Outputs
            .Select(o => o.ItemId).ToHashSet() ?? new HashSet<Guid>();
    }
}
