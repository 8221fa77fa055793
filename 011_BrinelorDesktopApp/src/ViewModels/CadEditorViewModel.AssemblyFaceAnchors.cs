/*
 * Plays back an assembly's explosion steps, edits the step list, and turns faces picked on a
 * selected part into anchor drafts. LoadAssemblyFacesAsync compiles the part's mesh and finds
 * straight cylinders and convex planar faces. It fills dictionaries keyed by selection binding
 * with a frame and a display name. AddAssemblyFaceAnchor looks the clicked binding up in those
 * dictionaries and copies the frame into AssemblyValues as a draft. The face data and the draft
 * both remember the document they came from and are rejected once the project, revision or
 * selected part changes.
 */
using System.ComponentModel;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Editing;
using TorviNia.Core.Operations;
using TorviNia.Geometry;
using TorviNia.Importing;
using PriraFen.Modeling;
using Clipper2Lib;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// A positive direction plays forward and a negative one plays backward; playback needs no
    /// pending step draft, no active section, and a positive total duration.
    /// </summary>
    private void BeginAssemblyPlayback(int direction)
    {
        if (HasAssemblyStepDraft) { AssemblyError = CadTexts["Design.Assembly.Ui.Error.StepPreviewPending"]; return; }
        if (AssemblySectionEnabled) { AssemblyError = CadTexts["Design.Assembly.Ui.Error.SectionBeforePlay"]; return; }
        // A duration of zero or less means there are no steps to play.
        if (AssemblyExplosionDuration <= 0)
        {
            AssemblyError = CadTexts["Design.Assembly.Ui.Error.CreateStepFirst"];
            return;
        }
        PauseAssembly();
        // At the end of the timeline, play restarts from the start. For example, with duration 4,
        // time 4 and direction 1, playback begins at 0; playing backward from 0 jumps to the end
        // instead.
        if (direction > 0 && AssemblyExplosionTime >= AssemblyExplosionDuration) AssemblyExplosionTime = 0;
        if (direction < 0 && AssemblyExplosionTime <= 0) AssemblyExplosionTime = AssemblyExplosionDuration;
        _assemblyPlaybackDirection = direction;
        _assemblyPlaybackOrigin = AssemblyExplosionTime;
        // The timer is created once and reused, ticking every 33 ms. Each tick derives the time
        // from stopwatch elapsed time, not a tick count, so late ticks do not slow playback. For
        // example, origin 1.5, direction -1 and elapsed 0.5 give 1.0.
        _assemblyPlayback ??= new(TimeSpan.FromMilliseconds(33), DispatcherPriority.Background, (_, _) =>
        {
            AssemblyExplosionTime = Math.Clamp(_assemblyPlaybackOrigin + _assemblyPlaybackDirection * _assemblyPlaybackClock.Elapsed.TotalSeconds,
                0, AssemblyExplosionDuration);
            // Playback pauses itself on reaching either end of the clamped range.
            if (AssemblyExplosionTime <= 0.0 || AssemblyExplosionTime >= AssemblyExplosionDuration) PauseAssembly();
        });
        AssemblyViewActive = true; IsAssemblyOpen = false;
        // The clock restarts before the timer starts, so the first tick measures from
        // _assemblyPlaybackOrigin.
        _assemblyPlaybackClock.Restart(); _assemblyPlayback.Start(); NotifyAssemblyPresentation();
    }

    [RelayCommand]
    private void DeleteAssemblyStep()
    {
        // RequireStep runs inside the edit lambda for each element and throws when no step is
        // selected.
        EditAssemblySteps(list => list.Where(x => x.Id != RequireStep()).ToArray());
    }
    [RelayCommand]
    private void RenameAssemblyStep()
    {
        // Only the selected step is replaced, taking its name, description and duration from the
        // editor fields.
        EditAssemblySteps(list => list.Select(x => x.Id != RequireStep()
            ? x : x with
            {
                Name = AssemblyName,
                Description = AssemblyStepDescription,
                DurationSeconds = AssemblyStepDuration
            }).ToArray());
    }
    [RelayCommand]
    private void MoveAssemblyStepUp()
    {
        EditAssemblySteps(list =>
        {
            var a = list.ToArray();
            // If the step is already first (index 0) or not found (-1), the array is returned
            // unchanged, so EditAssemblySteps skips the update.
            var i = Array.FindIndex(a, x => x.Id == RequireStep());
            if (i > 0) (a[i], a[i - 1]) = (a[i - 1], a[i]);
            return a;
        });
    }
    private Guid RequireStep() =>
        (AssemblyStep ?? throw new InvalidOperationException("请选择展示步骤。")).Id;
    /// <summary>
    /// Pauses playback, applies the edit to the document's current steps, and writes the result
    /// back only if it differs; it then rewinds to time 0 and refreshes the step list.
    /// </summary>
    private void EditAssemblySteps(
        Func<IReadOnlyList<CadExplosionStep>, IReadOnlyList<CadExplosionStep>> edit,
        bool allowInlineDraft = false)
    {
        RunAssemblyEdit(() =>
        {
            PauseAssembly();
            var current = _session.Document.Assembly?.ExplosionSteps ?? throw new InvalidOperationException("没有展示步骤。");
            var changed = edit(current);
            // SequenceEqual uses the step records' value equality, so an edit that changes nothing
            // leaves the document untouched.
            if (current.SequenceEqual(changed)) return;
            _session.UpdateAssemblyPlacement(d => d with
            { Assembly = d.Assembly with { ExplosionSteps = changed } });
            AssemblyExplosionTime = 0;
            RefreshAssemblySteps();
        }, allowInlineDraft);
    }
    public bool HasAssemblyAnchorDraft => _assemblyAnchorDraftSource is not null;
    public string AssemblyCancelAnchorText => CadTexts["Design.Assembly.Ui.CancelAnchorText1"];
    /// <summary>
    /// Face picking is active only in the assembly editor, with the anchor action chosen and
    /// recognized faces loaded.
    /// </summary>
    private bool HasAssemblyFacePicking =>
        IsAssemblyEditor && AssemblyAction?.Id == "anchor" && _assemblyFaceVisuals.Count > 0;
    [RelayCommand]
    private async Task LoadAssemblyFacesAsync(CancellationToken token)
    {
        ClearAssemblyFaces();
        if (!CanEditAssembly || SelectedAssemblyPart is not { } part) { AssemblyError = CadTexts["Design.Assembly.Ui.Error.SelectPartForFaces"]; return; }
        // This snapshot is compared after the awaits to detect edits or selection changes made
        // meanwhile.
        var source = _session.Document;
        try
        {
            IsBusy = true;
            var compiled = await _meshCompiler.CompileAssemblyPartsAsync(source, token, part.Id);
            // Compilation was requested for one part id; any other result count throws and is
            // reported through the handler below.
            var geometry = compiled.Single();
            var cylinders = await Task.Run(() => DesktopAssemblyCylinderRecognition.Inspect(geometry.LocalMesh, token), token);
            IReadOnlyList<CadTopologySelectionCandidate> candidates = [];
            try
            {
                candidates = await Task.Run(() => CadAdvancedMeshModifier.InspectConvexSelections(
                    geometry.LocalMesh, geometry.OutputIds[0], token), token);
            }
            catch (InvalidDataException) when (cylinders.Count > 0) { }
            if (_assemblySourcePreview is null) throw new InvalidOperationException("真实视口尚未准备完成。");
            foreach (var surface in _assemblySourcePreview.RenderMeshes)
                _assemblyFaceIndexes.Add(await WorkspaceExactQueries.PrepareAsync(surface.Mesh, token));
            // Geometry and selection are checked again after all awaits, since either may have
            // changed while the work ran.
            if (_session.Document.ProjectId != source.ProjectId
                || _session.Document.Revision != source.Revision
                || SelectedAssemblyPart?.Id != part.Id || AssemblyAction?.Id != "anchor")
                throw new InvalidOperationException("几何或选择已变化，请重新进入点面工具。");
            var assembly = source.Assembly!;
            var pose = CadAssemblyPlacement.Evaluate(assembly)[part.Id];
            var publicPart = assembly.Definitions.Single(d => d.Id == part.Id);
            // Every binding below is tagged with this single output id, so parts with several
            // outputs are refused.
            if (publicPart.OutputIds.Count != 1)
                throw new InvalidOperationException("多输出零件的面归属尚不能唯一识别，请手工输入锚点。");
            var visuals = new List<CadTopologySelectionVisual>();
            // The mesh bounding box normalizes triangle centroids into 0..1 per axis for the
            // binding position.
            var min = new Vector3(geometry.LocalMesh.Vertices.Min(v => (float)v.Position.X),
                geometry.LocalMesh.Vertices.Min(v => (float)v.Position.Y), geometry.LocalMesh.Vertices.Min(v => (float)v.Position.Z));
            var max = new Vector3(geometry.LocalMesh.Vertices.Max(v => (float)v.Position.X),
                geometry.LocalMesh.Vertices.Max(v => (float)v.Position.Y), geometry.LocalMesh.Vertices.Max(v => (float)v.Position.Z));
            // Each cylinder triangle becomes its own binding, and all of them share the cylinder's
            // frame. For example, centroid (5,0,10) in box (0,0,0)-(10,10,20) gives position
            // (0.5,0,0.5). A duplicate binding makes Dictionary.Add throw ArgumentException, which
            // the handler reports.
            foreach (var cylinder in cylinders)
            {
                foreach (var triangle in cylinder.Triangles)
                {
                    var a = ToNumericsVector(triangle[0]);
                    var b = ToNumericsVector(triangle[1]);
                    var c = ToNumericsVector(triangle[2]);
                    var normal = Vector3.Normalize(Vector3.Cross(b - a, c - a));
                    var normalized = ((a + b + c) / 3 - min) / (max - min);
                    var binding = new CadTopologySelectionBinding(publicPart.OutputIds[0],
                        CadTopologyElementKind.Face, new(normalized.X, normalized.Y, normalized.Z),
                        new(normal.X, normal.Y, normal.Z));
                    _assemblyFaceFrames.Add(binding, cylinder.Frame);
                    _assemblyFaceNames.Add(binding, cylinder.IsInner ? "圆柱孔轴线" : "圆柱侧面轴线");
                    visuals.Add(new(binding, [..triangle.Select(v => ToNumericsVector(v))], true));
                }
            }
            foreach (var candidate in candidates.Where(c => c.Binding.Kind == CadTopologyElementKind.Face))
            {
                // Planar candidates whose normal is perpendicular to any cylinder's axis (dot
                // product below 1e-4) are skipped.
                if (cylinders.Any(c => MathF.Abs(Vector3.Dot(ToNumericsVector(c.Frame.Z), ToNumericsVector(candidate.Binding.Direction))) < 0.0001f))
                    continue;
                var boundary = candidate.Boundary;
                if (boundary.Count < 3) continue;
                // Use the triangulated spatial area rather than the 2-D
                // projection avoid center-of-gravity bias.
                var o = ToNumericsVector(boundary[0]);
                var centroid = Vector3.Zero; double area = 0;
                // This fans triangles from boundary[0] and weights each triangle centroid by its
                // cross-product length; the factor of two cancels in the division. For the square
                // (0,0),(2,0),(2,2),(0,2), both triangles weigh 4, with centroids (4/3,2/3) and
                // (2/3,4/3), which average to (1,1).
                for (int i = 1; i < boundary.Count - 1; i++)
                {
                    var b = ToNumericsVector(boundary[i]); var c = ToNumericsVector(boundary[i + 1]);
                    var t = Vector3.Cross(b - o, c - o); var s = t.Length();
                    centroid += (o + b + c) / 3 * (float)s; area += s;
                }
                // A boundary with near-zero total area is skipped.
                if (area < 1e-8) continue;
                centroid /= (float)area; var normal = ToNumericsVector(candidate.Binding.Direction);
                // The modulo wraps the last edge back to the first point.
                var edges = boundary.Select((p, i) => ToNumericsVector(boundary[(i + 1) % boundary.Count]) - ToNumericsVector(p)).ToArray();
                var longest = edges.Max(e => e.LengthSquared());
                var dominant = edges.Where(e => MathF.Abs(e.LengthSquared() - longest) < 1e-5).ToArray();
                var edge = dominant[0];
                // When several edges tie for longest, as on a square, the first world axis whose
                // projection onto the plane has squared length above 0.1 is used instead.
                // Otherwise the unique longest edge is flipped to point toward +X, then +Y, then
                // +Z.
                if (dominant.Length > 1)
                    edge = new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ }
                        .Select(v => v - Vector3.Dot(v, normal) * normal).First(v => v.LengthSquared() > .1f);
                else if (edge.X < -1e-6 || (MathF.Abs(edge.X) < 1e-6 && edge.Y < -1e-6)
                    || (MathF.Abs(edge.X) + MathF.Abs(edge.Y) < 1e-6 && edge.Z < 0)) edge = -edge;
                var binding = candidate.Binding with { SourceObjectId = publicPart.OutputIds[0] };
                // The frame has its origin at the area centroid, Z along the face normal, and X
                // along the chosen edge.
                _assemblyFaceFrames.Add(binding, CadRigidPose.FromAxes(FromNumericsVector(centroid),
                    candidate.Binding.Direction, FromNumericsVector(edge)));
                _assemblyFaceNames.Add(binding, "平面中心");
                visuals.Add(new(binding, [.. boundary.Select(p => ToNumericsVector(p))], true));
            }
            _assemblyFaceSource = source; _assemblyFacePart = part.Id; _assemblyFaceVisuals = visuals;
            // The fields were set just above, but this throw leads the handler to clear them
            // again.
            if (visuals.Count == 0) throw new InvalidOperationException("没有满足完整平面或直圆柱校验的候选。");
            SetAssemblyHint("Design.Assembly.Ui.Hint.Surface");
        }
        catch (OperationCanceledException) { ClearAssemblyFaces(); }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        { ClearAssemblyFaces(); AssemblyError = CadTexts.Format("Design.Assembly.Ui.Error.FaceUnrecognized", AssemblyFailureText(ex)); }
        finally { IsBusy = false; NotifyTopologyState(); }
    }
    private void ClearAssemblyFaces()
    {
        _assemblyFaceSource = null; _assemblyFaceVisuals = [];
        _assemblyFaceFrames.Clear(); _assemblyFaceNames.Clear(); _assemblyFaceIndexes.Clear();
        NotifyTopologyState();
    }
    [RelayCommand]
    private void CancelAssemblyAnchorDraft()
    {
        _assemblyAnchorDraftSource = null;
        OnPropertyChanged(nameof(HasAssemblyAnchorDraft));
        NotifyStateProperties();
        ClearAssemblyFaces();
        SetAssemblyHint("Design.Assembly.Ui.Hint.AnchorCancelled");
    }
    /// <summary>
    /// No draft passes; a draft taken from another project or revision, or for another part,
    /// throws.
    /// </summary>
    private void ValidateAssemblyAnchorDraft()
    {
        if (_assemblyAnchorDraftSource is { } draft && (draft.ProjectId != _session.Document.ProjectId
            || draft.Revision != _session.Document.Revision || SelectedAssemblyPart?.Id != _assemblyFacePart))
            throw new InvalidOperationException("锚点候选已过期，请取消并重新识别。");
    }
    /// <summary>
    /// With a pending draft, the anchor that AddAnchor places last gets its Source set to the draft
    /// description plus a confirmation note.
    /// </summary>
    private CadDocument CreateAssemblyAnchor(CadDocument document, Guid partId, CadVector3 origin, CadVector3 axis, CadVector3 transverse)
    {
        var updated = CadAssemblyPlacement.AddAnchor(document, partId, AssemblyName, origin, axis, transverse);
        if (!HasAssemblyAnchorDraft) return updated;
        var last = updated.Assembly!.Anchors.Last();
        return updated with
        {
            Assembly = updated.Assembly with
            {
                Anchors = updated.Assembly.Anchors.Select(a => a.Id != last.Id ? a :
                    a with { Source = _assemblyAnchorDraftDescription + "；用户检查/调整后确认" }).ToArray()
            }
        };
    }
    public void AddAssemblyFaceAnchor(CadTopologySelectionBinding binding)
    {
        RunAssemblyEdit(() =>
        {
            // The recognized values overwrite AssemblyValues, so uncommitted typed input is
            // refused first.
            if (AssemblyValues.Any(v => v.HasUncommittedInput))
                throw new InvalidOperationException("请先完成或取消锚点数值输入，再点选表面。");
            if (_assemblyFaceSource?.ProjectId != _session.Document.ProjectId || _assemblyFaceSource.Revision != _session.Document.Revision
                || SelectedAssemblyPart?.Id != _assemblyFacePart) throw new InvalidOperationException("面识别已过期，请重新选择锚点工具，或手工输入。");
            if (!_assemblyFaceFrames.TryGetValue(binding, out var frame))
                throw new InvalidOperationException("无法唯一识别该面，请手工输入。");
            // Rejects a second anchor on the same part within 1e-4 of this origin, since 1e-8 is
            // the squared distance.
            if (_session.Document.Assembly!.Anchors.Any(a => a.OccurrenceId == _assemblyFacePart
                && DistanceSquared(a.Frame.Origin, frame.Origin) < 1e-8))
                throw new InvalidOperationException("该位置已存在锚点，请使用已有锚点。");
            // The description is chosen by the recognized name: the plane-centre name, or else one
            // of the two cylinder names.
            AssemblyName = _assemblyFaceNames[binding]; _assemblyAnchorDraftDescription =
                AssemblyName == "平面中心" ? "最终凸平面面积中心、外法向、确定横向" :
                "最终网格完整直圆柱端环拟合；轴线中点、确定轴向与横向";
            AssemblyAdvancedOpen = true;
            // These nine values fill the first nine AssemblyValues in order: origin XYZ, the Z
            // axis, then the X axis.
            var values = new[] { frame.Origin.X, frame.Origin.Y, frame.Origin.Z, frame.Z.X, frame.Z.Y, frame.Z.Z, frame.X.X, frame.X.Y, frame.X.Z };
            for (int i = 0; i < values.Length; i++) AssemblyValues[i].Value = values[i];
            // The draft records the current document so ValidateAssemblyAnchorDraft can detect
            // later changes.
            _assemblyAnchorDraftSource = _session.Document;
            OnPropertyChanged(nameof(HasAssemblyAnchorDraft));
            NotifyStateProperties();
            SetAssemblyHint("Design.Assembly.Ui.Hint.Recognized", AssemblyName);
        }, false);
        // Runs after RunAssemblyEdit returns, so faces must be recognized again before another
        // pick.
        ClearAssemblyFaces();
    }
}
