/*
 * Keeps the inspector's selection and dirty state, builds world-size dimension annotations for a
 * single selected design item, and runs whole-item gizmo gestures and the item print-pose
 * selector. Item dimensions are cached under a key made from project, revision, item and view. A
 * key change starts an asynchronous measurement, and its result is stored only if the key still
 * matches, after which the viewport dimensions are refreshed. Gestures follow Begin, then repeated
 * Update, then Commit or Cancel. Begin captures the document, the item poses, a pivot and the
 * preview snapshot, and each Update rebuilds the preview from that start snapshot.
 */
using Avalonia.Controls;
using Telrabex.SharpEngine.AvaloniaUI;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clipper2Lib;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using PriraFen.Modeling;
using System.ComponentModel;
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using SkiaSharp;
namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel
    {
        private void RefreshInteractionSelectionState()
        {
            // An active group takes precedence over the selection count; otherwise 0, 1 and more
            // than one map to None, Single and Multiple.
            SelectionCategory = HasActiveGroup
                ? CadSelectionCategory.Group
                : SelectionCount switch
                {
                    0 => CadSelectionCategory.None,
                    1 => CadSelectionCategory.Single,
                    _ => CadSelectionCategory.Multiple
                };

            // Only a single selection restores its remembered tab, defaulting to Properties; None,
            // Multiple and Group always land on Edit.
            var tab = SelectionCategory == CadSelectionCategory.Single
                ? _inspectorTabMemory.GetValueOrDefault(SelectionCategory, CadInspectorTab.Properties)
                : CadInspectorTab.Edit;
            // Edit maps to option 0, and every other tab maps to option 1.
            SelectedInspectorTabOption = tab == CadInspectorTab.Edit
                ? _inspectorTabOptions[0]
                : _inspectorTabOptions[1];
            // Records which object the inspector was filled for, so MarkInspectorDirty can ignore
            // edits that arrive after the selection has moved.
            _inspectorSelectionObjectId = SelectedObject?.Id;
        }

        /// <summary>
        /// Brackets programmatic writes to inspector fields so that they do not count as user
        /// edits.
        /// </summary>
        private void BeginInspectorSynchronization() => _suppressInspectorDirtyTracking = true;
        private void EndInspectorSynchronization()
        {
            // Clearing the dirty flag here makes freshly synchronized values count as clean.
            _suppressInspectorDirtyTracking = false;
            IsInspectorDirty = false;
        }

        private void MarkInspectorDirty()
        {
            // Ignores changes during synchronization and changes that belong to a different object
            // than the one last synchronized.
            if (_suppressInspectorDirtyTracking || SelectedObject?.Id != _inspectorSelectionObjectId) return;
            IsInspectorDirty = true;
            // While the inspector is the command source, an edit invalidates any pending manual
            // command input.
            if (IsInspectorCommand) InvalidateManualCommandInput();
        }

        private void OnPrimitiveParameterItemPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
        {
            // Only changes to Value mark the inspector dirty; other property notifications from
            // the item are ignored.
            if (eventArgs.PropertyName == nameof(CadPrimitiveParameterItem.Value))
                MarkInspectorDirty();
        }

        public bool IsSimpleSansFont => SelectedFont == CadTextFontFamily.NotoSansMonoCjkScBold;
        public bool IsSimpleSerifFont => SelectedFont == CadTextFontFamily.NotoSerifCjkScRegular;
        /// <summary>
        /// Falls back to Shapes when the option's Value is not a CadEditorLeftTab; the next two
        /// resolvers do the same with Edit and X.
        /// </summary>
        private CadEditorLeftTab ResolveLeftTab() => SelectedLeftTabOption.Value is CadEditorLeftTab value ? value : CadEditorLeftTab.Shapes;
        private CadInspectorTab ResolveInspectorTab() => SelectedInspectorTabOption.Value is CadInspectorTab value ? value : CadInspectorTab.Edit;
        private CadArrayMode ResolveArrayMode() => SelectedArrayModeOption.Value is CadArrayMode value ? value : CadArrayMode.X;
        /// <summary>
        /// Blank stroke canvas of 1000 by 1000 units with no elements.
        /// </summary>
        private static CadScribbleDocument CreateEmptyScribbleDocument() => new()
        {
            Width = 1000d,
            Height = 1000d,
            Mode = CadScribbleMode.Stroke,
            Elements = []
        };

        /// <summary>
        /// Record 'with' makes shallow copies, so the Elements array and each element's Points
        /// array are rebuilt to keep edits on the clone out of the original's arrays.
        /// </summary>
        private static CadScribbleDocument CloneScribbleDocument(CadScribbleDocument document)
            => document with
            {
                Elements = document.Elements.Select(element => element with { Points = element.Points.ToArray() }).ToArray()
            };

        private void NotifyScribbleStateChanged()
        {
            OnPropertyChanged(nameof(CurrentScribbleDraftState));
            OnPropertyChanged(nameof(CurrentScribbleDocument));
            OnPropertyChanged(nameof(HasScribbleDraft));
        }

        /// <summary>
        /// Two dimension groups for items: automatic, and world size (whose id "size" matches the
        /// set built by ItemDimensionSet).
        /// </summary>
        private static ViewportDimensionGroupOption[] ItemDimensionGroups => DimensionGroups(
            "item",
            ("auto", "Template.Dim.Group.Auto"),
            ("size", "Template.Dim.Group.WorldSize"));
        /// <summary>
        /// Returns the single selected item's id only when no specialized editor is open; exactly
        /// one item is selected; it is visible in the preview document; it has at least one object;
        /// FindPartSetByItem finds nothing; and it has no nameplate. Otherwise it returns null.
        /// </summary>
        private Guid? ItemDimensionTarget()
        {
            if (_pcoEdit is not null ||
                _plqEdit is not null ||
                _hpdEdit is not null ||
                _pfrEdit is not null ||
                _ffgEdit is not null ||
                _pclEdit is not null ||
                _plnEdit is not null ||
                _pltEdit is not null ||
                _shwEdit is not null ||
                _tcapEdit is not null ||
                _kplEdit is not null ||
                _lhkEdit is not null ||
                _bgcEdit is not null ||
                _tbrEdit is not null ||
                _srkEdit is not null ||
                _sdhEdit is not null ||
                _hphEdit is not null ||
                _windEdit is not null ||
                _clipEdit is not null ||
                _standEdit is not null ||
                _lidEdit is not null ||
                _nameplateEdit is not null ||
                _deskEdit is not null ||
                _doorEdit is not null ||
                _labelEdit is not null ||
                _boxEdit is not null ||
                _trayEdit is not null ||
                _penEdit is not null)
                return null;
            if (_selectedDesignItemIds is not { Length: 1 } selected)
                return null;
            var doc = _session.PreviewDocument;
            if (doc.Items?.FirstOrDefault(i => i.Id == selected[0]) is not { IsVisible: true })
                return null;
            if (!doc.Objects.Any(o => o.ItemId == selected[0]) ||
                _session.FindPartSetByItem(selected[0], true) is not null)
                return null;
            return NameplateOf(doc, selected[0], null) is not null
                ? null
                : selected[0];
        }

        private ViewportDimensionSet? BuildItemDimensions(
            CadDocument document, Guid itemId, string group, bool assemblyView)
        {
            // Any change to project, revision, item or view produces a new key, for example a
            // revision going from 4 to 5, which forces a fresh measurement.
            var key = $"{document.ProjectId}:{document.Revision}:{itemId}:{assemblyView}";
            if (key != _itemWorldBoundsKey)
            {
                _itemWorldBoundsKey = key;
                _itemWorldBounds = null;
                // Cancels and disposes the previous measurement before starting the next one; the
                // caller gets null until bounds arrive.
                _itemWorldBoundsCancellation?.Cancel();
                _itemWorldBoundsCancellation?.Dispose();
                _itemWorldBoundsCancellation = new();
                _ = MeasureItemWorldBoundsAsync(
                    itemId, assemblyView, key, _itemWorldBoundsCancellation.Token);
                return null;
            }
            // With the same key but no bounds, the measurement is pending or failed with a
            // swallowed error; no retry happens until the key changes.
            return _itemWorldBounds is { } bounds
                ? ItemDimensionSet(itemId, bounds)
                : null;
        }

        private async Task MeasureItemWorldBoundsAsync(
            Guid itemId,
            bool assemblyView,
            string key,
            CancellationToken token)
        {
            try
            {
                var bounds = await _session.MeasureItemWorldAsync(
                    itemId,
                    assemblyView,
                    token);
                // Drops a result whose key has been superseded by a newer request, so late results
                // cannot overwrite the current item's bounds.
                if (key != _itemWorldBoundsKey)
                    return;
                _itemWorldBounds = bounds;
                // Triggers a dimension refresh so that the newly cached bounds are picked up.
                RefreshViewportDimensions();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception exception) when (exception
                is InvalidOperationException
                or InvalidDataException
                or ArgumentException
                or KeyNotFoundException)
            {
            }
        }

        internal static ViewportDimensionSet ItemDimensionSet(
            Guid itemId, DesktopItemBounds bounds)
        {
            // Formats to at most two decimals with invariant culture, so 12.345 becomes "12.35"
            // and 10 becomes "10".
            static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
            static Vector3 V(double x, double y, double z) => new((float)x, (float)y, (float)z);
            var min = bounds.Minimum; var max = bounds.Maximum;
            // The offset is 8% of the larger footprint side, clamped to between 3 and 12. For
            // example, 100 gives 8, 20 gives 1.6 and is raised to 3, and 200 gives 16 and is cut
            // to 12.
            var lift = (float)Math.Clamp(
                Math.Max(max.X - min.X, max.Y - min.Y) * 0.08, 3, 12);
            var dims = new List<ViewportDimension>
            {
                // 长宽：底面前边与右边，向外偏移 lift。
                new(ViewportDimensionKind.Linear, V(min.X, min.Y, min.Z), V(max.X, min.Y, min.Z),
                    new Vector3(0, -lift, 0),
                    UiTexts.Format("Template.Dim.Width", F(max.X - min.X)), "size.w"),
                new(ViewportDimensionKind.Linear, V(max.X, min.Y, min.Z), V(max.X, max.Y, min.Z),
                    new Vector3(lift, 0, 0),
                    UiTexts.Format("Template.Dim.Depth", F(max.Y - min.Y)), "size.d"),
                // 高度：右侧竖边（右下角为准）。
                new(ViewportDimensionKind.Linear, V(max.X, min.Y, min.Z), V(max.X, min.Y, max.Z),
                    new Vector3(lift * 0.7f, -lift * 0.3f, 0),
                    UiTexts.Format("Template.Dim.Height", F(max.Z - min.Z)), "size.h")
            };
            // The set carries the three size dimensions under the "size" group, with an empty
            // second list and null as the last argument.
            return new(itemId,
                "size",
                UiTexts["Template.Dim.Group.WorldSize"],
                dims, [], null);
        }

        /// <summary>
        /// Requires an editable document that is not a template observation and a non-empty
        /// selection. Every selected item must exist, be unlocked and own an object, no object of a
        /// selected item may be locked, and no locked group may contain an object of a selected
        /// item.
        /// </summary>
        private bool CanTransformDesignItemSelection => CanEditActiveDocument &&
            !IsTemplateObservation &&
            _selectedDesignItemIds.Length > 0 &&
            _selectedDesignItemIds.All(id =>
                _session.Items.Any(item => item.Id == id && !item.IsLocked) &&
                _session.Document.Objects.Any(obj => obj.ItemId == id)) &&
            _session.Document.Objects.All(obj =>
                !_selectedDesignItemIds.Contains(obj.ItemId ?? Guid.Empty) || !obj.IsLocked) &&
            _session.Document.Groups.All(group => !group.IsLocked ||
                group.MemberObjectIds.All(id => _session.Document.Objects.All(obj =>
                    obj.Id != id || !_selectedDesignItemIds.Contains(obj.ItemId ?? Guid.Empty))));

        private bool BeginItemGesture(Guid objectId)
        {
            var document = _session.Document;
            // The grabbed object must belong to one of the selected items; otherwise no gesture
            // starts.
            if (!CanTransformDesignItemSelection ||
                document.Objects.All(x => x.Id != objectId || !_selectedDesignItemIds.Contains(x.ItemId ?? Guid.Empty)))
                return false;
            var items = _session.Items.Where(x => _selectedDesignItemIds.Contains(x.Id)).ToArray();
            _itemGestureSource = document;
            _itemGesturePoses = items.ToDictionary(x => x.Id, x => x.EditPose);
            // The default pivot is the mean of the selected items' edit-pose origins.
            _itemGesturePivot = new(
                items.Average(x => x.EditPose.Origin.X),
                items.Average(x => x.EditPose.Origin.Y),
                items.Average(x => x.EditPose.Origin.Z));
            // 有预览快照时，枢轴改取选中包围盒中心，覆盖上方位姿平均值。
            if (PreviewSnapshot is { } gestureSnapshot)
            {
                var gb = OrcaViewportInteractionPolicy.CalculateSelectionBounds(gestureSnapshot);
                _itemGesturePivot = new(
                    (gb.MinX + gb.MaxX) / 2d,
                    (gb.MinY + gb.MaxY) / 2d,
                    (gb.MinZ + gb.MaxZ) / 2d);
            }
            // Scale starts at identity; a non-unit scale later decides that Commit takes the
            // scaling path.
            _itemGestureScale = new(1, 1, 1);
            // Every update transforms this start snapshot rather than the previous preview, so
            // transforms never accumulate between updates.
            _gizmoStartSnapshot = PreviewSnapshot;
            // Stops pending and running preview refreshes so they cannot replace the interactive
            // preview mid-gesture.
            _previewRefreshScheduler.CancelPending();
            _previewCancellation?.Cancel();
            _isGizmoTransformActive = true;
            NotifyStateProperties();
            return true;
        }

        private void UpdateItemGesture(
            WorkspaceGizmoMode mode, WorkspaceTransformAxis axis, double primary, double secondary)
        {
            // Updates outside an active gesture are ignored.
            if (_itemGestureSource is not { } source ||
                _itemGesturePoses is null)
                return;
            // Uses items from the document captured at Begin, not the session's current document.
            var items = source.Items.Where(x => _itemGesturePoses.ContainsKey(x.Id)).ToArray();
            var delta = CadRigidPose.Identity;
            Matrix4x4 matrix = default;
            if (mode == WorkspaceGizmoMode.Scale)
            {
                // A non-finite or non-positive factor is ignored, leaving the last preview in
                // place.
                if (!double.IsFinite(primary) || primary <= 0) return;
                // Uniform handles and a locked aspect scale all axes alike; otherwise, for
                // example, XY at 1.5 gives (1.5, 1.5, 1).
                _itemGestureScale = axis == WorkspaceTransformAxis.Uniform || _gizmoSizeAspectLocked
                    ? new(primary, primary, primary)
                    : AxisMask(primary, 1d, axis);
                var p = _itemGesturePivot;
                // System.Numerics composes row-vector matrices left to right: shift the pivot to
                // the origin, scale, then shift back. Scaling leaves the stored poses unchanged.
                matrix = Matrix4x4.CreateTranslation((float)-p.X, (float)-p.Y, (float)-p.Z) *
                    Matrix4x4.CreateScale((float)_itemGestureScale.X, (float)_itemGestureScale.Y, (float)_itemGestureScale.Z) *
                    Matrix4x4.CreateTranslation((float)p.X, (float)p.Y, (float)p.Z);
            }
            else
            {
                if (mode == WorkspaceGizmoMode.Move)
                    delta = delta with { Origin = CreateMoveDelta(axis, primary, secondary) };
                else if (mode == WorkspaceGizmoMode.Rotate)
                {
                    // Any axis other than X, Y or Z yields a zero rotation, which leaves the pose
                    // unchanged.
                    var euler = axis switch
                    {
                        WorkspaceTransformAxis.X => new CadVector3(primary, 0, 0),
                        WorkspaceTransformAxis.Y => new CadVector3(0, primary, 0),
                        WorkspaceTransformAxis.Z => new CadVector3(0, 0, primary),
                        _ => CadVector3.Zero
                    };
                    var rot = CadRigidPose.FromEuler(CadVector3.Zero, euler);
                    // Choosing the origin as pivot minus R·pivot makes the pivot map to itself, so
                    // the items rotate about it rather than about the world origin.
                    delta = rot with { Origin = _itemGesturePivot - rot.Point(_itemGesturePivot) };
                }
                // Composes the delta with each item's pose from the captured document, so each
                // update is absolute from the gesture start.
                _itemGesturePoses = items.ToDictionary(x => x.Id, x => delta.Compose(x.EditPose));
                matrix = DesktopAssemblyProjection.ToRowMatrix(delta);
            }
            // Every object of a gestured item receives the same matrix.
            if (_gizmoStartSnapshot is not null)
                PreviewSnapshot = WorkspaceInteractionSnapshotTransformer.Apply(_gizmoStartSnapshot,
                    source.Objects.Where(x => _itemGesturePoses.ContainsKey(x.ItemId ?? Guid.Empty))
                        .ToDictionary(x => x.Id, _ => matrix));
        }

        private async Task CommitItemGestureAsync(CancellationToken token)
        {
            // Gesture state is read into locals first because CancelItemGesture clears the source
            // and poses fields.
            var source = _itemGestureSource;
            var poses = _itemGesturePoses;
            var scale = _itemGestureScale;
            var pivot = _itemGesturePivot;
            CancelItemGesture();
            try
            {
                token.ThrowIfCancellationRequested();
                // If the session document was replaced during the gesture, nothing is applied and
                // the failure is shown as a status message.
                if (!ReferenceEquals(source, _session.Document))
                    throw new InvalidOperationException("整件手势期间工程已变化，结果未提交。");
                // A non-unit scale takes precedence; otherwise poses are written only if at least
                // one differs, so an unchanged gesture writes nothing.
                if (scale != new CadVector3(1, 1, 1))
                    await _session.ScaleItemsInEditWorldAsync(poses.Keys, scale, pivot, token);
                else if (source.Items.Any(x => poses.TryGetValue(x.Id, out var pose) && pose != x.EditPose))
                    _session.SetItemEditPoses(poses);
                RefreshDesignItemPoseDraft();
                RefreshObjectTree(); SchedulePreviewRefresh(true);
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or InvalidDataException or ArgumentException)
            {
                // Only the listed exception types become a status message; cancellation exceptions
                // propagate to the caller.
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed",
                    DesktopErrorPresentation.CreateMessage(exception)), false);
            }
        }

        private void CancelItemGesture()
        {
            // Restores the start snapshot with the interaction-preview flag turned off, discarding
            // the previewed transform.
            if (_gizmoStartSnapshot is not null)
                PreviewSnapshot = _gizmoStartSnapshot with { IsInteractionPreview = false };
            _itemGestureSource = null;
            _itemGesturePoses = null;
            _gizmoStartSnapshot = null;
            _isGizmoTransformActive = false;
            NotifyStateProperties();
        }

        /// <summary>
        /// Options are built once on first access and then cached.
        /// </summary>
        public IReadOnlyList<CadPrintPoseOption> ItemPrintPoseOptions =>
            _printPoseOptions ??= PrintPoseValues
                .Select(value => new CadPrintPoseOption(
                    value, CadTexts["Design.Item.PrintPose." + value])).ToArray();

        public bool CanSetItemPrintPose =>
            PrintPoseItem() is { IsLocked: false } && CanModifyFormalDocument;

        public bool ShowsItemPrintPose => PrintPoseItem() is not null;

        public CadPrintPoseOption? SelectedItemPrintPoseOption
        {
            get => PrintPoseItem() is { } item
                ? ItemPrintPoseOptions.First(o => o.Value == PrintPoseValue(item))
                : null;
            set
            {
                // The flag blocks nested sets while the session call runs, and null values are
                // ignored.
                if (_printPoseUpdating || value is null) return;
                // Does nothing when there is no item, the value is unchanged, or editing is not
                // allowed.
                if (PrintPoseItem() is not { } item || PrintPoseValue(item) == value.Value ||
                    !CanSetItemPrintPose) return;
                _printPoseUpdating = true;
                try
                {
                    // "none" clears the print pose, "current" copies the item's edit pose, and any
                    // other value goes through FaceDownPose.
                    _session.SetItemPrintPose(item.Id,
                        value.Value switch
                        {
                            "none" => null,
                            "current" => item.EditPose,
                            _ => FaceDownPose(value.Value)
                        });
                }
                catch (InvalidOperationException exception)
                {
                    // A rejected pose is reported in the status bar, and the selector is still
                    // re-notified afterwards.
                    SetCadDisplayStatus(
                        DesktopDisplayMessage.Raw(exception.Message), false);
                }
                finally
                {
                    // Reset in finally so that a failed call cannot leave the selector permanently
                    // blocked.
                    _printPoseUpdating = false;
                }
                NotifyItemPrintPose();
            }
        }

        // The factor goes on the axes the handle acts on (a plane handle: both of its axes); the
        // other axes keep the rest value.
        private static CadVector3 AxisMask(double factor, double rest, WorkspaceTransformAxis axis) => new(
            axis is WorkspaceTransformAxis.X or WorkspaceTransformAxis.XY or WorkspaceTransformAxis.XZ or WorkspaceTransformAxis.Uniform ? factor : rest,
            axis is WorkspaceTransformAxis.Y or WorkspaceTransformAxis.XY or WorkspaceTransformAxis.YZ or WorkspaceTransformAxis.Uniform ? factor : rest,
            axis is WorkspaceTransformAxis.Z or WorkspaceTransformAxis.XZ or WorkspaceTransformAxis.YZ or WorkspaceTransformAxis.Uniform ? factor : rest);
    }
}
