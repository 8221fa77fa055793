/*
 * Manages per-object color parts for multi-material printers: which workspace objects are
 * expanded, the rows that map each part to a filament slot, and remapping a part through the
 * workspace service. Each row calls RequestColorPartRemap, which posts RemapColorPart to the UI
 * thread. Every refused or unchanged outcome rebuilds the rows from the service so they match the
 * stored assignment.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using System.Diagnostics;
using Clipper2Lib;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    public bool ShowsColorParts => IsMultiMaterialPrinter;

    /// <summary>
    /// Remove returns false when the id was absent, so a single call switches the object between
    /// expanded and collapsed.
    /// </summary>
    public void ToggleColorParts(Guid objectId)
    {
        if (!_expandedColorPartObjects.Remove(objectId))
        {
            _expandedColorPartObjects.Add(objectId);
        }

        RefreshColorParts();
    }

    public bool RemapColorPart(
        Guid objectId,
        WorkspaceColorPart part,
        int slotNumber)
    {
        ArgumentNullException.ThrowIfNull(part);
        // slotNumber is 1-based. With 4 slots, 1 through 4 pass. With no slots, Math.Max makes 1
        // the only accepted value.
        if (IsBusy || slotNumber < 1 || slotNumber > Math.Max(1, FilamentSlots.Count))
        {
            if (IsBusy)
            {
                SetLocalizedStatus("Slice.ColorPart.Status.Busy", isFailure: true);
            }
            else
            {
                SetLocalizedStatus(
                    "Slice.ColorPart.Status.InvalidSlot",
                    isFailure: true,
                    Math.Max(1, FilamentSlots.Count));
            }
            RefreshColorParts();
            return false;
        }

        WorkspaceColorPartRemapResult result;
        try
        {
            // The service takes a zero-based slot index, so slot 1 becomes index 0.
            result = _workspaceService.RemapColorPart(
                objectId,
                part,
                slotNumber - 1);
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or ArgumentException)
        {
            Trace.TraceWarning(
                "Color part remap refused: {0}",
                exception.Message);
            SetLocalizedStatus("Slice.ColorPart.Status.Refused", isFailure: true);
            RefreshColorParts();
            return false;
        }

        // Capacity and unchanged results both return false after rebuilding the rows. Only
        // capacity sets a failure status.
        if (result == WorkspaceColorPartRemapResult.CapacityReached)
        {
            SetLocalizedStatus("Slice.ColorPart.Status.Capacity", isFailure: true);
            RefreshColorParts();
            return false;
        }
        if (result == WorkspaceColorPartRemapResult.Unchanged)
        {
            RefreshColorParts();
            return false;
        }

        // After a real change the workspace snapshot is reloaded and the slice artifact is marked
        // stale.
        RefreshWorkspaceSnapshot();
        MarkArtifactStale(
            DesktopDisplayMessage.Resource("Slice.Paint.Artifact.Remapped"));
        SetLocalizedStatus(
            "Slice.ColorPart.Status.Remapped",
            isFailure: false,
            ColorPartName(part),
            slotNumber);
        return true;
    }

    private string ColorPartName(WorkspaceColorPart part)
        => ColorPartName(part, Texts);

    /// <summary>
    /// Main and Manual kinds use fixed resources. Manual shows the extruder index plus one, so
    /// index 0 is passed as 1. All other kinds are named from the Part string, with two known
    /// values mapped to their own resources.
    /// </summary>
    internal static string ColorPartName(
        WorkspaceColorPart part,
        Localization.IDesktopLocalizationService texts)
        => part.Kind switch
        {
            WorkspaceColorPartKind.Main => texts["Slice.ColorPart.Main"],
            WorkspaceColorPartKind.Manual => texts.Format(
                "Slice.ColorPart.Manual",
                part.ExtruderIndex + 1),
            _ when part.Part == "accent" => texts["Slice.ColorPart.Accent"],
            _ when part.Part == "accent-engraved" =>
                texts["Slice.ColorPart.EngravedAccent"],
            _ => texts.Format("Slice.ColorPart.Named", part.Part)
        };

    private void RefreshColorParts()
    {
        // Ids of objects no longer in the workspace are dropped from the expanded set.
        var objectIds = WorkspaceObjects.Select(item => item.Id).ToHashSet();
        _expandedColorPartObjects.IntersectWith(objectIds);

        var expanded = new Dictionary<Guid, IReadOnlyList<SliceColorPartRow>>();
        if (ShowsColorParts)
        {
            foreach (var objectId in _expandedColorPartObjects)
            {
                expanded[objectId] = BuildColorPartRows(objectId);
            }
        }
        ExpandedColorParts = expanded;

        // The selected object reuses its expanded rows when present, or gets rows built just for
        // it. When color parts are hidden or nothing is selected, the list is empty.
        SelectedObjectColorParts = ShowsColorParts &&
                                   SelectedWorkspaceObject is { } selected
            ? expanded.TryGetValue(selected.Id, out var rows)
                ? rows
                : BuildColorPartRows(selected.Id)
            : [];
        OnPropertyChanged(nameof(ShowsColorParts));
        OnPropertyChanged(nameof(ExpandedColorParts));
        OnPropertyChanged(nameof(SelectedObjectColorParts));
    }

    private IReadOnlyList<SliceColorPartRow> BuildColorPartRows(Guid objectId)
    {
        // One snapshot of the slot list is shared by every row built in this call.
        var slots = FilamentSlots.ToArray();
        return [.. _workspaceService.GetColorParts(objectId)
            .Select(part => new SliceColorPartRow(
                objectId,
                part,
                ColorPartName(part),
                slots,
                RequestColorPartRemap))];
    }

    private void RequestColorPartRemap(
        SliceColorPartRow row,
        FilamentSlotOption slot)
    {
        // Posting runs the remap on the UI thread after the current event has finished, not inside
        // the row's callback.
        Dispatcher.UIThread.Post(() =>
            RemapColorPart(row.ObjectId, row.Part, slot.SlotNumber));
    }
}
