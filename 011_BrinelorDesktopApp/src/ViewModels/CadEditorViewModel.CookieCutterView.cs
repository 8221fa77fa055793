/*
 * Keeps the cookie cutter's view state: which instance and model are shown, plus the view mode,
 * path progress, reference level and translucency. Each public setter does nothing without an open
 * edit. Otherwise it changes its field, then refreshes the observation and the panel, and for most
 * setters also the preview and the viewport dimensions. ResetCookieCutterView puts all of these
 * back at once. The hand stamp lookups follow the same shape over their own fields.
 */
using System;
using System.Linq;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Finds the edited instance by InstanceId in the document's part sets and falls back to
    /// _ccsResult when it is not there; with no edit the result is null.
    /// </summary>
    private CadPartSetTemplateInstance? CookieCutterObservedInstance(CadDocument document)
    {
        var edit = _ccsEdit;
        return edit is null
            ? null
            : CadDesignSession.LocatePartSets(document)
                .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance
              ?? _ccsResult;
    }

    /// <summary>A diagnostic model takes precedence over the saved one.</summary>
    private CookieCutterEvaluation? CookieCutterDisplayedModel(CadPartSetTemplateInstance? instance) =>
        _ccsDiagnostic?.Evaluation ?? (instance is null ? null : CookieCutterSavedModel(instance));

    /// <summary>
    /// Same lookup for the hand stamp: by _hstEdit's InstanceId, falling back to _hstResult.
    /// </summary>
    private CadPartSetTemplateInstance? HandStampObservedInstance(CadDocument document)
    {
        var edit = _hstEdit;
        return edit is null
            ? null
            : CadDesignSession.LocatePartSets(document)
                .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance
              ?? _hstResult;
    }

    /// <summary>A diagnostic model takes precedence over the saved one.</summary>
    private HandStampEvaluation? HandStampDisplayedModel(CadPartSetTemplateInstance? instance) =>
        _hstDiagnostic?.Evaluation ?? (instance is null ? null : HandStampSavedModel(instance));

    private void ResetCookieCutterView()
    {
        // Every view field goes back to its default and the shared overlay is cleared (HandStamp form).
        _ccsViewMode = "use"; _ccsProgress = 0; _ccsReference = 2; _ccsTranslucent = false; _ccsSection = "xMid"; _ccsRegion = null; CookieCutterView.Clear();
    }

    public void SetCookieCutterViewMode(string mode)
    {
        // A call with no edit, with the current mode or with a mode outside CookieCutterViewModes
        // changes nothing.
        if (_ccsEdit is null || _ccsViewMode == mode || !CookieCutterViewModes.Contains(mode)) return;
        // Entering path view restarts the progress at 0.
        if (mode == "path") _ccsProgress = 0;
        _ccsViewMode = mode;
        RefreshCookieCutterObservation();
        RefreshCookieCutterPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetCookieCutterProgress(int progress)
    {
        if (_ccsEdit is null) return;
        // Example: 150 becomes 100 and -5 becomes 0.
        var value = Math.Clamp(progress, 0, 100);
        // Setting progress also switches to path view, and the call is skipped only when already
        // in path view at that value. The restart at 0 in SetCookieCutterViewMode therefore never
        // overrides the value set here.
        if (_ccsViewMode == "path" && _ccsProgress == value) return;
        _ccsProgress = value;
        _ccsViewMode = "path";
        RefreshCookieCutterObservation();
        RefreshCookieCutterPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void CycleCookieCutterReference()
    {
        if (_ccsEdit is null) return;
        // The levels cycle 2 -> 1 -> 0 -> 2; any out-of-range value falls back to 2.
        _ccsReference = _ccsReference switch { 1 => 0, 2 => 1, _ => 2 };
        // A reference change refreshes the observation, panel and viewport but schedules no
        // preview refresh.
        RefreshCookieCutterObservation();
        RefreshCookieCutterPanel();
        RefreshViewportDimensions();
    }

    public void SetCookieCutterTranslucent(bool on)
    {
        if (_ccsEdit is null || _ccsTranslucent == on) return;
        _ccsTranslucent = on;
        // Translucency refreshes the preview but leaves the viewport dimensions as they are.
        RefreshCookieCutterObservation();
        RefreshCookieCutterPanel();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Example: mode "path" gives the key "Design.Path.Title", with only the first letter made
    /// upper case.
    /// </summary>
    private string CookieCutterViewName(string mode) =>
        CadTexts[$"Design.{mode[..1].ToUpperInvariant()}{mode[1..]}.Title"];

    /// <summary>The views drawn as a 2D overlay (CadEditorViewModel.CookieCutterObservationTransforms.cs): the section and the imprint/face figures.</summary>
    private bool IsCookieCutter2DView(string mode) => mode is "section" or "imprint" or "face";

    /// <summary>
    /// Keys are usable in every 2D state except None.
    /// </summary>
    private bool CookieCutter2DCanUseKeys() => CookieCutter2DState != Cookie2DState.None;
}
