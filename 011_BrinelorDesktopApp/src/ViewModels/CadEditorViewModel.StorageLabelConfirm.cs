/*
 * Builds small preview geometry for storage-label options and runs the confirmation steps for
 * storage-label parameter changes in the CAD editor view model. The glyph and figure builders are
 * static. They turn a structure key, a layout key or the current parameter values into polygon
 * rings, and the figure builders pass those rings to Thumbnail. The confirmation methods compare
 * old and new values and show a DeskPlateDialog through AskStorageLabelChangeAsync. They report
 * back whether the caller's change should go ahead. That wrapper shares the serial, the busy flag
 * and the pending task with the rest of the view model. Its serial makes sure only the newest
 * dialog clears that state.
 */
using System.Numerics;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Incremented once per dialog opened through AskStorageLabelChangeAsync, so that a finishing
    /// dialog can tell whether it is still the newest one.
    /// </summary>
    private long _labelConfirmSerial;

    /// <summary>
    /// Picks a fixed outline per structure key. S01 is a plain rounded plate, S02 a capsule with
    /// two circular holes, and S03 a plate with a rectangular window cut out. Every other key, S04
    /// included, falls to the last arm, a union of three rectangles.
    /// </summary>
    private static CadVector2[][] StructureGlyph(string structure) => structure switch
    {
        "S01" => TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(
            TorviNia.Geometry.Templates.NameplatePlanarGeometry.Shape("rounded-rectangle", 30.0, 12.0, 2.0, 3.0)),
        "S02" => TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference(
            TorviNia.Geometry.Templates.NameplatePlanarGeometry.Shape("capsule", 30.0, 12.0, 3.0, 3.0),
            [TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Circle(-7.0, 2.5, 1.4), TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Circle(7.0, 2.5, 1.4)])),
        "S03" => TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference(
            TorviNia.Geometry.Templates.NameplatePlanarGeometry.Shape("rounded-rectangle", 30.0, BearingHousingExplodeGap, 1.0, 3.0),
            [TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Rect(-12.5, -3.5, 12.5, 8.0)])),
        _ => TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union([
            TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Rect(0.0, 0.0, 3.0, BearingHousingExplodeGap),
            TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Rect(1.5, 12.0, 11.0, BearingHousingExplodeGap),
            TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Rect(8.5, 5.0, 11.0, BearingHousingExplodeGap),
        ])),
    };

    private static CadVector2[][] LayoutGlyph(string layout) => layout switch
    {
        "textOnly" => [.. Rect(2.0, 6.0, 24.0, 4.0), .. Rect(6.0, 1.0, 16.0, 3.0)],
        "patLeft" => [.. Rect(0.0, 2.0, 8.0, 8.0), .. Rect(11.0, 6.0, 16.0, 4.0), .. Rect(11.0, 1.0, 11.0, 3.0)],
        "textTop" => [.. Rect(3.0, 12.0, 20.0, 4.0), .. Rect(9.0, 0.0, 8.0, 8.0)],
        _ => TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union([
            .. TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference(
                [TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Rect(0.0, 1.0, 9.0, 11.0)],
                [TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Rect(1.5, 2.5, 7.5, 9.5)]),
            TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Rect(3.0, 4.0, 6.0, 8.0),
            TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Rect(12.0, 5.0, 26.0, 9.0),
        ])),
    };

    /// <summary>
    /// Shows the solid face with a 0.35-wide ring traced along the inside of the Safe area,
    /// produced as Safe minus Safe offset inward. The ring is merged into the solid so the safe
    /// zone appears as an outline. The face is built with empty override and extra arguments, and a
    /// StorageLabelGenerationException gives null rather than propagating.
    /// </summary>
    private static Geometry? FrontFigure(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        try
        {
            var face = TorviNia.Geometry.Templates.StorageLabel.StorageLabelGeometry.BuildLabelFace(values, new Dictionary<string, double>(), []);
            var mask = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference(face.Safe, TorviNia.Geometry.Templates.NameplatePlanarGeometry.Offset(face.Safe, -0.35));
            return Thumbnail("front", TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(
                TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(face.Solid.Concat(mask))));
        }
        catch (TorviNia.Geometry.Templates.StorageLabel.StorageLabelGenerationException) { return null; }
    }

    private static Geometry? SectionFigure(IReadOnlyDictionary<string, TemplateParameterValue> values, out Geometry? insert)
    {
        // Assigned before the validity check so that the out parameter is defined on the early
        // null return.
        insert = null;
        if (!StorageLabelParameterResolver.Resolve(values).IsValid) return null;
        var fit = StorageLabelParameterResolver.HolderFit(values);
        var lip = StorageLabelParameterResolver.N(values, "lipThickness");
        var bottom = StorageLabelParameterResolver.N(values, "bottomWall");
        var clearance = StorageLabelParameterResolver.N(values, "clearance");
        var h = StorageLabelParameterResolver.N(values, "insertHeight");
        // The slot's cut rises to HolderHeight + 1, past the holder's top edge, so the slot opens
        // through the top instead of leaving a sliver of wall.
        var holder = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference(
            [TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Rect(0, 0, fit.HolderDepth, fit.HolderHeight)],
            [TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Rect(lip, bottom, lip + fit.SlotNormal, fit.HolderHeight + 1)]);
        // The insert sits clearance to the right of the slot wall at x = lip and starts on the
        // slot floor. For example, lip 1.2, clearance 0.3 and MediaThickness 0.8 span x 1.5 to
        // 2.3.
        var media = TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Rect(lip + clearance, bottom, lip + clearance + fit.MediaThickness, bottom + h);
        // Both thumbnails stretch x by 3 with the same factor, so the thin section reads at
        // thumbnail size and the insert stays aligned with the holder.
        insert = Thumbnail("section-insert", TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(TorviNia.Geometry.Templates.NameplatePlanarGeometry.Transform(
            [media], 1, 0, 0, 0).Select(r => r.Select(p => new Vector2(p.X * 3, p.Y)).ToArray())));
        return Thumbnail("section-holder", TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(
            holder.Select(r => r.Select(p => new Vector2(p.X * 3, p.Y)).ToArray())));
    }

    private static Geometry? ClipFigure(IReadOnlyDictionary<string, TemplateParameterValue> values, out Geometry? rim)
    {
        // Cleared first so that the out parameter is defined when invalid values return null
        // early.
        rim = null;
        if (!StorageLabelParameterResolver.Resolve(values).IsValid) return null;
        var t = StorageLabelParameterResolver.N(values, "thickness");
        var gap = StorageLabelParameterResolver.HookGap(values);
        var wall = StorageLabelParameterResolver.N(values, "hookWall");
        var depth = StorageLabelParameterResolver.N(values, "hookDepth");
        var h = StorageLabelParameterResolver.N(values, "height");
        // Raises the body so the hook's lowest point, top − wall − depth, never goes below zero.
        // With wall 2, depth 8 and height 6, bottom is 4, top is 10 and the hook ends at 0. When
        // height is at least wall + depth, bottom stays 0.
        var bottom = Math.Max(0, wall + depth - h);
        var top = bottom + h;
        var edge = StorageLabelParameterResolver.N(values, "edgeThickness");
        // Centres the edge inside the hook gap. For example, gap 3 and edge 2 give pad 0.5 on each
        // side.
        var pad = (gap - edge) / 2;
        // The body is the union of three rectangles. A back of width t, a top bridge starting at
        // t/2 and spanning the gap plus the wall, and a hook leg of width wall that drops wall +
        // depth from the top.
        var body = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union([
            TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Rect(0, bottom, t, top),
            TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Rect(t / 2, top - wall, t + gap + wall, top),
            TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Rect(t + gap, top - wall - depth, t + gap + wall, top),
        ]);
        // The rim is drawn separately, under the bridge and centred in the gap. It reaches 6 below
        // the hook's end, clamped at 0.
        rim = Thumbnail("clip-rim", TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(
            [TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Rect(t + pad, Math.Max(0, top - wall - depth - 6), t + pad + edge, top - wall)]));
        return Thumbnail("clip", TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(body));
    }

    private async Task<bool> ConfirmStorageLabelMembersAsync(IReadOnlyDictionary<string, TemplateParameterValue>? before, IReadOnlyDictionary<string, TemplateParameterValue> after, string what)
    {
        // With no previous values there is nothing to compare, so the change passes without a
        // dialog. The same holds on the next return when neither the structure key nor the paper
        // setting changes.
        if (before is null) return true;
        var oldStructure = StorageLabelParameterResolver.Structure(before);
        var newStructure = StorageLabelParameterResolver.Structure(after);
        var oldPaper = StorageLabelParameterResolver.IsPaper(before);
        var newPaper = StorageLabelParameterResolver.IsPaper(after);
        if (oldStructure == newStructure && oldPaper == newPaper) return true;
        var oldRoles = StorageLabelParameterResolver.Roles(before);
        var newRoles = StorageLabelParameterResolver.Roles(after);
        // Indexes session items by Id so that the check below can tell whether the applied
        // result's outputs still match items in the session.
        var items = _session.Items.ToDictionary(i => i.Id);
        var removed = oldRoles.Except(newRoles).ToArray();
        var added = newRoles.Except(oldRoles).ToArray();
        var kept = oldRoles.Intersect(newRoles).ToArray();
        // True only when an applied edit has a result with at least one output whose ItemId is
        // found in the session. It selects the strongest "affected" message below.
        var references = _labelEdit?.IsApplied == true && _labelResult is not null
            && _labelResult.Outputs.Any(o => items.TryGetValue(o.ItemId, out _));
        // Collects the settings that the new structure or paper choice leaves unused. Moving into
        // S03 names the feature of the old structure, S02 holes, S04 hook, else flat back. Leaving
        // S03, S02 or S04 names its own feature.
        var dormant = new List<string>();
        if (newPaper) dormant.Add(CadTexts["StorageLabel.Rules.DormantInsertContent"]);
        if (newStructure == "S03" && oldStructure != "S03") dormant.Add(CadTexts.Format("StorageLabel.Rules.DormantPlate", CadTexts[oldStructure == "S02" ? "StorageLabel.Panel.CordHoles" : oldStructure == "S04" ? "StorageLabel.Panel.Hook" : "StorageLabel.Rules.FlatBack"]));
        if (oldStructure == "S03" && newStructure != "S03") dormant.Add(CadTexts["StorageLabel.Rules.DormantFit"]);
        if (oldStructure == "S02" && newStructure != "S02") dormant.Add(CadTexts["StorageLabel.Rules.DormantHoles"]);
        if (oldStructure == "S04" && newStructure != "S04") dormant.Add(CadTexts["StorageLabel.Rules.DormantHook"]);
        var separator = CadTexts["StorageLabel.Rules.NameSeparator"];
        var none = CadTexts["DoorSign.Rules.None"];
        var lines = new List<DeskPlateLine> {
            new(what, $"{StorageLabelStructureName(oldStructure)} → {StorageLabelStructureName(newStructure)}", "Design.StorageLabel.Switch.Structure"),
            new(CadTexts["DoorSign.Panel.Count"], CadTexts.Format("StorageLabel.Rules.CountChange", oldRoles.Count, newRoles.Count), "Design.StorageLabel.Switch.Count"),
            new(CadTexts["StorageLabel.Rules.Added"], added.Length > 0 ? string.Join(separator, added.Select(StorageLabelRole)) : none, "Design.StorageLabel.Switch.Added"),
            new(CadTexts["StorageLabel.Rules.Removed"], removed.Length > 0 ? string.Join(separator, removed.Select(StorageLabelRole)) + CadTexts["StorageLabel.Rules.RemovedNote"] : none, "Design.StorageLabel.Switch.Removed"),
            new(CadTexts["DoorSign.Rules.Kept"], kept.Length > 0 ? string.Join(separator, kept.Select(StorageLabelRole)) : CadTexts["StorageLabel.Rules.NoKept"], "Design.StorageLabel.Switch.Kept"),
            new(CadTexts["DoorSign.Rules.Dormant"], dormant.Count > 0 ? string.Join(CadTexts["DoorSign.Rules.ListSeparator"], dormant) : none, "Design.StorageLabel.Switch.Dormant"),
            new(CadTexts["StorageLabel.Rules.Affected"], references ? CadTexts["StorageLabel.Rules.AffectedRefs"] : removed.Length > 0 ? CadTexts["StorageLabel.Rules.AffectedOutputs"] : none, "Design.StorageLabel.Switch.Affected"),
        };
        var options = new List<(string Id, string Text, string Style)>();
        // Starting a new instance is offered only when the current edit is already applied.
        if (_labelEdit?.IsApplied == true) options.Add(("new-instance", CadTexts["StorageLabel.Rules.NewInstance"], "soft"));
        var choice = await AskStorageLabelChangeAsync(() => DeskPlateDialog.AskAsync(
            CadTexts["DoorSign.Rules.Title"],
            CadTexts["DoorSign.Rules.Header"],
            // DeskPlateDialog form: confirm key "confirm" (the answer read below) with the caller's action text.
            "confirm",
            what,
            options,
            lines,
            CadTexts["Design.Common.Cancel"]));
        // The new label is started without awaiting, from a copy of the new values with ordinal
        // keys. Returning false keeps the current label from taking the change.
        if (choice == "new-instance")
        {
            _ = CreateStorageLabelFromValuesAsync(after.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));
            return false;
        }
        // Cancel or any other answer besides confirm rejects the change.
        return choice == "confirm";
    }

    private async Task<string> AskStorageLabelChangeAsync(Func<Task<string>> ask)
    {
        // Marks the editor as confirming and cancels the pending delayed work before the dialog
        // shows. The task is stored so other code can see the open dialog.
        var serial = ++_labelConfirmSerial;
        _labelConfirming = true;
        _labelDelay?.Cancel();
        var task = ask();
        _labelConfirmTask = task;
        // The finally clears state even when the dialog throws. The serial it passes lets
        // EndStorageLabelConfirm skip the clear once a newer dialog has started.
        try { return await task; }
        finally { EndStorageLabelConfirm(serial); }
    }

    private void EndStorageLabelConfirm(long serial)
    {
        // For example, dialog 1 is still open when dialog 2 opens and the serial becomes 2. When
        // dialog 1 ends, 1 ≠ 2, so the flag and task of dialog 2 stay set.
        if (serial != _labelConfirmSerial) return;
        _labelConfirming = false;
        _labelConfirmTask = null;
    }

    private async Task CreateStorageLabelFromValuesAsync(Dictionary<string, TemplateParameterValue> values)
    {
        // The committed state is restored before closing, then a fresh label starts from the given
        // values with no cancellation.
        if (_labelEdit?.Committed is not null) RevertStorageLabelToCommitted();
        CloseStorageLabel();
        await StartStorageLabelCoreAsync(values, null, null, CancellationToken.None);
    }

    // Keeps the realized wall-to-clip distance: either hold the gap and recompute the
    // step, or hold the step and move the gap — with a real confirmation for the move.
    private async Task<bool> ApplyStorageLabelGapModeAsync(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        Dictionary<string, TemplateParameterValue> updates)
    {
        // Two modes are handled. In manual mode, clearance is the input and the gap is derived
        // from it. Otherwise the gap is the input and clearance is derived from it.
        double edge = StorageLabelParameterResolver.N(values, "edgeThickness");
        if (StorageLabelParameterResolver.E(values, "gapMode") == "manual")
        {
            // For example, edge 2 and hookClearance 0.4 write hookGap 2.4 without asking.
            updates["hookGap"] = new TemplateNumberValue(edge + StorageLabelParameterResolver.N(values, "hookClearance"));
            return true;
        }

        double step = StorageLabelParameterResolver.N(values, "hookGap") - edge;
        // The bounds are widened by about 1e-9 so that values like 0.2 or 1.5 that arrive with
        // rounding error still pass. For example, gap 2.5 and edge 2 give step 0.5, which is
        // written as hookClearance.
        if (step is >= 0.199999999 and <= 1.500000001)
        {
            updates["hookClearance"] = new TemplateNumberValue(step);
            return true;
        }

        // Out of range, the step is clamped and the user decides. For example, gap 4 and edge 2
        // give step 2, clamped to 1.5, and the clamp option offers gap 3.5. The dialog's primary
        // answer is keep.
        double clamped = Math.Clamp(step, 0.2, 1.5);
        string? choice = await AskStorageLabelChangeAsync(() => DeskPlateDialog.AskAsync(
            CadTexts["StorageLabel.Rules.GapTitle"],
            CadTexts.Format("StorageLabel.Rules.GapBody",
                StorageLabelParameterResolver.F(StorageLabelParameterResolver.N(values, "hookGap")), StorageLabelParameterResolver.F(step)),
            "keep", CadTexts["StorageLabel.Rules.GapKeep"],
            [("clamp", CadTexts.Format("StorageLabel.Rules.GapClamp",
                StorageLabelParameterResolver.F(clamped), StorageLabelParameterResolver.F(edge + clamped)), "soft")],
            null, null, true, null));
        // Keep, cancel or any other answer leaves updates untouched and returns false. Only clamp
        // writes the clamped clearance.
        if (choice != "clamp") return false;
        updates["hookClearance"] = new TemplateNumberValue(clamped);
        return true;
    }

    // A custom size converts losslessly to millimetres: the result's measured title
    // height is the exact equivalent of the factor it was generated with.
    private void ConvertStorageLabelSizeMode(IReadOnlyDictionary<string, TemplateParameterValue> values, Dictionary<string, TemplateParameterValue> updates)
    {
        // Only custom size mode is converted. Other modes leave updates unchanged.
        if (StorageLabelParameterResolver.E(values, "sizeMode") != "custom") return;
        // Prefers the current result and falls back to the committed instance.
        var instance = _labelResult ?? _labelEdit?.Committed;
        // Copies the measured title height only when the title.h measurement exists and lies in 3
        // to 40. Otherwise titleHeight is not written.
        if (instance?.Measurements.TryGetValue("title.h", out double title) == true && title >= 3 && title <= 40)
            updates["titleHeight"] = new TemplateNumberValue(title);
    }

}
