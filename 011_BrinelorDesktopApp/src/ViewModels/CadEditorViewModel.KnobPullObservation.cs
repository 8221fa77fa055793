/*
 * Drives the knob-pull editor's observation view and opens the lidded-box editor.
 * RefreshKnobPullObservation rebuilds the "observe" panel block from the current view mode, path
 * progress, side, reference and translucency fields. KnobPullObservationTransforms and
 * KnobPullBodyMatrix compute preview matrices for the body output in path and print modes.
 * ApplyKnobPullObservation layers these onto a workspace snapshot, together with a section or
 * diagnostic mesh and translucent tinting. KnobPullSectionMesh caches one section mesh, keyed by
 * the source mesh and the cut plane. The remaining members expose lidded-box edit state, start
 * lidded-box editing, and check which text fonts are loaded.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.KnobPull;
using TorviNia.Core.Templates;
using System.Numerics;
using System.Globalization;

namespace Brinelor.Desktop.App.ViewModels;

partial class CadEditorViewModel
{
    /// <summary>
    /// When set, this model, mesh and frame replace the instance's own body for section cuts,
    /// preview meshes and print placement, and the panel shows a warning notice.
    /// </summary>
    private (KnobPullModel Model, CadMeshData Mesh, CadRigidPose Frame)? _kplDiagnostic;

    /// <summary>
    /// Rebuilds the observe block in full on each call and hands it to the panel under the key
    /// "observe". It does nothing while the panel or the edit session is absent.
    /// </summary>
    private void RefreshKnobPullObservation()
    {
        if (_kplPanel is null || _kplEdit is null) return;
        // Prefers the latest result over the committed instance.
        var instance = _kplResult ?? _kplEdit.Committed;
        var displayed = KnobPullDisplayedModel(instance);
        // Uses the displayed model's Knob flag when a model exists. Otherwise it falls back to
        // comparing the raw "style" parameter, so side chips can still be decided before geometry
        // resolves.
        bool straight = displayed?.Knob
            ?? KnobPullParameterResolver.E(KnobPullValues(), "style") != "S03";
        var block = KplBlock("observe");
        var chips = new List<DeskPlateChip>();
        // One chip per view mode, selected when it matches the current mode. Any mode the switch
        // does not list gets the "Use" help suffix.
        chips.AddRange(KnobPullViewModes.Select(mode => new DeskPlateChip(
            KnobPullViewName(mode),
            "",
            "Viewport.ObserveMode." + mode switch { "section" => "Section", "path" => "Path", "bare" => "Bare", "print" => "Print", _ => "Use" },
            new RelayCommand(() => SetKnobPullViewMode(mode)),
            mode == _kplViewMode)));
        bool path = _kplViewMode == "path";
        // Step chips appear only in path mode. Each action pairs a name with a percentage, which
        // becomes both the chip detail and the progress value it sets.
        if (path) chips.AddRange(KnobPullParameterResolver.Actions(straight).Select(a => new DeskPlateChip(
            KnobPullActionName(a.Item1), $"{a.Item2}%", "Design.KnobPull.View.Step." + a.Item1,
            new RelayCommand(() => SetKnobPullProgress(a.Item2)), _kplProgress == a.Item2)));
        // Left/right side chips appear only for the non-straight case.
        if (!straight) chips.AddRange(new[] { "L", "R" }.Select(side => new DeskPlateChip(
            CadTexts["KnobPull.Side." + side], "",
            "Design.KnobPull.View.Side." + side,
            new RelayCommand(() => SetKnobPullSide(side)), _kplSide == side)));
        // The reference level maps 0 to hidden and 1 to faint; any other value shows all. The chip
        // reads as active for any level above 0.
        chips.Add(new DeskPlateChip(
            CadTexts[_kplReference switch { 0 => "KnobPull.View.ReferenceHidden", 1 => "KnobPull.View.ReferenceFaint", _ => "KnobPull.View.ReferenceAll" }], "",
            "Viewport.ReferenceOpacity",
            new RelayCommand(CycleKnobPullReference), _kplReference > 0));
        chips.Add(new DeskPlateChip(CadTexts["KnobPull.View.Translucent"], "",
            "Design.KnobPull.View.Translucent",
            new RelayCommand(() => SetKnobPullTranslucent(!_kplTranslucent)), _kplTranslucent));
        block.Chips = chips;
        string current = KnobPullViewName(_kplViewMode);
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["KnobPull.View.Rule"], "Design.KnobPull.View.Rule")
        };
        // Notices that describe geometry are added only when the displayed model has geometry. The
        // rule notice above and the notices after this block are added regardless.
        if (displayed is not null && displayed.HasGeometry)
        {
            if (path)
            {
                current = CadTexts.Format("KnobPull.View.CurrentPath", _kplProgress,
                    KnobPullPathLabel(displayed, _kplProgress));
                if (displayed.Path is { } rigid)
                    notices.Add(new(PpNoticeKind.Info,
                        CadTexts.Format("KnobPull.View.PathSamples", rigid.SampleCount, rigid.Breaks.Count),
                        "Design.KnobPull.View.Samples"));
                if (!displayed.HardwareUse)
                    notices.Add(new(PpNoticeKind.Info, CadTexts["KnobPull.View.HardwareOff"],
                        "Design.KnobPull.View.HardwareOff"));
            }
            else if (_kplViewMode == "use")
            {
                notices.Add(new(PpNoticeKind.Info, CadTexts["KnobPull.View.UseNote"],
                    "Design.KnobPull.View.UseNote"));
            }
            if (_kplViewMode == "section" && displayed.Pocket is not null)
                notices.Add(new(PpNoticeKind.Info,
                    CadTexts.Format("KnobPull.View.SectionNote", KnobPullSectionName(KnobPullCurrentPlane(displayed))),
                    "Design.KnobPull.View.SectionNote"));
        }
        // The progress control is created once and reused while in path mode, so its command
        // binding survives refreshes. Leaving path mode drops it.
        if (path)
        {
            (block.Progress ??= new("Design.KnobPull.View.Progress", SetKnobPullProgress))
                .Show(_kplProgress, CadTexts["KnobPull.View.ProgressPath"]);
            notices.Add(new(PpNoticeKind.Info, CadTexts["KnobPull.View.ProcessDimensions"],
                "Design.KnobPull.View.ProcessDimensions"));
        }
        else block.Progress = null;
        block.Lines = [new(CadTexts["KnobPull.View.Current"], current, "Design.KnobPull.View.Current")];
        if (_kplReference == 0) notices.Add(new(PpNoticeKind.Info, CadTexts["KnobPull.View.ReferenceHiddenNote"],
            "Design.KnobPull.View.ReferenceHidden"));
        if (_kplViewMode == "bare") notices.Add(new(PpNoticeKind.Info,
            CadTexts["KnobPull.View.BareNote"], "Design.KnobPull.View.BareNote"));
        if (!ShowViewportDimensions)
            notices.Add(new(PpNoticeKind.Info, CadTexts["KnobPull.View.ReferenceNeedsDimensions"],
                "Design.KnobPull.View.ReferenceDimensions"));
        if (_kplViewMode == "print") notices.Add(new(PpNoticeKind.Info, CadTexts["KnobPull.View.PrintNote"],
            "Design.KnobPull.View.PrintNote"));
        if (_kplDiagnostic is not null)
            notices.Add(new(PpNoticeKind.Warning, CadTexts["KnobPull.View.DiagnosticNote"],
                "Design.KnobPull.View.Diagnostic"));
        block.Notices = notices;
        // Caption and figure fields are cleared so the observe block never carries a figure.
        block.Caption = "";
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureCaption = "";
        _kplPanel.SetBlock("observe", block);
    }

    /// <summary>
    /// Returns the body's preview transform, or null when no transform applies. In path mode the
    /// pose's vertical offset is turned into world space through the placement, so Dy = 0 yields
    /// null. In print mode a supplied mesh with vertices replaces the output mesh, and the frame
    /// falls back to the output's print frame. Every other mode returns null.
    /// </summary>
    internal static Matrix4x4? KnobPullBodyMatrix(CadPartSetTemplateInstance instance, KnobPullModel model,
        string mode, int progress, CadMeshData? displayed = null, CadRigidPose? frame = null)
    {
        if (mode == "path")
        {
            var pose = KnobPullParameterResolver.PathPose(model, progress);
            if (pose.Dy == 0) return null;
            var offset = model.Placement.Direction(new CadVector3(0, pose.Dy, 0));
            return Matrix4x4.CreateTranslation((float)offset.X, (float)offset.Y, (float)offset.Z);
        }
        if (mode == "print" && instance.Output("body") is { } output)
        {
            var renderable = displayed is null || displayed.Vertices is not { Length: > 0 }
                ? output
                : output with { Mesh = displayed, PrintFrame = frame ?? output.PrintFrame };
            if (renderable.Mesh.Vertices.Length > 0)
                return DeviceStandPrintMatrix(renderable, 0);
        }
        return null;
    }

    // Observation: an in-flight edit is previewed as the hardware moving
    // (or laid flat for preparation) without touching the regenerable instance
    // mesh.
    internal Dictionary<Guid, Matrix4x4> KnobPullObservationTransforms(CadDocument document)
    {
        var result = new Dictionary<Guid, Matrix4x4>();
        // Returns an empty map unless an edit is open, the mode is path or print, and the document
        // has items.
        if (_kplEdit is null
            || _kplViewMode != "path" && _kplViewMode != "print"
            || document.Items is null) return result;
        var instance = KnobPullObservedInstance(document);
        if (instance is null || instance.TemplateId != "home-hardware.furniture-knob-pull") return result;
        var model = KnobPullDisplayedModel(instance);
        // An unresolved model triggers warming of the parameter set, and no transform is produced
        // on this pass.
        if (model is null)
        {
            WarmKnobPull(instance.Parameters);
            return result;
        }
        if (!model.HasGeometry) return result;
        Matrix4x4? body = KnobPullBodyMatrix(instance, model, _kplViewMode, _kplProgress,
            _kplDiagnostic?.Mesh, _kplDiagnostic?.Frame);
        if (body is not { } m) return result;
        var output = instance.Output("body");
        var live = document.Items.FirstOrDefault(i => i.Id == output?.ItemId);
        if (output is null || live is null) return result;
        // Pose of the live item relative to its source frame. If this matrix cannot be inverted,
        // no transform is produced.
        var current = PoseMatrix(live.EditPose.Compose(live.SourceFrame.Inverse()));
        if (!Matrix4x4.Invert(current, out Matrix4x4 currentInverse)) return result;
        var anchor = instance.Origin;
        // System.Numerics applies row-vector products left to right. The body matrix therefore
        // acts in the item's unposed space, relative to the instance origin, and then the current
        // edit pose is reapplied.
        var composite = currentInverse
            * Matrix4x4.CreateTranslation((float)-anchor.X, (float)-anchor.Y, (float)-anchor.Z)
            * m
            * Matrix4x4.CreateTranslation((float)anchor.X, (float)anchor.Y, (float)anchor.Z)
            * current;
        // Every object of the body item receives the same composite matrix, keyed by object id.
        foreach (var moved in document.Objects.Where(x => x.ItemId == output.ItemId))
            result[moved.Id] = composite;
        return result;
    }

    /// <summary>
    /// Returns the snapshot unchanged unless the open edit observes a knob-pull instance whose body
    /// output has objects. Otherwise it replaces the mesh, applies the transforms, then tints.
    /// </summary>
    private ModelWorkspaceSnapshot ApplyKnobPullObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        if (_kplEdit is null) return snapshot;
        var instance = KnobPullObservedInstance(document);
        var output = instance?.Output("body");
        if (instance is null || instance.TemplateId != "home-hardware.furniture-knob-pull" || output is null) return snapshot;
        var objects = document.Objects.Where(x => x.ItemId == output.ItemId).Select(x => x.Id).ToHashSet();
        if (objects.Count == 0) return snapshot;
        // Section mode cuts a section mesh, which may be null. Other modes use the diagnostic mesh
        // when one is set.
        CadMeshData? meshOverride = _kplViewMode == "section"
            ? KnobPullSectionMesh(instance, output, _kplDiagnostic)
            : _kplDiagnostic?.Mesh;
        if (meshOverride is not null)
            snapshot = ReplaceCableOrganizerMesh(snapshot, objects, output.Mesh, meshOverride, instance.Origin);
        var transforms = KnobPullObservationTransforms(document);
        if (transforms.Count > 0)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms) with { IsInteractionPreview = false };
        // Failed edit → greyed-out reference (intended design, not final geometry).
        bool bare = _kplDiagnostic is null && !_kplEdit.CanUseCurrentResult
            && (_kplEdit.DraftErrors.Count > 0 || _kplEdit.State == TemplateEditState.Invalid);
        if (!_kplTranslucent && !bare) return snapshot;
        // Preview triangles refer to objects by position rather than id, so the body objects'
        // indices in the snapshot are collected first.
        var indices = snapshot.Objects
            .Select((x, i) => (x.Id, i)).Where(p => objects.Contains(p.Id)).Select(p => p.i).ToHashSet();
        return snapshot with
        {
            RenderMeshes = snapshot.RenderMeshes.Select(m => objects.Contains(m.ObjectId)
                ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" }
                : m).ToList(),
            PreviewTriangles = snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex)
                ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t).ToList()
        };
    }

    /// <summary>
    /// Chooses its source in this order: the diagnostic draft, keyed by a hash of its mesh; the
    /// cached resolved model with the output mesh and fingerprint; otherwise it warms the
    /// parameters and returns null. A model without a pocket also yields null.
    /// </summary>
    private CadMeshData? KnobPullSectionMesh(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output,
        (KnobPullModel Pulled, CadMeshData Mesh, CadRigidPose Frame)? diagnostic)
    {
        KnobPullModel model;
        CadMeshData mesh;
        string baseKey;
        if (diagnostic is { } draft) { model = draft.Pulled; mesh = draft.Mesh; baseKey = "draft:" + CadTemplateInstance.Hash(draft.Mesh); }
        else if (KnobPullParameterResolver.TryCached(instance.Parameters) is { } stored)
        { model = stored; mesh = output.Mesh; baseKey = output.MeshFingerprint; }
        else { WarmKnobPull(instance.Parameters); return null; }
        if (model.Pocket is null) return null;
        var plane = KnobPullCurrentPlane(model);
        // Appends the plane id, position, normal and offset to the key. Numbers use round-trip
        // invariant formatting, so any change to the plane or the source mesh misses the cache.
        string key = baseKey + string.Create(CultureInfo.InvariantCulture,
            $"|{plane.Id}|{plane.Position}|{plane.Normal.X:R},{plane.Normal.Y:R},{plane.Normal.Z:R}|{plane.D:R}");
        // A single-entry cache: a new key overwrites the previous section.
        if (_kplSectionCache is { } cache && cache.Fingerprint == key) return cache.Mesh;
        try
        {
            var section = _kplGenerator.BuildSection(model, plane, mesh);
            _kplSectionCache = (key, section);
            return section;
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            _kplSectionCache = null;
            return null;
        }
    }

    /// <summary>
    /// The focus, target and region values read as null whenever no lidded-box edit is open, even
    /// if the backing fields still hold values.
    /// </summary>
    public bool IsLiddedBoxOpen => _lidEdit is not null;
    public Guid? LiddedBoxInstanceId => _lidEdit?.InstanceId;
    public string? LiddedBoxFocusRole => _lidEdit is null ? null : _lidFocusRole;
    public string? LiddedBoxTarget => _lidEdit is null ? null : _lidTarget;
    public string? LiddedBoxRegion => _lidEdit is null ? null : _lidRegion;

    /// <summary>
    /// Builds the named preset, localizes its example texts, and starts a new session with no
    /// existing instance or role.
    /// </summary>
    public Task StartLiddedBoxAsync(string preset, CancellationToken token = default) =>
        StartLiddedBoxCoreAsync(TemplateExampleText.Localize(
            LiddedBoxTemplateDefinition.CreatePreset(preset),
            TemplateExampleText.LiddedBoxTextIds), null, null, token);

    public Task EditLiddedBoxAsync(CadPartSetTemplateInstance instance, string? role = null, CancellationToken token = default) =>
        StartLiddedBoxCoreAsync(null, instance, role, token);

    /// <summary>
    /// "lid" selects the lid label; every other role gets the body label.
    /// </summary>
    internal static string LiddedBoxRoleName(string role) =>
        UiTexts[role == "lid" ? "LiddedBox.Role.lid" : "LiddedBox.Role.body"];

    /// <summary>
    /// True when every text outline's font slot has a loaded face. An instance without text
    /// outlines also yields true.
    /// </summary>
    private bool LiddedBoxFontsAvailable(CadPartSetTemplateInstance instance) =>
        instance.TextOutlines.Keys.All(slot => _lidFaces.GetValueOrDefault(LiddedFontSlot(slot)) is not null);

    /// <summary>
    /// Returns null when every face is present. Otherwise it returns a delegate that formats the
    /// distinct missing families, joined by the localized separator, each time it is invoked.
    /// </summary>
    private Func<string>? LiddedBoxMissingFontStatus(CadPartSetTemplateInstance instance)
    {
        var families = instance.TextOutlines.Where(p => _lidFaces.GetValueOrDefault(LiddedFontSlot(p.Key)) is null)
            .Select(p => p.Value.Font.Family).Distinct().ToArray();
        if (families.Length == 0) return null;
        string familyText = string.Join(CadTexts["Template.Host.ListSeparator"], families);
        return () => CadTexts.Format("LiddedBox.Host.FontMissingStatus", familyText);
    }

    /// <summary>
    /// Takes the second dot-separated segment, so "a.b.c" gives "b". A slot without a dot throws
    /// IndexOutOfRangeException.
    /// </summary>
    private static string LiddedTargetOf(string slot) => slot.Split('.')[1];
    /// <summary>
    /// Maps a text slot to the font text id of the same target.
    /// </summary>
    private static string LiddedFontSlot(string slot) => LiddedBoxTemplateDefinition.TextId(LiddedTargetOf(slot), "font");
}
