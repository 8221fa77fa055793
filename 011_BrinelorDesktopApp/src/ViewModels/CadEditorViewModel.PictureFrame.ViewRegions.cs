using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PictureFrame;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private bool _pfrTranslucent;
    private string? _pfrRegion;

    /// <summary>
    /// Builds the readable reason text for a parameter-change evidence record: changes grouped by condition,
    /// missing parameters, broken arguments and an outdated check rule, joined with the clause separator.
    /// </summary>
    internal static string PictureFrameEvidenceWhy(PictureFrameEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var sep = UiTexts["StorageLabel.Rules.NameSeparator"];
        var groups = new List<string>();
        foreach (var group in evidence.Changes.GroupBy(c => c.Group))
        {
            // One clause per condition group, for example "Shape: width 120 → 140, depth 10 → 12",
            // with the changes joined by the name separator.
            groups.Add(UiTexts.Format("PictureFrame.Evidence.GroupChange",
                UiTexts[PictureFrameConditionGroupKey(group.Key)],
                string.Join(sep, group.Select(c => UiTexts.Format("PictureFrame.Evidence.Change",
                    UiTexts[PictureFrameConditionKey(c.Key)],
                    CadEditorViewModel.PictureFrameEvidenceShow(c.Key, c.From),
                    CadEditorViewModel.PictureFrameEvidenceShow(c.Key, c.To))))));
        }
        var parts = new List<string>();
        if (groups.Count > 0)
        {
            parts.Add(UiTexts.Format("PictureFrame.Evidence.Changes", string.Join(UiTexts["PictureFrame.Arg.ClauseSeparator"], groups)));
        }

        if (evidence.Missing.Count > 0)
        {
            parts.Add(UiTexts.Format("PictureFrame.Evidence.Missing",
                string.Join(sep, evidence.Missing.Select(m => UiTexts[PictureFrameConditionKey(m.Key)]))));
        }

        if (evidence.Broken.Length > 0)
        {
            parts.Add(CadEditorViewModel.PictureFrameArgumentText(evidence.Broken));
        }

        // Only check records in the record, stale or incomplete state report the rule; a rule of 1
        // is current and adds nothing. A missing rule gets its own message.
        if (evidence.Kind == "ck" && evidence.State is "record" or "stale" or "incomplete" && evidence.CheckRule != 1)
        {
            parts.Add(evidence.CheckRule is { } rule
                ? UiTexts.Format("PictureFrame.Evidence.CheckRule", rule, 1)
                : UiTexts.Format("PictureFrame.Evidence.CheckRuleMissing", 1));
        }

        // Empty evidence yields an empty string, since every part is optional.
        return string.Join(UiTexts["PictureFrame.Arg.ClauseSeparator"], parts);
    }

    /// <summary>
    /// Localizes an evidence token for display: unsaved, not applicable and unknown markers, raw values,
    /// the mount kind, shortened geometry hashes, booleans, numbers and choice names.
    /// </summary>
    private static string PictureFrameEvidenceShow(string key, string token)
    {
        // A null token means the value was never saved.
        if (token is null)
        {
            return UiTexts["PictureFrame.Arg.ev.notSaved"];
        }

        if (token == "#na")
        {
            return UiTexts["PictureFrame.Arg.ev.na"];
        }

        // On geometry and derived keys an unknown value means the geometry could not be formed.
        if (token == "#unk")
        {
            // The prefix check matches the one below, so geometry and derived keys never reach the
            // number or choice formatting.
            return UiTexts[key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal)
                ? "PictureFrame.Arg.ev.noGeo"
                : "PictureFrame.Arg.ev.unk"];
        }

        if (token.StartsWith("#raw:", StringComparison.Ordinal))
        {
            return UiTexts.Format("PictureFrame.Arg.ev.raw", token["#raw:".Length..]);
        }

        if (key == "x.mount")
        {
            return token switch
            {
                "desk:slot" => CadEditorViewModel.PictureFrameFragmentText("mount.desk"),
                "wall:K1+K2" => CadEditorViewModel.PictureFrameFragmentText("mount.wall"),
                _ => token,
            };
        }

        if (key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal))
        {
            // Geometry and derived values are hashes; only the first 8 characters are shown, for
            // example "3fa81c09d2" becomes "3fa81c09".
            return token.Length > 8 ? token[..8] : token;
        }

        switch (token)
        {
            case "true": return UiTexts["PictureFrame.Arg.ev.yes"];
            case "false": return UiTexts["PictureFrame.Arg.ev.no"];
        }

        // Numeric keys go through the resolver's record formatting; choice keys are then named,
        // and any other token is shown as it is.
        if (PictureFrameTemplateDefinition.IsNumber(key))
        {
            return PictureFrameParameterResolver.RecordShow(key, token);
        }

        return key switch
        {
            "use" or "pm.src" or "pr.mat" or "sv.src" or "hw.src" or "ws.src" or "cg.src"
                or "d.foot" or "as.mat" or "ev.mat" or "o.frame" => CadEditorViewModel.PictureFrameChoiceName(key, token),
            _ => token,
        };
    }

    /// <summary>
    /// Inspection modes: they change only what is shown, never the geometry or the parameters.
    /// </summary>
    public static IReadOnlyList<string> PictureFrameViewModes { get; } =
    [
        "use", "path", "section", "slot"
    ];

    /// <summary>
    /// "mid" is always offered first, ahead of the generator's own planes.
    /// </summary>
    public static IReadOnlyList<string> PictureFrameSections { get; } = ["mid", "rail", "cross", "plane"]; // the plane ids of 016 PictureFrameGenerator.SectionPlanes(model), "mid" first

    /// <summary>
    /// With no frame being edited, the inspection getters report their defaults instead of any
    /// leftover state.
    /// </summary>
    public string PictureFrameViewMode => _pfrEdit is null ? "use" : _pfrViewMode;

    public int PictureFrameProgress => _pfrProgress;

    /// <summary>Reference level (0 hidden); 2 when no frame is being edited.</summary>
    public int PictureFrameReferenceLevel => _pfrEdit is null ? 2 : _pfrReference;

    /// <summary>Reference checkbox binding: true when the reference level is above 0 (changed through <see cref="CyclePictureFrameReference" />).</summary>
    public bool IsPictureFrameReferenceShown => _pfrEdit is null || _pfrReference > 0;

    public bool IsPictureFrameTranslucent => _pfrEdit is not null && _pfrTranslucent;

    public string? PictureFrameSection => _pfrSection;

    /// <summary>The selected edit region; null when no frame is being edited.</summary>
    public string? PictureFrameRegion => _pfrEdit is null ? null : _pfrRegion;

    /// <summary>The part set instance of the frame being edited as found in the given document, falling back to the last result.</summary>
    private CadPartSetTemplateInstance? PictureFrameObservedInstance(CadDocument document)
    {
        var edit = _pfrEdit;
        if (edit is null)
        {
            return null;
        }

        return Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance
            ?? _pfrResult;
    }

    /// <summary>The model currently on display: the diagnostic preview model if there is one, otherwise the saved model of the instance.</summary>
    private PictureFrameModel? PictureFrameDisplayedModel(CadPartSetTemplateInstance? instance) =>
        _pfrDiagnostic?.Item1 ?? (instance is null ? null : PictureFrameSavedModel(instance));

    /// <summary>Changes the inspection mode without touching the parameters.</summary>
    public void SetPictureFrameViewMode(string mode)
    {
        // Unknown modes and repeat requests are ignored, so no refresh runs when nothing changes.
        if (_pfrEdit is null || _pfrViewMode == mode || !PictureFrameViewModes.Contains(mode))
        {
            return;
        }

        if (mode == "path")
        {
            // Entering the build path always starts from the beginning.
            _pfrProgress = 0;
        }

        _pfrViewMode = mode;
        OnPropertyChanged(nameof(PictureFrameViewMode));
        OnPropertyChanged(nameof(PictureFrameProgress));
        RefreshPictureFrameObservation();
        RefreshPictureFramePanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>Sets the build progress (0 to 100) and switches to the path mode.</summary>
    public void SetPictureFrameProgress(int progress)
    {
        if (_pfrEdit is null)
        {
            return;
        }

        // Out-of-range progress is clamped, for example 150 becomes 100 and -5 becomes 0.
        var value = Math.Clamp(progress, 0, 100);
        // The same progress only counts as no change if the path mode is already on; otherwise the
        // call still switches into path mode.
        if (_pfrViewMode == "path" && _pfrProgress == value)
        {
            return;
        }

        _pfrProgress = value;
        _pfrViewMode = "path";
        OnPropertyChanged(nameof(PictureFrameProgress));
        OnPropertyChanged(nameof(PictureFrameViewMode));
        RefreshPictureFrameObservation();
        RefreshPictureFramePanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>Selects a section and switches to the section mode; parameters are not written.</summary>
    public void SetPictureFrameSection(string section)
    {
        if (_pfrEdit is null || !PictureFrameSections.Contains(section))
        {
            return;
        }

        // The change flag is computed before the fields are written, because after assignment they
        // always match.
        var changed = _pfrSection != section || _pfrViewMode != "section";
        _pfrSection = section;
        _pfrViewMode = "section";
        if (!changed)
        {
            return;
        }

        OnPropertyChanged(nameof(PictureFrameSection));
        OnPropertyChanged(nameof(PictureFrameViewMode));
        RefreshPictureFrameObservation();
        RefreshPictureFramePanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>Cycles the reference level 2 → 1 → 0 → 2.</summary>
    public void CyclePictureFrameReference()
    {
        if (_pfrEdit is null)
        {
            return;
        }

        // Any value other than 2 or 1 moves to 2, so an unexpected level recovers to fully shown.
        _pfrReference = _pfrReference switch { 2 => 1, 1 => 0, _ => 2 };
        OnPropertyChanged(nameof(PictureFrameReferenceLevel));
        OnPropertyChanged(nameof(IsPictureFrameReferenceShown));
        RefreshPictureFrameObservation();
        RefreshViewportDimensions();
    }

    /// <summary>Turns the translucent display of the frame on or off.</summary>
    public void SetPictureFrameTranslucent(bool on)
    {
        if (_pfrEdit is null || _pfrTranslucent == on)
        {
            return;
        }

        _pfrTranslucent = on;
        OnPropertyChanged(nameof(IsPictureFrameTranslucent));
        RefreshPictureFrameObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>Maps an edit region to its settings location (tab id, group id).</summary>
    private static (string tab, string group)? PictureFrameRegionGroup(string region) => region switch
    {
        "frame" => ("shape", "frame"),
        "window" => ("shape", "mask"),
        "slot" => ("shape", "slot"),
        "photo" => ("shape", "photo"),
        "track" or "back" => ("mount", "back"),
        "rail" => ("mount", "rail"),
        "fast" or "keep" => ("mount", "keep"),
        "base" => ("mount", "desk"),
        "keyhole" => ("mount", "wall"),
        "proc" => ("mount", "proc"),
        _ => null,
    };

    /// <summary>The selectable regions; the keyhole is only offered for wall mounting.</summary>
    private static IReadOnlyList<string> PictureFrameRegions(IReadOnlyDictionary<string, TemplateParameterValue> values) => PictureFrameParameterResolver.IsWall(values)
        ? ["photo", "window", "slot", "keyhole", "proc"]
        : ["photo", "window", "slot", "proc"];

    /// <summary>Focuses the settings panel on the region's tab and group, reveals its block or first visible field, and reports the region in the status bar. The keyhole needs wall mounting and the base needs desk mounting.</summary>
    public void SelectPictureFrameRegion(string region)
    {
        if (_pfrEdit is null || _pfrPanel is not { } panel || PictureFrameRegionGroup(region) is not { } place)
        {
            return;
        }

        // The mount is checked again here because a region can be requested from outside the
        // offered region list.
        if ((region == "keyhole" && !PictureFrameParameterResolver.IsWall(PictureFrameValues()))
            || (region == "base" && PictureFrameParameterResolver.IsWall(PictureFrameValues())))
        {
            return;
        }

        _pfrRegion = region;
        OnPropertyChanged(nameof(PictureFrameRegion));
        // Hidden tabs are only searched when no tab is visible, so a region never selects a tab
        // the panel is hiding if it shows any.
        var tab = (panel.VisibleTabs.Count > 0 ? panel.VisibleTabs : panel.Tabs).FirstOrDefault(t => t.Id == place.tab);
        if (tab is not null && panel.SelectedTab != tab)
        {
            panel.SelectedTab = tab;
        }

        // The group is looked up on the tab that is selected now, which may not be the region's
        // tab if that tab was not found.
        var group = panel.SelectedTab?.Groups.FirstOrDefault(g => g.Id == place.group);
        if (group is not null)
        {
            group.IsExpanded = true;
            if (group.BlockId is { } block)
            {
                panel.RevealBlock(block);
            }
            else if (group.Fields.FirstOrDefault(f => f.IsVisible) is { } first)
            {
                // Cleared first so that setting the same field id again still raises a change and
                // refocuses the field.
                panel.FocusedFieldId = null;
                panel.FocusedFieldId = first.Parameter.Id;
            }
        }

        RefreshPictureFramePanel();
        RefreshViewportDimensions();
        panel.SetLocalizedStatus(() => CadTexts.Format("PictureFrame.Host.RegionPicked", CadTexts["PictureFrame.Region." + region]));
    }

    /// <summary>Resolves a viewport hit on a frame part to an edit region. Hits on the frame body are mapped into frame coordinates to find the exact area.</summary>
    private void LocatePictureFrameRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        // Region picking only works in the normal and section views; in the path and slot views
        // the displayed geometry may not match the frame parts.
        if (_pfrEdit is null || _pfrPanel is null || _pfrViewMode is not ("use" or "section"))
        {
            return;
        }

        var preview = _session.PreviewDocument;
        var itemId = preview.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId;
        // Regions are found by reverse lookup in the item id map; a hit on an object with no
        // mapped region leaves the region null and the click does nothing.
        var region = itemId is { } item ? _pfrItemIds!.FirstOrDefault(p => p.Value == item).Key : null;
        var plate = region is null ? null : preview.Items?.FirstOrDefault(i => i.Id == itemId);
        if (plate is null)
        {
            return;
        }

        if (region != "frame")
        {
            // Non-frame parts select their region directly; SelectPictureFrameRegion still refuses
            // a keyhole or base that does not fit the current mount.
            SelectPictureFrameRegion(region == "base" ? "base" : region!);
            return;
        }

        var shown = PictureFrameObservedInstance(preview);
        var model = PictureFrameDisplayedModel(shown);
        if (shown is null || model?.Dims is not { } m || model.Member("frame") is not { } frameMember)
        {
            return;
        }

        // Undo the preview transform of the item, then the instance origin, placement and member pose.
        if (!Matrix4x4.Invert(PoseMatrix(plate.EditPose.Compose(plate.SourceFrame.Inverse())), out var inverse))
        {
            return;
        }

        var q = Vector3.Transform(new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z), inverse);
        // The instance origin is subtracted before the placement and member pose are undone, so
        // the order of these steps must stay the reverse of how the frame was placed.
        var local = frameMember.UsePose.Inverse().Point(model.Placement.Inverse().Point(new CadVector3(q.X - shown.Origin.X, q.Y - shown.Origin.Y, q.Z - shown.Origin.Z)));
        // The hit is passed as (x, z, y): the classifier takes frame depth as its z argument,
        // which is the Y axis of the member's local coordinates.
        SelectPictureFrameRegion(PictureFrameFrameRegion(m, local.X, local.Z, local.Y));
    }

    /// <summary>Classifies a point in frame coordinates: keyhole, fastener, rail, window, slot, track, otherwise the frame.</summary>
    private static string PictureFrameFrameRegion(PictureFrameDims m, double x, double y, double z)
    {
        var absoluteX = Math.Abs(x);
        // Checked first because keyhole, fastener and rail areas overlap the frame body; the 0.3
        // margins widen each area so clicks on its edge still count. Desk frames never report a
        // keyhole.
        if (!m.Desk && z > m.D - 0.3 && Math.Abs(absoluteX - m.Kx) <= Math.Max(m.De, m.Wp) / 2 + 0.3 && y >= m.Ky - m.De / 2 - 0.3 && y <= m.Ky + m.Lk + m.Wp / 2 + 0.3)
        {
            return "keyhole";
        }

        // A fastener is either the vertical hole from YHb upward at depth Zs or the nut pocket
        // around Yn from ZN0 deeper; both are mirrored, so the absolute x is compared with Xs.
        if (Math.Abs(absoluteX - m.Xs) <= Math.Max(m.Nw, m.Hd) / 2 + 0.3
            && ((y >= m.YHb - 0.3 && Math.Abs(z - m.Zs) <= m.Hd / 2 + 0.3)
                || (Math.Abs(y - m.Yn) <= m.Nh / 2 + 0.3 && z >= m.ZN0 - 0.3)))
        {
            return "fast";
        }

        // Anything behind the back face D that is not a fastener or keyhole belongs to the rail.
        if (z > m.D + 1e-3)
        {
            return "rail";
        }

        // The window only counts near the front, up to the face depth Tf; the 1e-3 tolerance
        // absorbs rounding at exact boundaries.
        if (z <= m.Tf + 1e-3
            && x >= m.Win.X0 - 0.3 && x <= m.Win.X1 + 0.3 && y >= m.Win.Y0 - 0.3 && y <= m.Win.Y1 + 0.3)
        {
            return "window";
        }

        if (z >= m.ZP0 - 1e-3 && z <= m.ZC0 + 1e-3 && absoluteX <= m.Sw / 2 + 0.3
            && y >= m.YP0 - 0.3 && y <= m.YP1 + 0.3)
        {
            return "slot";
        }

        // The track spans from ZC0 to the back face D within the width Cw; any other point falls
        // back to the plain frame.
        return z >= m.ZC0 - 1e-3 && z <= m.D + 1e-3 && absoluteX <= m.Cw / 2 + 0.3 ? "track" : "frame";
    }

    /// <summary>After the displayed frame changed: drops a selected region that no longer fits the mount, clears the section cache and refreshes the preview.</summary>
    private void NormalizePictureFrameView(CadPartSetTemplateInstance shown)
    {
        // Only a drawable model is trusted to decide the mount; otherwise the selected region is
        // kept.
        if (PictureFrameDisplayedModel(shown) is { Drawable: true } current
            && ((_pfrRegion == "keyhole" && current.Use != "wall")
                || (_pfrRegion == "base" && current.Use == "wall")))
        {
            _pfrRegion = null;
            OnPropertyChanged(nameof(PictureFrameRegion));
        }

        // Cached sections belong to the previous geometry and must be rebuilt.
        _pfrSectionCache.Clear();
        RefreshPictureFrameObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>Resets the inspection state to its defaults.</summary>
    private void ResetPictureFrameView()
    {
        // These defaults match what the getters report when no frame is being edited.
        _pfrViewMode = "use";
        _pfrProgress = 0;
        _pfrReference = 2;
        _pfrTranslucent = false;
        _pfrSection = "mid";
        _pfrRegion = null;
        _pfrSectionCache.Clear();
        OnPropertyChanged(nameof(PictureFrameViewMode));
        OnPropertyChanged(nameof(PictureFrameProgress));
        OnPropertyChanged(nameof(PictureFrameReferenceLevel));
        OnPropertyChanged(nameof(IsPictureFrameReferenceShown));
        OnPropertyChanged(nameof(IsPictureFrameTranslucent));
        OnPropertyChanged(nameof(PictureFrameSection));
        OnPropertyChanged(nameof(PictureFrameRegion));
    }

    /// <summary>Localized name of an inspection mode; unknown modes show as the normal view.</summary>
    private static string PictureFrameViewName(string mode) => UiTexts[$"PictureFrame.View.{(PictureFrameViewModes.Contains(mode) ? mode : "use")}"];

    /// <summary>The section plane with the given id, otherwise the first one.</summary>
    private static PictureFrameSectionPlane? PictureFrameCurrentPlane(PictureFrameModel model, string section)
    {
        var planes = PictureFrameGenerator.SectionPlanes(model);
        // An unknown section id falls back to the first plane; null only when the model has no
        // planes.
        return planes.FirstOrDefault(p => p.Id == section) ?? planes.FirstOrDefault();
    }

    /// <summary>The explanatory note for a section plane, with its key dimensions.</summary>
    private static string PictureFrameSectionNote(PictureFrameModel model, PictureFrameSectionPlane plane)
    {
        var m = model.Dims;
        return plane.Id switch
        {
            "rail" => UiTexts.Format(m.Desk ? "PictureFrame.Section.Note.rail" : "PictureFrame.Section.Note.railWall", PfgMm(m.Xs), PfgMm(m.Hd), PfgMm(m.Nw), PfgMm(m.Nh), PfgMm(m.Rd)),
            "cross" => UiTexts.Format("PictureFrame.Section.Note.cross", PfgMm3(m.Sw), PfgMm3(m.Cw), PfgMm3(m.Rw), PfgMm(m.Shoulder), PfgMm(m.En)),
            "plane" => UiTexts.Format(m.Rc > 0 ? "PictureFrame.Section.Note.plane" : "PictureFrame.Section.Note.planeSquare", PfgMm3(m.ZP0 + m.Sd / 2), PfgMm(m.Rc)),
            _ => UiTexts.Format("PictureFrame.Section.Note.mid", PfgMm(m.Xr0), PfgMm(m.Sd), PfgMm(m.Tb + m.Ca)),
        };
    }
}
