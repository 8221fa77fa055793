/*
 * Builds the planter reference overlays and runs two kinds of preview for the CAD editor. The
 * overlay iterator turns the planter model's tray, water capacity, reference polygon and obstacle
 * into lists of 3D points, each with a visibility flag, an optional label and an optional style.
 * The numeric transform preview works out a new transform off the UI thread, can cancel it, and
 * hands the result to UI-thread callbacks along with the generation it started under. The external
 * template preview loads a proposal into the session, refreshes the view, and discards the
 * proposal again if its triangle count is too high.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Lazy iterator: closed outlines and labelled items come with the flag true, vertical edge
    /// lines with false; style is "danger" or null.
    /// </summary>
    private static IEnumerable<(CadVector3[] Coordinates, bool Visible, string Label, string Style)> EnumeratePlanterReferenceOverlays(PlanterModel model)
    {
        var tray = model.Tray;
        // Every overlay is placed from the tray's bottom and half extents, so a model without a
        // tray yields nothing.
        if (tray is null)
        {
            yield break;
        }
        double halfX = tray.Hx;
        double halfY = tray.Hy;
        if (model.Water.Used && model.Capacity is { } capacity && capacity.H is { } waterHeight)
        {
            // The plane sits at the effective capacity, not at H; e.g. bottom 10 and Effective 40
            // put the rectangle at z=50, spanning ±Hx by ±Hy.
            double level = tray.Bottom + capacity.Effective;
            CadVector3[] coordinates = new CadVector3[4]
            {
                new CadVector3(-halfX, -halfY, level),
                new CadVector3(halfX, -halfY, level),
                new CadVector3(halfX, halfY, level),
                new CadVector3(-halfX, halfY, level)
            };
            yield return (coordinates, true, UiTexts.Format("Planter.Ref.Water", PnMm(waterHeight), PnMm(capacity.Effective)), capacity.Over ? "danger" : null);
        }

        var reference = model.Reference;
        if (reference is not null && reference.Used)
        {
            var polygon = reference.Polygon;
            // An outline needs at least three points, so shorter polygons draw nothing.
            if (polygon is not null && polygon.Count >= 3)
            {
                // Only an explicit Fits of false marks the reference as danger; a null Fits leaves
                // it unstyled.
                string style = reference.Fits == false ? "danger" : null;
                double bottom = tray.Bottom;
                // Without Hz, the prism reaches the full tray height Ht.
                double top = tray.Bottom + (reference.Hz ?? tray.Ht);
                string target = reference.Hz is { } height
                    ? UiTexts.Format("Planter.Dim.RefHeight", PnMm(height))
                    : UiTexts["Planter.Arg.cov.none"];
                yield return (PlanterOutlineAt(top, polygon), true, UiTexts.Format("Planter.Dim.RefTarget", target), style);
                yield return (PlanterOutlineAt(bottom, polygon), true, null, style);
                // Draws about four vertical edges: 10 points give step 2 and edges at indices 0,
                // 2, 4, 6 and 8, while 3 points give step max(1,0)=1 and an edge at every point.
                int step = Math.Max(1, polygon.Count / 4);
                for (int index = 0; index < polygon.Count; index += step)
                {
                    yield return (new CadVector3[2]
                    {
                        new CadVector3(polygon[index].Item1, polygon[index].Item2, bottom),
                        new CadVector3(polygon[index].Item1, polygon[index].Item2, top)
                    }, false, null, style);
                }
            }
        }

        if (model.Fixture is { } fixture && fixture.Obstacle is { } obstacle && fixture.ObstacleUsed)
        {
            // The obstacle is flagged as danger when any path interval is marked External.
            string style = model.Path is { } path && path.Intervals.Any(hit => hit.External) ? "danger" : null;
            CadVector3[] lower = PlanterObstacleOutlineAt(obstacle.Item5, obstacle);
            CadVector3[] upper = PlanterObstacleOutlineAt(obstacle.Item6, obstacle);
            yield return (upper, true, UiTexts["Planter.Ref.Obstacle"], style);
            yield return (lower, true, null, style);
            // Joins the first four points of each outline, so the obstacle outline must have at
            // least four points.
            for (int corner = 0; corner < 4; corner++)
            {
                yield return (new CadVector3[2] { lower[corner], upper[corner] }, false, null, style);
            }
        }
    }

    private async Task PreviewActualNumericTransformAsync(CadDocument document, CadObject item, string kind, TransformAxis axis, double value)
    {
        // Generation, baseline and aspect lock are all read before the first await, so later
        // changes don't affect this run.
        var generation = _actualNumericPreviewGeneration;
        var baseline = _numericPreviewBaseline;
        var cancellation = new CancellationTokenSource();
        _actualNumericPreviewCancellation = cancellation;
        // Auto-drop applies only to rotation and size edits in the simple editor with auto-drop
        // enabled.
        bool dropToFloor = IsSimpleEditor && IsSimpleAutoDropEnabled && (kind == "rotation" || kind == "size");
        bool aspectLocked = IsSizeAspectLocked;
        try
        {
            try
            {
                // Cached dimensions are used first; the mesh is measured only when none exist.
                DesktopCadObjectDimensions dimensions = CurrentDimensions(item)
                    ?? await _meshCompiler.MeasureObjectDimensionsAsync(item, cancellation.Token);
                CadTransform before = item.Transform;
                CadVector3 localSize = dimensions.LocalSize;
                CadVector3 axisSize = ReplaceAxis(localSize, axis, value);
                // Local size 20 on the axis with value 30 gives ratio 1.5; with the aspect locked,
                // all three axes are scaled by 1.5.
                double ratio = value / GetAxisSize(localSize, axis);
                CadTransform next;
                switch (kind)
                {
                    case "position":
                        next = before with { Position = ReplaceAxis(before.Position, axis, value) };
                        break;
                    case "rotation":
                        next = before with { RotationDegrees = ReplaceAxis(before.RotationDegrees, axis, value) };
                        break;
                    // A size of zero or less falls through to the default case and keeps the
                    // transform as it was.
                    case "size" when value > 0.0:
                        next = before with
                        {
                            Size = dimensions.ScaleForLocalSize(aspectLocked
                                ? new CadVector3(localSize.X * ratio, localSize.Y * ratio, localSize.Z * ratio)
                                : axisSize)
                        };
                        break;
                    default:
                        next = before;
                        break;
                }

                if (dropToFloor)
                {
                    // Measures again with the candidate transform, then subtracts MinZ from Z so
                    // the lowest point lands at zero; a MinZ of -3 raises Z by 3.
                    DesktopCadObjectDimensions dropped = await _meshCompiler.MeasureObjectDimensionsAsync(item with { Transform = next }, cancellation.Token);
                    next = next with
                    {
                        Position = next.Position with { Z = next.Position.Z - dropped.WorldBounds.MinZ }
                    };
                }

                // Checked after the last await, so a cancelled run never reaches the apply step.
                cancellation.Token.ThrowIfCancellationRequested();
                await Dispatcher.UIThread.InvokeAsync(() => ApplyActualNumericPreview(document, item, generation, baseline, before, next));
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception error)
            {
                await Dispatcher.UIThread.InvokeAsync(() => ReportActualNumericPreviewFailure(document, item, generation, error));
            }
        }
        finally
        {
            // Runs on success, cancellation and failure alike, always with this run's generation
            // and cancellation source.
            await Dispatcher.UIThread.InvokeAsync(() => FinishActualNumericPreview(generation, cancellation));
        }
    }

    private async Task PreviewExternalTemplateAsync(DesignTemplateDefinition template, TemplateGenerationProposal proposal, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(template, "template");
        ArgumentNullException.ThrowIfNull(proposal, "proposal");
        ClearTemplateReedit();
        // The session must hold the proposal before the presentation context, tree and preview are
        // refreshed from it.
        await _session.PreviewExternalTemplateProposalAsync(proposal, SelectedTemplateInsertModeOption.Mode, cancellationToken);
        SetTemplatePresentationContext(template.Name, proposal.Document.Objects.Select((CadObject item) => item.Id));
        IsTemplatePreviewStale = false;
        RefreshObjectTree();
        await RefreshPreviewAsync(cancellationToken, true, true, null);
        ModelWorkspaceSnapshot? previewSnapshot = PreviewSnapshot;
        // With no snapshot the count is 0, so the limit check passes.
        int triangleCount = previewSnapshot != null ? previewSnapshot.Plates.Sum((WorkspacePlateSummary plate) => plate.TriangleCount) : 0;
        if (triangleCount > 250000)
        {
            // Discards the proposal and refreshes first, so the view no longer shows it when the
            // exception propagates.
            _session.DiscardTemplateProposal();
            ClearTemplatePresentationContext();
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken, true, true, null);
            throw new InvalidOperationException($"在线模板预览包含 {triangleCount} 个三角面，超过 250000 的安全上限。");
        }
        CadTemplateInsertMode mode = SelectedTemplateInsertModeOption.Mode;
        // AddToCurrent and NewPart show the "add" status; every other mode shows the "replace"
        // status.
        bool isAddMode = mode == CadTemplateInsertMode.AddToCurrent || mode == CadTemplateInsertMode.NewPart;
        SetCadDisplayStatus(DesktopDisplayMessage.Resource(isAddMode ? "Cad.Status.TemplatePreviewAdd" : "Cad.Status.TemplatePreviewReplace", DesktopDisplayMessage.Raw(template.Name)), false);
    }
}
