using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

// Session-only observation state of the sponge-rack editor (view mode, progress, reference
// level, translucency), in the form of the shim-wedge and knob-pull siblings (CadEditorViewModel.ShimWedgeViewControls.cs, CadEditorViewModel.KnobPullViewModes.cs).
public sealed partial class CadEditorViewModel : ObservableObject
{
    public string SpongeRackViewMode => _srkEdit is null ? SpongeRackDefaultViewMode : _srkViewMode;
    public int SpongeRackProgress => _srkProgress;
    public int SpongeRackReferenceLevel => _srkEdit is null ? 35 : _srkReference;
    public bool IsSpongeRackReferenceShown => _srkEdit is null || _srkReference > 0;
    public bool IsSpongeRackTranslucent => _srkEdit is not null && _srkTranslucent;
    public string? SpongeRackRegion => _srkEdit is null ? null : _srkRegion;

    // The modes the style offers: only the hanging (S02) and screwed (S03) styles have an
    // install view (CadEditorViewModel.SpongeRackObservation.cs reads install as hang for S02, as screw otherwise).
    private static IReadOnlyList<string> SpongeRackViewModes(string? style) =>
        SpongeRackTemplateDefinition.StyleUsage(style ?? "") == "desk"
            ? ["use", "section", "path", "print"]
            : ["use", "section", "path", "install", "print"];

    // The style of the drawing shown: the blocking result's own when there is one, the shown
    // instance's otherwise.
    private string? SpongeRackDisplayedStyle(CadPartSetTemplateInstance? shown) =>
        _srkDiagnostic?.Model.Style ?? (shown is null ? null : SpongeRackParameterResolver.E(shown.Parameters, "style"));

    public void SetSpongeRackViewMode(string mode)
    {
        if (_srkEdit is null || _srkViewMode == mode) return;
        var shown = _srkResult ?? _srkEdit.Committed;
        if (!SpongeRackViewModes(SpongeRackDisplayedStyle(shown) ?? SpongeRackParameterResolver.E(SpongeRackValues(), "style")).Contains(mode)) return;
        // Entering a stepped mode always starts at 0%.
        if (mode is "path" or "install") _srkProgress = 0;
        _srkViewMode = mode;
        OnPropertyChanged(nameof(SpongeRackViewMode));
        OnPropertyChanged(nameof(SpongeRackProgress));
        RefreshSpongeRackObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetSpongeRackProgress(int progress)
    {
        if (_srkEdit is null) return;
        var value = Math.Clamp(progress, 0, 100);
        if (_srkProgress == value) return;
        _srkProgress = value;
        OnPropertyChanged(nameof(SpongeRackProgress));
        RefreshSpongeRackObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    // Cycles the reference level 35 → 70 → 0 → 35 (standard, strong, hidden).
    public void CycleSpongeRackReference()
    {
        if (_srkEdit is null) return;
        _srkReference = _srkReference == 35 ? 70 : (_srkReference == 70 ? 0 : 35);
        OnPropertyChanged(nameof(SpongeRackReferenceLevel));
        OnPropertyChanged(nameof(IsSpongeRackReferenceShown));
        RefreshSpongeRackObservation();
        RefreshViewportDimensions();
    }

    public void SetSpongeRackTranslucent(bool on)
    {
        if (_srkEdit is null || _srkTranslucent == on) return;
        _srkTranslucent = on;
        OnPropertyChanged(nameof(IsSpongeRackTranslucent));
        RefreshSpongeRackObservation();
        SchedulePreviewRefresh(true);
    }

    private static string SpongeRackPathLabel(SpongeRackModel model, int progress) =>
        SpongeRackArgumentText(SpongeRackParameterResolver.PathLabel(model, progress));

    private static string SpongeRackHangLabel(SpongeRackModel model, int progress) =>
        SpongeRackArgumentText(SpongeRackParameterResolver.HangLabel(model, progress));

    private static string SpongeRackScrewLabel(int progress) =>
        SpongeRackArgumentText(SpongeRackParameterResolver.ScrewLabel(progress));

    // The style field's choices, one per style (KnobPull form); the sponge rack has no style
    // thumbnail, so the options carry no figure.
    private void FillSpongeRackStyleChoices(TemplateSettingsViewModel vm)
    {
        if (!vm.Fields.TryGetValue("style", out var field)) return;
        field.GraphicOptions = [.. SpongeRackTemplateDefinition.Styles.Select(style =>
            new TemplateSettingsGraphicOption(style, SpongeRackChoiceName("style", style), null, field.AutomationId + "." + style))];
        field.RefreshResources();
    }
}
