using Avalonia;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;

using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PatternCoaster;

using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>Changes the observed view.</summary>
    public void SetPatternCoasterViewMode(string mode)
    {
        // Unknown modes are ignored, so the view always stays one of PatternCoasterViewModes.
        if (_pcoEdit is null || _pcoViewMode == mode || !PatternCoasterViewModes.Contains(mode))
        {
            return;
        }

        // Entering the path view restarts the process from 0%; progress is kept when leaving other
        // views.
        if (mode == "path")
        {
            _pcoProgress = 0;
        }

        _pcoViewMode = mode;
        OnPropertyChanged(nameof(PatternCoasterViewMode));
        // Progress is raised too because it may have been reset above.
        OnPropertyChanged(nameof(PatternCoasterProgress));
        RefreshPatternCoasterObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>Sets the process progress (0 to 100) and switches to the path view.</summary>
    public void SetPatternCoasterProgress(int progress)
    {
        if (_pcoEdit is null)
        {
            return;
        }

        // Out-of-range input is clamped, not rejected: -5 becomes 0 and 140 becomes 100.
        var clamped = Math.Clamp(progress, 0, 100);
        // Nothing is raised only when both the view is already path and the progress is unchanged;
        // a same value from another view still switches to path.
        if (_pcoViewMode == "path" && _pcoProgress == clamped)
        {
            return;
        }

        _pcoProgress = clamped;
        _pcoViewMode = "path";
        OnPropertyChanged(nameof(PatternCoasterProgress));
        OnPropertyChanged(nameof(PatternCoasterViewMode));
        RefreshPatternCoasterObservation();
        RefreshPatternCoasterPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>Sets the section and switches to the section view.</summary>
    public void SetPatternCoasterSection(string section)
    {
        if (_pcoEdit is null
            || section is not ("mid" or "cup" or "plane"))
        {
            return;
        }

        // The state is written before the check, but the check is taken first, so an unchanged
        // section in the section view raises nothing.
        var changed = _pcoSection != section || _pcoViewMode != "section";
        _pcoSection = section;
        _pcoViewMode = "section";
        if (!changed)
        {
            return;
        }

        OnPropertyChanged(nameof(PatternCoasterSection));
        OnPropertyChanged(nameof(PatternCoasterViewMode));
        RefreshPatternCoasterObservation();
        RefreshPatternCoasterPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>Cycles the reference level Hidden → Faint → Strong → Hidden.</summary>
    public void CyclePatternCoasterReference()
    {
        if (_pcoEdit is null)
        {
            return;
        }

        // Stored levels step 2 (faint) to 1 (strong) to 0 (hidden); any other value, including 0,
        // goes back to 2.
        _pcoReference = _pcoReference switch
        {
            1 => 0,
            2 => 1,
            _ => 2,
        };
        OnPropertyChanged(nameof(PatternCoasterReferenceLevel));
        OnPropertyChanged(nameof(IsPatternCoasterReferenceShown));
        RefreshPatternCoasterObservation();
        RefreshViewportDimensions();
    }

    /// <summary>Turns the translucent drawing of the body on or off.</summary>
    public void SetPatternCoasterTranslucent(bool on)
    {
        if (_pcoEdit is null || _pcoTranslucent == on)
        {
            return;
        }

        _pcoTranslucent = on;
        OnPropertyChanged(nameof(IsPatternCoasterTranslucent));
        RefreshPatternCoasterObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>The tab and the group a region is edited in.</summary>
    private static (string Tab, string Group)? PatternCoasterRegionGroup(string region) => region switch
    {
        "body" or "rim" => ("shape", "body"),
        "pattern" => ("cup", "pattern"),
        "cup" => ("cup", "cupref"),
        "support" => ("cup", "load"),
        "process" => ("cup", "proc"),
        _ => null,
    };

    /// <summary>
    /// The observable regions of a cup, in order: the body; the rim only where the body has a groove;
    /// the pattern where there is one; the cup always; and, only while the cup is on, the support and
    /// the process. A region the model has not got is not listed.
    /// </summary>
    private static IReadOnlyList<string> PatternCoasterRegions(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The order here is the chip order; "cup" is always present, so it can never be dropped by
        // NormalizePatternCoasterView.
        var regions = new List<string> { "body" };
        if (PatternCoasterParameterResolver.Section(values) == "groove")
        {
            regions.Add("rim");
        }

        if (PatternCoasterParameterResolver.Mode(values) != "none")
        {
            regions.Add("pattern");
        }

        regions.Add("cup");
        if (PatternCoasterParameterResolver.CupOn(values))
        {
            regions.Add("support");
            regions.Add("process");
        }

        return regions;
    }

    /// <summary>
    /// Picks the region a chip names and opens the tab and the group the region is edited in: the
    /// group's block is revealed, or else its first visible field is focused.
    /// </summary>
    public void SelectPatternCoasterRegion(string region)
    {
        // An unknown region, or no open edit or panel, leaves the picked region unchanged.
        if (_pcoEdit is not { } edit
            || _pcoPanel is not { } panel
            || PatternCoasterRegionGroup(region) is not (var tab, var groupId))
        {
            return;
        }

        _pcoRegion = region;
        OnPropertyChanged(nameof(PatternCoasterRegion));
        // Visible tabs are preferred, with all tabs as a fallback when none are visible yet.
        var match = (panel.VisibleTabs.Count > 0 ? panel.VisibleTabs : panel.Tabs)
            .FirstOrDefault(t => t.Id == tab);
        if (match is not null && panel.SelectedTab != match)
        {
            panel.SelectedTab = match;
        }

        // The group is looked up in the selected tab, which stays the previous one if the wanted
        // tab was not found.
        var group = panel.SelectedTab?.Groups.FirstOrDefault(g => g.Id == groupId);
        if (group is not null)
        {
            group.IsExpanded = true;
            if (group.BlockId is { } block)
            {
                panel.RevealBlock(block);
            }
            else
            {
                var field = group.Fields.FirstOrDefault(f => f.IsVisible);
                if (field is not null)
                {
                    // Clearing first makes the change notification fire even when the same field
                    // was already focused.
                    panel.FocusedFieldId = null;
                    panel.FocusedFieldId = field.Parameter.Id;
                }
            }
        }

        RefreshPatternCoasterPanel();
        RefreshViewportDimensions();
        panel.SetLocalizedStatus(() => CadTexts.Format("PatternCoaster.Host.RegionPicked", CadTexts["PatternCoaster.Region." + region]));
    }

    /// <summary>
    /// Picks the region under a viewport hit on a member of the observed cup (CAD-MODEL-SETTINGS §8, §9.5):
    /// the hit is taken into the model's own frame and read by height — above the host for an embossed
    /// pattern, below it inside the pattern for an engraved one, above the body for a groove's rim,
    /// else the body. Only in Use, Flat or Section.
    /// </summary>
    private void LocatePatternCoasterRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        // Hits in the path, plane and print views never pick a region.
        if (_pcoEdit is null || _pcoPanel is null || _pcoViewMode is not ("use" or "flat" or "section"))
        {
            return;
        }

        CadDocument document = _session.PreviewDocument;
        Guid? found = document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId;
        // Only objects whose item belongs to this cup's members are read.
        if (found is not { } itemId || !_pcoItemIds.ContainsValue(itemId))
        {
            return;
        }

        CadDesignItem? item = document.Items?.FirstOrDefault(i => i.Id == itemId);
        if (item is null)
        {
            return;
        }

        CadPartSetTemplateInstance? instance = PatternCoasterObservedInstance(document);
        PatternCoasterModel? model = PatternCoasterDisplayedModel(instance);
        if (instance is null || model is null || !model.Drawable || model.Body is not { } body)
        {
            return;
        }

        // The hit is in workspace coordinates; inverting the item's edit pose composed with its
        // inverted source frame brings it back into the item's frame. A singular pose gives no
        // pick.
        if (!Matrix4x4.Invert(PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())), out var toItem))
        {
            return;
        }

        var local = Vector3.Transform(new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z), toItem);
        // Removing the instance origin and then the model placement puts the point in the model's
        // own frame, where HostZ and body.T are measured.
        var point = model.Placement.Inverse().Point(
            new CadVector3(local.X - instance.Origin.X, local.Y - instance.Origin.Y, local.Z - instance.Origin.Z));
        (double, double) xy = (point.X, point.Y);
        var inPattern = model.Items.Any(it => TorviNia.Geometry.Templates.PatternCoaster.PatternCoasterRegion.InS(it.S, xy));
        // The 0.001 margin keeps hits on the host or body top face on the body. Embossed patterns
        // lie above HostZ; engraved ones count only below HostZ and inside a pattern item's
        // outline.
        var region = model.Mode == "emboss" && point.Z > model.HostZ + 0.001 ? "pattern"
            : model.Mode == "engrave" && inPattern && point.Z < model.HostZ - 0.001 ? "pattern"
            : body.Section == "groove" && point.Z > body.T + 0.001 ? "rim"
            : "body";
        SelectPatternCoasterRegion(region);
    }

    private void NormalizePatternCoasterView(CadPartSetTemplateInstance? shown)
    {
        // A picked region the current values have no chip for is dropped.
        if (_pcoRegion is { } focus && _pcoPanel is not null)
        {
            // Availability is judged from the current values, not the displayed model.
            var keep = PatternCoasterRegions(PatternCoasterValues()).Contains(focus);
            if (!keep)
            {
                _pcoRegion = null;
                OnPropertyChanged(nameof(PatternCoasterRegion));
            }
        }

        // The section cache is cleared because the model may have changed with the values.
        _pcoSectionCache.Clear();
        RefreshPatternCoasterObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>Back to a new start: Use, progress at zero, the faint reference, translucency off, the mid-plane section, no region picked.</summary>
    private void ResetPatternCoasterView()
    {
        _pcoViewMode = "use";
        _pcoProgress = 0;
        // 2 is the faint level, matching the getters' no-edit default.
        _pcoReference = 2;
        _pcoTranslucent = false;
        _pcoSection = "mid";
        _pcoRegion = null;
        _pcoSectionCache.Clear();
        OnPropertyChanged(nameof(PatternCoasterViewMode));
        OnPropertyChanged(nameof(PatternCoasterProgress));
        OnPropertyChanged(nameof(PatternCoasterReferenceLevel));
        OnPropertyChanged(nameof(IsPatternCoasterReferenceShown));
        OnPropertyChanged(nameof(IsPatternCoasterTranslucent));
        OnPropertyChanged(nameof(PatternCoasterSection));
        OnPropertyChanged(nameof(PatternCoasterRegion));
    }

    private static string PatternCoasterViewName(string mode) =>
        UiTexts["PatternCoaster.View." + (PatternCoasterViewModes.Contains(mode) ? mode : "use")];

    /// <summary>The model's section plane with the given id, else its first plane.</summary>
    private static PatternCoasterSectionPlane PatternCoasterCurrentPlane(PatternCoasterModel model, string section)
    {
        var planes = PatternCoasterGenerator.SectionPlanes(model);
        // An unknown section id falls back to the first plane; SectionPlanes must return at least
        // one plane or this throws.
        return planes.FirstOrDefault(p => p.Id == section) ?? planes[0];
    }
}
