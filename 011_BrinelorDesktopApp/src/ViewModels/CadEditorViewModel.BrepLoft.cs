/*
 * Handles B-rep editing commands for fillet controls, local trim previews, loft sections, mirror
 * construction and the operation picker. Most edits follow one path: serialize `_brepInput`,
 * rewrite the JSON program, copy the old `revision` into the result, replace `_brepInput`,
 * increment `_brepInputGeneration`, clear edge state and repopulate nodes. `_brepInputGeneration`
 * and `_brepCancellation` together let a newer input change discard or cancel older asynchronous
 * work. A local trim preview holds a session edit ticket together with its target, candidate
 * source, evaluated result and mesh snapshot, and Confirm hands all of them to the session.
 */
namespace Brinelor.Desktop.App.ViewModels;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;

/// <summary>Native CAD 편집 화면과 문서 명령을 담당합니다.</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// An edge counts as a preview edge only while the fillet preview flag is set and its key is
    /// among the active fillet keys.
    /// </summary>
    bool IsFilletPreviewEdge(string key) => _brepFilletPreview && ActiveFilletKeys.Contains(key);
    [RelayCommand(CanExecute = nameof(CanUseFilletControls))]
    void PreviewBrepFillet()
    {
        _brepFilletPreview = true;
        NotifyBrepFilletControls();
    }
    [RelayCommand(CanExecute = nameof(CanUseFilletControls))]
    async Task ApplyBrepFilletControlAsync()
    {
        // Rechecks the command condition and also needs both the loaded program and a fillet seed
        // before building anything.
        if (!CanUseFilletControls || _brepInput is null || _brepFilletSeed is null) return;
        try
        {
            // Serialized with the same options the control helpers return, so the equality test
            // below compares like with like.
            var original = _brepInput.ToJsonString(BrepOptions);
            var stops = BrepFilletStops.Where(x => x.IsStop).Select(x => x.Key).ToArray();
            // A selected existing control node is changed in place; otherwise a new control is
            // appended from the current source, edge selection and seed.
            var changing = HasBrepFilletControl;
            var source = changing
                ? DesktopCadBrepFilletControl.Change(original, SelectedBrepNode.Value, BrepFilletPropagate, stops)
                : DesktopCadBrepFilletControl.Append(
                    CurrentBrepSource.SourceJson, _brepSelection, _brepFilletSeed, BrepEdgeFirst, BrepFilletPropagate, stops);
            // Identical text means the control changed nothing, so the generation is not bumped
            // and nothing is rebuilt.
            if (source == original) return;
            var program = JsonNode.Parse(source)!.AsObject();
            // The new program keeps the revision of the input it replaced, not whatever revision
            // the produced text carries.
            program["revision"] = _brepInput["revision"]!.DeepClone();
            _brepInput = program;
            _brepInputGeneration++;
            ClearBrepEdges();
            // After an append the selection is cleared; after a change the edited node stays
            // selected.
            if (!changing) SelectedBrepNode = null;
            PopulateBrepNodes();
            await ApplyBrepAsync();
        }
        catch (Exception exception) when (
            exception is InvalidDataException or InvalidOperationException)
        {
            BrepStatus = BrepFailedText(FriendlyBrepNode(SelectedBrepNode?.Value), BrepFailureReason(exception.Message));
        }
    }
    /// <summary>
    /// True only for a clean, rebuilt source whose selected node is a `trimFace` that the manual
    /// local trim author supports.
    /// </summary>
    public bool HasBrepLocalTrim
    {
        get
        {
            var source = CurrentBrepSource;
            if (source is null || source.Error is not null || source.NeedsRebuild) return false;
            var node = source.ReadProgram().Nodes.SingleOrDefault(n => n.Id == SelectedBrepNode?.Value);
            return node is { Kind: "trimFace" } &&
                DesktopCadBrepLocalTrimAuthor.SupportsManual(source.SourceJson, node.Instance);
        }
    }
    public bool HasBrepLocalTrimPreview => _brepLocalTrimTicket is not null;
    /// <summary>
    /// A stored preview stays valid only while the editor is open, the session still accepts its
    /// ticket, trimming is authorized and the selected node's instance is the one it was built for.
    /// </summary>
    bool LocalTrimScopeCurrent => _brepLocalTrimTicket is { } ticket && IsBrepEditorOpen &&
        _session.IsBrepSelectionCurrent(ticket) && BrepLocalTrimAuthorized &&
        CurrentBrepSource?.ReadProgram().Nodes.SingleOrDefault(n => n.Id == SelectedBrepNode?.Value)?.Instance is { } target &&
        target == _brepLocalTrimTarget;
    ModelWorkspaceSnapshot? BrepLocalTrimViewport => LocalTrimScopeCurrent ? _brepLocalTrimSnapshot : null;
    /// <summary>
    /// Previewing needs an idle editor with no pending text, parameter, sketch or rebinding edits,
    /// and an in-memory program structurally equal to the current source JSON, so the preview is
    /// built from exactly what is stored.
    /// </summary>
    bool CanPreviewBrepLocalTrim => HasBrepLocalTrim && !BrepBusy && !HasBrepRebinding &&
        !_brepHasDraftText && !HasPendingBrepParameters && !HasPendingBrepSketch && BrepKernelAvailable && BrepLocalTrimAuthorized &&
        CurrentBrepSource is { } currentSource && currentSource.SourceFingerprint == _brepLoadedFingerprint &&
        JsonNode.DeepEquals(_brepInput, JsonNode.Parse(currentSource.SourceJson));
    bool CanConfirmBrepLocalTrim => !BrepBusy && !_brepHasDraftText && LocalTrimScopeCurrent &&
        _brepLocalTrimResult is not null && _brepLocalTrimSource is not null;
    void PopulateBrepLocalTrim()
    {
        // The identity pairs the source fingerprint with the node id; while it is unchanged the
        // existing fields and their values are kept.
        var identity = HasBrepLocalTrim ? $"{CurrentBrepSource!.SourceFingerprint}:{SelectedBrepNode.Value}" : null;
        if (_brepLocalTrimFieldIdentity == identity) { NotifyBrepLocalTrim(); return; }
        // A new identity discards any preview and withdraws authorization before the fields are
        // rebuilt.
        ClearBrepLocalTrim(); BrepLocalTrimAuthorized = false; _brepLocalTrimFieldIdentity = identity;
        BrepLocalTrimFields.Clear();
        if (identity is not null)
        {
            // Each tuple is label, default, minimum, maximum and unit. A field change cancels a
            // running preview, bumps the generation and drops the preview, but only while the
            // fields still belong to the identity they were built for.
            foreach ((var label, var value, var minimum, var maximum, var unit) in new[]
            {
                ("CenterU", 0.375, 0.001, 0.999, ""),
                ("CenterV", 0.5, 0.001, 0.999, ""),
                ("Radius", 0.125, 0.02, 0.3, ""),
                ("Height", 1.75, -7.111111111111111, 7.111111111111111, "mm"),
            })
                BrepLocalTrimFields.Add(new BrepNumberField(
                    CadTexts["Brep.LocalTrim." + label], "Design.Brep.LocalTrim." + label, unit, value,
                    _ => { if (_brepLocalTrimFieldIdentity == identity) { _brepCancellation?.Cancel(); _brepInputGeneration++; ClearBrepLocalTrim(); } })
                { Minimum = minimum, Maximum = maximum });
        }
        NotifyBrepLocalTrim();
    }
    [RelayCommand(CanExecute = nameof(CanPreviewBrepLocalTrim))]
    async Task PreviewBrepLocalTrimAsync()
    {
        if (!CanPreviewBrepLocalTrim || CurrentBrepSource is not { } source) return;
        // Drops any earlier preview, which also cancels its session ticket.
        ClearBrepLocalTrim();
        var target = source.ReadProgram().Nodes.Single(n => n.Id == SelectedBrepNode!.Value);
        CadBrepEditTicket? ticket = null;
        // The token source is published so that field edits or Cancel can stop this run; the
        // captured generation detects input changes made while it awaits.
        using var cancellation = new CancellationTokenSource();
        _brepCancellation = cancellation;
        var generation = _brepInputGeneration;
        BrepBusy = true;
        BrepStatus = CadTexts["Brep.Working"];
        try
        {
            // Values are read in field order: CenterU, CenterV, Radius, Height.
            var values = BrepLocalTrimFields.Select(f => f.Value).ToArray();
            var candidate = DesktopCadBrepLocalTrimAuthor.Insert(source.SourceJson, target.Instance,
                DesktopCadBrepLocalTrimAuthor.ManualParameters(values[0], values[1], values[2], values[3]));
            // The ticket is opened only after the candidate is built, so a failure while inserting
            // leaves no ticket to release.
            ticket = _session.BeginBrepEdit(source.ObjectId);
            var result = await _brepEvaluator.InsertLocalTrimPatchAsync(candidate, source.SourceJson, target.Instance, cancellation.Token);
            // The evaluated patch is checked against the source, candidate and target before any
            // display document is made from it.
            DesktopCadBrepLocalTrimAuthor.ValidateProof(source.SourceJson, candidate, target.Instance, result);
            var display = DesktopCadBrepRebinding.CreateDisplayDocument(_session.Document, source.ObjectId, result);
            var snapshot = await _meshCompiler.CreatePreviewSnapshotAsync(display, _previewBuildVolume, cancellation.Token,
                GetPreviewCoordinateOriginMode());
            // Catches a cancellation that arrives after the last awaited call has completed.
            cancellation.Token.ThrowIfCancellationRequested();
            // A result is dropped if the editor closed, the input changed, the ticket went stale,
            // another node was selected or authorization was withdrawn; `finally` then releases
            // the ticket.
            if (!IsBrepEditorOpen || generation != _brepInputGeneration || !_session.IsBrepSelectionCurrent(ticket) ||
                (SelectedBrepNode?.Value != target.Id || !BrepLocalTrimAuthorized)) return;
            // These five values are stored together and read together by Confirm and the viewport.
            _brepLocalTrimTicket = ticket;
            _brepLocalTrimTarget = target.Instance;
            _brepLocalTrimSource = candidate;
            _brepLocalTrimResult = result;
            _brepLocalTrimSnapshot = snapshot;
            BrepStatus = CadTexts["Brep.LocalTrim.Review"];
        }
        catch (OperationCanceledException)
        {
            // 입력 변경이 오래된 미리보기를 취소했습니다.
        }
        catch (Exception exception) when (IsBrepRebindingFailure(exception))
        {
            // A failure is reported only if it still concerns the open editor and the current
            // input.
            if (IsBrepEditorOpen && generation == _brepInputGeneration)
                BrepStatus = BrepFailedText(FriendlyBrepNode(target.Id),
                    BrepFailureReason(exception is DesktopCadBrepException typed ? typed.Code : exception.Message));
        }
        finally
        {
            // Any ticket that was not adopted as the stored preview is released here.
            if (ticket is not null && ticket != _brepLocalTrimTicket) _session.CancelBrepEdit(ticket);
            // Only the run that still owns `_brepCancellation` clears the busy flag, so a newer
            // preview that replaced it keeps running as busy.
            if (_brepCancellation == cancellation) { _brepCancellation = null; BrepBusy = false; }
            NotifyBrepLocalTrim();
        }
    }
    [RelayCommand(CanExecute = nameof(CanConfirmBrepLocalTrim))]
    void ConfirmBrepLocalTrim()
    {
        if (!CanConfirmBrepLocalTrim) return;
        BrepBusy = true;
        try
        {
            // Hands the ticket, candidate, target and evaluated result to the session, then
            // reloads the editor from the current source.
            _session.ConfirmBrepLocalTrim(_brepLocalTrimTicket, _brepLocalTrimSource,
                _brepLocalTrimTarget, _brepLocalTrimResult!);
            ClearBrepEdges();
            LoadBrepSource(CurrentBrepSource);
        }
        catch (Exception exception) when (IsBrepRebindingFailure(exception))
        {
            // On failure the preview is discarded and its ticket cancelled.
            ClearBrepLocalTrim();
            BrepStatus = BrepFailedText("", BrepFailureReason(exception.Message));
        }
        finally { BrepBusy = false; NotifyBrepLocalTrim(); }
    }
    [RelayCommand]
    void CancelBrepLocalTrim() { _brepCancellation?.Cancel(); _brepInputGeneration++; ClearBrepLocalTrim(); }
    void ClearBrepLocalTrim()
    {
        if (_brepLocalTrimTicket is { } ticket) _session.CancelBrepEdit(ticket);
        _brepLocalTrimTicket = null; _brepLocalTrimResult = null; _brepLocalTrimSource = null; _brepLocalTrimSnapshot = null;
        NotifyBrepLocalTrim();
    }
    void NotifyBrepLocalTrim()
    {
        OnPropertyChanged(nameof(HasBrepLocalTrim)); OnPropertyChanged(nameof(HasBrepLocalTrimPreview));
        OnPropertyChanged(nameof(TopologyViewportSnapshot));
        PreviewBrepLocalTrimCommand.NotifyCanExecuteChanged(); ConfirmBrepLocalTrimCommand.NotifyCanExecuteChanged();
        ApplyBrepCommand.NotifyCanExecuteChanged(); ApplyBrepToolCommand.NotifyCanExecuteChanged();
    }
    public bool HasBrepLoft => SelectedLoft is not null;
    /// <summary>
    /// True when the selected node is a `guidedSketchLoft` whose `version` is 2.
    /// </summary>
    public bool HasBrepSpatialLoft => _brepInput?["nodes"]?.AsArray().OfType<JsonObject>().Any(n =>
        n["id"]!.GetValue<string>() == SelectedBrepNode?.Value && n["kind"]!.GetValue<string>() == "guidedSketchLoft" &&
        n["version"]?.GetValue<int>() == 2) is true;
    /// <summary>
    /// Only `sketchLoft` nodes count as loft selections here.
    /// </summary>
    JsonObject? SelectedLoft => _brepInput?["nodes"]?.AsArray().OfType<JsonObject>().SingleOrDefault(n =>
        n["id"]!.GetValue<string>() == SelectedBrepNode?.Value && n["kind"]!.GetValue<string>() == "sketchLoft");
    void PopulateBrepLoft()
    {
        // The previous section value is remembered so the selection survives the rebuild.
        var selected = SelectedBrepLoftSection?.Value;
        // Held true while the list and selection are rebuilt, and reset in `finally` even if
        // reading the inputs throws.
        _brepPopulatingLoft = true;
        try
        {
            BrepLoftSections.Clear();
            if (SelectedLoft is { } loft)
                foreach (var input in loft["inputs"]!.AsArray().Select(n => n!.GetValue<string>()))
                    BrepLoftSections.Add(new NativeChoice<string>(input,
                        $"{BrepLoftSections.Count + 1} · {input}"));
            // Falls back to the first section when the previous one is gone.
            SelectedBrepLoftSection = BrepLoftSections.FirstOrDefault(s => s.Value == selected) ?? BrepLoftSections.FirstOrDefault();
        }
        finally { _brepPopulatingLoft = false; }
        PopulateBrepLoftCopy();
        OnPropertyChanged(nameof(HasBrepLoft)); OnPropertyChanged(nameof(HasBrepSpatialLoft));
        NotifyBrepLoft();
    }
    void PopulateBrepLoftCopy()
    {
        BrepLoftCopyFields.Clear();
        if (_brepInput is null || SelectedBrepLoftSection is not { } selected) return;
        var sketches = DesktopCadBrepSketches.List(_brepInput).ToDictionary(s => s.Node);
        // A new array is made so that editing the copy origin leaves the sketch definition
        // untouched.
        _brepLoftCopyOrigin = [.. sketches[selected.Value].Definition.Origin];
        var position = BrepLoftSections.IndexOf(selected);
        // Sign of the Z progression from first to last section: +1, -1, or 0 when both lie at the
        // same height.
        var direction = Math.Sign(sketches[BrepLoftSections[^1].Value].Definition.Origin[2] - sketches[BrepLoftSections[0].Value].Definition.Origin[2]);
        // Between sections the copy goes halfway to the next one; after the last it steps 10 along
        // the direction. With sections at Z 0, 20 and 40, selecting the middle gives 30 and
        // selecting the last gives 50.
        _brepLoftCopyOrigin[2] = position + 1 < BrepLoftSections.Count
            ? (_brepLoftCopyOrigin[2] + sketches[BrepLoftSections[position + 1].Value].Definition.Origin[2]) / 2
            : _brepLoftCopyOrigin[2] + direction * 10;
        // Each field writes only while this array is still the current origin, so fields from an
        // earlier population cannot alter a newer one.
        var origin = _brepLoftCopyOrigin;
        for (var axis = 0; axis < 3; axis++)
        {
            // The loop variable is copied because every closure would otherwise share it and see 3
            // after the loop.
            var index = axis;
            BrepLoftCopyFields.Add(new BrepNumberField(
                $"{CadTexts["Brep.Sketch.Origin"]} {"XYZ"[axis]}", "Design.Brep.Loft.CopyOrigin." + axis, "mm", origin[axis],
                value => { if (origin == _brepLoftCopyOrigin) origin[index] = value; }));
        }
    }
    bool CanEditLoftSections() => CanApplyBrep && HasBrepLoft && SelectedBrepLoftSection is not null;
    /// <summary>
    /// A loft holds at most 8 sections for copying and keeps at least 2 when removing.
    /// </summary>
    bool CanCopyLoftSection() => CanEditLoftSections() && BrepLoftSections.Count < 8;
    bool CanRemoveLoftSection() => CanEditLoftSections() && BrepLoftSections.Count > 2;
    void NotifyBrepLoft()
    {
        RefitBrepSpatialGuidesCommand.NotifyCanExecuteChanged(); CopyBrepLoftSectionCommand.NotifyCanExecuteChanged();
        RemoveBrepLoftSectionCommand.NotifyCanExecuteChanged(); ReverseBrepLoftSectionsCommand.NotifyCanExecuteChanged();
    }
    bool CanRefitBrepSpatialGuides() => CanApplyBrep && HasBrepSpatialLoft;
    [RelayCommand(CanExecute = nameof(CanRefitBrepSpatialGuides))]
    void RefitBrepSpatialGuides()
    {
        if (!CanRefitBrepSpatialGuides()) return;
        EditLoft(source =>
        {
            var program = JsonNode.Parse(source)!.AsObject();
            DesktopCadBrepSpatialLoft.RefitGuides(program, SelectedBrepNode!.Value);
            return program.ToJsonString(BrepOptions);
        });
    }
    [RelayCommand(CanExecute = nameof(CanCopyLoftSection))]
    void CopyBrepLoftSection()
    {
        if (!CanCopyLoftSection()) return;
        EditLoft(source => DesktopCadBrepLoftSections.InsertCopy(
            source, SelectedBrepNode!.Value, SelectedBrepLoftSection!.Value,
            BrepLoftSections.IndexOf(SelectedBrepLoftSection) + 1, _brepLoftCopyOrigin).Source);
    }
    [RelayCommand(CanExecute = nameof(CanRemoveLoftSection))]
    void RemoveBrepLoftSection()
    {
        if (!CanRemoveLoftSection()) return;
        EditLoft(source => DesktopCadBrepLoftSections.RemoveSection(source, SelectedBrepNode!.Value, SelectedBrepLoftSection!.Value));
    }
    [RelayCommand(CanExecute = nameof(CanEditLoftSections))]
    void ReverseBrepLoftSections()
    {
        if (!CanEditLoftSections()) return;
        EditLoft(source => DesktopCadBrepLoftSections.ChangeSections(
            source, SelectedBrepNode!.Value, [.. BrepLoftSections.Select(s => s.Value).Reverse()]));
    }
    /// <summary>
    /// Applies a text-to-text edit of the serialized program; the edit does not evaluate the
    /// result, and the status asks for parameter editing.
    /// </summary>
    void EditLoft(Func<string, string> edit)
    {
        if (_brepInput is null) return;
        try
        {
            // Only an `InvalidDataException` is handled here, and in that case `_brepInput` stays
            // as it was.
            var program = JsonNode.Parse(edit(_brepInput.ToJsonString(BrepOptions)))!.AsObject();
            program["revision"] = _brepInput["revision"]!.DeepClone();
            _brepInput = program;
            _brepInputGeneration++;
            // Cancels any running evaluation after the generation bump marks its result as stale.
            _brepCancellation?.Cancel();
            ClearBrepEdges();
            PopulateBrepNodes();
            BrepStatus = CadTexts["Brep.Construction.EditParameters"];
        }
        catch (InvalidDataException exception)
        {
            BrepStatus = BrepFailedText(FriendlyBrepNode(SelectedBrepNode?.Value), BrepFailureReason(exception.Message));
        }
        NotifyBrepLoft();
    }
    public bool ShowBrepMirror => BrepToolTypeKey == "op:Mirror";
    /// <summary>
    /// Index 1 maps to y, 2 to z, and any other value to x.
    /// </summary>
    static string MirrorAxis(int index) => index switch { 1 => "y", 2 => "z", _ => "x" };
    /// <summary>
    /// The mirror adds one body, or two when the original is kept, and the total may not exceed
    /// 256; with 255 bodies, keeping the original gives 257 and disables it.
    /// </summary>
    bool CanAppendBrepMirror => IsBrepToolOpen && !BrepBusy && CurrentBrepSource is
        { Error: null, NeedsRebuild: false } source && source.ReadProgram().CountLogicalBodies() +
        (BrepMirrorKeepOriginal ? 2 : 1) <= 256;
    string? BrepMirrorCandidate() => CanAppendBrepMirror
        ? DesktopCadBrepConstruction.AppendMirror(CurrentBrepSource!.SourceJson, MirrorAxis(BrepMirrorAxisIndex),
            BrepMirrorOffset, BrepMirrorKeepOriginal)
        : null;
    void AppendBrepMirror() { if (BrepMirrorCandidate() is { } candidate) PrepareBrepConstruction(candidate, false); }
    ObservableCollection<NativeChoice<string>>? _brepOperations;
    /// <summary>
    /// Built once on first access, with labels from `Brep.Op.` text keys.
    /// </summary>
    public ObservableCollection<NativeChoice<string>> BrepOperations => _brepOperations ??= new(new[]
        { "Fillet", "Equal", "Distances", "Angle", "Controlled", "Variable", "FaceFillet", "FullRound", "CornerSetback",
            "Shell", "CutBox", "CutPattern", "UnionBox", "CutCylinder", "CutSketch", "SketchFillet", "SketchChamfer" }
        .Select(key => new NativeChoice<string>(key, CadTexts["Brep.Op." + key])));
    NativeChoice<string>? _selectedBrepOperation;
    public NativeChoice<string> SelectedBrepOperation
    {
        // Defaults to the first operation when none has been chosen.
        get => _selectedBrepOperation ??= BrepOperations[0];
        // Null or unchanged values are ignored; otherwise every dependent flag named in
        // `BrepOperationFlags` is raised.
        set { if (value is null || value == _selectedBrepOperation) return; _selectedBrepOperation = value;
            OnPropertyChanged(); foreach (var flag in BrepOperationFlags) OnPropertyChanged(flag); }
    }
    bool IsBrepOp(params string[] keys) => keys.Contains(SelectedBrepOperation?.Value);
    public bool IsBrepOpEdges => IsBrepOp("Fillet", "Equal", "Distances", "Angle", "Controlled", "Variable");
    /// <summary>
    /// The chamfer operations are a subset of the edge operations.
    /// </summary>
    public bool IsBrepOpChamfer => IsBrepOp("Equal", "Distances", "Angle");
    public bool IsBrepOpControlled => IsBrepOp("Controlled");
    public bool IsBrepOpVariable => IsBrepOp("Variable");
    public bool IsBrepOpFaces => IsBrepOp("FaceFillet", "FullRound", "CornerSetback");
    public bool IsBrepOpCornerSetback => IsBrepOp("CornerSetback");
    public bool IsBrepOpShell => IsBrepOp("Shell");
    /// <summary>
    /// Face and shell operations use the face selection page unless an edge operation is selected
    /// or a rebinding is pending.
    /// </summary>
    public bool IsBrepFaceSelectionPage => (IsBrepOpFaces || IsBrepOpShell) && !IsBrepOpEdges && !HasBrepRebinding;
    public bool ShowBrepEdgeQuery => !IsBrepFaceSelectionPage || !HasCurrentBrepEdges;
    public bool ShowBrepEdgeCoverage => !IsBrepFaceSelectionPage && BrepEdgeCoverage.Length > 0;
    public bool ShowBrepSelectionCard => ShowBrepEdgeQuery || ShowBrepEdgeCoverage || IsBrepOpEdges || HasBrepRebinding;
    public bool IsBrepOpSketchCorner => IsBrepOp("SketchFillet", "SketchChamfer");
}
