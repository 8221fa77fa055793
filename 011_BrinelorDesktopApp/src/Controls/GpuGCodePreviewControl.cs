/*
 * Hosts a GPU toolpath preview: it starts the engine scene view, sets up a camera driven by its
 * own pointer handlers, and keeps the rendered layer geometry in step with the control's
 * properties. EnsureGpuInitialization records the view's automatic sampling levels, marks the
 * control ready, and then triggers an extrusion plan and a full SynchronizeScene. SynchronizeScene
 * lowers sampling for heavy or interactive frames and checks that the plan matches the current
 * inputs. It then either republishes cached chunks at once or hands a request to a background
 * worker. RememberPublishedGeometry records chunk keys after publishing, and
 * TryUsePublishedGeometry looks them up on later passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Threading;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using TorviNia.Geometry;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;

namespace Brinelor.Desktop.App.Controls {
    /// <summary>
    /// Native GPU preview control for slicer output: build plate, current layer geometry, and travel.
    /// </summary>
    public sealed partial class GpuGCodePreviewControl : UserControl {
        private void EnsureGpuInitialization() {
            // A no-op once the GPU is ready, after disposal, or while software rendering is
            // forced, so repeated calls are cheap.
            if (_sceneView is null || _disposed || _gpuReady || DesktopRenderingPolicy.IsSoftwareRenderingForced) {
                return;
            }
            try {
                // Initializes the view only when the engine has not already done so; either way
                // one readiness line is reported.
                if (!_sceneView.SceneView.IsInitialized) {
                    GpuRuntimeDiagnostics.Report("GCODE_GPU_READY|" + _sceneView.Initialize().GetType().Name);
                }
                else {
                    GpuRuntimeDiagnostics.Report("GCODE_GPU_READY|AutoInitialized");
                }
                // The sampling levels the view picked for itself are kept as the ceilings that
                // SynchronizeScene restores when a frame is neither dense nor interactive.
                _automaticSupersampling = _sceneView.SupersamplingCount;
                PreviewRenderTiming.ConfigureStatistics(_sceneView.SceneView);
                _sceneView.SceneView.IsCollectingStatistics = true;
                _automaticMultisampling = _sceneView.MultisampleCount;
                // Created only once; each marked frame stores its input timestamp and queues a
                // playback scene update.
                _frameMarker ??= PreviewFrameMarker.Create(_sceneView.SceneView, this, timestamp => {
                    _layerInputTimestamp = timestamp;
                    QueuePlaybackSceneUpdate(false);
                });
                GpuRuntimeDiagnostics.Report($"GPU_QUALITY|control=GpuGCodePreview|device={_sceneView.GpuDevice?.PhysicalDeviceDetails.DeviceName}" +
                                         $"|msaa={_sceneView.MultisampleCount}|ssaa={_sceneView.SupersamplingCount}");
                // Readiness must be set before the sync below, because SynchronizeScene returns
                // immediately while the ready flag is false.
                SetGpuReady(true);
                EnsureExtrusionPlanAsync(true);
                SynchronizeScene(true, true);
            }
            catch (Exception error) {
                // Any failure in the steps above turns the preview off and reports only the
                // exception type name.
                DisableGpuPreview("GCODE_GPU_INIT_FAILED|" + error.GetType().Name);
            }
        }

        internal void Shutdown() {
            DisposeSceneAsync();
        }
        private void ConfigureCamera() {
            if (_sceneView is null) {
                return;
            }
            // Starts from a fixed oblique view at the precomputed fit distance and target.
            _camera = new TargetPositionCamera {
                Heading = -38,
                Attitude = -34,
                Distance = _fitDistance,
                TargetPosition = _fitTargetPosition,
                ShowCameraLight = ShowCameraLightType.Auto
            };
            _camera.CameraChanged += OnCameraChanged;
            _sceneView.SceneView.Camera = _camera;
            // Rotation, move, quick zoom and wheel zoom are all disabled here, so gestures go
            // through this control's pointer handlers; the controller is still used to carry out
            // pans.
            _cameraController = new PointerCameraController(_sceneView, null) {
                RotateCameraConditions = PointerAndKeyboardConditions.Disabled,
                MoveCameraConditions = PointerAndKeyboardConditions.Disabled,
                QuickZoomConditions = PointerAndKeyboardConditions.Disabled,
                PointerMoveThreshold = 4,
                RotateAroundPointerPosition = false,
                UsePointerPositionForMovementSpeed = false,
                ZoomMode = CameraZoomMode.ViewCenter,
                IsPointerWheelZoomEnabled = false,
                CameraSmoothing = CameraController.CameraSmoothingPresets.Disabled
            };
        }
        private void OnPreviewPointerPressed(object? sender, PointerPressedEventArgs eventArgs) {
            if (!_gpuReady || _sceneView is null || _camera is null) {
                return;
            }
            var point = eventArgs.GetCurrentPoint(_sceneView);
            // The button combination decides whether the press rotates, pans or does nothing.
            var action = OrcaViewportInteractionPolicy.ResolveCameraAction(
                point.Properties.IsLeftButtonPressed,
                point.Properties.IsRightButtonPressed,
                point.Properties.IsMiddleButtonPressed);
            // With no camera action the event is left unhandled for other handlers.
            if (action == OrcaViewportCameraAction.None) {
                return;
            }
            Focus();
            BeginCameraGesture(action, point.Position);
            // Capturing the pointer keeps move and release events arriving when the drag leaves
            // the control, and the pointer is remembered so it can be released later.
            _capturedPointer = eventArgs.Pointer;
            eventArgs.Pointer.Capture(this);
            eventArgs.Handled = true;
        }

        private void OnPreviewPointerMoved(object? sender, PointerEventArgs eventArgs) {
            // Moves matter only during a gesture started by a press.
            if (_sceneView is null || !_cameraInteraction.IsActive) {
                return;
            }
            var update = _cameraInteraction.Update(eventArgs.GetPosition(_sceneView));
            // No update means there is nothing to apply yet; the event is still marked handled so
            // it does not reach other handlers.
            if (update is null) {
                eventArgs.Handled = true;
                return;
            }
            if (_camera is not null && _cameraController is not null) {
                // The flag is raised only while the camera is written here and is cleared in
                // finally even if a write throws.
                _isApplyingCameraPreset = true;
                try {
                    if (update.Value.Action == OrcaViewportCameraAction.Rotate) {
                        // Orientation is computed from the heading and attitude at gesture start
                        // plus the total drag, scaled by the view size, so small per-move steps do
                        // not add up.
                        var orientation = ViewportCameraInteractionController.CalculateOrientation(
                            _cameraGestureStartHeading,
                            _cameraGestureStartAttitude,
                            DesktopViewportInputPolicy.ApplyRotationDirection(update.Value.TotalDelta),
                            _sceneView.Bounds.Width,
                            _sceneView.Bounds.Height);
                        _camera.Heading = (float)orientation.Heading;
                        _camera.Attitude = (float)orientation.Attitude;
                    }
                    else {
                        // Resetting to the start target before moving by the total delta makes the
                        // pan absolute relative to the press point.
                        _camera.TargetPosition = _cameraGestureStartTarget;
                        _cameraController.MoveCamera((float)update.Value.TotalDelta.X, (float)update.Value.TotalDelta.Y);
                    }
                }
                finally {
                    _isApplyingCameraPreset = false;
                }
                // Below-plate rendering is updated after every camera change, and listeners learn
                // about the new orientation.
                ApplyBelowPlateRendering();
                CameraOrientationChanged?.Invoke(this, EventArgs.Empty);
            }
            RequestPreviewFrame(eventArgs.Timestamp);
            eventArgs.Handled = true;
        }

        private void OnPreviewPointerReleased(object? sender, PointerReleasedEventArgs eventArgs) {
            // Releases without an active gesture are ignored.
            if (!_cameraInteraction.IsActive) {
                return;
            }
            _cameraInteraction.Complete();
            RequestPreviewFrame(eventArgs.Timestamp);
            eventArgs.Pointer.Capture(null);
            _capturedPointer = null;
            eventArgs.Handled = true;
        }

        private void OnPreviewPointerWheelChanged(object? sender, PointerWheelEventArgs eventArgs) {
            // The wheel time is recorded before any checks, so ignored wheel events still count
            // for display quality.
            _lastQualityWheel = _qualityClock.Elapsed;
            if (!_gpuReady || _camera is null || Math.Abs(eventArgs.Delta.Y) < double.Epsilon) {
                return;
            }
            // The camera distance is turned into a zoom factor relative to the fit distance,
            // stepped once by the wheel, and turned back into a distance.
            var currentZoom = ViewportCameraInteractionController.CalculateZoomFromCameraDistance(_fitDistance, _camera.Distance);
            var nextZoom = ViewportCameraInteractionController.CalculateZoom(
                currentZoom,
                DesktopViewportInputPolicy.ApplyWheelDirection(eventArgs.Delta.Y));
            // Steps that change zoom by less than 0.0001 are dropped without a redraw.
            if (Math.Abs(nextZoom - currentZoom) < 0.0001) {
                return;
            }
            _camera.Distance = (float)ViewportCameraInteractionController.CalculateCameraDistance(_fitDistance, nextZoom);
            RequestPreviewFrame(eventArgs.Timestamp);
            eventArgs.Handled = true;
        }

        /// <summary>
        /// Brings the scene in line with the current document, layer selection and display
        /// settings, reusing published chunks when possible.
        /// </summary>
        private void SynchronizeScene(bool rebuildPlate, bool rebuildPreviousLayers = false) {
            if (_sceneView is null || _sceneRoot is null || _disposed || !_gpuReady ||
                DesktopRenderingPolicy.IsSoftwareRenderingForced) {
                return;
            }
            if (rebuildPlate) {
                RebuildBuildPlate();
            }
            var ranges = GCodePreviewPlayback.SelectVisibleLayerRanges(
                Document, SelectedLayerIndex, VisibleSegmentCount, MinimumVisibleLayerIndex);
            // Because && binds tighter than ||, a scene is dense when it has 250,000 or more
            // moves, or when extrusion geometry is shown with a non-fallback plan whose instance
            // and expanded counts sum to 10,000 or more (for example 8,000 + 2,500).
            var dense = Document?.TotalMoveCount >= 250_000 || ShowExtrusionGeometry is true &&
                _extrusionPlan is { RequiresLineFallback: false } plan &&
                plan.InstanceCount + plan.ExpandedCount >= 10_000;
            // Dense scenes and the interactive tier render without supersampling.
            var targetSupersampling = dense || _displayQuality.Tier == DisplayQualityTier.Interactive
                ? 1f
                : _automaticSupersampling;
            // Interactive frames use no multisampling, and dense scenes cap it at 4: an automatic
            // level of 8 becomes 4, while 2 stays 2.
            var targetMultisampling = _displayQuality.Tier == DisplayQualityTier.Interactive
                ? 1
                : dense ? Math.Min(4, _automaticMultisampling) : _automaticMultisampling;
            // The view is written and the change reported only when the target differs from the
            // current setting.
            if (_sceneView.SupersamplingCount != targetSupersampling ||
                _sceneView.MultisampleCount != targetMultisampling) {
                _sceneView.SupersamplingCount = targetSupersampling;
                _sceneView.MultisampleCount = targetMultisampling;
                GpuRuntimeDiagnostics.Report($"GPU_GCODE_SAMPLING|ssaa={targetSupersampling}" +
                                         $"|msaa={_sceneView.MultisampleCount}|completeGeometry=True");
            }
            // A plan is reused only if it was built for this same document instance, this same
            // diameter dictionary instance, and the same clipping state.
            var plannedSurfaces = ReferenceEquals(_plannedDocument, Document) &&
                ReferenceEquals(_plannedDiameters, FilamentDiameters) &&
                _plannedClipping == (ClipPlane is not null);
            if (_extrusionPlan is null || !plannedSurfaces) {
                // A missing or stale plan is requested, and this pass stops; the scene is not
                // built against the old plan.
                EnsureExtrusionPlanAsync(false);
                return;
            }
            // With no visible ranges the check covers layers 0 to -1.
            var budgetLimited = ShowExtrusionGeometry &&
                _extrusionPlan.RequiresLineFallbackForRange(ranges.FirstOrDefault()?.Layer.Index ?? 0,
                                                            ranges.LastOrDefault()?.Layer.Index ?? -1);
            // A change in budget state also forces previous layers to rebuild, so cached chunks
            // built under the other state are not used.
            if (budgetLimited != _geometryBudgetLimited) {
                // The plan budget depends on currently visible tubes/facets, so
                // expose the exact state before reusing cached progressive chunks.
                SetAndRaise(IsGeometryBudgetLimitedProperty, ref _geometryBudgetLimited, budgetLimited);
                rebuildPreviousLayers = true;
            }
            // The anonymous type compares its members by value, and hidden features are sorted
            // before joining so their order does not matter.
            var settingsEpoch = new {
                Document, Colors = ColorMode, FilamentDiameters,
                Features = string.Join(",", HiddenFeatures?.OrderBy(feature => feature) ?? Enumerable.Empty<GCodeFeatureKind>()),
                ShowTravel, ShowRetractions, ShowSeams,
                GpuSurfaces = (ShowExtrusionGeometry, _geometryBudgetLimited, ClipPlane, _extrusionPlan, LayerColors)
            };
            if (!Equals(_sceneSettingsEpoch, settingsEpoch)) {
                _sceneSettingsEpoch = settingsEpoch;
                var settingsDiameters = _sceneSettings?.FilamentDiameters;
                // The earlier diameter snapshot is kept if it has the same count and every key
                // maps to an equal value; otherwise a new copy is taken.
                if (settingsDiameters?.Count != FilamentDiameters?.Count ||
                    FilamentDiameters != null && (settingsDiameters is null || FilamentDiameters.Any(
                        pair => !settingsDiameters.TryGetValue(pair.Key, out var diameter) || diameter != pair.Value))) {
                    var frozen = FilamentDiameters?.ToDictionary(pair => pair.Key, pair => pair.Value);
                    settingsDiameters = frozen;
                }
                // A new settings object is made only when the epoch changes, so reference checks
                // against it elsewhere mean "same settings as before".
                _sceneSettings = new(ShowTravel, ShowRetractions, ShowSeams, ShowExtrusionGeometry,
                                     _geometryBudgetLimited, HiddenFeatures?.ToHashSet(),
                                     settingsDiameters, _extrusionPlan, ClipPlane, ColorMode, LayerColors);
            }
            // The history key records the last and first visible layer indices, or -1 when there
            // are none.
            var historyKey = new HistoryGeometryKey(_sceneSettings, ranges.LastOrDefault()?.Layer.Index ?? -1,
                                                    ranges.FirstOrDefault()?.Layer.Index ?? -1);
            var request = new SceneRequest(ranges.ToArray(), _sceneSettings, historyKey, Document, null, _layerInputTimestamp);
            // When every chunk is already cached, any pending background build is cancelled and
            // the cached geometry is published at once on this thread.
            if (TryUsePublishedGeometry(request, out var publishedGeometry)) {
                _sceneWorker?.Cancel();
                PublishSceneGeometry(request, publishedGeometry, CancellationToken.None);
                return;
            }
            // The worker is created once; its last callback disposes a request's read lease.
            _sceneWorker ??= new(BuildSceneGeometry, PublishSceneGeometryAsync, ReportScenePreparationFailure,
                                 request => request.ReadLease?.Dispose(), null);
            // Each submitted request holds a read lease on the document, and it gets a copy of the
            // cached chunk map only when that map was built under these same settings.
            _sceneWorker.Submit(request with {
                ReadLease = Document?.AcquireReadLease(),
                PublishedChunks = ReferenceEquals(_publishedGeometrySettings, request.Settings)
                    ? new Dictionary<GeometryChunkKey, ToolpathGeometry>(_publishedChunkKeys) : null
            }, (historyKey, ranges.LastOrDefault()?.VisibleSegmentCount ?? 0, _layerInputTimestamp), settingsEpoch);
        }

        /// <summary>
        /// Succeeds only if the last published geometry used this exact settings object and every
        /// history group plus the current layer has a cached chunk. A group covering layers 10 to
        /// 19 with 500 visible segments each is looked up as (10, 19, 5000, false), and any miss
        /// returns false.
        /// </summary>
        private bool TryUsePublishedGeometry(SceneRequest request, out SceneGeometry geometry) {
            geometry = null!;
            if (!ReferenceEquals(_publishedGeometrySettings, request.Settings)) {
                return false;
            }
            var historyGroups = GroupHistoryGeometry(request).ToArray();
            var previous = new List<ToolpathGeometry>(historyGroups.Length);
            foreach (var group in historyGroups) {
                var groupedRanges = group.ToArray();
                if (!_publishedChunkKeys.TryGetValue(
                        new(groupedRanges[0].Layer.Index, groupedRanges[^1].Layer.Index,
                            groupedRanges.Sum(range => range.VisibleSegmentCount), false),
                        out var chunkGeometry)) {
                    return false;
                }
                previous.Add(chunkGeometry);
            }
            var current = request.Ranges.Where(range => range.IsCurrentLayer).ToArray();
            if (!_publishedChunkKeys.TryGetValue(
                    new(current.FirstOrDefault()?.Layer.Index ?? -1, current.LastOrDefault()?.Layer.Index ?? -1,
                        current.Sum(range => range.VisibleSegmentCount), HasCurrentGeometryStyle(request.Settings)),
                    out var currentGeometry)) {
                return false;
            }
            // The value range comes from the last publish, and the result is marked as reused
            // history.
            geometry = new(previous.ToArray(), currentGeometry, _publishedMetricMinimum,
                           _publishedMetricMaximum, 0, HistoryReused: true);
            return true;
        }

        /// <summary>
        /// Builds the keys the same way as TryUsePublishedGeometry and pairs history groups with
        /// geometry.Previous by position, so both must be in the same order.
        /// </summary>
        private void RememberPublishedGeometry(SceneRequest request, SceneGeometry geometry) {
            var index = 0;
            foreach (var group in GroupHistoryGeometry(request)) {
                var groupedRanges = group.ToArray();
                _publishedChunkKeys[new(groupedRanges[0].Layer.Index, groupedRanges[^1].Layer.Index,
                    groupedRanges.Sum(range => range.VisibleSegmentCount), false)] = geometry.Previous[index++];
            }
            var current = request.Ranges.Where(range => range.IsCurrentLayer).ToArray();
            _publishedChunkKeys[new(current.FirstOrDefault()?.Layer.Index ?? -1, current.LastOrDefault()?.Layer.Index ?? -1,
                current.Sum(range => range.VisibleSegmentCount), HasCurrentGeometryStyle(request.Settings))] = geometry.Current;
            // Afterwards, any entry whose geometry is not a key of _publishedHistoryChunks is
            // removed, even the current-layer entry just stored; the keys are copied to an array
            // first so the dictionary can be changed during the loop.
            foreach (var key in _publishedChunkKeys.Where(item => !_publishedHistoryChunks.ContainsKey(item.Value))
                                                  .ToArray()) {
                _publishedChunkKeys.Remove(key.Key);
            }
            // The value range is stored with the chunks so a later cache hit can rebuild the same
            // geometry.
            _publishedMetricMinimum = geometry.Minimum;
            _publishedMetricMaximum = geometry.Maximum;
        }
    }
}
