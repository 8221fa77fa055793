/*
 * Drives assembly image export and assembly inspection for the CAD editor view model. Image export
 * goes through a host-supplied delegate with a linked cancellation source, and localized status
 * keys report progress, completion, cancellation or a failure sorted by exception type. Inspection
 * state is tied to the document's project id and revision. Cached compiled part meshes, the
 * inspection source and its results are compared with the live document, and they are dropped,
 * cancelled or marked stale when either value differs. A PropertyChanged handler, attached lazily
 * and only once, turns property changes into dependent notifications for measure targets, anchor
 * measurement and the section range.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using TorviNia.Core.Editing;
using TorviNia.Core.Exporting;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Squared Euclidean distance with no square root; for example, (0,0,0) to (1,2,2) gives 1 + 4
    /// + 4 = 9.
    /// </summary>
    private static double DistanceSquared(CadVector3 a, CadVector3 b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        var dz = a.Z - b.Z;
        return dx * dx + dy * dy + dz * dz;
    }
    /// <summary>
    /// Passes current and total as format arguments to the ImageProgress status text.
    /// </summary>
    internal void ReportAssemblyImageProgress(int current, int total) => SetAssemblyImageStatus(
        "Design.Assembly.Ui.Status.ImageProgress",
        current,
        total);
    /// <summary>
    /// Storing the directory here makes RequestAssemblyImagesAsync choose the ImageDonePath status
    /// once the host delegate returns; the path is also shown in the details text.
    /// </summary>
    internal void MarkAssemblyImagesPublished(string directory)
    {
        _assemblyImagePublishedPath = directory;
        AssemblyImageDetails = directory;
    }
    [RelayCommand]
    private void CancelAssemblyImages() => _assemblyImageCancellation?.Cancel();

    public CadDocument AssemblySourceDocument => _session.Document;

    public Func<string, CadAssemblyView> CaptureAssemblyView { get; set; }

    public Action<CadAssemblyView> RestoreAssemblyView { get; set; }

    /// <summary>
    /// Must be assigned before an export; when it is null, RequestAssemblyImagesAsync reports an
    /// InvalidOperationException as a failed export.
    /// </summary>
    public Func<bool, CancellationToken, Task> ExportAssemblyImages { get; set; }

    /// <summary>
    /// Gives an empty list when the document has no assembly.
    /// </summary>
    public IReadOnlyList<CadAssemblyView> AssemblyViews =>
        _session.Document.Assembly?.Views ?? [];

    public string AssemblySaveViewText =>
        CadTexts["Design.Assembly.Ui.SaveViewText1"];

    public string AssemblyRestoreViewText =>
        CadTexts["Design.Assembly.Ui.RestoreViewText1"];

    public string AssemblyImageText =>
        CadTexts["Design.Assembly.Ui.ImageText1"];

    public string AssemblyImagesText =>
        CadTexts["Design.Assembly.Ui.ImagesText1"];

    public string AssemblyViewNameLabel =>
        CadTexts["Design.Assembly.Ui.ViewNameLabel"];

    [RelayCommand]
    private Task ExportAssemblyImageAsync(CancellationToken token) =>
        RequestAssemblyImagesAsync(all: false, token);
    [RelayCommand]
    private Task ExportAllAssemblyImagesAsync(CancellationToken token) =>
        RequestAssemblyImagesAsync(all: true, token);
    /// <summary>
    /// Shared by the single-image and all-images commands; all is passed unchanged to the host
    /// delegate.
    /// </summary>
    private async Task RequestAssemblyImagesAsync(bool all, CancellationToken token)
    {
        // Re-entry guard: a request made while an export runs returns at once and leaves the
        // running export's cancellation source in place.
        if (IsAssemblyImageExporting) {
            return;
        }

        // Playback is stopped and the previous error and detail texts are cleared before any check
        // can fail.
        PauseAssembly();
        AssemblyError = "";
        AssemblyImageDetails = "";
        try {
            // An unsaved step draft blocks export; the exception built from the key falls into the
            // failure handling below only if its type is one of the filtered ones.
            if (HasAssemblyStepDraft) {
                throw AssemblyFailure("Design.Assembly.Ui.Error.StepDraftPending");
            }

            if (ExportAssemblyImages == null) {
                throw new InvalidOperationException("图片输出宿主不可用。");
            }

            IsBusy = true;
            // Linked to the command token, so either the command's own cancellation or
            // CancelAssemblyImages stops the host delegate.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            _assemblyImageCancellation = cancellation;
            // Cleared before the call, so only a directory published during this export selects
            // the path-bearing status.
            _assemblyImagePublishedPath = null;
            IsAssemblyImageExporting = true;
            SetAssemblyImageStatus("Design.Assembly.Ui.Status.ImageWorking");
            await ExportAssemblyImages(all, cancellation.Token);
            if (_assemblyImagePublishedPath is { } directory) {
                SetAssemblyImageStatus("Design.Assembly.Ui.Status.ImageDonePath", directory);
            }
            else {
                SetAssemblyImageStatus("Design.Assembly.Ui.Status.ImageDone");
            }
        }
        catch (OperationCanceledException) {
            SetAssemblyImageStatus("Design.Assembly.Ui.Status.ImageCancelled");
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException
                or InvalidOperationException or InvalidDataException
        ) {
            // The detail text always receives the failure text; only the status line depends on
            // the exception type.
            AssemblyImageDetails = AssemblyFailureText(error);
            if (error is UnauthorizedAccessException) {
                SetAssemblyImageStatus("Design.Assembly.Ui.Status.ImageFailedAccess");
            }
            else if (error is IOException && error.Message ==
                CadTexts["Design.Assembly.Ui.Error.ImageTargetExists"]) {
                // An IOException whose message equals the localized target-exists text is shown
                // verbatim, while any other IOException gets the generic IO status.
                SetAssemblyImageStatus("Design.Assembly.Ui.Status.ImageFailed", error.Message);
            }
            else if (error is IOException) {
                SetAssemblyImageStatus("Design.Assembly.Ui.Status.ImageFailedIo");
            }
            else {
                SetAssemblyImageStatus(
                    "Design.Assembly.Ui.Status.ImageFailed", AssemblyFailureText(error));
            }
        }
        finally {
            // Runs after success, cancellation and handled failures, and also before an unfiltered
            // exception propagates, so the busy and exporting flags never stay set.
            _assemblyImageCancellation = null;
            IsAssemblyImageExporting = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sets the explosion time, then refreshes the preview. When clean is true, it rewrites the
    /// refreshed snapshot so that no object, triangle or render mesh is marked selected; the
    /// document's own selection is not changed.
    /// </summary>
    public async Task ShowAssemblyFrameAsync(
        double seconds, CancellationToken token, bool clean = false)
    {
        AssemblyViewActive = true;
        AssemblyExplosionTime = seconds;
        await RefreshPreviewAsync(token, false, true);
        // Runs only when the refresh left a snapshot; with clean false the snapshot keeps its
        // selection flags.
        if (clean && PreviewSnapshot is { } snapshot) {
            PreviewSnapshot = snapshot with
            {
                SelectedObjectId = null,
                SelectedObjectIds = [],
                Objects = snapshot.Objects.Select(x => x with
                {
                    IsSelected = false,
                    IsPrimarySelected = false
                }).ToArray(),
                PreviewTriangles = snapshot.PreviewTriangles.Select(x => x with { Selected = false })
                    .ToArray(),
                RenderMeshes = snapshot.RenderMeshes.Select(x => x with { Selected = false })
                    .ToArray()
            };
        }
    }

    public string AssemblyInspectText =>
        CadTexts["Design.Assembly.Ui.InspectText1"];

    public string AssemblyCancelInspectionText =>
        CadTexts["Design.Assembly.Ui.CancelInspectionText1"];

    public string AssemblyNearText =>
        CadTexts["Design.Assembly.Ui.NearText1"];

    /// <summary>
    /// Inspection needs the assembly editor, with no playback running and no busy operation.
    /// </summary>
    public bool CanUseAssemblyInspection =>
        IsAssemblyEditor && !IsAssemblyPlaying && !IsBusy;

    /// <summary>
    /// Needs at least two occurrences because the measurements compare pairs; a document with no
    /// assembly counts as zero.
    /// </summary>
    public bool CanInspectAssembly =>
        CanUseAssemblyInspection && !IsAssemblyInspecting
        && (_session.Document.Assembly?.Occurrences.Count ?? 0) >= 2;

    public bool CanInspectSelectedAssemblyPart =>
        CanInspectAssembly && SelectedAssemblyPart != null;

    /// <summary>
    /// False until an inspection has recorded a revision; after that it is true whenever the
    /// project id or the revision differs from the live document.
    /// </summary>
    public bool AssemblyInspectionStale =>
        _assemblyInspectionRevision.HasValue
        && (_assemblyInspectionProject != _session.Document.ProjectId
            || _assemblyInspectionRevision.Value != _session.Document.Revision);

    public bool HasAssemblyInspectionRows => AssemblyInspectionRows.Count > 0;

    /// <summary>
    /// Every part except the selected one. The cached array is replaced only when its contents
    /// differ, so a binding receives the same instance for an unchanged list.
    /// </summary>
    public IReadOnlyList<AssemblyPartChoice> AssemblyMeasureTargets
    {
        get
        {
            EnsureAssemblyInspectionHooks();
            var next = AssemblyParts.Where(p => p.Id != SelectedAssemblyPart?.Id).ToArray();
            if (!_assemblyMeasureTargets.SequenceEqual(next))
            {
                _assemblyMeasureTargets = next;
            }
            return _assemblyMeasureTargets;
        }
    }

    /// <summary>
    /// Formatted when read, so a language change needs only a PropertyChanged notification for this
    /// name.
    /// </summary>
    public string AssemblyPartMeasurement =>
        _assemblyPartMeasurementMessage.Format(CadTexts);

    /// <summary>
    /// Recomputed on every read; it is null when an anchor is unset or cannot be found, or when
    /// placement evaluation fails.
    /// </summary>
    public AssemblyAnchorDistanceReport AssemblyAnchorDistance =>
        ComputeAssemblyAnchorDistance();

    public string AssemblyAnchorMeasurement
    {
        get
        {
            var report = AssemblyAnchorDistance;
            // Shows the initial prompt unless a report exists and both anchor choices are set.
            return report is null
                || AssemblyChildAnchor is not { } child
                || AssemblyParentAnchor is not { } parent
                ? CadTexts["Design.Assembly.Inspection.AnchorInitial"]
                : CadTexts.Format(
                    "Design.Assembly.Inspection.AnchorResult",
                    child.Text,
                    parent.Text,
                    report.OriginDistance,
                    report.AxisAngleDegrees,
                    report.AxisSpacing);
        }
    }

    public string AssemblySectionValueText =>
        CadTexts.Format(
            "Design.Assembly.Inspection.SectionValue",
            AssemblySectionHeight);

    /// <summary>
    /// Several entry points call this because subscription is lazy; the flag prevents a second
    /// registration, which would double every notification.
    /// </summary>
    private void EnsureAssemblyInspectionHooks()
    {
        if (_assemblyInspectionHooked)
        {
            return;
        }

        _assemblyInspectionHooked = true;
        PropertyChanged += OnAssemblyInspectionPropertyChanged;
    }

    /// <summary>
    /// None of the names this handler raises are cases in its own switch, so its notifications do
    /// not re-enter it.
    /// </summary>
    private void OnAssemblyInspectionPropertyChanged(object sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AssemblyParts):
            case nameof(SelectedAssemblyPart):
                RefreshAssemblyMeasureTargets();
                OnPropertyChanged(nameof(CanInspectSelectedAssemblyPart));
                NotifyAssemblyAnchorMeasurement();
                break;
            case nameof(AssemblyParentAnchor):
            case nameof(AssemblyChildAnchor):
                NotifyAssemblyAnchorMeasurement();
                break;
            case nameof(AssemblySectionEnabled):
                // The section range is computed on the first enable when no geometry is cached;
                // the call is fire-and-forget and swallows its expected errors.
                if (AssemblySectionEnabled && _assemblyInspectionGeometry is null)
                {
                    _ = RefreshAssemblySectionRangeAsync();
                }
                break;
            case nameof(AssemblySectionHeight):
                OnPropertyChanged(nameof(AssemblySectionValueText));
                break;
            case nameof(IsAssemblyPlaying):
            case nameof(IsBusy):
            case nameof(IsAssemblyEditor):
                NotifyAssemblyInspectionAvailability();
                break;
            // A change notification for AssemblyInspectText is handled as a language change, so
            // the inspection rows and every localized measurement text are refreshed.
            case nameof(AssemblyInspectText):
                foreach (var row in AssemblyInspectionRows)
                {
                    row.RefreshLanguage(CadTexts);
                }
                OnPropertyChanged(nameof(AssemblyPartMeasurement));
                OnPropertyChanged(nameof(AssemblySectionValueText));
                NotifyAssemblyAnchorMeasurement();
                break;
        }
    }

    private void NotifyAssemblyInspectionAvailability()
    {
        foreach (var name in new[]
        {
            nameof(CanUseAssemblyInspection),
            nameof(CanInspectAssembly),
            nameof(CanInspectSelectedAssemblyPart)
        })
        {
            OnPropertyChanged(name);
        }
    }

    private void NotifyAssemblyAnchorMeasurement()
    {
        OnPropertyChanged(nameof(AssemblyAnchorDistance));
        OnPropertyChanged(nameof(AssemblyAnchorMeasurement));
    }

    /// <summary>
    /// Keeps the measure target by id across rebuilds; when that part is no longer a candidate (for
    /// example because it is now the selected part), the target becomes null. When the target
    /// object is unchanged, the measurement is scheduled here.
    /// </summary>
    private void RefreshAssemblyMeasureTargets()
    {
        var previous = AssemblyMeasureTarget?.Id;
        OnPropertyChanged(nameof(AssemblyMeasureTargets));
        var next = AssemblyMeasureTargets.FirstOrDefault(p => p.Id == previous);
        if (next != AssemblyMeasureTarget)
        {
            AssemblyMeasureTarget = next;
        }
        else
        {
            ScheduleAssemblyPartMeasurement();
        }
    }

    /// <summary>
    /// Drops cached geometry built for another project or revision, cancels a running inspection
    /// whose source is outdated, and marks finished results stale.
    /// </summary>
    private void InvalidateAssemblyInspection()
    {
        EnsureAssemblyInspectionHooks();
        var document = _session.Document;
        if (_assemblyInspectionGeometry is (var projectId, var revision, _)
            && (projectId != document.ProjectId || revision != document.Revision))
        {
            _assemblyInspectionGeometry = null;
        }
        // Stale needs a recorded source; with no inspection source it stays false.
        bool stale = _assemblyInspectionSource is (var sourceProject, var sourceRevision)
            && (sourceProject != document.ProjectId || sourceRevision != document.Revision);
        if (stale && _assemblyInspectionCancellation != null)
        {
            _assemblyInspectionCancellation.Cancel();
        }
        if (stale && _assemblyInspectionRevision.HasValue)
        {
            OnPropertyChanged(nameof(AssemblyInspectionStale));
            SetAssemblyInspectionSummary("Design.Assembly.Inspection.Stale");
        }
        NotifyAssemblyInspectionAvailability();
        NotifyAssemblyAnchorMeasurement();
        // Remeasures when the source is outdated or no inspection has run yet.
        if (stale || _assemblyInspectionSource is null) {
            ScheduleAssemblyPartMeasurement();
        }
    }

    [RelayCommand]
    private void CancelAssemblyInspection() => _assemblyInspectionCancellation?.Cancel();

    private void ScheduleAssemblyPartMeasurement()
    {
        EnsureAssemblyInspectionHooks();
        // Fire-and-forget; the returned task is discarded.
        _ = MeasureAssemblyPartsAsync();
    }

    // The pair measurement runs in its live form (InspectAssemblySelectionAsync, CadEditorViewModel.InspectTopology.cs); the
    // earlier worker-queue form stands in CadEditorViewModel.AssemblyInspection.Unused.cs.
    public Task MeasureAssemblyPartsAsync() => InspectAssemblySelectionAsync();

    private void SetAssemblyPartMeasurement(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _assemblyPartMeasurementMessage, message, nameof(AssemblyPartMeasurement));

    /// <summary>
    /// Transforms both local meshes by their poses; an indexer lookup throws KeyNotFoundException
    /// if a part has no pose. Each axis gap is the separation between the two bounding boxes, 0
    /// when they overlap. Gap is the Euclidean norm of the three axis gaps, CenterDistance is the
    /// distance between the box centres, and SurfaceDistance comes from CadMeshBoolean.
    /// </summary>
    private static AssemblyPartDistanceReport MeasureAssemblyParts(
        DesktopAssemblyPartMesh first, DesktopAssemblyPartMesh second,
        IReadOnlyDictionary<Guid, CadRigidPose> poses,
        CancellationToken token)
    {
        var firstMesh = DesktopAssemblyGeometry.Transform(first.LocalMesh, poses[first.PartId]);
        var secondMesh = DesktopAssemblyGeometry.Transform(second.LocalMesh, poses[second.PartId]);
        var (firstMin, firstMax) = MeshBounds(firstMesh);
        var (secondMin, secondMax) = MeshBounds(secondMesh);
        // Example: X ranges [0,10] and [15,20] give max(0, max(0-20, 15-10)) = 5, and [0,10] and
        // [5,20] give 0.
        double Gap(double lowA, double highA, double lowB, double highB) =>
            Math.Max(0, Math.Max(lowA - highB, lowB - highA));

        var gapX = Gap(firstMin.X, firstMax.X, secondMin.X, secondMax.X);
        var gapY = Gap(firstMin.Y, firstMax.Y, secondMin.Y, secondMax.Y);
        var gapZ = Gap(firstMin.Z, firstMax.Z, secondMin.Z, secondMax.Z);
        // Half the difference of the min+max sums equals the difference of the box centres.
        var centerOffset = new CadVector3(
            (firstMin.X + firstMax.X - secondMin.X - secondMax.X) / 2,
            (firstMin.Y + firstMax.Y - secondMin.Y - secondMax.Y) / 2,
            (firstMin.Z + firstMax.Z - secondMin.Z - secondMax.Z) / 2);
        // Called with the fixed 2_000_000 argument and the caller's token, so cancellation can
        // stop the surface search.
        var surfaceDistance = CadMeshBoolean.MeasureAssemblySurfaceDistance(
            firstMesh, secondMesh, 2_000_000, token);
        return new AssemblyPartDistanceReport(
            GapX: gapX, GapY: gapY, GapZ: gapZ,
            Gap: Math.Sqrt(gapX * gapX + gapY * gapY + gapZ * gapZ),
            CenterDistance: VectorLength(centerOffset),
            SurfaceDistance: surfaceDistance.DistanceMm);
    }

    /// <summary>
    /// Axis-aligned bounds of the mesh vertices. Checking only X is enough: all axes are updated in
    /// the same loop, so X stays infinite exactly when there are no vertices, and
    /// InvalidOperationException is thrown.
    /// </summary>
    private static (CadVector3 Min, CadVector3 Max) MeshBounds(CadMeshData mesh)
    {
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity,
            minZ = double.PositiveInfinity, maxX = double.NegativeInfinity,
            maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
        foreach (var vertex in mesh.Vertices) {
            var p = vertex.Position;
            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
            maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
        }
        if (!double.IsFinite(minX) || !double.IsFinite(maxX)) {
            throw new InvalidOperationException("零件网格没有顶点，无法测量。");
        }
        return (new CadVector3(minX, minY, minZ), new CadVector3(maxX, maxY, maxZ));
    }

    /// <summary>
    /// Resolves both selected anchors by id in the live document, and returns null if the assembly
    /// or an anchor is missing, placement throws InvalidDataException, or an anchor's occurrence
    /// has no pose.
    /// </summary>
    private AssemblyAnchorDistanceReport ComputeAssemblyAnchorDistance()
    {
        var assembly = _session.Document.Assembly;
        var child = assembly?.Anchors.FirstOrDefault(
            x => x.Id == AssemblyChildAnchor?.Id)
            ?? null;
        var parent = assembly?.Anchors.FirstOrDefault(
            x => x.Id == AssemblyParentAnchor?.Id)
            ?? null;
        if (assembly is null || child is null || parent is null) {
            return null;
        }
        IReadOnlyDictionary<Guid, CadRigidPose> poses;
        try {
            poses = CadAssemblyPlacement.Evaluate(assembly);
        }
        catch (InvalidDataException) {
            return null;
        }
        if (!poses.TryGetValue(child.OccurrenceId, out var childPose)
            || !poses.TryGetValue(parent.OccurrenceId, out var parentPose)) {
            return null;
        }
        // Compose places each anchor's local frame in assembly space using its occurrence pose.
        var childFrame = childPose.Compose(child.Frame);
        var parentFrame = parentPose.Compose(parent.Frame);
        var delta = childFrame.Origin - parentFrame.Origin;
        // The Z-axis dot product is treated as a cosine and clamped to [-1, 1], because rounding
        // just past ±1 would make Acos return NaN.
        var zAngle = Math.Acos(Math.Clamp(
            VectorDot(childFrame.Z, parentFrame.Z), -1, 1)) * 180 / Math.PI;
        // Skew case: the spacing is |delta·(a×b)|/|a×b|. For example, Z axes (0,0,1) and (1,0,0)
        // give the cross product (0,1,0) with length 1, so delta (3,4,5) gives a spacing of 4.
        // Parallel case: with parent Z (0,0,1), the same delta loses its Z part and gives
        // |(3,4,0)| = 5.
        var axis = VectorCross(childFrame.Z, parentFrame.Z);
        var axisLength = VectorLength(axis);
        // 两锚点 Z 轴接近平行时，
        // 沿轴间距投影为零，改为垂直于轴的偏置距离；一般轴向关系保持投影约定。
        var axisSpacing = axisLength < SplitCollarAxisRotationTolerance
            ? VectorLength(delta - VectorScale(
                parentFrame.Z, VectorDot(delta, parentFrame.Z)))
            : Math.Abs(VectorDot(delta, axis)) / axisLength;
        return new AssemblyAnchorDistanceReport(
            OriginDistance: VectorLength(delta),
            AxisAngleDegrees: zAngle,
            AxisSpacing: axisSpacing);
    }

    /// <summary>
    /// Compiled meshes are cached per project id and revision, and a hit skips compilation. After
    /// compiling, the token is checked before caching, so a cancelled run stores nothing and leaves
    /// the section range unchanged.
    /// </summary>
    private async Task<IReadOnlyList<DesktopAssemblyPartMesh>>
        GetAssemblyInspectionGeometryAsync(CadDocument source, CancellationToken token)
    {
        if (_assemblyInspectionGeometry is (var projectId, var revision, var cached)
            && projectId == source.ProjectId
            && revision == source.Revision)
        {
            return cached;
        }
        var parts = await _meshCompiler.CompileAssemblyPartsAsync(source, token);
        token.ThrowIfCancellationRequested();
        _assemblyInspectionGeometry =
            (source.ProjectId, source.Revision, parts);
        UpdateAssemblySectionRange(source, parts);
        return parts;
    }

    /// <summary>
    /// Uses a detached snapshot and no cancellation; only the listed exception types are swallowed.
    /// </summary>
    private async Task RefreshAssemblySectionRangeAsync()
    {
        try
        {
            await GetAssemblyInspectionGeometryAsync(
                _session.Document.CreateDetachedSnapshot(), CancellationToken.None);
        }
        catch (Exception error) when (error is InvalidDataException
            or InvalidOperationException or ArgumentException or OperationCanceledException)
        {
            // 范围探测失败不应打断工程界面。
        }
    }

    /// <summary>
    /// Finds the Z extent of all posed part vertices, skipping parts without a pose, and pads it
    /// outward by one after rounding. For example, Z from 2.3 to 17.8 gives a minimum of 1 and a
    /// maximum of 19. The current height is then clamped into the new range.
    /// </summary>
    private void UpdateAssemblySectionRange(
        CadDocument source, IReadOnlyList<DesktopAssemblyPartMesh> parts)
    {
        // With no assembly or no parts, the previous range is kept.
        if (source.Assembly is null || parts.Count == 0)
        {
            return;
        }
        IReadOnlyDictionary<Guid, CadRigidPose> poses;
        try
        {
            poses = CadAssemblyPlacement.Evaluate(source.Assembly);
        }
        catch (InvalidDataException)
        {
            return;
        }
        double minimum = double.PositiveInfinity;
        double maximum = double.NegativeInfinity;
        foreach (var part in parts)
        {
            if (!poses.TryGetValue(part.PartId, out var pose))
            {
                continue;
            }
            foreach (var vertex in part.LocalMesh.Vertices)
            {
                var world = pose.Point(vertex.Position).Z;
                minimum = Math.Min(minimum, world);
                maximum = Math.Max(maximum, world);
            }
        }
        // Returns unchanged when no vertex was visited.
        if (!double.IsFinite(minimum) || !double.IsFinite(maximum))
        {
            return;
        }
        AssemblySectionMinimum = Math.Floor(minimum) - 1;
        AssemblySectionMaximum = Math.Ceiling(maximum) + 1;
        AssemblySectionHeight = Math.Clamp(
            AssemblySectionHeight,
            AssemblySectionMinimum, AssemblySectionMaximum);
    }

    private static double VectorDot(CadVector3 a, CadVector3 b) =>
        a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>
    /// Right-handed cross product; its length is |a||b|sin θ, which is what the anchor axis spacing
    /// divides by.
    /// </summary>
    private static CadVector3 VectorCross(CadVector3 a, CadVector3 b) =>
        new(
            a.Y * b.Z - a.Z * b.Y,
            a.Z * b.X - a.X * b.Z,
            a.X * b.Y - a.Y * b.X);
}
