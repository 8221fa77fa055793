/*
 * Edits the constrained sketch behind the selected B-rep node and inserts sketch fillets or
 * chamfers. PopulateBrepSketch keeps one edit object per sketch node and rebuilds the point,
 * constraint, origin and author lists from the current edit. Every field callback and command goes
 * through EditBrepSketch, which records solver errors per node, invalidates in-flight B-rep work
 * and queues a rebuild on the UI thread. Edits and errors are tied to the exact `_brepInput`
 * object, so replacing that object drops them all. The corner commands instead rewrite the source
 * JSON and reapply the whole program.
 */
using System.Buffers.Text;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using TorviNia.Importing;
using PriraFen.Modeling;
using SkiaSharp;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private void PopulateBrepSketch()
    {
        // The check compares object identity, not content. Any new `_brepInput` instance, even an
        // equal one, starts with no cached edits and no errors.
        if (!ReferenceEquals(_brepSketchRoot, _brepInput))
        {
            _brepSketchRoot = _brepInput;
            _brepSketchEdits.Clear();
            _brepSketchErrors.Clear();
        }
        // An edit is created only once per node. Later visits reuse the cached edit, so pending
        // changes survive switching between nodes.
        if (_brepInput is not null &&
            SelectedBrepNode is { } selected &&
            !_brepSketchEdits.ContainsKey(selected.Value) &&
            _brepInput["nodes"]!.AsArray().Any(n => n!["id"]!.GetValue<string>() == selected.Value && n["kind"]!.GetValue<string>() == "constrainedSketch"))
        {
            _brepSketchEdits.Add(selected.Value, new DesktopCadBrepSketchEdit(_brepInput, selected.Value));
        }
        // Selections are remembered by value because the choice objects are rebuilt below. A point
        // or constraint that still exists stays selected; otherwise the first entry is selected.
        int? previousPoint = SelectedBrepSketchPoint?.Value;
        Guid? previousConstraint = SelectedBrepSketchConstraint?.Value;
        BrepSketchPoints.Clear();
        BrepSketchConstraints.Clear();
        var edit = CurrentBrepSketchEdit;
        if (edit is not null)
        {
            for (var i = 0; i < edit.Accepted.Definition.Poles.Count; i++)
                BrepSketchPoints.Add(new NativeChoice<int>(i, $"P{i}"));
            for (var i = 0; i < edit.Constraints.Count; i++)
            {
                var c = edit.Constraints[i];
                // Segment constraints show the segment's index and end. For example, the third
                // segment's end reads "S2 · 1". Point constraints read like "P0 ↔ P3 · Y", with
                // the partner and axis parts left out when absent.
                var summary = c.Segment is { } segment
                    ? $"S{edit.Accepted.Definition.Segments.ToList().FindIndex(s => s.Id == segment)} · {(c.AtEnd == true ? 1 : 0)}"
                    : $"P{c.First}" + (c.Second is { } second ? $" ↔ P{second}" : "") + (c.Axis is { } axis ? $" · {"XY"[axis]}" : "");
                BrepSketchConstraints.Add(new NativeChoice<Guid>(c.Id, $"C{i} · {CadTexts["Brep.Sketch." + c.Kind]} · {summary}"));
            }
            // A stored solver conflict for this node replaces the degrees-of-freedom and
            // redundancy diagnostic until a later edit succeeds.
            BrepSketchStatus = _brepSketchErrors.GetValueOrDefault(edit.Accepted.Node)
                ?? CadTexts.Format("Brep.Sketch.Diagnostic", edit.Accepted.DegreesOfFreedom, edit.Accepted.RedundantConstraints.Count);
        }
        else BrepSketchStatus = "";
        SelectedBrepSketchPoint = BrepSketchPoints.FirstOrDefault(p => p.Value == previousPoint) ?? BrepSketchPoints.FirstOrDefault();
        SelectedBrepSketchConstraint = BrepSketchConstraints.FirstOrDefault(c => c.Value == previousConstraint) ?? BrepSketchConstraints.FirstOrDefault();
        PopulateBrepSketchPointFields();
        PopulateBrepSketchConstraintFields();
        BrepSketchOriginFields.Clear();
        if (CurrentBrepSketchEdit is { } current)
        {
            for (var component = 0; component < 3; component++)
            {
                var captured = component;
                BrepSketchOriginFields.Add(new BrepNumberField(
                    CadTexts["Brep.Sketch.Origin"] + " " + "XYZ"[component], $"Design.Brep.Sketch.Origin.{component}", "mm",
                    current.Origin(component),
                    value => { if (ReferenceEquals(current, CurrentBrepSketchEdit)) EditBrepSketch(current, () => current.SetOrigin(captured, value)); }));
            }
            // Rotation fields are added only when the edit allows rotation. Otherwise only the
            // three origin fields appear.
            for (var component = 0; current.AllowsRotation && component < 3; component++)
            {
                var captured = component;
                BrepSketchOriginFields.Add(new BrepNumberField(
                    CadTexts["Brep.Sketch.Rotation"] + " " + "XYZ"[component], $"Design.Brep.Sketch.Rotation.{component}", "°",
                    current.Rotation(component),
                    value => { if (ReferenceEquals(current, CurrentBrepSketchEdit)) EditBrepSketch(current, () => current.SetRotation(captured, value)); }));
            }
        }
        PopulateBrepSketchAuthor();
        OnPropertyChanged(nameof(HasBrepSketch));
        OnPropertyChanged(nameof(HasPendingBrepSketch));
    }

    private void PopulateBrepSketchPointFields()
    {
        BrepSketchPointFields.Clear();
        var edit = CurrentBrepSketchEdit;
        if (edit is null || SelectedBrepSketchPoint is not { } point) return;
        for (var component = 0; component < 2; component++)
        {
            var captured = component;
            BrepSketchPointFields.Add(new BrepNumberField("XY"[component].ToString(), $"Design.Brep.Sketch.Point.{component}", "mm",
                edit.Coordinate(point.Value, component),
                value =>
                {
                    // Both the edit and the selected point must still match. A stale field cannot
                    // move a point that is no longer selected.
                    if (ReferenceEquals(edit, CurrentBrepSketchEdit) && ReferenceEquals(point, SelectedBrepSketchPoint))
                        EditBrepSketch(edit, () => edit.SetCoordinate(point.Value, captured, value));
                }));
        }
    }

    private void PopulateBrepSketchConstraintFields()
    {
        BrepSketchConstraintFields.Clear();
        var edit = CurrentBrepSketchEdit;
        if (edit is null || SelectedBrepSketchConstraint is not { } selected) return;
        // Single throws if the selected constraint is not in the edit. The constraint list and its
        // selection are rebuilt together just before this call.
        var constraint = edit.Constraints.Single(c => c.Id == selected.Value);
        // Constraints without a value, such as those authored as coincident, get no value field.
        if (constraint.Value is not { } value) return;
        // The unit shown is degrees only for tangent constraints. Every other kind is shown in
        // millimetres.
        BrepSketchConstraintFields.Add(new BrepNumberField(CadTexts["Brep.Sketch.Value"], "Design.Brep.Sketch.Constraint.Value", constraint.Kind == "tangent" ? "°" : "mm",
            edit.Dimension(constraint.Id),
            changed =>
            {
                if (ReferenceEquals(edit, CurrentBrepSketchEdit) && ReferenceEquals(selected, SelectedBrepSketchConstraint))
                    EditBrepSketch(edit, () => edit.SetDimension(constraint.Id, changed));
            }));
    }

    /// <summary>
    /// Runs one change to the sketch, then invalidates B-rep state whether the change succeeded or
    /// not.
    /// </summary>
    private void EditBrepSketch(DesktopCadBrepSketchEdit edit, Action action)
    {
        try
        {
            action();
            // A successful change clears the node's earlier conflict message, so the status line
            // goes back to the diagnostic.
            _brepSketchErrors.Remove(edit.Accepted.Node);
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
        {
            // Conflicting constraints are listed by their display index. An empty Guid stands for
            // a point edit rather than a constraint.
            var conflicts = error is TorviNia.Core.Procedural.CadSketchConstraintException c
                ? string.Join(", ", c.Constraints.Select(id => id == Guid.Empty ? CadTexts["Brep.Sketch.Point"] : "C" + edit.Constraints.ToList().FindIndex(x => x.Id == id)))
                : "";
            _brepSketchErrors[edit.Accepted.Node] = CadTexts.Format("Brep.Sketch.Conflict", conflicts, BrepFailureReason(error.Message));
        }
        // Bumping the generation and cancelling the running B-rep task keep results computed from
        // the old sketch from being applied.
        _brepInputGeneration++;
        _brepCancellation?.Cancel();
        ClearBrepEdges();
        ApplyBrepCommand.NotifyCanExecuteChanged();
        ApplyBrepToolCommand.NotifyCanExecuteChanged();
        // The rebuild runs later on the UI thread, after this call returns. It is skipped if a
        // different sketch edit has become current in the meantime.
        Dispatcher.UIThread.Post(() => { if (ReferenceEquals(edit, CurrentBrepSketchEdit)) PopulateBrepSketch(); });
    }

    /// <summary>
    /// Drops pending changes in every cached sketch, not only the current one, and clears all
    /// stored conflicts.
    /// </summary>
    [RelayCommand] private void DiscardBrepSketchInput()
    {
        foreach (var edit in _brepSketchEdits.Values) edit.DiscardPending();
        _brepSketchErrors.Clear();
        PopulateBrepSketch();
        ApplyBrepCommand.NotifyCanExecuteChanged();
        ApplyBrepToolCommand.NotifyCanExecuteChanged();
        NotifyBrepEdges();
    }

    /// <summary>
    /// These flags decide which author inputs apply to the selected kind. Delta and symmetry use a
    /// second point and an axis, coincident uses a second point only, coordinate uses an axis only,
    /// and tangent uses a segment and end instead of points.
    /// </summary>
    public bool BrepSketchAuthorHasSecond => SelectedBrepSketchKind?.Value is "delta" or "symmetry" or "coincident";
    public bool BrepSketchAuthorIsTangent => SelectedBrepSketchKind?.Value == "tangent";
    public bool BrepSketchAuthorHasAxis => SelectedBrepSketchKind?.Value is "coordinate" or "delta" or "symmetry";

    private void PopulateBrepSketchAuthor()
    {
        // The kind and end lists are filled only the first time. Later calls keep the same choice
        // objects, so existing selections stay valid.
        if (BrepSketchKinds.Count == 0)
        {
            foreach (var kind in new[] { "coordinate", "delta", "symmetry", "coincident", "tangent" })
                BrepSketchKinds.Add(new NativeChoice<string>(kind, CadTexts["Brep.Sketch." + kind]));
        }
        if (BrepSketchEnds.Count == 0)
        {
            BrepSketchEnds.Add(new NativeChoice<bool>(false, CadTexts["Brep.Sketch.Start"]));
            BrepSketchEnds.Add(new NativeChoice<bool>(true, CadTexts["Brep.Sketch.End"]));
        }
        int? second = SelectedBrepSketchSecondPoint?.Value;
        Guid? segment = SelectedBrepSketchSegment?.Value;
        BrepSketchSegments.Clear();
        if (CurrentBrepSketchEdit is { } edit)
            for (var i = 0; i < edit.Accepted.Definition.Segments.Count; i++)
                BrepSketchSegments.Add(new NativeChoice<Guid>(edit.Accepted.Definition.Segments[i].Id, $"S{i}"));
        SelectedBrepSketchKind ??= BrepSketchKinds.First();
        SelectedBrepSketchAxis ??= BrepSketchAxes.First();
        SelectedBrepSketchEnd ??= BrepSketchEnds.First();
        // With no earlier second point, the second point defaults to the second pole. With poles
        // P0 to P3 and P0 selected first, P1 is chosen, so a new two-point constraint does not
        // start with both points equal.
        SelectedBrepSketchSecondPoint = BrepSketchPoints.FirstOrDefault(p => p.Value == second) ?? BrepSketchPoints.Skip(1).FirstOrDefault();
        SelectedBrepSketchSegment = BrepSketchSegments.FirstOrDefault(s => s.Value == segment) ?? BrepSketchSegments.FirstOrDefault();
        PopulateBrepSketchAuthorFields();
        AddBrepSketchConstraintCommand.NotifyCanExecuteChanged();
        RemoveBrepSketchConstraintCommand.NotifyCanExecuteChanged();
    }

    private void PopulateBrepSketchAuthorFields()
    {
        BrepSketchAuthorFields.Clear();
        // Coincident constraints take no number, so no value field is shown for them.
        if (SelectedBrepSketchKind is not { } constraint || constraint.Value == "coincident") return;
        BrepSketchAuthorFields.Add(new BrepNumberField(CadTexts["Brep.Sketch.Value"], "Design.Brep.Sketch.Author.Value",
            constraint.Value == "tangent" ? "°" : "mm", _brepSketchAuthorValue,
            value => { if (ReferenceEquals(constraint, SelectedBrepSketchKind)) _brepSketchAuthorValue = value; }));
    }

    /// <summary>
    /// Adding needs an edit with no pending changes. Removing, below, skips that check and is still
    /// allowed while changes are pending.
    /// </summary>
    private bool CanAddBrepSketchConstraint()
    {
        var edit = CurrentBrepSketchEdit;
        return edit is not null && !edit.HasPending && !BrepBusy && !HasBrepRebinding && !_brepHasDraftText;
    }

    private bool CanRemoveBrepSketchConstraint()
    {
        return CurrentBrepSketchEdit is not null && !BrepBusy && !HasBrepRebinding && !_brepHasDraftText;
    }

    [RelayCommand(CanExecute = nameof(CanAddBrepSketchConstraint))] private void AddBrepSketchConstraint()
    {
        if (!CanAddBrepSketchConstraint() || CurrentBrepSketchEdit is not { } edit || SelectedBrepSketchKind is not { } selectedKind) return;
        // Inputs that do not apply to the kind are passed as null. Tangent constraints carry a
        // segment and end instead of a first point. Coincident constraints carry no value.
        var constraint = new CadSketchConstraint(
            Guid.NewGuid(), selectedKind.Value,
            BrepSketchAuthorIsTangent ? null : SelectedBrepSketchPoint?.Value,
            BrepSketchAuthorHasSecond ? SelectedBrepSketchSecondPoint?.Value : null,
            BrepSketchAuthorHasAxis ? SelectedBrepSketchAxis?.Value : null,
            selectedKind.Value == "coincident" ? null : _brepSketchAuthorValue,
            BrepSketchAuthorIsTangent ? SelectedBrepSketchSegment?.Value : null,
            BrepSketchAuthorIsTangent ? SelectedBrepSketchEnd?.Value : null);
        EditBrepSketch(edit, () => edit.AddConstraint(constraint));
        // The list is rebuilt at once, not only through the queued rebuild, so the new constraint
        // can be selected. If the add failed, the constraint is absent and the selection becomes
        // null.
        PopulateBrepSketch();
        SelectedBrepSketchConstraint = BrepSketchConstraints.FirstOrDefault(c => c.Value == constraint.Id);
    }

    [RelayCommand(CanExecute = nameof(CanRemoveBrepSketchConstraint))] private void RemoveBrepSketchConstraint()
    {
        if (!CanRemoveBrepSketchConstraint() || CurrentBrepSketchEdit is not { } edit || SelectedBrepSketchConstraint is not { } constraint) return;
        EditBrepSketch(edit, () => edit.RemoveConstraint(constraint.Value));
    }

    public bool HasBrepSketchCornerSection => BrepSketchCornerChoices.Count > 0 || HasBrepSketchCorner;
    public bool HasBrepSketchCorner => SketchCornerNode is not null;
    /// <summary>
    /// Matches only the selected node, and only when its kind is sketchFillet or sketchChamfer.
    /// </summary>
    private JsonNode? SketchCornerNode => _brepInput is null
        ? null
        : _brepInput["nodes"]?.AsArray().FirstOrDefault(n => n?["id"]?.GetValue<string>() == SelectedBrepNode?.Value && n?["kind"]?.GetValue<string>() is "sketchFillet" or "sketchChamfer");

    /// <summary>
    /// Follows the corner's profile to its sketch, then describes the corner's two segments by
    /// their point pairs.
    /// </summary>
    public string BrepSketchCornerSourceSummary
    {
        get
        {
            if (SketchCornerNode is not { } corner || _brepInput is null) return "";
            var nodes = _brepInput["nodes"]!.AsArray();
            var profile = nodes.Single(n => n!["id"]!.GetValue<string>() == corner["parameters"]!["profile"]!.GetValue<string>());
            var sketch = nodes.Single(n => n!["id"]!.GetValue<string>() == profile["parameters"]!["sketch"]!.GetValue<string>());
            var segments = sketch["parameters"]!["segments"]!.AsArray();
            JsonNode? Segment(JsonNode? reference) => reference?["segment"]?.GetValue<string>() is { } id
                ? segments.FirstOrDefault(s => s!["id"]!.GetValue<string>() == id)
                : null;
            // A segment runs from its start point to the next point, wrapping at the end. With
            // four points, a segment starting at 3 reads "P3–P0". A segment that cannot be
            // resolved shows "?".
            string Summary(JsonNode? segment)
            {
                if (segment is null) return "?";
                var start = segment["start"]!.GetValue<int>();
                var end = (start + 1) % sketch["parameters"]!["points"]!.AsArray().Count;
                return $"P{start}–P{end}";
            }
            return $"{sketch["id"]!.GetValue<string>()} / {Summary(Segment(corner["parameters"]!["segments"]![0]))} → {Summary(Segment(corner["parameters"]!["segments"]![1]))}";
        }
    }

    /// <summary>
    /// Choices are listed only when the current source has no error, so a broken source yields an
    /// empty list.
    /// </summary>
    private void PopulateBrepSketchCorner()
    {
        var previous = SelectedBrepSketchCorner?.Value;
        BrepSketchCornerChoices.Clear();
        if (CurrentBrepSource is { Error: null } source)
            foreach (var c in DesktopCadBrepSketchCorner.List(source.SourceJson))
                BrepSketchCornerChoices.Add(new NativeChoice<DesktopCadBrepSketchCornerChoice>(c, CadTexts.Format("Brep.SketchCorner.Choice", c.Ordinal, c.Ordinal - 1, c.Ordinal % source.ReadProgram().Nodes[0].Parameters.GetProperty("segments").GetArrayLength())));
        // The previous choice is matched on its First and Second fields, so it survives the list
        // being rebuilt.
        SelectedBrepSketchCorner = BrepSketchCornerChoices.FirstOrDefault(c => c.Value.First == previous?.First && c.Value.Second == previous?.Second) ?? BrepSketchCornerChoices.FirstOrDefault();
        NotifyBrepSketchCorner();
    }

    /// <summary>
    /// Requiring the choice to be in the current list keeps a selection left over from an older
    /// list from being inserted.
    /// </summary>
    private bool CanInsertBrepSketchCorner => CanQueryBrepEdges && SelectedBrepSketchCorner is { } s && BrepSketchCornerChoices.Contains(s);
    private void NotifyBrepSketchCorner()
    {
        OnPropertyChanged(nameof(HasBrepSketchCornerSection));
        OnPropertyChanged(nameof(HasBrepSketchCorner));
        OnPropertyChanged(nameof(BrepSketchCornerSourceSummary));
        InsertBrepSketchFilletCommand.NotifyCanExecuteChanged();
        InsertBrepSketchChamferCommand.NotifyCanExecuteChanged();
    }
    [RelayCommand(CanExecute = nameof(CanInsertBrepSketchCorner))] private Task InsertBrepSketchFilletAsync() => InsertBrepSketchCornerAsync(false);
    [RelayCommand(CanExecute = nameof(CanInsertBrepSketchCorner))] private Task InsertBrepSketchChamferAsync() => InsertBrepSketchCornerAsync(true);
    private async Task InsertBrepSketchCornerAsync(bool chamfer)
    {
        if (!CanInsertBrepSketchCorner || _brepInput is null) return;
        try
        {
            // The corner is inserted into the source JSON. The revision is then copied from the
            // current input so the rewritten program keeps the same revision.
            var changed = JsonNode.Parse(DesktopCadBrepSketchCorner.Insert(CurrentBrepSource!.SourceJson, SelectedBrepSketchCorner!.Value, chamfer, BrepSketchCornerFirst, BrepSketchCornerSecond))!.AsObject();
            changed["revision"] = _brepInput["revision"]!.DeepClone();
            // Replacing `_brepInput` resets the cached sketch edits on the next sketch rebuild.
            // The generation bump discards edge results from the old input.
            _brepInput = changed; _brepInputGeneration++; ClearBrepEdges(); PopulateBrepNodes();
            // The node at index 2 of the rewritten program is selected before the result is
            // applied.
            SelectedBrepNode = BrepNodes.Single(n => n.Value == changed["nodes"]![2]!["id"]!.GetValue<string>());
            await ApplyBrepAsync();
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException) { BrepStatus = BrepFailedText(FriendlyBrepNode(SelectedBrepNode?.Value), BrepFailureReason(error.Message)); }
    }

    /// <summary>
    /// Only JSON object nodes are matched. SingleOrDefault throws if two nodes share the selected
    /// id.
    /// </summary>
    private JsonObject? SelectedAssemblyNode => _brepInput is null ? null
        : _brepInput["nodes"]?.AsArray().OfType<JsonObject>().SingleOrDefault(n => n["id"]!.GetValue<string>() == SelectedBrepNode?.Value);
    /// <summary>
    /// Two-sided conversion is offered only for a thicken node at version 1.
    /// </summary>
    public bool CanShowBrepTwoSidedConversion => SelectedAssemblyNode?["kind"]!.GetValue<string>() == "thicken"
        && SelectedAssemblyNode["version"]!.GetValue<int>() == 1;
}
