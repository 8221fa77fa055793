/*
 * Builds the GPU workspace preview control. The constructor creates all materials, the SharpEngine
 * scene view with its three directional lights and object root group, and stacks the scene, a
 * dimension layer and an overlay canvas in one grid. The overlay holds transparent automation
 * anchors for the rotation pivot, one arrow-shaped rotation entry per axis, a hidden box-selection
 * rectangle and an angle badge. On every scene view resize, UpdateRotationEntryControls refreshes
 * the geometry visuals and outlines, then projects the selection's pivot and rotation rings to
 * screen space to place those overlay elements.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Collections;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;


namespace Brinelor.Desktop.App.Controls;
public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    public GpuModelWorkspacePreviewControl()
    {
        // Created first because the gizmo anchor and AddRotationEntryControl read _language.Texts
        // further down; language changes call RefreshLocalizedAutomationText.
        _language = new ControlLanguageSubscription(this, RefreshLocalizedAutomationText);
        Focusable = true;
        DetachedFromVisualTree += OnDetachedFromVisualTreeForRenderingPolicy;
        // This handler is attached before _sceneView exists, so ApplyThemePalette guards against a
        // null scene view.
        ActualThemeVariantChanged += (_, _) => ApplyThemePalette();
        // Solid materials use CreateModelMaterial or CreateMaterial with an RGBA colour and a
        // name. Line materials also take a thickness, such as 0.7 for the 10 mm grid and 1.15 for
        // the 50 mm grid; the cage is drawn at alpha 0.58.
        _modelMaterial = CreateModelMaterial(new Color4(0.88f, 0.57f, 0.25f, 1f), "Model");
        _selectedMaterial = CreateModelMaterial(new Color4(0.96f, 0.67f, 0.31f, 1f), "Selected model");
        _overlapMaterial = CreateModelMaterial(new Color4(0.91f, 0.13f, 0.16f, 1f), "Object overlap");
        _plateMaterial = CreateBuildPlateMaterial();
        _gridMaterial = new LineMaterial(new Color4(0.77f, 0.81f, 0.87f, 1f), 0.7f, "10 mm grid");
        _majorGridMaterial = new LineMaterial(new Color4(0.56f, 0.63f, 0.71f, 1f), 1.15f, "50 mm grid");
        _buildVolumeCageMaterial = new LineMaterial(new Color4(0.74f, 0.78f, 0.84f, 0.58f), 0.75f, "Build volume cage");
        _plateAxisXMaterial = new LineMaterial(new Color4(0.89f, 0.30f, 0.35f, 1f), 1.8f, "Plate X axis");
        _plateAxisYMaterial = new LineMaterial(new Color4(0.21f, 0.64f, 0.41f, 1f), 1.8f, "Plate Y axis");
        _modifierMaterial = CreateMaterial(new Color4(0.56f, 0.38f, 0.87f, 1f), "Modifier");
        _supportMaterial = CreateModelMaterial(new Color4(0.19f, 0.72f, 0.45f, 1f), "Support enforcer");
        _blockerMaterial = CreateModelMaterial(new Color4(0.91f, 0.28f, 0.31f, 1f), "Support blocker");
        _materialPaintMaterial = CreateModelMaterial(new Color4(0.71f, 0.29f, 0.84f, 1f), "Material extruder T2");
        _seamMaterial = CreateModelMaterial(new Color4(0.97f, 0.75f, 0.12f, 1f), "Seam");
        _measurementMaterial = CreateMaterial(new Color4(0.18f, 0.49f, 0.96f, 1f), "Measurement");
        _cutPlaneMaterial = CreateMaterial(new Color4(0.54f, 0.40f, 0.91f, 1f), "Cut plane");
        _plugConnectorMaterial = CreateMaterial(new Color4(0.95f, 0.63f, 0.15f, 1f), "Plug connector");
        _dowelConnectorMaterial = CreateMaterial(new Color4(0.08f, 0.6f, 0.61f, 1f), "Dowel connector");
        _snapConnectorMaterial = CreateMaterial(new Color4(0.69f, FeatureEdgeDarkening, 0.83f, 1f), "Snap connector");
        _grooveMaterial = CreateMaterial(new Color4(0.16f, 0.64f, 0.48f, 1f), "Dovetail groove");
        _axisXMaterial = CreateMaterial(new Color4(0.91f, 0.25f, 0.25f, 1f), "X axis");
        _axisYMaterial = CreateMaterial(new Color4(0.2f, 0.7f, 0.37f, 1f), "Y axis");
        _axisZMaterial = CreateMaterial(new Color4(0.2f, 0.45f, 0.93f, 1f), "Z axis");
        _selectionMaterial = CreateMaterial(new Color4(0.98f, 0.98f, 0.98f, 1f), "Selection corners");
        _primeTowerMaterial = CreateMaterial(new Color4(0.85f, 0.3f, 0.69f, 1f), "Prime tower preview");
        // Renders into a WriteableBitmap with 4x multisampling and 2x supersampling.
        _sceneView = new global::Telrabex.SharpEngine.AvaloniaUI.SharpEngineSceneView(PresentationTypes.WriteableBitmap)
        {
            // On Windows, wait for SharpEngine to complete each rendering pass.
            WaitForSharpEngineToFinishRendering = OperatingSystem.IsWindows(),
            MultisampleCount = 4,
            SupersamplingCount = 2
        };
        _sceneView.SceneRendered += OnWorkspaceSceneRendered;
        _sceneView.GpuDeviceCreationFailed += OnGpuDeviceCreationFailed;
        // Sets the first background colour now that _sceneView exists.
        ApplyThemePalette();
        // Removes the scene's existing lights, so only the ambient level and the three lights
        // below remain.
        _sceneView.Scene.Lights.Clear();
        _sceneView.Scene.SetAmbientLight(LightRig.AmbientIntensity);
        // The key, fill and highlight lights all start with DefaultStudioLightDirection. Their
        // colours come from LightRig and PlasticSettings and are converted with ToColor3.
        _keyLight = new DirectionalLight(DefaultStudioLightDirection)
        {
            Color = ToColor3(LightRig.KeyLightColor),
            SpecularColor = ToColor3(LightRig.KeyLightSpecularColor)
        };
        _fillLight = new DirectionalLight(DefaultStudioLightDirection)
        {
            Color = ToColor3(LightRig.FillLightColor),
            SpecularColor = ToColor3(LightRig.FillLightSpecularColor)
        };
        _studioHighlightLight = new DirectionalLight(DefaultStudioLightDirection)
        {
            Color = ToColor3(PlasticSettings.HighlightDiffuseColor),
            SpecularColor = ToColor3(PlasticSettings.HighlightSpecularColor)
        };
        _sceneView.Scene.Lights.Add(_keyLight);
        _sceneView.Scene.Lights.Add(_fillLight);
        _sceneView.Scene.Lights.Add(_studioHighlightLight);
        // All workspace objects are added under this group rather than directly under the scene
        // root.
        _objectRoot = new GroupNode("Workspace objects");
        _sceneView.Scene.RootNode.Add(_objectRoot);
        ConfigureCamera();
        _rotationAngleText = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold
        };
        // The angle badge starts hidden and ignores hit testing, so it never blocks pointer input
        // to the viewport.
        _rotationAngleBadge = new Border
        {
            IsVisible = false,
            IsHitTestVisible = false,
            Background = new SolidColorBrush(Color.Parse("#D9272F3A")),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7,4),
            Child = _rotationAngleText
        };
        // The canvas is hit-testable so the anchors and rotation entries can take input; the box
        // rectangle and badge each opt out individually.
        _overlayCanvas = new Canvas { IsHitTestVisible = true };

        // Borderless transparent anchor that reports the selected object's rotation
        // pivot to UI automation without covering a small object.
        var gizmoCenterAnchorText = new TextBlock
        {
            Width = 12,
            Height = 12,
            Text = "\u200b",
            FontSize = 1,
            Foreground = Brushes.Transparent,
            IsHitTestVisible = true
        };
        // The zero-width-space text in a 1-point transparent font gives UI automation a named,
        // hit-testable element without visible text.
        AutomationProperties.SetName(gizmoCenterAnchorText, _language.Texts["Cad.Viewport.Automation.GizmoCenter"]);
        AutomationProperties.SetAutomationId(gizmoCenterAnchorText, "CadGizmoCenterAnchor");
        // A 12x12 transparent border; UpdateRotationEntryControls centres it on the pivot by
        // subtracting half its width and height.
        _gizmoCenterAnchor = new Border
        {
            Width = 12,
            Height = 12,
            Background = Brushes.Transparent,
            IsVisible = false,
            IsHitTestVisible = true,
            Focusable = false,
            Child = gizmoCenterAnchorText
        };

        // Translucent fill with a dashed outline: 5 units drawn, 3 units skipped.
        _boxSelectionRectangle = new Rectangle
        {
            IsVisible = false,
            IsHitTestVisible = false,
            Fill = new SolidColorBrush(Color.Parse("#1F2F7CF6")),
            Stroke = new SolidColorBrush(Color.Parse("#2F7CF6")),
            StrokeThickness = 1.4,
            StrokeDashArray = new AvaloniaList<double>([5, 3])
        };
        // Child order sets z-order: anchor, box rectangle, the X, Y and Z rotation entries, and
        // the badge on top.
        _overlayCanvas.Children.Add(_gizmoCenterAnchor);
        _overlayCanvas.Children.Add(_boxSelectionRectangle);
        AddRotationEntryControl(WorkspaceTransformAxis.X, "#E83C48");
        AddRotationEntryControl(WorkspaceTransformAxis.Y, "#36A269");
        AddRotationEntryControl(WorkspaceTransformAxis.Z, "#2F7CF6");
        _overlayCanvas.Children.Add(_rotationAngleBadge);
        var host = new Grid();
        host.Children.Add(_sceneView);
        // Dimension layer sits above the SharpEngine scene and below the overlay canvas;
        // Project maps CAD points into view coordinates.
        _dimensionLayer.Project = ProjectCadPoint;
        host.Children.Add(_dimensionLayer);
        host.Children.Add(_overlayCanvas);
        Content = host;
        // A resize changes every projected screen point, so the pivot anchor and rotation entries
        // are placed again.
        _sceneView.SizeChanged += (_, _) =>
        {
            UpdateRotationEntryControls();
        };
        // Tunnel routing with handledEventsToo lets this control see pointer events before the
        // scene view does, even when a child has already handled them.
        AddHandler(InputElement.PointerPressedEvent, OnPreviewPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.PointerMovedEvent, OnPreviewPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.PointerReleasedEvent, OnPreviewPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.PointerWheelChangedEvent, OnPreviewPointerWheelChanged, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    public event EventHandler<WorkspaceObjectSelectedEventArgs>? ObjectSelected;
    public event EventHandler<WorkspaceObjectSelectedEventArgs>? ObservationObjectPicked;
    public event EventHandler<WorkspaceObjectsBoxSelectedEventArgs>? ObjectsBoxSelected;
    public event EventHandler? SelectionClearRequested;
    public event EventHandler<WorkspaceGizmoGestureEventArgs>? GizmoGesture;
    public event EventHandler<WorkspaceGizmoAxisSelectedEventArgs>? GizmoAxisSelected;
    public event EventHandler<WorkspaceContextMenuRequestedEventArgs>? ContextMenuRequested;
    public event EventHandler? CameraOrientationChanged;
    public event EventHandler<WorkspaceSurfacePaintEventArgs>? SurfacePaint;
    public event EventHandler? PreciseToolsRequested;
    public event EventHandler<WorkspacePrimeTowerMoveEventArgs>? PrimeTowerMove;
    public event EventHandler? GpuAvailabilityChanged;

    /// <summary>
    /// Exposes the _gpuReady flag read-only.
    /// </summary>
    public bool IsGpuReady => _gpuReady;

    private void ApplyThemePalette()
    {
        if (_sceneView is null) return;
        // 3D viewport background follows the light/dark theme.
        _sceneView.SceneView.BackgroundColor = ActualThemeVariant == ThemeVariant.Dark
            ? new Color4(0.071f,0.071f,0.071f,1f)
            : new Color4(0.953f,0.965f,0.984f,1f);
    }

    /// <summary>
    /// Builds a 52x40 transparent hit area; its 4,6 padding leaves exactly 44x28 for the
    /// double-headed arrow path. A transparent TextBlock over the arrow carries the localized name
    /// and the automation ID CadRotationEntryX/Y/Z. RenderTransformOrigin is centred, so the later
    /// tangent rotation turns the arrow in place. The dictionaries are indexed by axis, so a
    /// repeated axis replaces the earlier entry in both.
    /// </summary>
    private void AddRotationEntryControl(WorkspaceTransformAxis axis, string color)
    {
        // The constructor calls this only after _overlayCanvas is created, so the guard does not
        // fire there.
        if (_overlayCanvas is null) return;
        var arrow=new Avalonia.Controls.Shapes.Path
        {
            Width=44,
            Height=28,
            Stretch=Stretch.Fill,
            Data=Avalonia.Media.Geometry.Parse("M0,14 L10,3 L10,9 L17,9 L17,6 L27,6 L27,9 L34,9 L34,3 L44,14 L34,25 L34,19 L27,19 L27,22 L17,22 L17,19 L10,19 L10,25 Z"),
            Fill=new SolidColorBrush(Color.Parse(color)),
            Stroke=Brushes.White,
            StrokeThickness=1.35
        };
        var automationText=new TextBlock
        {
            Width=52,
            Height=40,
            Text="\u200b",
            FontSize=1,
            Foreground=Brushes.Transparent,
            IsHitTestVisible=true
        };
        AutomationProperties.SetName(automationText, _language.Texts.Format("Cad.Viewport.Automation.RotationHandle", axis));
        AutomationProperties.SetAutomationId(automationText, $"CadRotationEntry{axis}");
        var anchoredVisual=new Grid();
        anchoredVisual.Children.Add(arrow);
        anchoredVisual.Children.Add(automationText);
        var control=new Border
        {
            Width=52,
            Height=40,
            Padding=new Thickness(4,6),
            Background=Brushes.Transparent,
            Child=anchoredVisual,
            IsVisible=false,
            IsHitTestVisible=true,
            RenderTransformOrigin=RelativePoint.Center
        };
        _rotationEntryControls[axis]=control;
        _rotationEntryAutomationAnchors[axis]=automationText;
        _overlayCanvas.Children.Add(control);
    }

    /// <summary>
    /// Re-applies localized automation names after a language change. The gizmo anchor's TextBlock
    /// is reached through Decorator.Child, because no field holds it.
    /// </summary>
    private void RefreshLocalizedAutomationText()
    {
        var gizmoCenterSurrogate=(_gizmoCenterAnchor as Decorator)?.Child as Control;
        if (gizmoCenterSurrogate is not null)
            AutomationProperties.SetName(
                gizmoCenterSurrogate,
                _language.Texts["Cad.Viewport.Automation.GizmoCenter"]);
        foreach(var item in _rotationEntryAutomationAnchors)
            AutomationProperties.SetName(
                item.Value,
                _language.Texts.Format("Cad.Viewport.Automation.RotationHandle", item.Key));
    }

    /// <summary>
    /// Runs geometry visual and outline refreshes first, then positions the pivot anchor and the
    /// rotation entries from the current Snapshot.
    /// </summary>
    private void UpdateRotationEntryControls()
    {
        RequestGeometryVisuals();
        UpdateTopologyOutlines();
        // The pivot anchor needs a ready GPU, an initialized view, a snapshot and a visible
        // selected object.
        var selectedModel=_gpuReady && _sceneView?.SceneView.IsInitialized==true && Snapshot is { } selectedSnapshot && GetVisibleSelectedObject(selectedSnapshot)is not null;
        // Designated center = the real rotation pivot of the selection.
        if(_gizmoCenterAnchor is not null)
        {
            if(selectedModel)
            {
                var pivot=GetSelectionRotationGeometry(Snapshot).Center;
                // ToYUp converts the CAD point into the engine's axes before projecting. A
                // non-finite X or Y result hides the anchor instead of placing it.
                var screen=_sceneView.SceneView.Point3DTo2D(ToYUp(pivot),true);
                var visible=float.IsFinite(screen.X)&&float.IsFinite(screen.Y);
                _gizmoCenterAnchor.IsVisible=visible;
                if(visible)
                {
                    Canvas.SetLeft(_gizmoCenterAnchor,screen.X-_gizmoCenterAnchor.Width/2);
                    Canvas.SetTop(_gizmoCenterAnchor,screen.Y-_gizmoCenterAnchor.Height/2);
                }
            }
            else _gizmoCenterAnchor.IsVisible=false;
        }
        // Rotation entries also need Rotate gizmo mode and neither a pending nor an active object
        // drag.
        var visibleRotation=_gpuReady&&_sceneView?.SceneView.IsInitialized==true&&Snapshot is {}rotationSnapshot&&GetVisibleSelectedObject(rotationSnapshot)is not null
                            &&GizmoMode==WorkspaceGizmoMode.Rotate&&!_isObjectDragPending&&!_isDragging;
        if(!visibleRotation)
        {
            // Stale centers are cleared so that no entry keeps a position after it is hidden.
            _rotationEntryCenters.Clear();
            foreach(var control in _rotationEntryControls.Values) control.IsVisible=false;
            return;
        }

        var geometry=GetSelectionRotationGeometry(Snapshot);
        var center=geometry.Center;
        // Entries sit 15% outside the rotation radius, so a radius of 20 puts them on a ring of
        // radius 23.
        var radius=geometry.Radius*1.15;
        _rotationEntryCenters.Clear();
        // Points placed for earlier axes go into this list, so SelectRotationEntryIndex can keep
        // the Y and Z entries from landing on top of the ones already placed.
        var occupied=new List<Vector2>(3);
        foreach(var axis in new[]{WorkspaceTransformAxis.X,WorkspaceTransformAxis.Y,WorkspaceTransformAxis.Z})
        {
            var control = _rotationEntryControls[axis];
            var origin=_sceneView.SceneView.Point3DTo2D(ToYUp(center),true);
            // Samples 64 ring points 5.625 degrees apart; index 16 gives 16*360/64 = 90 degrees.
            var samples = Enumerable.Range(0, 64)
                .Select(index => _sceneView.SceneView.Point3DTo2D(ToYUp(
                    OrcaViewportInteractionPolicy.CreateRotationPlanePoint(center, axis, radius, index * 360d / 64d)),
                    true))
                .ToArray();
            var selected = OrcaViewportInteractionPolicy.SelectRotationEntryIndex(axis, samples, origin, occupied);
            var candidate=samples[selected];
            // The tangent comes from the next sample, wrapping with modulo 64, so sample 63 pairs
            // with sample 0.
            var tangent=samples[(selected+1)%64]-candidate;
            // Under 0.5 px (squared length below 0.25) the tangent falls back to the previous
            // sample; (selected+63)%64 is selected-1 wrapped, so sample 0 pairs with sample 63.
            if(tangent.LengthSquared()<.25f)tangent=candidate-samples[(selected+63)%64];
            if(tangent.LengthSquared()<.25f)
            {
                var outward=candidate-origin;
                // If both neighbours are degenerate, the outward vector rotated 90 degrees serves
                // as the tangent.
                tangent=new Vector2(-outward.Y,outward.X);
            }
            // A non-finite point or tangent hides only this axis; the loop goes on to the
            // remaining axes.
            if(!float.IsFinite(candidate.X)||!float.IsFinite(candidate.Y)||!float.IsFinite(tangent.X)||!float.IsFinite(tangent.Y))
            {
                control.IsVisible=false;
                continue;
            }
            var point=new Point(candidate.X,candidate.Y);
            _rotationEntryCenters[axis]=point;
            occupied.Add(candidate);
            Canvas.SetLeft(control,point.X-control.Width/2);
            Canvas.SetTop(control,point.Y-control.Height/2);
            // Converts the tangent angle from radians to degrees so the arrow lies along the ring.
            // A tangent of (0,1) gives 90 degrees.
            control.RenderTransform=new RotateTransform(Math.Atan2(tangent.Y,tangent.X)*180/Math.PI);
            control.IsVisible=true;
        }
    }
}
