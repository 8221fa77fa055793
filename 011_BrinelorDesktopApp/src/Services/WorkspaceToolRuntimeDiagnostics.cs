/*
 * Runs a self-contained smoke test of the model workspace tools when the process is started with a
 * diagnostic switch, and writes the outcome as indented JSON to a status file named by an
 * environment variable. TryRunAsync drives a chain of stages, each on a fresh
 * ModelWorkspaceService loaded from the bundled demo STL. The stages cover mirroring, lay-on-face,
 * grouping, plane cuts with connectors and grooves, arrays, booleans, splitting, repair,
 * height-range modifiers, multi-plate export and face painting. Each stage records raw results
 * into locals, and one boolean expression at the end decides the overall pass. A string variable
 * tracks the current stage so a thrown exception can be reported with the section that failed. The
 * private helpers find a tilted face on a render mesh and map its points through the object's
 * scale, rotation and position, and compare modifier snapshots by value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Static entry point with no state of its own; every run builds its own workspaces and its own
/// temporary directory.
/// </summary>
public static class WorkspaceToolRuntimeDiagnostics
{
    /// <summary>
    /// Matched ordinally against the raw argument list, so the switch must appear exactly as
    /// written, with no case folding.
    /// </summary>
    private const string DiagnosticArgument = "--workspace-tool-diagnostic";

    /// <summary>
    /// Returns false only when the switch is absent, so the caller can continue normal startup; any
    /// other outcome returns true, meaning the diagnostic consumed this launch. Cancellation is not
    /// caught: the temporary directory is still removed, but no status file is written.
    /// </summary>
    public static async Task<bool> TryRunAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken = default)
    {
        // LINQ Contains with an ordinal comparer checks every argument, so the switch may appear
        // in any position.
        if (!arguments.Contains(DiagnosticArgument, StringComparer.Ordinal))
            return false;
        // The status file location comes only from the environment, not from the arguments.
        string? statusPath = Environment.GetEnvironmentVariable("BRINELOR_DESKTOP_WORKSPACE_TOOL_STATUS_FILE");
        // A missing, blank or relative path makes the run do nothing and still report true. The
        // switch is treated as handled even though no status file is produced.
        if (string.IsNullOrWhiteSpace(statusPath) || !Path.IsPathFullyQualified(statusPath))
            return true;
        // Updated at the start of each section and copied into FailedStage on failure. An
        // exception raised before the first update, for example a missing demo model, is reported
        // as "initialization".
        string stage = "initialization";
        // A fresh GUID in "N" form (32 hex digits, no hyphens) gives each run its own folder under
        // the system temp path. Concurrent runs therefore do not share exported files.
        string workingDirectory = Path.Combine(Path.GetTempPath(), "brinelor-workspace-diagnostic", Guid.NewGuid().ToString("N"));
        // Declared as object because the success and failure branches each assign a different
        // anonymous type.
        object status;
        try
        {
            string demoModelPath = Path.Combine(AppContext.BaseDirectory, "Assets", "demo-cylinder.stl");
            // A FileNotFoundException here is caught below like any other failure, so a package
            // without the demo asset yields a failed status rather than a crash.
            if (!File.Exists(demoModelPath))
                throw new FileNotFoundException("发布物缺少内置诊断模型。", demoModelPath);
            Directory.CreateDirectory(workingDirectory);

            // The mirror workspace is reused for both the mirror checks and the lay-on-face
            // checks. The lay step runs on the state left after the mirror has been undone.
            stage = "mirror-and-lay-on-face";
            var mirrorWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            mirrorWorkspace.SetBuildVolume(new BuildVolume(200, 200, 200));
            await mirrorWorkspace.LoadAsync([demoModelPath], true, cancellationToken);
            ModelWorkspaceSnapshot loadedSnapshot = mirrorWorkspace.CreateSnapshot();
            ModelBounds loadedBounds = loadedSnapshot.SelectedObject.Bounds;
            // Places the seam anchor at 20% of the width and 35% of the depth from the minimum
            // corner. For bounds with MinX −10 and Width 20, X is −6. Because this is off the X
            // centre, the mirrored copy lands elsewhere and the measured distance below can be
            // positive.
            WorkspaceSeamAnchor seamAnchor = mirrorWorkspace.SetSelectedSeamAnchor(
                loadedBounds.MinX + loadedBounds.Width * 0.2, loadedBounds.MinY + loadedBounds.Depth * 0.35);
            // A modifier box and a surface mark are added before mirroring so the pass check can
            // confirm the mirror carries exactly one modifier, one mark and one seam anchor.
            mirrorWorkspace.AddModifierBox(WorkspaceMeshRole.ParameterModifier);
            // The surface mark must be added between BeginInteractiveEdit and
            // CommitInteractiveEdit. Both the add and the commit results feed the pass check.
            mirrorWorkspace.BeginInteractiveEdit();
            bool surfaceMarkAdded = mirrorWorkspace.AddSurfaceMarkInteractive(WorkspaceSurfaceMarkKind.SupportEnforcer,
                new WorkspacePoint3(loadedBounds.MinX + loadedBounds.Width * 0.25, loadedBounds.MinY + loadedBounds.Depth * 0.4,
                    loadedBounds.MinZ + loadedBounds.Height * 0.6), 1.5, 0);
            bool surfaceMarkCommitted = mirrorWorkspace.CommitInteractiveEdit();
            ModelWorkspaceSnapshot beforeMirror = mirrorWorkspace.CreateSnapshot();
            // The pass check expects the anchor reflected across the bounds centre: mirrored X
            // equals MinX + MaxX − original X. With MinX −10, MaxX 10 and anchor X −6, the
            // expected mirrored X is 6, within 0.001.
            mirrorWorkspace.MirrorSelected(WorkspaceMirrorAxis.X);
            ModelWorkspaceSnapshot mirrored = mirrorWorkspace.CreateSnapshot();
            // Single throws unless exactly one anchor exists. That would surface as a failure in
            // this stage rather than as a false flag.
            WorkspaceSeamAnchor mirroredAnchor = mirrored.SeamAnchors.Single();
            // Measures from the original anchor to the mirrored one, so the distance is twice the
            // anchor's offset from the mirror centre.
            WorkspaceMeasurement measurement = WorkspaceMeasurement.Complete(
                new WorkspacePoint3(seamAnchor.X, seamAnchor.Y, seamAnchor.Z),
                new WorkspacePoint3(mirroredAnchor.X, mirroredAnchor.Y, mirroredAnchor.Z));
            // Exports the mirrored scene while it is still current, before the undo on the next
            // lines.
            string mirroredStlPath = await mirrorWorkspace.ExportSliceInputAsync(Path.Combine(workingDirectory, "mirrored.stl"), cancellationToken);
            long mirroredStlLength = new FileInfo(mirroredStlPath).Length;
            // Undoing the mirror should bring back the same mesh instance. ReferenceEquals checks
            // identity, so a recomputed but equal mesh would fail.
            bool mirrorUndone = mirrorWorkspace.Undo();
            ModelWorkspaceSnapshot afterMirrorUndo = mirrorWorkspace.CreateSnapshot();
            bool mirrorUndoRestoresMesh = ReferenceEquals(beforeMirror.RenderMeshes.Single().Mesh, afterMirrorUndo.RenderMeshes.Single().Mesh);
            // Searches for the tilted face on the post-undo mesh, so its position and normal are
            // in the un-mirrored object's world frame.
            var (faceCenter, faceNormal) = FindNonHorizontalFace(afterMirrorUndo.RenderMeshes.Single());
            // Captured before laying the face down, so the undo that follows can be compared
            // against it.
            ModelTransformState transformBeforeLay = afterMirrorUndo.SelectedObject.Transform;
            LayOnFaceResult layOnFace = mirrorWorkspace.LaySelectedFaceOnBed(faceCenter, faceNormal);
            ModelWorkspaceSnapshot laidSnapshot = mirrorWorkspace.CreateSnapshot();
            bool layUndone = mirrorWorkspace.Undo();
            // Compares the transform after undo with the one captured before the lay. Only an
            // exact restore of every component passes.
            bool layTransformRestored = mirrorWorkspace.CreateSnapshot().SelectedObject.Transform == transformBeforeLay;

            stage = "group-transform";
            var groupWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            groupWorkspace.SetBuildVolume(new BuildVolume(200, 200, 200));
            // Loading the same path twice yields two separate objects, which the grouping steps
            // below rely on.
            await groupWorkspace.LoadAsync([demoModelPath, demoModelPath], true, cancellationToken);
            ModelWorkspaceObject[] groupObjects = groupWorkspace.CreateSnapshot().Objects.ToArray();
            // Replace then Add leaves both objects selected, which GroupSelected needs in order to
            // build a two-member group.
            groupWorkspace.Select(groupObjects[0].Id, WorkspaceSelectionMode.Replace);
            groupWorkspace.Select(groupObjects[1].Id, WorkspaceSelectionMode.Add);
            WorkspaceObjectGroup group = groupWorkspace.GroupSelected("发布物诊断组");
            // Translation, rotation, scale and bed placement are applied while the group is
            // selected. This changes both members before the project is saved, and the split stage
            // later exports this same workspace.
            groupWorkspace.TranslateSelected(3, -2, 1);
            groupWorkspace.RotateSelected(0, 0, 30);
            groupWorkspace.ScaleSelected(1.1);
            groupWorkspace.PlaceSelectedOnBedAndCenter();

            stage = "group-project-round-trip";
            string groupedProjectPath = Path.Combine(workingDirectory, "grouped.3mf");
            await groupWorkspace.SaveProjectAsync(groupedProjectPath, cancellationToken);
            var reloadedGroupWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            // The reloaded service has no build volume set; only the project contents are
            // compared.
            await reloadedGroupWorkspace.LoadProjectAsync(groupedProjectPath, cancellationToken);
            ModelWorkspaceSnapshot reloadedGroup = reloadedGroupWorkspace.CreateSnapshot();
            // The round trip passes only if the group keeps its identifier and both objects come
            // back selected. Every object must also still point at that group.
            bool groupRoundTrip = reloadedGroup.Groups.Count == 1 && reloadedGroup.Groups[0].Id == group.Id &&
                reloadedGroup.SelectedObjectIds.Count == 2 && reloadedGroup.Objects.All(item => item.GroupId == group.Id);
            // Ungrouping must report exactly one dissolved group and leave none in the snapshot.
            bool ungrouped = reloadedGroupWorkspace.UngroupSelected().Count == 1 && reloadedGroupWorkspace.CreateSnapshot().Groups.Count == 0;

            stage = "arbitrary-plane-cut";
            var planeCutWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            planeCutWorkspace.SetBuildVolume(new BuildVolume(200, 200, 200));
            await planeCutWorkspace.LoadAsync([demoModelPath], true, cancellationToken);
            ModelBounds planeBounds = planeCutWorkspace.CreateSnapshot().RenderMeshes.Single().SourceBounds;
            // The cut plane passes through the centre of the source bounds with a tilted normal
            // (1, 0.35, 0.8). The pass check expects a four-corner preview and two kept parts.
            var obliquePlane = new WorkspaceCutPlane(
                new WorkspacePoint3((planeBounds.MinX + planeBounds.MaxX) / 2, (planeBounds.MinY + planeBounds.MaxY) / 2,
                    (planeBounds.MinZ + planeBounds.MaxZ) / 2),
                new WorkspacePoint3(1, 0.35, 0.8), true, true);
            WorkspaceCutPlanePreview obliquePreview = planeCutWorkspace.CreateCutPlanePreview(obliquePlane);
            WorkspacePlaneCutResult obliqueCut = planeCutWorkspace.CutSelectedByPlane(obliquePlane);
            ModelWorkspaceSnapshot afterObliqueCut = planeCutWorkspace.CreateSnapshot();
            // Short-circuit: the object count is read only if Undo reports success, and it must
            // return to the single loaded object.
            bool obliqueCutUndone = planeCutWorkspace.Undo() && planeCutWorkspace.CreateSnapshot().Objects.Count == 1;

            stage = "cut-connectors";
            var plugWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            plugWorkspace.SetBuildVolume(new BuildVolume(200, 200, 200));
            await plugWorkspace.LoadAsync([demoModelPath], true, cancellationToken);
            // These bounds are reused to build the horizontal plane for the plug, dowel, snap and
            // dovetail workspaces. This relies on each of them loading the same demo model.
            ModelBounds connectorBounds = plugWorkspace.CreateSnapshot().RenderMeshes.Single().SourceBounds;
            // A +Z normal through the bounds centre cuts the model into a lower and an upper half.
            var horizontalPlane = new WorkspaceCutPlane(
                new WorkspacePoint3((connectorBounds.MinX + connectorBounds.MaxX) / 2, (connectorBounds.MinY + connectorBounds.MaxY) / 2,
                    (connectorBounds.MinZ + connectorBounds.MaxZ) / 2),
                new WorkspacePoint3(0, 0, 1), true, true);
            // The same numeric parameters are used for all three connector types; only the type
            // and shape differ. The pass check expects a plug to give two kept parts and no
            // separate connector object.
            var plug = new WorkspaceCutConnector(0, 0, WorkspaceCutConnectorType.Plug, WorkspaceCutConnectorStyle.Prism,
                WorkspaceCutConnectorShape.Circle, 2.5, 3, 0, 0.1, 0, 0.3, 0.15);
            WorkspaceCutPlanePreview plugPreview = plugWorkspace.CreateCutPlanePreview(horizontalPlane, [plug]);
            // Each connector cut runs in its own workspace, so undoing one cannot disturb another.
            WorkspacePlaneCutResult plugCut = plugWorkspace.CutSelectedByPlane(horizontalPlane, [plug]);
            bool plugCutUndone = plugWorkspace.Undo() && plugWorkspace.CreateSnapshot().Objects.Count == 1;

            var dowelWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            dowelWorkspace.SetBuildVolume(new BuildVolume(200, 200, 200));
            await dowelWorkspace.LoadAsync([demoModelPath], true, cancellationToken);
            // A dowel is expected to produce three kept parts, one of them a separate connector
            // object.
            var dowel = new WorkspaceCutConnector(0, 0, WorkspaceCutConnectorType.Dowel, WorkspaceCutConnectorStyle.Prism,
                WorkspaceCutConnectorShape.Hexagon, 2.5, 3, 0, 0.1, 0, 0.3, 0.15);
            WorkspacePlaneCutResult dowelCut = dowelWorkspace.CutSelectedByPlane(horizontalPlane, [dowel]);
            bool dowelCutUndone = dowelWorkspace.Undo() && dowelWorkspace.CreateSnapshot().Objects.Count == 1;

            var snapWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            snapWorkspace.SetBuildVolume(new BuildVolume(200, 200, 200));
            await snapWorkspace.LoadAsync([demoModelPath], true, cancellationToken);
            var snap = new WorkspaceCutConnector(0, 0, WorkspaceCutConnectorType.Snap, WorkspaceCutConnectorStyle.Prism,
                WorkspaceCutConnectorShape.Circle, 2.5, 3, 0, 0.1, 0, 0.3, 0.15);
            // The pass check expects the snap preview to hold one connector. Its radius is also
            // reported in the status output.
            WorkspaceCutPlanePreview snapPreview = snapWorkspace.CreateCutPlanePreview(horizontalPlane, [snap]);
            WorkspacePlaneCutResult snapCut = snapWorkspace.CutSelectedByPlane(horizontalPlane, [snap]);
            bool snapCutUndone = snapWorkspace.Undo() && snapWorkspace.CreateSnapshot().Objects.Count == 1;
            // Runs after the snap cut is undone, so suggestions are computed against the single
            // uncut object. The pass check expects four connectors built from the snap template.
            IReadOnlyList<WorkspaceCutConnector> suggestedConnectors = snapWorkspace.SuggestCutConnectors(horizontalPlane, snap, 4, 1);
            // Previewing the suggested set should show all four connectors.
            WorkspaceCutPlanePreview suggestedPreview = snapWorkspace.CreateCutPlanePreview(horizontalPlane, suggestedConnectors);

            stage = "dovetail-cut";
            var dovetailWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            dovetailWorkspace.SetBuildVolume(new BuildVolume(200, 200, 200));
            await dovetailWorkspace.LoadAsync([demoModelPath], true, cancellationToken);
            // The groove is passed with an empty connector list. Success requires a preview with
            // one groove strip and a two-part cut.
            var groove = new WorkspaceCutGroove(3, 2, 60, 17, 0.2, 0.1, 1, 6);
            WorkspaceCutPlanePreview dovetailPreview = dovetailWorkspace.CreateCutPlanePreview(horizontalPlane, [], groove);
            WorkspacePlaneCutResult dovetailCut = dovetailWorkspace.CutSelectedByPlane(horizontalPlane, [], groove);
            bool dovetailUndone = dovetailWorkspace.Undo() && dovetailWorkspace.CreateSnapshot().Objects.Count == 1;

            stage = "workspace-arrays";
            var arrayWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            // This stage uses a 400-unit build volume instead of the 200 used elsewhere.
            arrayWorkspace.SetBuildVolume(new BuildVolume(400, 400, 400));
            await arrayWorkspace.LoadAsync([demoModelPath], true, cancellationToken);
            // Three instances along X, 20 apart, include the original, so two objects are created
            // and the workspace holds three.
            WorkspaceArrayResult linearArray = arrayWorkspace.CreateLinearArray(TransformAxis.X, 3, 20);
            int linearObjectCount = arrayWorkspace.CreateSnapshot().Objects.Count;
            // Undo must bring the count back to one before the grid array runs on the same
            // workspace.
            bool linearUndone = arrayWorkspace.Undo() && arrayWorkspace.CreateSnapshot().Objects.Count == 1;
            // A 2 by 2 grid holds four instances including the original: three created, four in
            // total.
            WorkspaceArrayResult gridArray = arrayWorkspace.CreateGridArray(2, 2, 20, 20);
            int gridObjectCount = arrayWorkspace.CreateSnapshot().Objects.Count;
            bool gridUndone = arrayWorkspace.Undo() && arrayWorkspace.CreateSnapshot().Objects.Count == 1;

            var circularWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            circularWorkspace.SetBuildVolume(new BuildVolume(400, 400, 400));
            await circularWorkspace.LoadAsync([demoModelPath, demoModelPath], true, cancellationToken);
            ModelWorkspaceObject[] circularObjects = circularWorkspace.CreateSnapshot().Objects.ToArray();
            circularWorkspace.Select(circularObjects[0].Id, WorkspaceSelectionMode.Replace);
            circularWorkspace.Select(circularObjects[1].Id, WorkspaceSelectionMode.Add);
            // Grouping the two objects means the circular array copies the group as a unit.
            circularWorkspace.GroupSelected("发布物阵列组");
            // Four instances at 90° steps around (200, 200, 0) about Z. Three new copies of a
            // two-member group make six created objects, eight in total and four groups, as the
            // pass check requires.
            WorkspaceArrayResult circularArray = circularWorkspace.CreateCircularArray(TransformAxis.Z, 4, 90, new WorkspacePoint3(200, 200, 0));
            ModelWorkspaceSnapshot circularSnapshot = circularWorkspace.CreateSnapshot();
            // Undo must remove every array copy and leave the two original objects.
            bool circularUndone = circularWorkspace.Undo() && circularWorkspace.CreateSnapshot().Objects.Count == 2;

            stage = "object-boolean";
            var booleanWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            booleanWorkspace.SetBuildVolume(new BuildVolume(200, 200, 200));
            await booleanWorkspace.LoadAsync([demoModelPath, demoModelPath], true, cancellationToken);
            ModelWorkspaceObject[] booleanObjects = booleanWorkspace.CreateSnapshot().Objects.ToArray();
            // The second object is selected on its own so its transform can be set relative to the
            // first.
            booleanWorkspace.Select(booleanObjects[1].Id, WorkspaceSelectionMode.Replace);
            // Places the second copy 3 units along X from the first, using a `with` copy of the
            // first object's transform. The two copies overlap, so the union yields one solid.
            booleanWorkspace.SetSelectedTransform(booleanObjects[0].Transform with { PositionX = booleanObjects[0].Transform.PositionX + 3 });
            booleanWorkspace.Select(booleanObjects[0].Id, WorkspaceSelectionMode.Replace);
            booleanWorkspace.Select(booleanObjects[1].Id, WorkspaceSelectionMode.Add);
            // Both objects must be selected for the union. The pass check expects two operands,
            // one resulting object and the first object's identifier kept on the result.
            WorkspaceBooleanResult booleanResult = booleanWorkspace.ApplyBooleanToSelection(BooleanOperationKind.Union);
            ModelWorkspaceSnapshot booleanSnapshot = booleanWorkspace.CreateSnapshot();
            bool booleanUndone = booleanWorkspace.Undo() && booleanWorkspace.CreateSnapshot().Objects.Count == 2;

            stage = "split-disconnected-shells";
            // Writes the grouped, transformed pair from the group stage into one STL. Loading it
            // back gives a single object with two separate shells, and the split is expected to
            // turn them into two selected objects.
            string disconnectedPath = await groupWorkspace.ExportSliceInputAsync(Path.Combine(workingDirectory, "disconnected.stl"), cancellationToken);
            var splitWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            splitWorkspace.SetBuildVolume(new BuildVolume(200, 200, 200));
            await splitWorkspace.LoadAsync([disconnectedPath], true, cancellationToken);
            ModelSplitResult split = splitWorkspace.SplitSelectedIntoParts();
            ModelWorkspaceSnapshot splitSnapshot = splitWorkspace.CreateSnapshot();

            stage = "advanced-mesh-repair";
            var repairWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            repairWorkspace.SetBuildVolume(new BuildVolume(200, 200, 200));
            await repairWorkspace.LoadAsync([demoModelPath], true, cancellationToken);
            CadMeshData originalMesh = repairWorkspace.CreateSnapshot().RenderMeshes.Single().Mesh;
            // Recorded so the analysis step can be shown not to push an undo entry.
            bool canUndoBeforeAnalysis = repairWorkspace.CanUndo;
            // Analysis must leave both the mesh instance and the undo availability unchanged;
            // analysisKeepsMesh checks both.
            WorkspaceMeshTopology topology = repairWorkspace.AnalyzeSelectedMesh(null, CancellationToken.None);
            ModelWorkspaceSnapshot afterAnalysis = repairWorkspace.CreateSnapshot();
            bool analysisKeepsMesh = ReferenceEquals(originalMesh, afterAnalysis.RenderMeshes.Single().Mesh) &&
                repairWorkspace.CanUndo == canUndoBeforeAnalysis;
            // Repair must leave the mesh watertight. Undo must then restore the original mesh
            // instance, checked by reference.
            MeshRepairResult repair = repairWorkspace.RepairSelected(new WorkspaceMeshRepairOptions(true, 10, true));
            bool repairUndone = repairWorkspace.Undo() &&
                ReferenceEquals(originalMesh, repairWorkspace.CreateSnapshot().RenderMeshes.Single().Mesh);

            stage = "height-range-modifier";
            var heightRangeWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            heightRangeWorkspace.SetBuildVolume(new BuildVolume(200, 200, 200));
            await heightRangeWorkspace.LoadAsync([demoModelPath], true, cancellationToken);
            ModelBounds heightRangeBounds = heightRangeWorkspace.CreateSnapshot().SelectedObject.Bounds;
            // The range spans 20% to 70% of the object height. For a height of 50 that is 10 to
            // 35.
            Guid heightRangeModifierId = heightRangeWorkspace.AddHeightRangeModifier(heightRangeBounds.Height * 0.2, heightRangeBounds.Height * 0.7);
            heightRangeWorkspace.SetModifierSlicingOverride(heightRangeModifierId, "infill_sparse_density", "35");
            // The snapshot is taken after the override is set, so the reference modifier includes
            // the density of 35.
            WorkspaceModifierSnapshot originalModifier = heightRangeWorkspace.CreateSnapshot().Modifiers.Single();
            // Widens the range to 10%–80%, giving the undo on the next line something to revert.
            heightRangeWorkspace.UpdateHeightRangeModifier(heightRangeModifierId, heightRangeBounds.Height * 0.1, heightRangeBounds.Height * 0.8);
            // Compared by value through ModifierSemanticallyEquals rather than by reference,
            // because the restored snapshot need not be the same instance.
            bool heightRangeUndone = heightRangeWorkspace.Undo() &&
                ModifierSemanticallyEquals(heightRangeWorkspace.CreateSnapshot().Modifiers.Single(), originalModifier);
            string heightRangeProjectPath = Path.Combine(workingDirectory, "height-range.3mf");
            // Saves the state after the undo, so the reloaded modifier should again match the
            // reference.
            await heightRangeWorkspace.SaveProjectAsync(heightRangeProjectPath, cancellationToken);
            var reloadedHeightRangeWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            await reloadedHeightRangeWorkspace.LoadProjectAsync(heightRangeProjectPath, cancellationToken);
            bool heightRangeRoundTrip = ModifierSemanticallyEquals(reloadedHeightRangeWorkspace.CreateSnapshot().Modifiers.Single(), originalModifier);
            IReadOnlyList<WorkspaceSliceObject> heightRangeObjects = await heightRangeWorkspace.ExportSliceObjectsAsync(
                Path.Combine(workingDirectory, "height-range-objects"), cancellationToken, false, false);
            // Export passes only if some ParameterModifier entry carries infill_mesh set to "true"
            // together with the 35 density override.
            bool heightRangeExported = heightRangeObjects.Any(input => input.Role == WorkspaceMeshRole.ParameterModifier &&
                input.SlicingOverrides.TryGetValue("infill_mesh", out var infillMesh) && infillMesh == "true" &&
                input.SlicingOverrides.TryGetValue("infill_sparse_density", out var density) && density == "35");

            stage = "multi-plate-export";
            var multiPlateWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            multiPlateWorkspace.SetBuildVolume(new BuildVolume(200, 200, 200));
            await multiPlateWorkspace.LoadAsync([demoModelPath], true, cancellationToken);
            // Captured before AddPlate so the first plate can be exported after the second has
            // been added.
            Guid firstPlateId = multiPlateWorkspace.CreateSnapshot().ActivePlateId;
            Guid secondPlateId = multiPlateWorkspace.AddPlate("发布物批量盘");
            // The pass check expects both newly loaded models on the second plate, which means the
            // load targets the plate just added.
            await multiPlateWorkspace.LoadAsync([demoModelPath, demoModelPath], true, cancellationToken);
            string firstPlateStlPath = await multiPlateWorkspace.ExportPlateSliceInputAsync(firstPlateId,
                Path.Combine(workingDirectory, "batch-plate-01.stl"), cancellationToken);
            IReadOnlyList<WorkspaceSliceObject> secondPlateObjects = await multiPlateWorkspace.ExportPlateSliceObjectsAsync(secondPlateId,
                Path.Combine(workingDirectory, "batch-plate-02-objects"), cancellationToken, false, false);
            // Exporting the first plate must not switch the active plate away from the second.
            bool secondPlateActive = multiPlateWorkspace.CreateSnapshot().ActivePlateId == secondPlateId;
            // Counts successful plate exports: 1 for a non-empty first-plate STL. The next lines
            // add 1 if the second plate yields exactly two model entries whose files all exist.
            // The pass check needs 2.
            int plateExportCount = File.Exists(firstPlateStlPath) && new FileInfo(firstPlateStlPath).Length > 0 ? 1 : 0;
            if (secondPlateObjects.Count(input => input.Role == WorkspaceMeshRole.Model) == 2 &&
                secondPlateObjects.All(input => File.Exists(input.ModelPath)))
                plateExportCount++;

            stage = "material-paint-partition";
            var materialWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            materialWorkspace.SetBuildVolume(new BuildVolume(300, 300, 400));
            await materialWorkspace.LoadAsync([demoModelPath], true, cancellationToken);
            ModelWorkspaceSnapshot materialSnapshot = materialWorkspace.CreateSnapshot();
            ModelBounds materialBounds = materialSnapshot.SelectedObject.Bounds;
            // Picks the triangle with the highest centroid Z as the paint target, and its centroid
            // as the brush point.
            WorkspacePreviewTriangle materialTriangle = materialSnapshot.PreviewTriangles
                .OrderByDescending(triangle => (triangle.First.Z + triangle.Second.Z + triangle.Third.Z) / 3).First();
            var materialPoint = new WorkspacePoint3(
                (materialTriangle.First.X + materialTriangle.Second.X + materialTriangle.Third.X) / 3,
                (materialTriangle.First.Y + materialTriangle.Second.Y + materialTriangle.Third.Y) / 3,
                (materialTriangle.First.Z + materialTriangle.Second.Z + materialTriangle.Third.Z) / 3);
            // Face paint and the surface mark are made in one interactive edit, so the single Undo
            // at the end of the stage is expected to clear both.
            materialWorkspace.BeginInteractiveEdit();
            int paintedFaceCount = materialWorkspace.AddFacePaintInteractive(WorkspaceFacePaintKind.MaterialExtruder, materialTriangle.TriangleIndex,
                materialPoint, 3, 1, WorkspaceFaceSelectionMode.Brush, 30, false, false);
            bool materialMarkAdded = materialWorkspace.AddSurfaceMarkInteractive(WorkspaceSurfaceMarkKind.MaterialExtruder,
                new WorkspacePoint3((materialBounds.MinX + materialBounds.MaxX) / 2, (materialBounds.MinY + materialBounds.MaxY) / 2,
                    materialBounds.MaxZ), 3, 1);
            // Committed before saving, so the project file holds the painted faces.
            bool materialCommitted = materialWorkspace.CommitInteractiveEdit();
            string materialProjectPath = Path.Combine(workingDirectory, "material-face-paint.3mf");
            await materialWorkspace.SaveProjectAsync(materialProjectPath, cancellationToken);
            var reloadedMaterialWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            await reloadedMaterialWorkspace.LoadProjectAsync(materialProjectPath, cancellationToken);
            // The reloaded project must hold exactly as many face paints as the brush reported
            // painting.
            bool facePaintRoundTrip = reloadedMaterialWorkspace.CreateSnapshot().FacePaints.Count == paintedFaceCount;

            // A second workspace is used only to measure selection modes. Both edits are
            // cancelled, so nothing from it is kept.
            var selectionWorkspace = new ModelWorkspaceService((ModelLoadPolicy?)null);
            selectionWorkspace.SetBuildVolume(new BuildVolume(300, 300, 400));
            await selectionWorkspace.LoadAsync([demoModelPath], true, cancellationToken);
            ModelWorkspaceSnapshot selectionSnapshot = selectionWorkspace.CreateSnapshot();
            WorkspacePreviewTriangle selectionTriangle = selectionSnapshot.PreviewTriangles
                .OrderByDescending(triangle => (triangle.First.Z + triangle.Second.Z + triangle.Third.Z) / 3).First();
            var selectionPoint = new WorkspacePoint3(
                (selectionTriangle.First.X + selectionTriangle.Second.X + selectionTriangle.Third.X) / 3,
                (selectionTriangle.First.Y + selectionTriangle.Second.Y + selectionTriangle.Third.Y) / 3,
                (selectionTriangle.First.Z + selectionTriangle.Second.Z + selectionTriangle.Third.Z) / 3);
            selectionWorkspace.BeginInteractiveEdit();
            // Filling by angle with a threshold of 1 is expected to spread beyond the seed face
            // but stop short of the whole object.
            int smartFillFaceCount = selectionWorkspace.AddFacePaintInteractive(WorkspaceFacePaintKind.SupportEnforcer,
                selectionTriangle.TriangleIndex, selectionPoint, 1, 0, WorkspaceFaceSelectionMode.FillByAngle, 1, false, false);
            // Cancelling discards the fill before the next mode is tried on the same mesh.
            selectionWorkspace.CancelInteractiveEdit();
            selectionWorkspace.BeginInteractiveEdit();
            // A connected fill is expected to cover every triangle of the object, since the demo
            // model is one connected shell.
            int objectFillFaceCount = selectionWorkspace.AddFacePaintInteractive(WorkspaceFacePaintKind.MaterialExtruder,
                selectionTriangle.TriangleIndex, selectionPoint, 1, 1, WorkspaceFaceSelectionMode.FillConnected, 30, false, false);
            selectionWorkspace.CancelInteractiveEdit();

            // Runs after the project save, so the export reflects the committed paint. The pass
            // check expects two parts, one for extruder 0 and one for extruder 1.
            IReadOnlyList<WorkspaceSliceObject> materialParts = await materialWorkspace.ExportSliceObjectsAsync(
                Path.Combine(workingDirectory, "material-parts"), cancellationToken, false, false);
            bool materialPartsWatertight = true;
            // Each exported part is read back from disk and analysed independently of the
            // workspace.
            foreach (WorkspaceSliceObject part in materialParts)
            {
                StlMeshTopologyReport report = StlMeshAdvancedRepair.Analyze(
                    StlMeshImporter.Import(await File.ReadAllBytesAsync(part.ModelPath, cancellationToken), 666666));
                // &= makes one failing part turn the flag false for the rest of the loop. Each
                // part must be watertight and manifold, have consistent winding and have positive
                // signed volume.
                materialPartsWatertight &= report.IsWatertight && report.NonManifoldEdgeCount == 0 &&
                    report.InconsistentWindingEdgeCount == 0 && report.SignedVolume > 0;
            }
            // A single Undo must remove both the surface mark and all face paints, since they were
            // committed together.
            bool materialUndone = materialWorkspace.Undo() && materialWorkspace.CreateSnapshot().SurfaceMarks.Count == 0 &&
                materialWorkspace.CreateSnapshot().FacePaints.Count == 0;

            // Every recorded result must hold for the run to pass. An exception in any stage skips
            // this and goes to the failure branch. The 84-byte floor equals a binary STL header
            // (80 bytes) plus its 4-byte triangle count.
            bool passed = surfaceMarkAdded && surfaceMarkCommitted &&
                mirrored.Objects.Single().TriangleCount == loadedSnapshot.Objects.Single().TriangleCount &&
                mirrored.Modifiers.Count == 1 && mirrored.SurfaceMarks.Count == 1 && mirrored.SeamAnchors.Count == 1 &&
                Math.Abs(mirroredAnchor.X - (loadedBounds.MinX + loadedBounds.MaxX - seamAnchor.X)) < 0.001 &&
                measurement.IsComplete && measurement.Distance > 0 && mirroredStlLength > 84 &&
                mirrorUndone && mirrorUndoRestoresMesh &&
                layOnFace.AlignmentDot > 0.9999 && Math.Abs(layOnFace.FaceHeight) < 0.001 &&
                Math.Abs(laidSnapshot.SelectedObject.Bounds.MinZ) < 0.001 &&
                layUndone && layTransformRestored && groupRoundTrip && ungrouped &&
                obliquePreview.Corners.Count == 4 && obliqueCut.KeptPartCount == 2 &&
                afterObliqueCut.Objects.Count == 2 && afterObliqueCut.SelectedObjectIds.Count == 2 && obliqueCutUndone &&
                plugPreview.Connectors.Count == 1 && plugCut.KeptPartCount == 2 && plugCut.ConnectorObjectCount == 0 && plugCutUndone &&
                dowelCut.KeptPartCount == 3 && dowelCut.ConnectorObjectCount == 1 && dowelCutUndone &&
                snapPreview.Connectors.Count == 1 && snapCut.KeptPartCount == 2 && snapCut.ConnectorObjectCount == 0 && snapCutUndone &&
                suggestedConnectors.Count == 4 && suggestedPreview.Connectors.Count == 4 &&
                dovetailPreview.GroovePreview?.Strips.Count == 1 && dovetailCut.KeptPartCount == 2 && dovetailUndone &&
                linearArray.CreatedObjectCount == 2 && linearObjectCount == 3 && linearUndone &&
                gridArray.CreatedObjectCount == 3 && gridObjectCount == 4 && gridUndone &&
                circularArray.CreatedObjectCount == 6 && circularSnapshot.Objects.Count == 8 && circularSnapshot.Groups.Count == 4 &&
                circularUndone &&
                booleanResult.OperandCount == 2 && booleanResult.ResultTriangles > 0 && booleanSnapshot.Objects.Count == 1 &&
                booleanSnapshot.SelectedObjectId == booleanObjects[0].Id && booleanUndone &&
                split.PartCount == 2 && splitSnapshot.Objects.Count == 2 && splitSnapshot.SelectedObjectIds.Count == 2 &&
                topology.TriangleCount > 0 && analysisKeepsMesh && repair.AfterTopology.IsWatertight && repairUndone &&
                heightRangeUndone && heightRangeRoundTrip && heightRangeExported &&
                multiPlateWorkspace.CreateSnapshot().Plates.Count == 2 && plateExportCount == 2 && secondPlateActive &&
                paintedFaceCount > 0 && facePaintRoundTrip &&
                smartFillFaceCount > 1 && smartFillFaceCount < selectionSnapshot.SelectedObject.TriangleCount &&
                objectFillFaceCount == selectionSnapshot.SelectedObject.TriangleCount &&
                materialMarkAdded && materialCommitted && materialParts.Count == 2 &&
                materialParts.Select(part => part.ExtruderIndex).Order().SequenceEqual([0, 1]) &&
                materialPartsWatertight && materialUndone;

            // Property names are serialized as written, since the options set only indentation.
            // Several counts are re-read from live workspaces here rather than from earlier
            // locals.
            status = new
            {
                Passed = passed,
                MirrorAxis = WorkspaceMirrorAxis.X.ToString(),
                SourceTriangleCount = loadedSnapshot.Objects.Single().TriangleCount,
                ModifierCount = mirrored.Modifiers.Count,
                SurfaceMarkCount = mirrored.SurfaceMarks.Count,
                SeamAnchorCount = mirrored.SeamAnchors.Count,
                MeasurementDistance = measurement.Distance,
                LayOnFaceAlignment = layOnFace.AlignmentDot,
                LayOnFaceHeight = layOnFace.FaceHeight,
                GroupMemberCount = group.MemberObjectIds.Count,
                GroupProjectRoundTrip = groupRoundTrip,
                PlaneCutCornerCount = obliquePreview.Corners.Count,
                PlaneCutKeptParts = obliqueCut.KeptPartCount,
                PlaneCutUndo = obliqueCutUndone,
                PlugPreviewConnectorCount = plugPreview.Connectors.Count,
                PlugCutKeptParts = plugCut.KeptPartCount,
                DowelCutKeptParts = dowelCut.KeptPartCount,
                DowelConnectorObjects = dowelCut.ConnectorObjectCount,
                SnapCutKeptParts = snapCut.KeptPartCount,
                SnapConnectorRadius = snapPreview.Connectors[0].Radius,
                SuggestedConnectorCount = suggestedConnectors.Count,
                SuggestedPreviewConnectorCount = suggestedPreview.Connectors.Count,
                DovetailStripCount = dovetailPreview.GroovePreview?.Strips.Count ?? 0,
                DovetailKeptParts = dovetailCut.KeptPartCount,
                DovetailUndo = dovetailUndone,
                ConnectorUndo = plugCutUndone && dowelCutUndone && snapCutUndone,
                LinearArrayCreated = linearArray.CreatedObjectCount,
                GridArrayCreated = gridArray.CreatedObjectCount,
                CircularArrayCreated = circularArray.CreatedObjectCount,
                CircularArrayGroups = circularSnapshot.Groups.Count,
                ArrayUndo = linearUndone && gridUndone && circularUndone,
                BooleanOperation = booleanResult.Operation.ToString(),
                BooleanOperandCount = booleanResult.OperandCount,
                BooleanResultTriangles = booleanResult.ResultTriangles,
                BooleanUndo = booleanUndone,
                SplitPartCount = split.PartCount,
                BoundaryEdgeCount = topology.BoundaryEdgeCount,
                NonManifoldEdgeCount = topology.NonManifoldEdgeCount,
                InconsistentWindingEdgeCount = topology.InconsistentWindingEdgeCount,
                AnalysisKeepsMesh = analysisKeepsMesh,
                FilledHoleCount = repair.FilledHoleCount,
                FlippedTriangleCount = repair.FlippedTriangleCount,
                RepairWatertight = repair.AfterTopology.IsWatertight,
                RepairUndo = repairUndone,
                HeightRangeModifierCount = heightRangeWorkspace.CreateSnapshot().Modifiers.Count,
                HeightRangeProjectRoundTrip = heightRangeRoundTrip,
                HeightRangeExported = heightRangeExported,
                HeightRangeUndo = heightRangeUndone,
                PlateCount = multiPlateWorkspace.CreateSnapshot().Plates.Count,
                PlateExportCount = plateExportCount,
                BatchPlateActive = secondPlateActive,
                MaterialPartCount = materialParts.Count,
                PaintedFaceCount = paintedFaceCount,
                FacePaintProjectRoundTrip = facePaintRoundTrip,
                SmartFillFaceCount = smartFillFaceCount,
                ObjectFillFaceCount = objectFillFaceCount,
                MaterialExtruders = materialParts.Select(part => part.ExtruderIndex).Order().ToArray(),
                MaterialPartsWatertight = materialPartsWatertight,
                MaterialUndo = materialUndone,
                ExportedStlBytes = mirroredStlLength,
                MirrorUndoRestoresMesh = mirrorUndoRestoresMesh,
                LayOnFaceUndo = layTransformRestored,
                FailedStage = string.Empty,
                Error = string.Empty,
                Message = passed
                    ? "发布物内置 STL 的镜像、选择面落盘、多 Plate 独立导出、高度范围参数体/3MF/导出、任意平面/Dovetail 切割、Plug/Dowel/Snap 连接件、线性/圆周/网格阵列、对象布尔、多对象组合/3MF/拆组、零件拆分、高级网格诊断/修复、逐面材料标签/3MF/T0-T1 分区、两点测量和 STL 导出均通过。"
                    : "模型工具诊断结果不完整。"
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Uses the same key names with zero, false or empty values, so readers of the file
            // find most fields in either outcome. Only FailedStage, Error and Message carry
            // information.
            status = new
            {
                Passed = false,
                MirrorAxis = string.Empty,
                SourceTriangleCount = 0,
                ModifierCount = 0,
                SurfaceMarkCount = 0,
                SeamAnchorCount = 0,
                MeasurementDistance = 0,
                LayOnFaceAlignment = 0,
                LayOnFaceHeight = 0,
                GroupMemberCount = 0,
                GroupProjectRoundTrip = false,
                PlaneCutCornerCount = 0,
                PlaneCutKeptParts = 0,
                PlaneCutUndo = false,
                PlugPreviewConnectorCount = 0,
                PlugCutKeptParts = 0,
                DowelCutKeptParts = 0,
                DowelConnectorObjects = 0,
                SnapCutKeptParts = 0,
                SnapConnectorRadius = 0,
                SuggestedConnectorCount = 0,
                SuggestedPreviewConnectorCount = 0,
                ConnectorUndo = false,
                LinearArrayCreated = 0,
                GridArrayCreated = 0,
                CircularArrayCreated = 0,
                CircularArrayGroups = 0,
                ArrayUndo = false,
                BooleanOperation = string.Empty,
                BooleanOperandCount = 0,
                BooleanResultTriangles = 0,
                BooleanUndo = false,
                SplitPartCount = 0,
                BoundaryEdgeCount = 0,
                NonManifoldEdgeCount = 0,
                InconsistentWindingEdgeCount = 0,
                AnalysisKeepsMesh = false,
                FilledHoleCount = 0,
                FlippedTriangleCount = 0,
                RepairWatertight = false,
                RepairUndo = false,
                HeightRangeModifierCount = 0,
                HeightRangeProjectRoundTrip = false,
                HeightRangeExported = false,
                HeightRangeUndo = false,
                PlateCount = 0,
                PlateExportCount = 0,
                BatchPlateActive = false,
                MaterialPartCount = 0,
                PaintedFaceCount = 0,
                FacePaintProjectRoundTrip = false,
                SmartFillFaceCount = 0,
                ObjectFillFaceCount = 0,
                MaterialExtruders = Array.Empty<int>(),
                MaterialPartsWatertight = false,
                MaterialUndo = false,
                ExportedStlBytes = 0L,
                MirrorUndoRestoresMesh = false,
                LayOnFaceUndo = false,
                FailedStage = stage,
                Error = exception.Message.Substring(0, Math.Min(exception.Message.Length, 240)),
                Message = "模型工具诊断失败：" + exception.GetType().Name
            };
        }
        finally
        {
            // Runs on success, failure and cancellation alike, removing every exported file and
            // project written during the run.
            if (Directory.Exists(workingDirectory))
                Directory.Delete(workingDirectory, true);
        }

        // Normalises the already fully qualified path before its directory is created.
        string fullStatusPath = Path.GetFullPath(statusPath);
        // GetDirectoryName returns null for a root path. The resulting exception is thrown outside
        // the try and is not turned into a status.
        Directory.CreateDirectory(Path.GetDirectoryName(fullStatusPath) ?? throw new InvalidOperationException("模型工具诊断路径缺少目录。"));
        // Serializing through object makes System.Text.Json use the runtime anonymous type, so all
        // of its properties are written.
        await File.WriteAllTextAsync(fullStatusPath,
            JsonSerializer.Serialize<object>(status, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);
        // True tells the caller the diagnostic switch was handled and normal startup should not
        // continue.
        return true;
    }

    /// <summary>
    /// Walks the index buffer three entries at a time and returns the first usable triangle. The
    /// result is its world-space centroid and unit normal, used as the lay-on-face target. Throws
    /// InvalidDataException if every triangle is degenerate or near-horizontal.
    /// </summary>
    private static (WorkspacePoint3 Position, WorkspacePoint3 Normal) FindNonHorizontalFace(WorkspaceRenderMesh renderMesh)
    {
        int[] indices = renderMesh.Mesh.TriangleIndices;
        for (int index = 0; index < indices.Length; index += 3)
        {
            Vector3 first = ToVector(renderMesh.Mesh.Vertices[indices[index]].Position);
            Vector3 second = ToVector(renderMesh.Mesh.Vertices[indices[index + 1]].Position);
            Vector3 third = ToVector(renderMesh.Mesh.Vertices[indices[index + 2]].Position);
            // The normal comes from the cross product of two edges, so its direction follows the
            // winding of first, second and third.
            Vector3 normal = Vector3.Cross(second - first, third - first);
            // Skips near-degenerate triangles whose squared cross-product length is below 1e-6,
            // before Normalize can divide by almost zero.
            if (normal.LengthSquared() < 1e-6f)
                continue;
            normal = Vector3.Normalize(normal);
            // Only rotation is applied to the normal; scale and translation are left out.
            Vector3 worldNormal = Vector3.Normalize(Vector3.TransformNormal(normal, CreateRotationMatrix(renderMesh.Transform)));
            // An absolute Z above 0.85 means the face lies within about 32° of horizontal, facing
            // up or down, and is skipped.
            if (Math.Abs(worldNormal.Z) > 0.85f)
                continue;
            Vector3 center = TransformPosition(renderMesh, (first + second + third) / 3f);
            return (new WorkspacePoint3(center.X, center.Y, center.Z), new WorkspacePoint3(worldNormal.X, worldNormal.Y, worldNormal.Z));
        }
        throw new InvalidDataException("诊断模型没有可用的非水平三角面。");
    }

    /// <summary>
    /// Maps a mesh-space point to world space the same way for every call. It subtracts a pivot at
    /// the X/Y centre and the bottom Z of the source bounds, scales, rotates, then adds the pivot
    /// back plus the object position. A point at the pivot therefore moves only by the position.
    /// </summary>
    private static Vector3 TransformPosition(WorkspaceRenderMesh renderMesh, Vector3 position)
    {
        var pivot = new Vector3(
            (float)((renderMesh.SourceBounds.MinX + renderMesh.SourceBounds.MaxX) / 2),
            (float)((renderMesh.SourceBounds.MinY + renderMesh.SourceBounds.MaxY) / 2),
            (float)renderMesh.SourceBounds.MinZ);
        ModelTransformState transform = renderMesh.Transform;
        // System.Numerics uses row vectors, so scale times rotation applies the scale first, then
        // the rotation.
        return Vector3.Transform(position - pivot,
                Matrix4x4.CreateScale((float)transform.EffectiveScaleX, (float)transform.EffectiveScaleY, (float)transform.EffectiveScaleZ) *
                CreateRotationMatrix(transform)) +
            pivot + new Vector3((float)transform.PositionX, (float)transform.PositionY, (float)transform.PositionZ);
    }

    /// <summary>
    /// With row vectors the product applies the X rotation first, then Y, then Z. Angles are stored
    /// in degrees and converted per axis.
    /// </summary>
    private static Matrix4x4 CreateRotationMatrix(ModelTransformState transform)
    {
        return Matrix4x4.CreateRotationX(ToRadians(transform.RotationX)) *
            Matrix4x4.CreateRotationY(ToRadians(transform.RotationY)) *
            Matrix4x4.CreateRotationZ(ToRadians(transform.RotationZ));
    }

    private static Vector3 ToVector(CadVector3 value)
    {
        // Narrows each double component to float for System.Numerics.
        return new Vector3((float)value.X, (float)value.Y, (float)value.Z);
    }

    /// <summary>
    /// Compares modifiers field by field. Slicing overrides are sorted by key before comparison, so
    /// dictionary enumeration order does not matter, while each key and value must still match
    /// exactly.
    /// </summary>
    private static bool ModifierSemanticallyEquals(WorkspaceModifierSnapshot first, WorkspaceModifierSnapshot second)
    {
        return first.Id == second.Id && first.ParentObjectId == second.ParentObjectId &&
            string.Equals(first.Name, second.Name, StringComparison.Ordinal) && first.Role == second.Role &&
            first.Bounds == second.Bounds &&
            first.SlicingOverrides.OrderBy(item => item.Key, StringComparer.Ordinal)
                .SequenceEqual(second.SlicingOverrides.OrderBy(item => item.Key, StringComparer.Ordinal));
    }

    private static float ToRadians(double degrees)
    {
        // Converts degrees to single-precision radians; 90 becomes about 1.5708.
        return (float)(degrees * Math.PI / 180);
    }
}
