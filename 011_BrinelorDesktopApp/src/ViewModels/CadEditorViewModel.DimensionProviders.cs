namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The provider array DimensionProviders (CadEditorViewModel.DimensionProviderList.cs) builds once and keeps.
    private IViewportDimensionProvider[]? _dimensionProviders;

    // The cookie cutter's view mode as its dimension builder reads it (KnobPullViewMode form).
    private string CookieCutterViewMode => _ccsEdit is not null ? _ccsViewMode : "use";

    // The knob/pull dimension groups: the groups BuildKnobPullDimensions (CadEditorViewModel.KnobPullDimensions.cs) titles, after "auto".
    private static ViewportDimensionGroupOption[] KnobPullDimensionGroups => DimensionGroups("knobpull",
        ("auto", "Template.Dim.Group.AutoShort"), ("overall", "KnobPull.Dim.Group.Overall"),
        ("shape", "KnobPull.Dim.Group.Shape"), ("mount", "KnobPull.Dim.Group.Mount"),
        ("chain", "KnobPull.Dim.Group.Chain"), ("process", "KnobPull.Dim.Group.Process"));

    // Outside the editor the overall group, else the group of the last edited field or tab (TubeCapAutoGroup form).
    private string? KnobPullAutoGroup => _kplEdit is null ? "overall" : _kplLastFieldGroup;

    // The knob/pull item while it is being edited; otherwise, with no template editor open, the one
    // selected item when it belongs to a knob/pull set (TubeCapDimensionTarget form).
    private System.Guid? KnobPullDimensionTarget()
    {
        if (_kplEdit is not null)
            return _kplItemId;
        if (_pcoEdit is null && _plqEdit is null && _hpdEdit is null && _pfrEdit is null
            && _ffgEdit is null && _pclEdit is null && _plnEdit is null && _pltEdit is null
            && _shwEdit is null && _tcapEdit is null && _lhkEdit is null && _bgcEdit is null
            && _tbrEdit is null && _srkEdit is null && _sdhEdit is null && _hphEdit is null
            && _windEdit is null && _clipEdit is null && _standEdit is null && _lidEdit is null
            && _penEdit is null && _trayEdit is null && _boxEdit is null && _doorEdit is null
            && _labelEdit is null && _deskEdit is null && _nameplateEdit is null
            && _selectedDesignItemIds is { Length: 1 } selected)
        {
            return _session.FindPartSetByItem(selected[0], true)?.Instance.TemplateId
                == "home-hardware.furniture-knob-pull"
                ? selected[0]
                : null;
        }
        return null;
    }
}
