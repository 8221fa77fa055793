/*
 * Derives the boundary-representation editor's selection-dependent state by reading the JSON
 * program held in _brepInput: which kind of node is selected, which legends apply, whether a path
 * sweep or cut pattern is being edited, and which faces are picked for shell and round tools.
 * Edits either change the selected node in place (the path frame) or replace the whole program
 * with the string returned by a DesktopCadBrepPattern transform. Both edit paths bump
 * _brepInputGeneration, cancel any running build and clear the current edges. Most properties here
 * are computed without backing fields, so changes are announced through explicit OnPropertyChanged
 * and NotifyCanExecuteChanged calls in the Notify helpers.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Numerics;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;
using TorviNia.Importing;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Transient UI state for the native boundary-representation workbench.</summary>

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// True only when the selected node id matches a node whose kind is one of the seven edge or
    /// face treatment kinds; the trailing == true turns a missing input or missing selection into
    /// false.
    /// </summary>
    public bool IsBrepProcessedNodeSelected => SelectedBrepNode?.Value is { } id &&
        _brepInput?["nodes"]?.AsArray().Any(n => n?["id"]?.GetValue<string>() == id &&
            n["kind"]?.GetValue<string>() is "fillet" or "chamfer" or "controlledFillet" or "variableFillet" or "faceFillet" or "fullRound" or "cornerSetback") == true;
    /// <summary>
    /// Same lookup as above, but matches only nodes of kind externalSolid.
    /// </summary>
    public bool IsBrepProgramNodeSelected => SelectedBrepNode?.Value is { } id &&
        _brepInput?["nodes"]?.AsArray().Any(n => n?["id"]?.GetValue<string>() is { } nodeId && nodeId == id && n["kind"]?.GetValue<string>() is "externalSolid") == true;

    public bool ShowBrepCombLegend => BrepCurvatureCombVisuals.Count > 0;
    public bool ShowBrepCurvatureLegend => BrepSurfaceDiagnosticVisual is not null && !ShowBrepSurfaceZebra;
    public bool ShowBrepZebraLegend => BrepSurfaceDiagnosticVisual is not null && ShowBrepSurfaceZebra;
    public bool ShowBrepWallLegend => BrepEngineeringVisuals.Count > 0;
    /// <summary>
    /// Any one legend flag being true shows the shared legend area.
    /// </summary>
    public bool ShowBrepLegend => ShowBrepCombLegend || ShowBrepCurvatureLegend || ShowBrepZebraLegend || ShowBrepWallLegend;
    /// <summary>
    /// Re-raises the derived legend flags, and only when one of the listed source properties has
    /// changed.
    /// </summary>
    private void NotifyBrepLegend(PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(BrepCurvatureCombVisuals) or nameof(BrepSurfaceDiagnosticVisual) or nameof(ShowBrepSurfaceZebra)
            or nameof(BrepEngineeringVisuals) or nameof(ShowBrepCurvatureComb))) return;
        foreach (var name in new[] { nameof(ShowBrepCombLegend), nameof(ShowBrepCurvatureLegend), nameof(ShowBrepZebraLegend), nameof(ShowBrepWallLegend), nameof(ShowBrepLegend) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Resolves to the selected node only when its kind is pathRectSweep; any other selection
    /// yields null.
    /// </summary>
    private JsonNode? CurrentBrepPathNode => _brepInput?["nodes"] is { } nodes && nodes.AsArray().FirstOrDefault(n =>
        n?["id"]?.GetValue<string>() == SelectedBrepNode?.Value && n?["kind"]?.GetValue<string>() == "pathRectSweep") is { } node ? node : null;

    public bool HasBrepPathSweep => CurrentBrepPathNode is not null;
    /// <summary>
    /// A frame value of "fixed" gets the fixed label; any other value gets the transport label.
    /// </summary>
    public string BrepPathFrameLabel => HasBrepPathSweep
        ? CadTexts[CurrentBrepPathNode!["parameters"]!["frame"]!.GetValue<string>() == "fixed" ? "Brep.Path.Frame.Fixed" : "Brep.Path.Frame.Transport"] : string.Empty;

    /// <summary>
    /// Accepts only the two known modes and blocks while a build, a rebinding or any unsaved
    /// parameter, sketch or draft text exists; requiring a different mode disables the button for
    /// the frame already in use.
    /// </summary>
    private bool CanSetBrepPathFrame(string mode) => mode is "fixed" or "parallelTransport" && IsBrepEditorOpen && !BrepBusy && !HasBrepRebinding
        && !HasPendingBrepParameters && !HasPendingBrepSketch && !_brepHasDraftText
        && CurrentBrepPathNode is { } node && node["parameters"]!["frame"]!.GetValue<string>() != mode;
    [RelayCommand(CanExecute = nameof(CanSetBrepPathFrame))]
    private void SetBrepPathFrame(string mode)
    {
        // Re-evaluated at execution time, so a state change since the last CanExecute refresh
        // turns the call into a no-op.
        if (!CanSetBrepPathFrame(mode) || CurrentBrepPathNode is not { } node) return;
        // Validation runs on a deep clone, so a rejected frame leaves the live parameters
        // untouched and only the status text changes.
        var draft = node["parameters"]!.DeepClone();
        draft["frame"] = mode;
        try { CadPathSweepParameters.Validate(JsonSerializer.SerializeToElement(draft)); }
        catch (InvalidDataException ex) { BrepStatus = BrepFailedText(string.Empty, BrepFailureReason(ex.Message)); return; }
        node["parameters"] = draft;
        // The generation bump and cancellation make any in-flight build stale, and its edges are
        // cleared because they belong to the old geometry.
        _brepInputGeneration++;
        _brepCancellation?.Cancel();
        ClearBrepEdges();
        NotifyBrepPathSweep();
        // Both Apply commands are refreshed because their enablement depends on the input that
        // just changed.
        ApplyBrepCommand.NotifyCanExecuteChanged();
        ApplyBrepToolCommand.NotifyCanExecuteChanged();
    }
    private void NotifyBrepPathSweep()
    {
        OnPropertyChanged(nameof(HasBrepPathSweep));
        OnPropertyChanged(nameof(BrepPathFrameLabel));
        SetBrepPathFrameCommand.NotifyCanExecuteChanged();
    }

    public bool HasBrepPattern => SelectedPattern is not null;
    private JsonObject? SelectedPattern => _brepInput?["nodes"]?.AsArray().OfType<JsonObject>().SingleOrDefault(n =>
        n["id"]?.GetValue<string>() == SelectedBrepNode?.Value && n["kind"]?.GetValue<string>() == "cutPattern");
    /// <summary>
    /// Rebuilds the member list, keeps the previously selected member by id or falls back to the
    /// first one, and holds _brepPopulatingPattern true until the finally block, even if listing
    /// throws.
    /// </summary>
    private void PopulateBrepPattern()
    {
        var selected = SelectedBrepPatternMember?.Value;
        _brepPopulatingPattern = true;
        try
        {
            BrepPatternMembers.Clear();
            if (SelectedPattern is { } pattern)
                foreach (var member in DesktopCadBrepPattern.List(_brepInput!.ToJsonString(BrepOptions), pattern["id"]!.GetValue<string>()))
                    BrepPatternMembers.Add(new NativeChoice<Guid>(member.Instance, $"{BrepPatternMembers.Count + 1} · {member.Instance.ToString("N")[^8..]}"));
            SelectedBrepPatternMember = BrepPatternMembers.FirstOrDefault(m => m.Value == selected) ?? BrepPatternMembers.FirstOrDefault();
        }
        finally { _brepPopulatingPattern = false; }
        PopulatePatternTranslation();
        OnPropertyChanged(nameof(HasBrepPattern));
        NotifyBrepPattern();
    }
    private void PopulatePatternTranslation()
    {
        BrepPatternFields.Clear();
        if (_brepInput is null || SelectedPattern is null || SelectedBrepPatternMember is not { } selected) return;
        // Single throws unless exactly one listed member matches; ToArray gives the fields their
        // own array to write into.
        _brepPatternTranslation = DesktopCadBrepPattern.List(_brepInput.ToJsonString(BrepOptions), SelectedBrepNode!.Value!).Single(m => m.Instance == selected.Value).Translation.ToArray();
        var draft = _brepPatternTranslation;
        for (var axis = 0; axis < 3; axis++)
        {
            // Copied per iteration because the for variable is shared, so without the copy every
            // callback would see 3.
            var captured = axis;
            BrepPatternFields.Add(new BrepNumberField(CadTexts["Brep.Pattern.Translation"] + " " + "XYZ"[axis],
                "Design.Brep.Pattern.Translation." + axis, "mm", draft[axis], value =>
                {
                    // Writes land only while this array is still the current translation; fields
                    // left over from an earlier population change nothing.
                    if (ReferenceEquals(draft, _brepPatternTranslation)) draft[captured] = value;
                }));
        }
    }
    private bool CanEditPattern()
        => CanApplyBrep && HasBrepPattern && SelectedBrepPatternMember is not null;
    /// <summary>
    /// Copying stops at 16 members or 256 logical bodies; the whole program is deserialized each
    /// time this guard runs.
    /// </summary>
    private bool CanCopyPatternMember()
        => CanEditPattern() && BrepPatternMembers.Count < 16 && JsonSerializer.Deserialize<CadBrepProgram>(_brepInput!, BrepOptions)!.CountLogicalBodies() < 256;
    /// <summary>
    /// At least two members are needed, so this command can never empty a pattern.
    /// </summary>
    private bool CanRemovePatternMember()
        => CanEditPattern() && BrepPatternMembers.Count > 1;
    private void NotifyBrepPattern()
    {
        SetBrepPatternTranslationCommand.NotifyCanExecuteChanged();
        ReverseBrepPatternCommand.NotifyCanExecuteChanged();
        CopyBrepPatternMemberCommand.NotifyCanExecuteChanged();
        RemoveBrepPatternMemberCommand.NotifyCanExecuteChanged();
    }
    [RelayCommand(CanExecute = nameof(CanEditPattern))]
    private void SetBrepPatternTranslation()
    {
        if (CanEditPattern()) EditPattern(source => DesktopCadBrepPattern.ChangeTranslation(source, SelectedBrepNode!.Value!, SelectedBrepPatternMember!.Value, _brepPatternTranslation));
    }
    [RelayCommand(CanExecute = nameof(CanEditPattern))]
    private void ReverseBrepPattern()
    {
        // Sends the member ids in reversed list order, so [a, b, c] becomes [c, b, a].
        if (CanEditPattern()) EditPattern(source => DesktopCadBrepPattern.ChangeOrder(source, SelectedBrepNode!.Value!, BrepPatternMembers.Select(m => m.Value).Reverse().ToArray()));
    }
    [RelayCommand(CanExecute = nameof(CanCopyPatternMember))]
    private void CopyBrepPatternMember()
    {
        if (CanCopyPatternMember()) EditPattern(source => DesktopCadBrepPattern.CopyMember(source, SelectedBrepNode!.Value!, SelectedBrepPatternMember!.Value));
    }
    [RelayCommand(CanExecute = nameof(CanRemovePatternMember))]
    private void RemoveBrepPatternMember()
    {
        if (CanRemovePatternMember()) EditPattern(source => DesktopCadBrepPattern.RemoveMember(source, SelectedBrepNode!.Value!, SelectedBrepPatternMember!.Value));
    }
    /// <summary>
    /// Runs a string-to-string transform over the serialized program. Identical output returns
    /// early, with no generation bump and no status change. On success, the original revision is
    /// copied back onto the result, so the transform cannot change it. An InvalidDataException only
    /// sets a failure status and leaves _brepInput as it was.
    /// </summary>
    private void EditPattern(Func<string, string> edit)
    {
        if (_brepInput is null) return;
        try
        {
            var currentJson = _brepInput.ToJsonString(BrepOptions);
            var editedJson = edit(currentJson);
            if (editedJson == currentJson) return;
            var edited = JsonNode.Parse(editedJson)!.AsObject();
            edited["revision"] = _brepInput["revision"]!.DeepClone();
            _brepInput = edited;
            _brepInputGeneration++;
            _brepCancellation?.Cancel();
            ClearBrepEdges();
            PopulateBrepNodes();
            BrepStatus = CadTexts["Brep.Construction.EditParameters"];
        }
        catch (InvalidDataException ex) { BrepStatus = BrepFailedText(FriendlyBrepNode(SelectedBrepNode?.Value), BrepFailureReason(ex.Message)); }
        NotifyBrepPattern();
    }

    /// <summary>The single manual picker currently wanted by the tool flow, if any.</summary>
    public string? ActiveBrepPicker => !IsBrepToolOpen || BrepBusy || !HasCurrentBrepEdges ? null
        : HasBrepRebinding ? (HasBrepFaceRound ? "round" : "edges")
        : BrepToolTypeKey switch { "op:Fillet" or "insp:Edge" or "op:Controlled" or "op:Variable" or "op:Equal" or "op:Angle" or "op:Distances" or "insp:Continuity" => "edges",
            "op:Shell" => "shell", "op:FaceFillet" or "op:FullRound" or "op:CornerSetback" => "round", _ => null };
    /// <summary>
    /// Shell and round picking both map to face mode, edges to edge mode, and anything else to
    /// none.
    /// </summary>
    public WorkspaceBrepPickMode BrepPickMode => ActiveBrepPicker switch { "edges" => WorkspaceBrepPickMode.Edge, "shell" or "round" => WorkspaceBrepPickMode.Face, _ => WorkspaceBrepPickMode.None };
    /// <summary>
    /// Stays visible for shell and face operations even when no picker is active, for example while
    /// busy.
    /// </summary>
    public bool ShowBrepFaceSelection => ActiveBrepPicker is "shell" or "round" || IsBrepOpShell || IsBrepOpFaces;
    /// <summary>
    /// Shell takes one face; other tools take up to three, matching the first, middle and last
    /// round slots.
    /// </summary>
    public int BrepFaceSelectionLimit => IsBrepOpShell ? 1 : 3;
    public bool HasBrepSelectedFaces => BrepSelectedFaceRows.Count > 0;
    public string BrepFaceSelectionCountText => CadTexts.Format("Brep.Selection.Count", BrepSelectedFaceRows.Count, BrepFaceSelectionLimit);
    public string BrepPickHint => ActiveBrepPicker switch
    {
        "edges" => CadTexts.Format("Brep.Pick.EdgeHint", BrepSelectedEdgeRows.Count),
        "shell" or "round" => CadTexts.Format("Brep.Pick.FaceHint", BrepSelectedFaceRows.Count, BrepFaceSelectionLimit),
        _ => string.Empty
    };
    public string BrepPickCycleFormat => CadTexts["Brep.Pick.Cycle"];
    /// <summary>
    /// Keys are the instance Guid in "D" format, a slash and the role; PickBrepFace matches
    /// viewport keys against them.
    /// </summary>
    private static string FaceKey(DesktopCadBrepFaceReference face) => face.Instance.ToString("D") + "/" + face.Role;
    /// <summary>
    /// Slot order is first, middle, last, with null for empty slots.
    /// </summary>
    private IReadOnlyList<DesktopCadBrepFaceReference?> RoundSlots
        => [SelectedBrepRoundFirst?.Value, SelectedBrepRoundMiddle?.Value, SelectedBrepRoundLast?.Value];
    /// <summary>
    /// Fails without a built transform, when the object is missing or hidden, or when the built
    /// matrix cannot be inverted. On success the matrix undoes the build-time placement and then
    /// applies the object's current transform, in System.Numerics row-vector order.
    /// </summary>
    private bool TryGetBrepDisplayMatrix(out Guid objectId, out Matrix4x4 matrix)
    {
        objectId = default; matrix = Matrix4x4.Identity;
        if (CurrentBrepSource is not { BuiltTransform: { } built } source) return false;
        var candidate = _session.Document.Objects.SingleOrDefault(x => x.Id == source.ObjectId);
        if (candidate is null || !candidate.IsVisible || !Matrix4x4.Invert(built.CreateMatrix(), out var localFromWorld)) return false;
        objectId = source.ObjectId;
        matrix = localFromWorld * candidate.Transform.CreateMatrix();
        return true;
    }
    public void PickBrepFace(Guid objectId, string fingerprint, string key)
    {
        // Picks on another object, or against a different source fingerprint, are ignored, so
        // clicks on outdated geometry have no effect.
        if (ActiveBrepPicker is not ("shell" or "round") || _brepObjectId != objectId || _brepSelection?.SourceFingerprint != fingerprint) return;
        var face = BrepRoundFaces.FirstOrDefault(x => FaceKey(x.Value) == key);
        if (face is null) return;
        if (ActiveBrepPicker == "shell")
        {
            // Clicking the chosen shell face again clears it; any other face replaces it.
            SelectedBrepShellFace = SelectedBrepShellFace?.Value == face.Value ? null
                : BrepShellFaces.FirstOrDefault(x => x.Value == face.Value);
            return;
        }
        // Round picks toggle membership: picking A in [A, B] leaves [B], which then moves into the
        // first slot. A fourth face is refused with a status message.
        var slots = RoundSlots.Where(x => x is not null).Select(x => x!).ToList();
        if (slots.Contains(face.Value)) slots.Remove(face.Value);
        else if (slots.Count < 3) slots.Add(face.Value);
        else { BrepStatus = CadTexts["Brep.Pick.FacesFull"]; return; }
        SetRoundSlots(slots);
    }
    /// <summary>
    /// Fills the slots in order from the list; missing indexes, and faces absent from
    /// BrepRoundFaces, become null.
    /// </summary>
    private void SetRoundSlots(IReadOnlyList<DesktopCadBrepFaceReference> slots)
    {
        SelectedBrepRoundFirst = Slot(0); SelectedBrepRoundMiddle = Slot(1); SelectedBrepRoundLast = Slot(2);
        NativeChoice<DesktopCadBrepFaceReference>? Slot(int index) => index >= slots.Count ? null
            : BrepRoundFaces.FirstOrDefault(face => face.Value == slots[index]);
    }
    [RelayCommand]
    private void RemoveBrepFaceSelection(BrepSelectedFaceRow? row)
    {
        if (row is null) return;
        // The single shell face applies only outside rebinding; during rebinding the round slots
        // hold the selection.
        if (IsBrepOpShell && !HasBrepRebinding)
        {
            if (SelectedBrepShellFace?.Value == row.Face.Value) SelectedBrepShellFace = null;
            return;
        }
        // Drops the row's face and compacts the rest toward the first slot.
        SetRoundSlots([.. RoundSlots.Where(x => x is not null && x != row.Face.Value).Select(x => x!)]);
    }
    [RelayCommand]
    private void ClearBrepFaceSelection()
    {
        if (IsBrepOpShell && !HasBrepRebinding) SelectedBrepShellFace = null;
        else SetRoundSlots(System.Array.Empty<DesktopCadBrepFaceReference>());
    }
    /// <summary>
    /// Row numbers follow slot positions, so an empty middle slot yields rows 1 and 3. A pending
    /// "faces full" message is cleared because the selection has changed.
    /// </summary>
    private void SyncBrepFaceRows()
    {
        BrepSelectedFaceRows.Clear();
        if (IsBrepOpShell && !HasBrepRebinding)
        {
            if (SelectedBrepShellFace is { } shell) BrepSelectedFaceRows.Add(new(1, shell));
        }
        else
        {
            var slots = new[] { SelectedBrepRoundFirst, SelectedBrepRoundMiddle, SelectedBrepRoundLast };
            for (var i = 0; i < 3; i++) if (slots[i] is { } face) BrepSelectedFaceRows.Add(new(i + 1, face));
        }
        OnPropertyChanged(nameof(HasBrepSelectedFaces));
        OnPropertyChanged(nameof(BrepFaceSelectionCountText));
        if (BrepStatus == CadTexts["Brep.Pick.FacesFull"]) BrepStatus = string.Empty;
        NotifyBrepPick();
    }
    /// <summary>
    /// Raised together because every listed property derives from the active picker or the current
    /// selection counts.
    /// </summary>
    private void NotifyBrepPick()
    {
        foreach (var name in new[] { nameof(ActiveBrepPicker), nameof(BrepPickMode), nameof(BrepEdgeVisuals),
            nameof(BrepPickHint), nameof(BrepPickCycleFormat), nameof(ShowBrepFaceSelection), nameof(BrepFaceSelectionLimit),
            nameof(BrepFaceSelectionCountText) }) OnPropertyChanged(name);
    }

    public bool HasBrepProjection => SelectedProjection is not null;

    /// <summary>Whether the visible draft differs from the backup accepted with the source.</summary>
    public bool HasPendingBrepParameters => ReferenceEquals(_brepParameterRoot, _brepInput) && _brepParameterEdit?.HasPending == true;

}
