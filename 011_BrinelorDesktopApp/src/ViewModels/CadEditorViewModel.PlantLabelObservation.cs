using System.Globalization;
using System.Numerics;
using Avalonia.Controls;
using Avalonia.Input;
using Telrabex.SharpEngine.Vulkan;
using Avalonia.Platform.Storage;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Avalonia.Threading;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PlantLabel;
using TorviNia.Core.Templates;
using TorviNia.Importing;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// View model of the CAD editor; this part holds the plant-label workbench's observation views.
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>The section planes the viewer offers: the long one, then the guide, root and
    /// text planes where the model has them.</summary>
    internal static IReadOnlyList<PlantLabelSectionPlane> PlantLabelSectionPlanes(PlantLabelModel model)
    {
        List<PlantLabelSectionPlane> planes =
        [
            new("long", new CadVector3(1, 0, 0), 0),
        ];
        // The guide height is the middle of the first text line, else the middle of the frame's
        // third and fourth values, else 12.
        double guide = model.Layout?.Lines is { Count: > 0 } l ? (l[0].Y0 + l[0].Y1) / 2
                           : model.Frame is {} g ? (g.Item3 + g.Item4) / 2 : 12;
        if (model.IsInsert && model.Chain is { } chain)
            planes.Add(new("guide", new CadVector3(0, 1, 0), chain.Stop + guide));
        if (model.Stem is { } drawn)
            planes.Add(new("root", new CadVector3(0, 1, 0), -Math.Min(drawn.L / 2.0, drawn.Root + 2)));
        if (model.AnyText && model.Layout?.Lines is { Count: > 0 } label)
            planes.Add(new("text", new CadVector3(0, 1, 0),
                (model.IsInsert && model.Chain is { } joined ? joined.Stop : 0) + guide));
        return planes;
    }

    /// <summary>The plane the desk's section shows — the designer's, or the long one by default.</summary>
    private PlantLabelSectionPlane PlantLabelCurrentPlane(PlantLabelModel model)
    {
        IReadOnlyList<PlantLabelSectionPlane> planes = PlantLabelSectionPlanes(model);
        // An unknown or stale section id falls back to the long plane, which is always first in
        // the list.
        return planes.FirstOrDefault(p => p.Id == _pltSection) ?? planes[0];
    }

    /// <summary>
    /// Refreshes the workbench's observation block: the view-mode chips, the path controls,
    /// the reference and translucency toggles, and the notes under the desk.
    /// </summary>
    private void RefreshPlantLabelObservation()
    {
        TemplateSettingsViewModel? panel = _pltPanel;
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _pltEdit;
        if (panel is null || edit is null) return;
        CadPartSetTemplateInstance instance = _pltResult ?? edit.Committed;
        PlantLabelModel? model = PlantLabelDisplayedModel(instance);
        DeskPlateBlockViewModel block = PltBlock("observe");
        // The exploded view is offered only for a label with an insert; while the model is still
        // unknown it stays listed.
        List<DeskPlateChip> views = [.. PlantLabelViewModes
            .Where(mode => mode != "explode" || model is null || model.IsInsert)
            .Select(mode => new DeskPlateChip(
                PlantLabelViewName(mode),
                "",
                "Design.PlantLabel.View." + mode,
                new RelayCommand(() => SetPlantLabelViewMode(mode)),
                mode == _pltViewMode))];
        bool path = _pltViewMode == "path";
        // Without a model the stored path kind is kept; otherwise the model decides which kind
        // applies.
        string kind = model is null ? _pltPathKind : PlantLabelPathKindFor(model);
        if (path && model is { Body: not null })
        {
            // The insert and soil choice appears only when the model has both paths.
            if (model.InsertPath is not null && model.SoilPath is not null)
                views.AddRange(new[] { "insert", "soil" }.Select(k => new DeskPlateChip(
                    CadTexts["PlantLabel.Path.Kind." + k],
                    "",
                    "Design.PlantLabel.View.Kind." + k,
                    new RelayCommand(() => SetPlantLabelPathKind(k)),
                    k == kind)));
            // The designer names the four moments, with the progress they stand at, which jumps
            // the value as well as naming it.
            views.AddRange(new[] { "align", "mid", "seated", "out" }
                .Select(a => (Action: a, Progress: (int)Math.Round(model.ActionProgress(a, kind))))
                .Select(a => new DeskPlateChip(
                    CadTexts["PlantLabel.Arg.action." + a.Action],
                    a.Progress + "%",
                    "Design.PlantLabel.View.Step." + a.Action,
                    new RelayCommand(() => SetPlantLabelProgress(a.Progress)),
                    _pltProgress == a.Progress)));
        }
        // How clearly the fixture's reference geometry is drawn.
        views.Add(new DeskPlateChip(CadTexts[_pltReference switch
            {
                0 => "PlantLabel.View.ReferenceHidden",
                1 => "PlantLabel.View.ReferenceStrong",
                _ => "PlantLabel.View.ReferenceFaint",
            }],
            "",
            "Viewport.ReferenceOpacity",
            new RelayCommand(CyclePlantLabelReference),
            _pltReference > 0));
        views.Add(new DeskPlateChip(
            CadTexts["PlantLabel.View.Translucent"],
            "",
            "Design.PlantLabel.View.Translucent",
            new RelayCommand(() => SetPlantLabelTranslucent(!_pltTranslucent)),
            _pltTranslucent));
        block.Chips = views;
        string current = PlantLabelViewName(_pltViewMode);
        List<DeskPlateNotice> notices =
        [
            new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts["PlantLabel.View.Rule"],
                "Design.PlantLabel.View.Rule"),
        ];
        if (model is { Body: not null })
        {
            if (path)
                current = CadTexts.Format(
                    "PlantLabel.View.CurrentPath",
                    _pltProgress,
                    PlantLabelPathLabel(model, kind, _pltProgress));
            if (_pltViewMode == "section")
                notices.Add(new DeskPlateNotice(
                    PpNoticeKind.Info,
                    CadTexts.Format(
                        "PlantLabel.View.SectionNote",
                        CadTexts["PlantLabel.Section." + PlantLabelCurrentPlane(model).Id]),
                    "Design.PlantLabel.View.SectionNote"));
            // Blocked-text warnings are held back in the path view, where the label is expected to
            // pass through blocked positions.
            if (model.BlockedText.Length > 0 && !path)
                notices.Add(new DeskPlateNotice(
                    PpNoticeKind.Warning,
                    PlantLabelArgumentText(model.BlockedText),
                    "Design.PlantLabel.View.Blocked"));
        }
        if (path)
            (block.Progress ??= new DeskPlateProgress("Design.PlantLabel.View.Progress", SetPlantLabelProgress))
                .Show(_pltProgress, CadTexts["PlantLabel.View.ProgressPath"]);
        else block.Progress = null;
        block.Lines = [new DeskPlateLine(
            CadTexts["PlantLabel.View.Current"],
            current,
            "Design.PlantLabel.View.Current")];
        if (_pltReference == 0)
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts["PlantLabel.View.ReferenceHiddenNote"],
                "Design.PlantLabel.View.ReferenceHidden"));
        if (_pltViewMode == "explode")
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Info, CadTexts["PlantLabel.View.ExplodeNote"], "Design.PlantLabel.View.ExplodeNote"));
        if (_pltViewMode == "bare")
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Info, CadTexts["PlantLabel.View.BareNote"], "Design.PlantLabel.View.BareNote"));
        if (!ShowViewportDimensions)
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts["PlantLabel.View.ReferenceNeedsDimensions"],
                "Design.PlantLabel.View.ReferenceDimensions"));
        if (_pltViewMode == "print")
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Info, CadTexts["PlantLabel.View.PrintNote"], "Design.PlantLabel.View.PrintNote"));
        if (_pltDiagnostic is not null)
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Warning, CadTexts["PlantLabel.View.DiagnosticNote"], "Design.PlantLabel.View.Diagnostic"));
        block.Notices = notices;
        block.Caption = "";
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureCaption = "";
        panel.SetBlock("observe", block);
    }

    /// <summary>
    /// Where one member stands in the workbench's current observation, as an offset in the
    /// template's own space: moved along the model's path, pulled out for the exploded view,
    /// or laid the way the print stand takes it. Null when the member stays where it is.
    /// </summary>
    internal static System.Numerics.Matrix4x4? PlantLabelMemberMatrix(
        CadPartSetTemplateOutput output,
        PlantLabelModel model,
        string mode,
        string kind,
        int progress)
    {
        System.Numerics.Matrix4x4 Shift(double dy, double dz)
        {
            CadVector3 direction = model.Placement.Direction(new CadVector3(0, dy, dz));
            return System.Numerics.Matrix4x4.CreateTranslation(
                (float)direction.X,
                (float)direction.Y,
                (float)direction.Z);
        }
        switch (mode)
        {
            case "path":
                PlantLabelPathPose pose = model.PathPose(kind, progress);
                // On the insert path only the insert member travels; the others stay put. A zero
                // offset also means no transform at all.
                return pose.Offset == 0 || (kind == "insert" && output.Role != "insert")
                    ? null
                    : Shift(pose.Offset, 0);
            case "explode":
                if (output.Role != "insert" || model.Chain is not { } drawn)
                    return null;
                // The insert is lifted 4 above the head clearance and pushed out by its thickness
                // plus 6, so it clears the body. For example, a head height of 10, a stop of 3 and
                // a thickness of 2 give a shift of (0, 11, 8) before placement.
                return Shift(
                    drawn.HeadHeight - drawn.Stop + 4,
                    drawn.Thickness + 6);
            case "print":
                // An empty mesh has no extent to lay on the stand, so it is left where it is.
                return output.Mesh.Vertices.Length == 0
                    ? null
                    : DeviceStandPrintMatrix(output, 0);
            default:
                return null;
        }
    }

    /// <summary>
    /// The transform each object of the observed plant label takes in the workbench's
    /// current observation, keyed by object id.
    /// </summary>
    internal Dictionary<Guid, System.Numerics.Matrix4x4> PlantLabelObservationTransforms(CadDocument document)
    {
        Dictionary<Guid, System.Numerics.Matrix4x4> transforms = [];
        // Only the path, exploded and print views move members; every other view returns no
        // transforms.
        if (_pltEdit is null
            || (_pltViewMode is not ("path" or "explode" or "print"))
            || document.Items is null) return transforms;
        CadPartSetTemplateInstance? instance = PlantLabelObservedInstance(document);
        if (instance is null || instance.TemplateId != "garden.plant-label") return transforms;
        PlantLabelModel? model = PlantLabelDisplayedModel(instance);
        if (model is null)
        {
            // No model yet: start building one so a later refresh can move the labels.
            WarmPlantLabel(instance);
            return transforms;
        }
        if (model.Body is null) return transforms;
        string kind = PlantLabelPathKindFor(model);
        CadVector3 origin = instance.Origin;
        foreach (CadPartSetTemplateOutput output in instance.Outputs)
        {
            // The lead's mesh is the session's preview while one is being observed —
            // the moved label must come from the geometry it is actually drawn from.
            CadMeshData? member = _pltDiagnostic is var d && d.HasValue &&
                                  d.Value.BodyMeshes.TryGetValue(output.Role, out CadMeshData? drafted)
                ? drafted
                : null;
            CadPartSetTemplateOutput observed = member is null ? output : output with
            {
                Mesh = member,
                PrintFrame = _pltDiagnostic!.Value.BodyPoses[output.Role],
            };
            System.Numerics.Matrix4x4? flat = PlantLabelMemberMatrix(
                observed,
                model,
                _pltViewMode,
                kind,
                _pltProgress);
            if (flat is null) continue;
            System.Numerics.Matrix4x4 overlay = flat.Value;
            CadDesignItem? item = document.Items.FirstOrDefault(i => i.Id == output.ItemId);
            if (item is null) continue;
            // A label is drawn at frame ∘ overlay; taking it back out the same way keeps
            // its own turn about the authored origin.
            System.Numerics.Matrix4x4 composed = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            // A frame that cannot be inverted leaves this label unmoved instead of producing a
            // broken transform.
            if (!System.Numerics.Matrix4x4.Invert(composed, out System.Numerics.Matrix4x4 framed)) continue;
            System.Numerics.Matrix4x4 again = framed
                * System.Numerics.Matrix4x4.CreateTranslation((float)-origin.X, (float)-origin.Y, (float)-origin.Z)
                * overlay
                * System.Numerics.Matrix4x4.CreateTranslation((float)origin.X, (float)origin.Y, (float)origin.Z)
                * composed;
            foreach (CadObject label in document.Objects.Where(x => x.ItemId == output.ItemId))
                transforms[label.Id] = again;
        }
        return transforms;
    }

    /// <summary>
    /// Applies the workbench's observation to the snapshot: draft or section meshes in place
    /// of the saved ones, the observation's transforms, and — when translucency is on or a
    /// failed draft leaves nothing to show — the plant label drawn faint.
    /// </summary>
    private ModelWorkspaceSnapshot ApplyPlantLabelObservation(
        CadDocument document,
        ModelWorkspaceSnapshot snapshot)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _pltEdit;
        if (edit is null) return snapshot;
        CadPartSetTemplateInstance? instance = PlantLabelObservedInstance(document);
        if (instance is null || instance.TemplateId != "garden.plant-label") return snapshot;
        (PlantLabelModel Model, IReadOnlyDictionary<string, CadMeshData> Meshes, IReadOnlyDictionary<string, CadRigidPose> Poses)? diagnostic = _pltDiagnostic;
        HashSet<Guid> all = [];
        foreach (CadPartSetTemplateOutput output in instance.Outputs)
        {
            HashSet<Guid> labels = document.Objects
                .Where(x => x.ItemId == output.ItemId)
                .Select(x => x.Id)
                .ToHashSet();
            if (labels.Count == 0) continue;
            all.UnionWith(labels);
            // Outside the section the draft's mesh stands in for the saved one; in the
            // section, the cut through it.
            CadMeshData? holder = _pltViewMode != "section"
                ? diagnostic is { } d && d.Meshes.TryGetValue(output.Role, out CadMeshData? member) ? member : null
                : PlantLabelSectionMesh(instance, output, diagnostic);
            CadMeshData? lead = holder;
            if (lead is not null)
                snapshot = ReplaceCableOrganizerMesh(
                    snapshot,
                    labels,
                    output.Mesh,
                    lead,
                    instance.Origin);
        }
        // Without any drawn labels there is nothing to move or fade.
        if (all.Count == 0) return snapshot;
        Dictionary<Guid, System.Numerics.Matrix4x4> transforms = PlantLabelObservationTransforms(document);
        if (transforms.Count > 0)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms)
                with
                { IsInteractionPreview = false };
        // A failed draft with no diagnostic to show in its place fades the whole label.
        bool blocked = diagnostic is null && !edit.CanUseCurrentResult
            && (edit.DraftErrors.Count > 0 || edit.State == TemplateEditState.Invalid);
        if (!_pltTranslucent && !blocked) return snapshot;
        // Preview triangles point to objects by index rather than id, so the ids of the faded
        // objects are mapped to their positions in the snapshot.
        HashSet<int> indices = snapshot.Objects
            .Select((x, i) => (x.Id, i))
            .Where(p => all.Contains(p.Id))
            .Select(p => p.i)
            .ToHashSet();
        return snapshot with
        {
            RenderMeshes = [.. snapshot.RenderMeshes.Select(m => all.Contains(m.ObjectId)
                ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" }
                : m)],
            PreviewTriangles = [.. snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex)
                ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" }
                : t)],
        };
    }

    /// <summary>
    /// What the section shows in place of the member's own shape: the cut through the draft's
    /// mesh while one is held, else through the saved mesh. Without a saved model the label is
    /// warmed and nothing is shown yet. Results are cached by mesh fingerprint and plane.
    /// </summary>
    private CadMeshData? PlantLabelSectionMesh(
        CadPartSetTemplateInstance instance,
        CadPartSetTemplateOutput output,
        (PlantLabelModel Model, IReadOnlyDictionary<string, CadMeshData> Meshes, IReadOnlyDictionary<string, CadRigidPose> Poses)? diagnostic)
    {
        PlantLabelModel? model;
        CadMeshData? member;
        string fingerprint;
        if (diagnostic is { } d && d.Meshes.TryGetValue(output.Role, out member))
        {
            model = d.Model;
            fingerprint = "draft:" + CadTemplateInstance.Hash(member);
        }
        else if (PlantLabelSavedModel(instance) is { } saved)
        {
            model = saved;
            member = output.Mesh;
            fingerprint = output.MeshFingerprint;
        }
        else
        {
            WarmPlantLabel(instance);
            return null;
        }
        if (model.Body is null) return null;
        PlantLabelSectionPlane plane = PlantLabelCurrentPlane(model);
        // The key joins the mesh fingerprint, the plane id and the plane's normal and offset in
        // round-trip invariant form, so a plane whose id stays the same but whose position moves
        // still misses the cache. The "draft:" prefix on draft fingerprints keeps them apart from
        // saved ones.
        string key = fingerprint + "|" + plane.Id + "|" + string.Create(
            CultureInfo.InvariantCulture,
            $"{plane.Normal.X:R},{plane.Normal.Y:R},{plane.Normal.Z:R}|{plane.D:R}");
        if (_pltSectionCache.TryGetValue(key, out CadMeshData? cached)) return cached;
        try
        {
            CadMeshData section = _pltGenerator.BuildSection(model, plane, member);
            // The cache is cleared whole once it holds more than eight cuts, so it never grows
            // past nine entries; a cleared entry is simply rebuilt on the next request.
            if (_pltSectionCache.Count > 8) _pltSectionCache.Clear();
            _pltSectionCache[key] = section;
            return section;
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            return null;
        }
    }

    public IReadOnlyList<NativeChoice<string>> RecordKinds =>
    [
        new("requirement", CadTexts["Design.Record.Requirements"]),
        new("assumption", CadTexts["Design.Record.Assumptions"]),
        new("context", CadTexts["Design.Record.Context"]),
        new("measure", CadTexts["Design.Record.Measure"]),
    ];
}
