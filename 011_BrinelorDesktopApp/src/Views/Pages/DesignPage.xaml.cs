/*
 * Exports assembly display images, wires up the deferred CAD editor surface once its content
 * exists, and routes keyboard input for the design page. The export renders one frame or one frame
 * per explosion step into a hidden staging folder. It then writes a JSON record and a Markdown
 * note beside the images, and moves the folder into place only if the assembly document is still
 * the same. Content creation attaches six 2D canvas bridges, inspector commit handlers and preview
 * events, and keeps the bridge handles in the fields below. Key handling first swallows
 * clipboard/undo keys under modal dialogs, then offers the key to each canvas bridge in a fixed
 * order, then to Escape handling and the shortcut router.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using Avalonia.Platform.Storage;
using CadGeometry = TorviNia.Geometry;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    private bool _isShutdown;
    /// <summary>
    /// Handle returned by the bridge's Attach call in DeferredEditor_OnContentCreated; the other
    /// five canvas fields below are filled the same way.
    /// </summary>
    private IDisposable? _cookieCutterCanvasEvents;
    private IDisposable? _handStampCanvasEvents;
    private IDisposable? _stencilCanvasEvents;
    private IDisposable? _embossToolCanvasEvents;
    private IDisposable? _napkinRingCanvasEvents;
    private IDisposable? _bookmarkCanvasEvents;
    private PpContextMenu? _fileContextMenu;
    private PpContextMenu? _referenceContextMenu;
    private bool _cadCameraFitPending;
    private bool _cadCameraFitScheduled;
    private bool _synchronizingCadObjectTreeSelection;
    private CadObjectTreeSelectionRelay? _cadTreeSelectionRelay;
    private bool _returnToHubAfterScribbleDiscard;
    private Action? _pendingInspectorSelectionAction;
    private bool _deferInspectorSelectionUntilManualFinish;
    private ViewModels.CadEditorViewModel? _subscribedCadEditor;
    /// <summary>
    /// One-shot timer: its Tick handler hides DesignStatusMessage and stops the timer, so the
    /// message disappears about three seconds after each start.
    /// </summary>
    private readonly DispatcherTimer _designFeedbackTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Created lazily on the first allowed Save shortcut and reused for later ones.
    /// </summary>
    private AsyncRelayCommand? _saveShortcutCommand;
    private bool _lastNativeCommandCardOpen;
    private readonly Dictionary<string, object?> _feedbackContext = new();
    private int _aiCadViewIndex;
    private AiCadWorkspaceViewModel? _subscribedAiCad;
    private Window? _aiCadWindow;
    private bool? _simpleLayoutAttached;
    private (double width, double height, string preset)? _professionalToolbarLayout;
    private CancellationTokenSource? _featureTextCancellation;
    private bool _committingProfessionalInspector;
    private (Guid ObjectId, string NodeId, long ShowTick)? _brepNodeRightPress;
    private DateTime _libraryPatternNavigationAt;
    private readonly Dictionary<string, Control> _editorControls = new(StringComparer.Ordinal);
    private TaskCompletionSource<bool>? _largeProjectChoice;
    private TaskCompletionSource<bool>? _looseHoleChoice;
    private Guid[] _looseHoleSelection = Array.Empty<Guid>();
    /// <summary>
    /// Throws OperationCanceledException when no file is picked, and IOException when the output
    /// folder already exists; both happen before any editor state is changed.
    /// </summary>
    private async Task ExportAssemblyImagesAsync(bool all, CancellationToken token)
    {
        var vm = Workspace?.CadEditor ?? throw new InvalidOperationException("设计页未就绪。");
        var source = vm.AssemblySourceDocument;
        if (source.Assembly is null) throw new InvalidOperationException("请先创建装配。");
        var texts = ControlLanguageSubscription.ResolveTexts();
        var picker = await StorageProvider.SaveFilePickerAsync(new()
        {
            Title = texts[all ? "Design.Assembly.Ui.Picker.StepImages" : "Design.Assembly.Ui.Picker.SingleImage"],
            SuggestedFileName = "assembly-display.png",
            DefaultExtension = "png"
        });
        var selected = picker?.TryGetLocalPath();
        if (selected is null) throw new OperationCanceledException("已取消图片文件选择。");
        // Staging and target folders sit next to the picked file, so the final Directory.Move
        // stays in the same parent directory.
        var parent = Path.GetDirectoryName(Path.GetFullPath(selected))!;
        var stage = Path.Combine(parent, ".display-" + Guid.NewGuid().ToString("N"));
        // Example: picking frame.png gives a folder frame-steps holding step-000.png, step-001.png
        // and so on, or a folder frame-view holding frame.png for a single image.
        var target = Path.Combine(parent, Path.GetFileNameWithoutExtension(selected) + (all ? "-steps" : "-view"));
        if (Directory.Exists(target)) throw new IOException(texts["Design.Assembly.Ui.Error.ImageTargetExists"]);
        // These four values and the camera are captured here so that the finally block can put the
        // editor back as it was.
        var originalTime = vm.AssemblyExplosionTime;
        var originalOpen = vm.IsAssemblyOpen;
        var originalView = vm.AssemblyViewActive;
        var originalTool = vm.GizmoMode;
        var camera = CadGpuPreview.CaptureAssemblyView("export");
        Directory.CreateDirectory(stage);
        try
        {
            vm.IsAssemblyOpen = false;
            vm.GizmoMode = WorkspaceGizmoMode.Select;
            // The single-image case uses the current explosion time. The all-steps case
            // accumulates durations: steps of 2 and 1.5 seconds give times 0, 2 and 3.5, so there
            // are three images.
            var times = new List<double> { all ? 0 : originalTime };
            if (all) foreach (var step in source.Assembly.ExplosionSteps) times.Add(times[^1] + step.DurationSeconds);
            for (var index = 0; index < times.Count; index++)
            {
                vm.ReportAssemblyImageProgress(index + 1, times.Count);
                token.ThrowIfCancellationRequested();
                // Restoring the captured camera before every frame keeps all images on the same
                // view even if frame display moves it.
                CadGpuPreview.RestoreAssemblyView(camera);
                await vm.ShowAssemblyFrameAsync(times[index], token, clean: true);
                var snapshot = vm.PreviewSnapshot ?? throw new InvalidOperationException("展示预览尚未就绪。");
                var fileName = all ? $"step-{index:D3}.png" : Path.GetFileName(selected);
                // Every object in the snapshot is passed as the visible set for the capture.
                var png = await CadGpuPreview.CaptureFramePngAsync(snapshot, snapshot.Objects.Select(item => item.Id).ToHashSet(), false, null, token);
                await File.WriteAllBytesAsync(Path.Combine(stage, fileName), png, token);
            }
            // Part numbers are 1-based in occurrence order. Single throws if an occurrence's
            // definition is missing or appears twice.
            var partNumbers = source.Assembly.Occurrences.Select((part, index) =>
                new
                {
                    number = index + 1,
                    part.Id,
                    name = source.Assembly.Definitions.Single(definition => definition.Id == part.DefinitionId).Name,
                    part.Purpose
                }).ToArray();
            // The JSON repeats the project id, revision, camera and frame times next to the steps
            // and parts, so each image can be matched to its source state.
            await File.WriteAllTextAsync(Path.Combine(stage, "steps.json"), JsonSerializer.Serialize(new
            {
                source.ProjectId,
                source.Revision,
                notice = "展示，不验证碰撞路径与实际装配可行性",
                steps = source.Assembly.ExplosionSteps,
                definitions = source.Assembly.Definitions,
                occurrences = source.Assembly.Occurrences,
                partNumbers,
                camera,
                times
            }, new JsonSerializerOptions { WriteIndented = true }), token);
            // Each step line lists its target parts by number; a step whose targets are the first
            // and third occurrences ends in "目标零件：1, 3".
            var markdown = "# 装配展示图片\n\n拆装展示不验证碰撞路径与实际装配可行性。\n\n## 零件标号\n\n" +
                string.Join("\n", partNumbers.Select(x => $"- {x.number}. {x.name}（{x.Id:N}；{x.Purpose}）")) +
                "\n\n## 步骤说明\n\n" +
                string.Join("\n", source.Assembly.ExplosionSteps.Select((s, i) => $"- {i + 1}. {s.Name}：{s.Description}；{s.DurationSeconds:0.###} 秒；目标零件：{string.Join(", ", partNumbers.Where(x => s.Targets.Contains(x.Id)).Select(x => x.number))}"));
            await File.WriteAllTextAsync(Path.Combine(stage, "说明.md"), markdown, token);
            token.ThrowIfCancellationRequested();
            // If the project or revision changed while frames were rendering, nothing is published
            // and the staging folder is removed in finally.
            if (vm.AssemblySourceDocument.ProjectId != source.ProjectId ||
                vm.AssemblySourceDocument.Revision != source.Revision)
                throw new InvalidOperationException(texts["Design.Assembly.Ui.Error.ImageProjectChanged"]);
            // Files appear under the target name only after all of them are written, because the
            // whole staged folder is moved in one step.
            Directory.Move(stage, target);
            vm.MarkAssemblyImagesPublished(target);
        }
        finally
        {
            // The stage still exists here only when the move did not happen, for example after
            // cancellation or an error.
            if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
            vm.GizmoMode = originalTool;
            // Camera, explosion time and panel state are restored only for the same document, so
            // another project's view is not overwritten. CancellationToken.None lets the restore
            // run even after the export was cancelled.
            if (vm.AssemblySourceDocument.ProjectId == source.ProjectId &&
                vm.AssemblySourceDocument.Revision == source.Revision)
            {
                CadGpuPreview.RestoreAssemblyView(camera);
                await vm.ShowAssemblyFrameAsync(originalTime, CancellationToken.None);
                vm.AssemblyViewActive = originalView;
                vm.IsAssemblyOpen = originalOpen;
            }
        }
    }

    /// <summary>
    /// Null whenever DataContext is not a DesignPageViewModel, which makes the callers below treat
    /// the page as not ready.
    /// </summary>
    private MainWindowViewModel? Workspace => (DataContext as DesignPageViewModel)?.Workspace;

    /// <summary>
    /// True while a numeric editor on this page holds unsubmitted input or the inspector has
    /// uncommitted edits.
    /// </summary>
    internal bool HasPendingEditorInput =>
        NumericEditorScope.HasPendingInput(this) ||
        Workspace?.CadEditor.IsInspectorDirty == true;

    /// <summary>
    /// Throws when the page is not attached to a top-level window, so pickers are only used from a
    /// connected page.
    /// </summary>
    private IStorageProvider StorageProvider =>
        TopLevel.GetTopLevel(this)?.StorageProvider ?? throw new InvalidOperationException("页面尚未连接到桌面窗口。");

    /// <summary>
    /// Both overloads read the current language's text table on every call, so the text follows
    /// language switches.
    /// </summary>
    private static string UiText(string key) => ControlLanguageSubscription.ResolveTexts()[key];

    private static string UiText(string key, params object[] arguments) => ControlLanguageSubscription.ResolveTexts().Format(key, arguments);

    /// <summary>
    /// Runs when the deferred editor content has been created; the named controls used here are
    /// only accessed from this point on.
    /// </summary>
    private void DeferredEditor_OnContentCreated(object? sender, EventArgs eventArgs)
    {
        // A tunnel handler lets the pattern library see key presses before its child controls do.
        NativePatternLibrary.AddHandler(
            InputElement.KeyDownEvent,
            LibraryPattern_OnPreviewKeyDown,
            RoutingStrategies.Tunnel, handledEventsToo: false);
        CadScribbleCanvas.PropertyChanged += ScribbleCanvas_OnToolPresentationChanged;
        // All six bridges attach to the same CookieCutterCanvas. Each gets a getter rather than an
        // editor instance, so it reads the current CadEditor when invoked.
        _cookieCutterCanvasEvents = CookieCutter2DCanvasBridge.Attach(
            CookieCutterCanvas,
            () => Workspace?.CadEditor);
        _handStampCanvasEvents = HandStamp2DCanvasBridge.Attach(
            CookieCutterCanvas,
            () => Workspace?.CadEditor);
        _stencilCanvasEvents = Stencil2DCanvasBridge.Attach(
            CookieCutterCanvas,
            () => Workspace?.CadEditor);
        _embossToolCanvasEvents = EmbossTool2DCanvasBridge.Attach(
            CookieCutterCanvas,
            () => Workspace?.CadEditor);
        _napkinRingCanvasEvents = NapkinRing2DCanvasBridge.Attach(
            CookieCutterCanvas,
            () => Workspace?.CadEditor);
        _bookmarkCanvasEvents = Bookmark2DCanvasBridge.Attach(
            CookieCutterCanvas,
            () => Workspace?.CadEditor);
        SynchronizeScribbleToolSelection();
        _designFeedbackTimer.Tick += (_, _) =>
        {
            DesignStatusMessage.IsVisible = false;
            _designFeedbackTimer.Stop();
        };
        // Only inspector numeric editors whose Tag is a string containing ':' restore from a host
        // snapshot, which the CadEditor captures on demand.
        foreach (var field in CadObjectInspectorPanel.GetLogicalDescendants()
                     .OfType<PpNumericEditor>()
                     .Where(f => f.Tag is string key && key.Contains(':')))
        {
            field.RestoreCapability = NumericRestoreCapability.HostSnapshot;
            field.CaptureRestorePoint = () => Workspace?.CadEditor.CaptureNumericRestorePoint();
        }
        CadGpuPreview.GpuAvailabilityChanged += CadGpuPreview_OnGpuAvailabilityChanged;
        CadGpuPreview.CameraOrientationChanged += CadPreview_OnCameraOrientationChanged;
        CadSoftwarePreview.CameraOrientationChanged += CadPreview_OnCameraOrientationChanged;
        CadViewCube.ViewRequested += CadViewCube_OnViewRequested;
        CadArrayPanel.FocusReturnTarget = CadArrayPanelButton;
        CadBooleanPanel.FocusReturnTarget = CadBooleanPanelButton;
        CadFeaturePanel.FocusReturnTarget = CadGpuPreview;
        // Inspector edits are committed by three routes: focus leaving a field, a text field's
        // Submitted event, or Enter pressing through the panel.
        CadObjectInspectorPanel.AddHandler(
            InputElement.LostFocusEvent,
            ProfessionalInspector_OnSubmitted,
            RoutingStrategies.Bubble);
        CadObjectInspectorPanel.AddHandler(
            PpTextField.SubmittedEvent,
            ProfessionalInspector_OnSubmitted,
            RoutingStrategies.Bubble);
        CadObjectInspectorPanel.AddHandler(InputElement.KeyDownEvent, (_, args) =>
        {
            if (args.Key == Key.Enter) ProfessionalInspector_OnSubmitted(this, args);
        }, RoutingStrategies.Bubble);
        CadCommandReviewPanel.FocusReturnTarget = CadArrayPanelButton;
        // Synchronization runs after all handlers are attached, so the first state pushed to the
        // controls is already observed.
        SynchronizeCadPreviewFallback();
        SynchronizeCadViewCube();
        SynchronizeCadEditorSubscription();
        (TopLevel.GetTopLevel(this) as MainWindow)?.RefreshDesignRenderingStatus();
    }

    /// <summary>
    /// Processing order matters: modal dialogs, then blocking editor states, then canvas bridges in
    /// fixed order, then Escape, then general shortcuts. The first stage that claims the key stops
    /// the rest.
    /// </summary>
    internal void HandleKeyDown(KeyEventArgs eventArgs)
    {
        if (eventArgs.Handled) return;
        if (UnsavedReturnDialog.IsOpen ||
            LargeProjectDialog.IsOpen ||
            LooseHoleOutputDialog.IsOpen ||
            AddItemTargetDialog.IsOpen ||
            DeleteDesignItemDialog.IsOpen)
        {
            // While a modal dialog is open, Escape and Ctrl or Cmd with C, V, Y or Z are marked
            // handled so they cannot reach the editor behind it; other keys pass through
            // unhandled.
            eventArgs.Handled = eventArgs.Handled ||
                eventArgs.Key == Key.Escape ||
                (((eventArgs.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0) &&
                    eventArgs.Key is Key.C or Key.V or Key.Y or Key.Z);
            return;
        }
        // Keys are ignored while the editor is closed, any editor dialog is open, or an object
        // transform gesture is in progress in either preview.
        if (!DeferredEditor.IsContentCreated ||
            Workspace is not { IsDesignEditorOpen: true } workspace ||
            workspace.CadEditor.IsModeDowngradeOpen ||
            workspace.CadEditor.IsCadOutputPreviewOpen ||
            workspace.CadEditor.IsAssemblyOpen ||
            workspace.CadEditor.IsCustomReferenceDialogOpen ||
            workspace.CadEditor.IsCoordinateMigrationDialogOpen ||
            workspace.CadEditor.IsAddItemTargetOpen ||
            workspace.CadEditor.IsDeleteDesignItemOpen ||
            CadGpuPreview.IsObjectTransformGestureActive ||
            CadSoftwarePreview.IsObjectTransformGestureActive)
        {
            return;
        }
        // The cookie-cutter bridge gets only the overlay flag. The other five also get a
        // shortcut-blocked flag from the editor.
        if (CookieCutter2DCanvasBridge.TryDispatchKey(
                eventArgs, this, CookieCutterCanvas,
                workspace.CadEditor.CookieCutter2D.IsOverlay))
        {
            return;
        }
        if (HandStamp2DCanvasBridge.TryDispatchKey(
                eventArgs, this, CookieCutterCanvas,
                workspace.CadEditor.HandStamp2D.IsOverlay,
                workspace.CadEditor.HandStamp2DShortcutBlocked))
        {
            return;
        }
        if (Stencil2DCanvasBridge.TryDispatchKey(
                eventArgs, this, CookieCutterCanvas,
                workspace.CadEditor.Stencil2D.IsOverlay,
                workspace.CadEditor.Stencil2DShortcutBlocked))
        {
            return;
        }
        if (EmbossTool2DCanvasBridge.TryDispatchKey(
                eventArgs, this, CookieCutterCanvas,
                workspace.CadEditor.EmbossTool2D.IsOverlay,
                workspace.CadEditor.EmbossTool2DShortcutBlocked))
        {
            return;
        }
        if (NapkinRing2DCanvasBridge.TryDispatchKey(
                eventArgs, this, CookieCutterCanvas,
                workspace.CadEditor.NapkinRing2D.IsOverlay,
                workspace.CadEditor.NapkinRing2DShortcutBlocked))
        {
            return;
        }
        if (Bookmark2DCanvasBridge.TryDispatchKey(
                eventArgs, this, CookieCutterCanvas,
                workspace.CadEditor.Bookmark2D.IsOverlay,
                workspace.CadEditor.Bookmark2DShortcutBlocked))
        {
            return;
        }
        // Escape first ends the current interaction; only if that reports nothing to end does it
        // try to cancel the active CAD tool.
        if (eventArgs.Key == Key.Escape &&
            (workspace.CadEditor.HandleInteractionEscape() ||
             workspace.CadEditor.CancelCurrentCadTool()))
        {
            eventArgs.Handled = true;
            return;
        }
        var editor = workspace.CadEditor;
        // Undo, Redo and Save map to a command only while the editor allows them. Otherwise the
        // mapping yields null, like unknown shortcuts.
        EditorShortcutRouter.TryExecute(eventArgs, this, shortcut => shortcut switch
        {
            EditorShortcut.SelectAll => editor.SelectAllCadObjectsCommand,
            EditorShortcut.Copy => editor.CopyCadSelectionCommand,
            EditorShortcut.Paste => editor.PasteCadSelectionCommand,
            EditorShortcut.Delete => editor.DeleteCadObjectCommand,
            EditorShortcut.Undo when editor.CanUndo => editor.UndoCadCommand,
            EditorShortcut.Redo when editor.CanRedo => editor.RedoCadCommand,
            EditorShortcut.Save when editor.CanSaveProject => _saveShortcutCommand ??= new AsyncRelayCommand(
                async () => await SaveCadProjectAsync(false, true)),
            EditorShortcut.Duplicate => editor.DuplicateCadObjectCommand,
            EditorShortcut.DropToPlate => editor.DropCadSelectionToPlatformCommand,
            _ => null
        });
    }

    /// <summary>
    /// Re-syncs the CAD editor subscription whenever a different view model is assigned.
    /// </summary>
    private void DesignPage_OnDataContextChanged(object? sender, EventArgs eventArgs) =>
        SynchronizeCadEditorSubscription();
}
