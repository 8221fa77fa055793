/*
 * Switches the bookmark and hand stamp editors between view modes, progress positions and layout
 * views. It also exposes the hand stamp view state, with defaults when no edit is open. Each
 * setter ignores calls without an open edit or without a change, updates its field, and raises the
 * bound property notifications. It then refreshes observation, the panel and a scheduled preview,
 * and for mode and progress changes the viewport dimensions, in that order. A progress setter
 * always leaves the editor in path view. The file also locates the observed bookmark instance,
 * picks the model shown and builds one chip per view mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    public void SetBookmarkViewMode(string mode)
    {
        // An unknown mode is ignored, as is a repeat of the current mode.
        if (_bmkEdit is null || _bmkViewMode == mode || !BookmarkViewModes.Contains(mode)) return;
        // Entering path view restarts the progress at 0.
        if (mode == "path") _bmkProgress = 0;
        _bmkViewMode = mode;
        OnPropertyChanged(nameof(BookmarkViewMode));
        RefreshBookmarkObservation();
        RefreshBookmarkPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetBookmarkProgress(int progress)
    {
        if (_bmkEdit is null) return;
        // Progress is a percentage clamped to 0..100, so 150 is stored as 100 and −5 as 0.
        var value = Math.Clamp(progress, 0, 100);
        // The early return needs both conditions, so a repeated value still switches another view
        // into path view.
        if (_bmkViewMode == "path" && _bmkProgress == value) return;
        _bmkProgress = value;
        _bmkViewMode = "path";
        OnPropertyChanged(nameof(BookmarkViewMode));
        RefreshBookmarkObservation();
        RefreshBookmarkPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetBookmarkLayoutView(string view)
    {
        // The layout view is not checked against a list of views, and changing it leaves the
        // viewport dimensions as they are.
        if (_bmkEdit is null || _bmkLayoutView == view) return;
        _bmkLayoutView = view;
        RefreshBookmarkObservation();
        RefreshBookmarkPanel();
        SchedulePreviewRefresh(true);
    }

    public void SetHandStampViewMode(string mode)
    {
        if (_hstEdit is null || _hstViewMode == mode || !HandStampViewModes.Contains(mode)) return;
        // Entering path view restarts the progress at 0.
        if (mode == "path") _hstProgress = 0;
        _hstViewMode = mode;
        OnPropertyChanged(nameof(HandStampViewMode));
        OnPropertyChanged(nameof(HandStampProgress));
        RefreshHandStampObservation();
        RefreshHandStampPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Without an open edit these getters report defaults: view "whole", reference level 2, not
    /// translucent and no region; progress and section id are returned as stored.
    /// </summary>
    public string HandStampViewMode => _hstEdit is null ? "whole" : _hstViewMode;
    public int HandStampProgress => _hstProgress;
    public int HandStampReferenceLevel => _hstEdit is not null ? _hstReference : 2;
    public bool IsHandStampTranslucent => _hstEdit is not null && _hstTranslucent;
    public string? HandStampSectionId => _hstSection;
    public string? HandStampRegion => _hstEdit is not null ? _hstRegion : null;

    public void SetHandStampProgress(int progress)
    {
        if (_hstEdit is null) return;
        var value = Math.Clamp(progress, 0, 100);
        // A repeated value still switches into path view when another view is showing.
        if (_hstViewMode == "path" && _hstProgress == value) return;
        _hstProgress = value;
        _hstViewMode = "path";
        OnPropertyChanged(nameof(HandStampProgress)); OnPropertyChanged(nameof(HandStampViewMode));
        RefreshHandStampObservation();
        RefreshHandStampPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public bool IsEditingAssemblySource => _assemblySourceEditingId is not null;

    /// <summary>
    /// The instance is looked up by the edit's instance id in the given document, and falls back to
    /// _bmkResult when the document does not contain it.
    /// </summary>
    private CadPartSetTemplateInstance? BookmarkObservedInstance(CadDocument document)
    {
        var edit = _bmkEdit;
        return edit is null
            ? null
            : CadDesignSession.LocatePartSets(document)
                .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance
              ?? _bmkResult;
    }

    /// <summary>A diagnostic model takes precedence over the saved one.</summary>
    private TorviNia.Geometry.Templates.Bookmark.BookmarkEvaluation? BookmarkDisplayedModel(CadPartSetTemplateInstance? instance) =>
        _bmkDiagnostic?.Model ?? (instance is null ? null : BookmarkSavedModel(instance));

    /// <summary>
    /// An unknown mode is labelled as "whole" rather than producing a key that has no text.
    /// </summary>
    private static string BookmarkViewName(string mode) =>
        BmkT("Design.Bookmark.Mode." + (BookmarkViewModes.Contains(mode) ? mode : "whole"));

    /// <summary>The trace canvas and the section figure are drawn as 2D views, not 3D labels.</summary>
    private static bool IsBookmark2DView(string mode) => mode is "trace" or "section";

    /// <summary>
    /// Each chip's identifier is the prefix plus the mode; a disabled set carries no commands and
    /// marks no chip as selected.
    /// </summary>
    private List<DeskPlateChip> BookmarkModeChips(string prefix, bool enabled = true) =>
        BookmarkViewModes.Select(mode => new DeskPlateChip(
            BookmarkViewName(mode),
            "",
            prefix + mode,
            enabled ? new RelayCommand(() => SetBookmarkViewMode(mode)) : null,
            enabled && mode == _bmkViewMode)).ToList();
}
