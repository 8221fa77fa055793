/*
 * Shows the G-code toolpath preview on the GPU. Toolpath blocks are uploaded once into a retained
 * history group. Blocks that leave the view are hidden rather than rebuilt, and the least recently
 * used hidden blocks are evicted once an estimated byte budget is exceeded. Segments and
 * retraction crosses are converted from printer space (Z up) to scene space (Y up), with colours
 * chosen by feature, tool, layer or a quantised metric gradient and materials cached per packed
 * colour. Frames are drawn on the top level's animation frame. A device failure or disposal
 * cancels pending work, detaches and disposes scene roots, meshes and materials, and clears the
 * geometry caches only after GPU disposal and the scene worker have finished.
 */
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes; // GroupNode and ModelNode
using Telrabex.SharpEngine.Utilities;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Brinelor.Desktop.App;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Slicing;
using System.Diagnostics;
using System.Numerics;
using CanvasColorInstanceData = Telrabex.SharpEngine.Common.WorldColorInstanceData;
namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuGCodePreviewControl : UserControl
{
	/// <summary>
	/// Returns false without a scene root; otherwise returns true when nothing other than `current`
	/// had to be built, and false when any other block needed a fresh upload.
	/// </summary>
	private bool UploadHistoryChunks(
		ToolpathGeometry[] geometries,
		ToolpathGeometry current,
		SceneSettings settings)
	{
		if (_sceneRoot is null)
		{
			return false;
		}
		if (_previousLayersRoot is null)
		{
			_previousLayersRoot = new(
				"Previous G-code layers") { IsHitTestVisible = false };
			_sceneRoot.Add(_previousLayersRoot);
		}
		// `current` is appended last, so it is shown, published and stamped like any history
		// block.
		ToolpathGeometry[] visibleHistory = geometries.Append(current).ToArray();
		// Visibility is tested by object identity, so two geometries with equal contents still
		// count as separate blocks.
		var visible = visibleHistory.ToHashSet(ReferenceEqualityComparer.Instance);
		var reused = true;
		// Each upload bumps the counter, which gives every chunk touched in this pass the same
		// recency stamp for eviction.
		var publishedUse = ++_historyUse;
		// First pass: show or hide every block already published, writing `Visibility` only when
		// it actually changes.
		foreach (var (geometry, published) in _publishedHistoryChunks)
		{
			var visibility = visible.Contains(geometry)
				? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden;
			if (published.Root.Visibility != visibility)
			{
				published.Root.Visibility = visibility;
			}
		}
		foreach (var geometry in visibleHistory)
		{
			if (!_publishedHistoryChunks.TryGetValue(geometry, out var published))
			{
				var meshes = new List<StandardMesh>();
				var root = CreateToolpathRoot(
					geometry, "G-code layer block", meshes);
				_previousLayersRoot.Add(root);
				_previousExtrusionMeshes.AddRange(meshes);
				published = new(
					root, meshes, MeasureGeometryBytes(geometry));
				_publishedHistoryChunks.Add(geometry, published);
				// Example: with blocks A and B published and history [A, C] plus current D, both C
				// and D are built. C sets `reused` to false, and D cannot set it back.
				reused = ReferenceEquals(geometry, current) && reused;
			}
			published.LastUse = publishedUse;
		}
		// The total includes visible blocks, but only hidden ones can be evicted below, so the
		// result may stay above the maximum.
		long retainedBytes = _publishedHistoryChunks.Values.Sum(chunk => chunk.Bytes);
		// Hidden blocks are evicted oldest `LastUse` first. `ToArray` takes a snapshot so the
		// dictionary can be changed inside the loop.
		foreach (var (geometry, published) in _publishedHistoryChunks
			.Where(pair => !visible.Contains(pair.Key))
			.OrderBy(pair => pair.Value.LastUse)
			.ToArray())
		{
			if (retainedBytes <= MaximumRetainedGeometryBytes)
			{
				break;
			}
			_previousLayersRoot.Remove(published.Root);
			published.Root.Dispose();
			foreach (var mesh in published.Meshes)
			{
				// Each mesh is removed from the shared list before it is disposed, so
				// `DisposeCurrentExtrusionMeshes` cannot dispose it a second time.
				_previousExtrusionMeshes.Remove(mesh);
				mesh.Dispose();
			}
			_publishedHistoryChunks.Remove(geometry);
			retainedBytes -= published.Bytes;
		}
		// The previous count covers the visible history only, excluding `current`; the two counts
		// together feed the automation name.
		_previousRetractionMarkerCount = geometries.Sum(g => g.RetractionMarkerCount);
		_currentRetractionMarkerCount = current.RetractionMarkerCount;
		RefreshLocalizedAutomationName();
		if (settings.ShowExtrusionGeometry)
		{
			GpuRuntimeDiagnostics.Report(
				$"GCODE_GPU_SOLID|built={geometries.Sum(g=>g.SolidBuiltCount)}" +
				$"|triangles={geometries.Sum(g=>g.SolidTriangleCount)}" +
				$"|dimensionFallback={geometries.Sum(g=>g.DimensionFallbackCount)}" +
				$"|cappedFallback={geometries.Sum(g=>g.CappedFallbackCount)}" +
				$"|skipped={geometries.Sum(g=>g.SolidSkippedCount)}" +
				$"|history=True|batches={geometries.Sum(g=>g.Meshes.Count)}" +
				$"|instanced={geometries.Sum(g=>g.InstancedCount)}");
		}
		// `visible` counts history blocks without `current`, while `retained` counts every
		// published chunk, hidden ones included.
		GpuRuntimeDiagnostics.Report(
			$"GCODE_GPU_BLOCKS|visible={geometries.Length}" +
			$"|retained={_publishedHistoryChunks.Count}|arrayBytes={retainedBytes}|reused={reused}");
		ReportToolpathGeometry(current, false, current.Meshes.Count, settings);
		return reused;
	}
	/// <summary>
	/// Returns an estimate, not an exact size. Example: one mesh with 100 vertices, 300 indices, no
	/// lines and no instances gives 256 + 256 + 3200 + 1200 = 4912 bytes.
	/// </summary>
	private static long MeasureGeometryBytes(ToolpathGeometry geometry)
	{
		long bytes = 256;
		foreach (var line in geometry.Lines) bytes += 256 + line.Value.Length * 12L;
		foreach (var mesh in geometry.Meshes)
		{
			bytes += 256 + mesh.Vertices.Length * 32L +
				mesh.Indices.Length * 4L + (mesh.Instances?.Length ?? 0L) *
				System.Runtime.CompilerServices.Unsafe.SizeOf<CanvasColorInstanceData>();
		}
		return bytes;
	}
	private void RefreshLocalizedAutomationName()
	{
		// This must run after both retraction counts are set, because the name reports their sum.
		AutomationProperties.SetName(this, _language.Texts.Format(
			"GCode.Preview.Automation.Gpu",
			_previousRetractionMarkerCount + _currentRetractionMarkerCount));
	}

	private static bool AppendRetractionMarker(
		IDictionary<PreviewLineColor, List<Vector3>> positionsByColor,
		PreviewLineColor color,
		GCodeRetractionMarker marker,
		GCodePreviewClipPlane? clipPlane) => AppendCrossMarker(
			positionsByColor, color, marker.X, marker.Y, marker.Z, 0.8f, clipPlane);
	private static bool AppendCrossMarker(
		IDictionary<PreviewLineColor, List<Vector3>> positionsByColor,
		PreviewLineColor color,
		double x,
		double y,
		double z,
		float radius,
		GCodePreviewClipPlane? clipPlane)
	{
		// A marker with any non-finite or out-of-range coordinate is dropped, and false is
		// returned.
		if (!IsRenderableCoordinate(x) || !IsRenderableCoordinate(y) ||
			!IsRenderableCoordinate(z))
		{
			return false;
		}
		// Z is clamped to zero, so a marker below the bed is drawn on it.
		var center = new Vector3(
			(float)x, (float)y, (float)Math.Max(0, z));
		Vector3[] axes =
		{
			Vector3.UnitX * radius, Vector3.UnitY * radius, Vector3.UnitZ * radius
		};
		var positions = new List<Vector3>();
		// Each of the three arms is clipped on its own, so a partly clipped cross keeps the arms
		// that survive.
		foreach (var axis in axes)
		{
			var start = center - axis;
			var end = center + axis;
			if (clipPlane is null || GCodePreviewClipper.TryClipSegment(
					start, end, clipPlane, out start, out end))
			{
				// Clipping happens in printer space, and only the surviving endpoints are
				// converted to scene space.
				positions.Add(ToGpuPosition(start));
				positions.Add(ToGpuPosition(end));
			}
		}
		// When every arm is clipped away, no colour entry is created and false is returned.
		if (positions.Count == 0)
		{
			return false;
		}
		if (!positionsByColor.TryGetValue(color, out var values))
		{
			values = [];
			positionsByColor[color] = values;
		}
		values.AddRange(positions);
		return true;
	}
	private static bool TryCreatePrinterSegment(
		GCodePreviewLayer layer,
		GCodePreviewSegment segment,
		out Vector3 start,
		out Vector3 end)
	{
		start = end = default;
		// A non-finite segment Z falls back to the layer height, and the result is clamped to zero
		// before the range check.
		var z1 = Math.Max(0, double.IsFinite(segment.Z1) ? segment.Z1 : layer.Z);
		var z2 = Math.Max(0, double.IsFinite(segment.Z2) ? segment.Z2 : layer.Z);
		if (!IsRenderableCoordinate(segment.X1) ||
			!IsRenderableCoordinate(segment.Y1) ||
			!IsRenderableCoordinate(segment.X2) ||
			!IsRenderableCoordinate(segment.Y2) ||
			!IsRenderableCoordinate(z1) ||
			!IsRenderableCoordinate(z2))
		{
			return false;
		}
		start = new((float)segment.X1, (float)segment.Y1, (float)z1);
		end = new((float)segment.X2, (float)segment.Y2, (float)z2);
		return true;
	}
	/// <summary>
	/// This is a -90° rotation about X plus a 0.04 lift, not a mirror. Example: printer (10, 20,
	/// 0.2) becomes (10, 0.24, -20).
	/// </summary>
	private static Vector3 ToGpuPosition(Vector3 printerPosition) =>
		new(printerPosition.X, printerPosition.Z + 0.04f, -printerPosition.Y);
	private static bool IsRenderableCoordinate(double value) =>
		double.IsFinite(value) && Math.Abs(value) <= MaximumSceneCoordinate;
	private static PreviewLineColor GetSegmentColor(
		GCodePreviewLayer layer,
		GCodePreviewSegment segment,
		double minimumMetric,
		double maximumMetric,
		SceneSettings settings)
	{
		// Travel moves keep this grey in every colour mode.
		if (segment.Feature is GCodeFeatureKind.Travel)
		{
			return new(154, 168, 186);
		}
		switch (settings.ColorMode)
		{
			case GCodePreviewColorMode.Feature:
				return GetFeatureColor(segment.Feature);
			case GCodePreviewColorMode.Tool when settings.LayerColors is not null:
			{
				var block = settings.LayerColors.ColorFor(layer.Index);
				return new(block.R, block.G, block.B);
			}
			case GCodePreviewColorMode.Tool:
				// `Math.Abs` keeps a negative tool index in range, and the modulo wraps indices
				// past the palette length.
				return ToolColors[Math.Abs(segment.ToolIndex) % ToolColors.Length];
		}
		var metric = GCodePreviewMetrics.CalculateColorMetric(
			settings.ColorMode, layer, segment, settings.FilamentDiameters);
		if (metric is null)
		{
			return new(167, 176, 190);
		}
		// A near-zero range maps every metric to the midpoint 0.5.
		var range = maximumMetric - minimumMetric;
		// `t` snaps to steps of 0.05, which limits the number of distinct colours and so the
		// number of cached materials. Example: min 10, max 50, metric 23 gives 0.325, times 20 is
		// 6.5, which rounds to even 6, so `t` is 0.3.
		var t = Math.Round((range <= 0.000001
			? 0.5 : Math.Clamp((metric.Value - minimumMetric) / range, 0, 1)) * 20.0) / 20.0;
		if (settings.ColorMode == GCodePreviewColorMode.Speed)
		{
			return Interpolate(new(113, 129, 152), new(32, 167, 160), t);
		}
		// This is a two-part gradient through amber at the midpoint. Example: t = 0.3 blends blue
		// toward amber by 0.6.
		return t <= 0.5
			? Interpolate(new(47, 124, 246), new(246, 190, 74), t / 0.5)
			: Interpolate(new(246, 190, 74), new(229, 72, 77), (t - 0.5) / 0.5);
	}
	private LineMaterial GetLineMaterial(PreviewLineColor color)
	{
		// Materials are keyed by packed colour and kept until scene disposal, so quantised colours
		// share one instance each.
		if (_lineMaterials.TryGetValue(color.Packed, out var cached))
		{
			return cached;
		}
		cached = new(color.ToColor4(), 1.8f, $"G-code {color.Packed:X8}");
		_lineMaterials[color.Packed] = cached;
		return cached;
	}
	private StandardMaterial GetSolidMaterial(PreviewLineColor color)
	{
		if (_solidMaterials.TryGetValue(color.Packed, out var cached))
		{
			return cached;
		}
		cached = new(color.ToColor4(), $"G-code solid {color.Packed:X8}");
		_solidMaterials[color.Packed] = cached;
		return cached;
	}
	internal static PreviewLineColor GetFeatureColor(GCodeFeatureKind feature) =>
		feature switch
		{
			GCodeFeatureKind.OuterWall => new(255, 118, 40),
			GCodeFeatureKind.InnerWall => new(246, 190, 74),
			GCodeFeatureKind.Support => new(167, 116, 234),
			GCodeFeatureKind.Infill => new(63, 158, 215),
			GCodeFeatureKind.Adhesion => new(113, 129, 152),
			GCodeFeatureKind.SolidInfill => new(53, 185, 108),
			GCodeFeatureKind.PrimeTower => new(233, 91, 203),
			_ => new(47, 124, 246)
		};
	private static PreviewLineColor Interpolate(PreviewLineColor start, PreviewLineColor end, double amount)
	{
		// Callers pass an amount between 0 and 1, so the rounded result stays within the byte
		// range of its endpoints.
		static byte Blend(byte from, byte to, double amount) => (byte)Math.Round(from + (to - from) * amount);
		return new(
			Blend(start.R, end.R, amount),
			Blend(start.G, end.G, amount),
			Blend(start.B, end.B, amount),
			Blend(start.A, end.A, amount));
	}
	/// <summary>
	/// The field is set to null through `ref`, so repeated calls do nothing.
	/// </summary>
	private void RemoveRoot(ref GroupNode? root)
	{
		if (root is null)
		{
			return;
		}
		_sceneRoot?.Remove(root);
		root.Dispose();
		root = null;
	}
	/// <summary>
	/// Also drops the frame state and the published chunk keys. It disposes every history mesh but
	/// leaves `_publishedHistoryChunks` for the caller to clear.
	/// </summary>
	private void DisposeCurrentExtrusionMeshes()
	{
		_frameCompletionRetry?.Cancel();
		_renderedFrame = null;
		_lastConfirmedFrame = null;
		_publishedChunkKeys.Clear();
		foreach (var mesh in _previousExtrusionMeshes)
		{
			mesh.Dispose();
		}
		_previousExtrusionMeshes.Clear();
	}
	private void RenderIfReady() => RequestPreviewFrame(0);

	private void RequestPreviewFrame(ulong inputTimestamp)
	{
		// Nothing is scheduled until the GPU is ready and the control is attached to a top level.
		if (!_gpuReady || TopLevel.GetTopLevel(this) is not { } root)
		{
			return;
		}
		// The scheduler is created once and bound to the first top level seen.
		_frameScheduler ??= new(callback => root.RequestAnimationFrame(_ => callback()));
		_frameScheduler.Request(() =>
		{
			// Checked again because the preview may have been disabled between the request and the
			// frame.
			if (!_gpuReady)
			{
				return;
			}
			// The marker exists only in debug input-identity runs; without it the frame has id 0.
			var id = _frameMarker?.Mark(
				FrameMarkerReasons.Render, inputTimestamp) ?? 0;
			var renderStart = Stopwatch.GetTimestamp();
			_sceneView.RenderScene();
			// The compare-exchange claims the shared slot only while it is still zero, so just the
			// first render-only frame is reported.
			if (id != 0 && (_frameMarker!.Pending & FrameMarkerReasons.Upload) == 0 &&
				Interlocked.CompareExchange(ref GCodePreviewGpuPerformance.RenderOnlyFrameLogFrame, id, 0) == 0)
			{
				GpuRuntimeDiagnostics.Report(
					$"GCODE_GPU_RENDER_ONLY|frame={id}" +
					$"|frameUs={GCodePreviewGpuPerformance.ElapsedMicroseconds(renderStart)}");
			}
		});
	}
	private void OnGpuDeviceCreationFailed(
		object? sender, DeviceCreateFailedEventArgs eventArgs)
	{
		// The failure is marked handled, and the control falls back to hiding itself.
		eventArgs.IsHandled = true;
		DisableGpuPreview(
			"GCODE_GPU_DEVICE_FAILED|" + eventArgs.Exception.GetType().Name);
	}
	private void DisableGpuPreview(string status)
	{
		// Background work is cancelled before roots and meshes are torn down.
		_frameCompletionRetry?.Cancel();
		_sceneWorker?.Cancel();
		_planCancellation?.Cancel();
		RemoveRoot(ref _previousLayersRoot);
		DisposeCurrentExtrusionMeshes();
		_publishedHistoryChunks.Clear();
		_publishedGeometrySettings = null;
		SetGpuReady(false);
		IsVisible = false;
		IsHitTestVisible = false;
		GpuRuntimeDiagnostics.Report(status);
	}
	private void SetGpuReady(bool value)
	{
		// Clearing the budget-limited flag runs on every not-ready call, even when readiness
		// itself does not change.
		if (!value && _geometryBudgetLimited)
			SetAndRaise(IsGeometryBudgetLimitedProperty, ref _geometryBudgetLimited, false);
		if (_gpuReady == value)
		{
			return;
		}
		_ = SetAndRaise(IsGpuReadyProperty, ref _gpuReady, value);
		GpuAvailabilityChanged?.Invoke(this, EventArgs.Empty);
	}
	private Task DisposeSceneAsync()
	{
		// Disposal runs only once, and later callers await the same task.
		if (_disposeTask is not null)
		{
			return _disposeTask;
		}
		_disposed = true;
		_frameScheduler?.Cancel();
		_frameMarker?.Dispose();
		_frameMarker = null!;
		_sceneWorker?.Cancel();
		_planCancellation?.Cancel();
		_planCancellation = null;
		_cameraInteraction.Cancel();
		_capturedPointer?.Capture(null);
		_capturedPointer = null;
		_cameraController = null;
		if (_camera is not null)
		{
			_camera.CameraChanged -= OnCameraChanged;
		}
		DisposeCurrentExtrusionMeshes();
		RemoveRoot(ref _previousLayersRoot);
		RemoveRoot(ref _buildPlateRoot);
		// The scene root is disposed after its child roots have been detached and disposed.
		_sceneRoot?.Dispose();
		foreach (var material in _lineMaterials.Values)
		{
			material.Dispose();
		}
		_lineMaterials.Clear();
		foreach (var material in _solidMaterials.Values)
		{
			material.Dispose();
		}
		_solidMaterials.Clear();
		_gridMaterial?.Dispose();
		_majorGridMaterial?.Dispose();
		_buildVolumeCageMaterial?.Dispose();
		_plateAxisXMaterial?.Dispose();
		_plateAxisYMaterial?.Dispose();
		_plateMaterial?.Dispose();
		_publishedGeometrySettings = null;
		_publishedHistoryChunks.Clear();
		_disposeTask = FinishDisposalAsync(_sceneView?.DisposeAsync().AsTask() ?? Task.CompletedTask);
		return _disposeTask;
	}
	private async Task FinishDisposalAsync(Task gpuDisposal)
	{
		// The geometry caches are cleared only after GPU disposal and the scene worker have both
		// completed.
		await Task.WhenAll(gpuDisposal, _sceneWorker?.Completion ?? Task.CompletedTask)
			.ConfigureAwait(false);
		_geometryCache.Clear();
		_layerGeometryCache.Clear();
		_cachedGeometrySettings = null;
	}
}
