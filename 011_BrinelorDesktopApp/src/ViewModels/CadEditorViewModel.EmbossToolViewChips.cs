using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.EmbossTool;

namespace Brinelor.Desktop.App.ViewModels;

// The emboss-tool view controls (mode, section and trace chips, reference level, translucency,
// spin), in the forms of the NapkinRing (AVS0VM.CadEditorViewModel.cs) and PlantClip (Cad.Pcl.cs)
// view controls.
public sealed partial class CadEditorViewModel
{
    // The trace view is named "tracePlate" on a plate tool; unknown modes read as "whole".
    private string EmbossToolViewName(string mode, bool roller)
        => EmtT("Design.EmbossTool.Mode." + (!EmbossToolViewModes.Contains(mode) ? "whole" : mode == "trace" && !roller ? "tracePlate" : mode));

    private List<DeskPlateChip> EmbossToolModeChips(bool roller, string prefix)
        => EmbossToolViewModes.Select(mode => new DeskPlateChip(EmbossToolViewName(mode, roller), "", prefix + mode,
            new RelayCommand(() => SetEmbossToolViewMode(mode)), mode == _emtViewMode)).ToList();

    // A stale or unknown section falls back to the first plane the model offers; none gives "".
    private string EmbossToolSectionNow(EmbossToolEvaluation model)
    {
        var ids = EmbossToolSection.PlaneIds(model);
        return ids.Count == 0 ? "" : ids.Contains(_emtSection) ? _emtSection : ids[0];
    }

    private List<DeskPlateChip> EmbossToolSectionChips(EmbossToolEvaluation model, string prefix)
    {
        var now = EmbossToolSectionNow(model);
        return EmbossToolSection.PlaneIds(model).Select(id => new DeskPlateChip(EmtT("Design.EmbossTool.Section." + id), "", prefix + id,
            new RelayCommand(() => { _emtSection = id; EmbossToolObservationChanged(); }), id == now)).ToList();
    }

    // Trace views: source, tool face and ideal print; a roller also shows its unrolled artwork.
    private static IReadOnlyList<string> EmbossToolTraceViews(bool roller)
        => roller ? ["src", "tool", "unroll", "print"] : ["src", "tool", "print"];

    private string EmbossToolTraceNow(bool roller)
        => EmbossToolTraceViews(roller).Contains(_emtTraceView) ? _emtTraceView : EmbossToolTraceViews(roller)[0];

    private List<DeskPlateChip> EmbossToolTraceChips(bool roller, string prefix)
    {
        var now = EmbossToolTraceNow(roller);
        return EmbossToolTraceViews(roller).Select(view => new DeskPlateChip(EmbossToolResolve(
                EmbossToolParameterResolver.ResourceKey("view." + view), EmbossToolParameterResolver.Phrases.GetValueOrDefault("view." + view, view)),
            "", prefix + view, new RelayCommand(() => { _emtTraceView = view; EmbossToolObservationChanged(); }), view == now)).ToList();
    }

    public void CycleEmbossToolReference()
    {
        if (_emtEdit is null) return;
        // Levels cycle 2 → 1 → 0 → 2. Any other value resets to 2.
        _emtReference = _emtReference switch { 2 => 1, 1 => 0, _ => 2 };
        RefreshEmbossToolObservation();
        RefreshViewportDimensions();
    }

    public void SetEmbossToolTranslucent(bool on)
    {
        if (_emtEdit is null || _emtTranslucent == on) return;
        _emtTranslucent = on;
        RefreshEmbossToolObservation();
        SchedulePreviewRefresh(true);
    }

    // Spin is an angle in degrees, kept within 0 to 360 (SetEmbossToolProgress form).
    public void SetEmbossToolSpin(int spin)
    {
        if (!EmbossToolObservable) return;
        var clamped = Math.Clamp(spin, 0, 360);
        if (_emtSpin == clamped) return;
        _emtSpin = clamped;
        EmbossToolObservationChanged();
    }
}
