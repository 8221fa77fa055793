using System;
using System.Collections.Generic;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Rendering projection consumed by <c>CookieCutter2DCanvas</c> (PAS-M 17 §6).
/// Mirrors <c>Ag2DViewModel</c> (§16 Ag2D co-equal pattern); command-first (§16.2
/// idea 5): the canvas invokes exposed <see cref="IRelayCommand"/>s and renders these
/// properties only.
/// </summary>
public sealed partial class CookieCutter2DViewModel : ObservableObject
{
    /// <summary>
    /// True while the canvas is drawn as an overlay. Clear resets it to false.
    /// </summary>
    [ObservableProperty] private bool _isOverlay;
    /// <summary>
    /// The default automation prefix is applied at init. Set it per instance when two canvases
    /// share one automation tree.
    /// </summary>
    public string AutomationPrefix { get; init; } = "Design.CookieCutter.Canvas";

    /// <summary>Outer-mode rings. <c>[]</c> until an outer-mode stroke/preview (Mf-137 Q8).</summary>
    [ObservableProperty] private IReadOnlyList<CookieCutterRingProjection> _rings = Array.Empty<CookieCutterRingProjection>();
    /// <summary>Inner-mode items. <c>[]</c> until an inner-mode stroke/preview (Mf-137 Q8).</summary>
    [ObservableProperty] private IReadOnlyList<CookieCutterItemProjection> _items = Array.Empty<CookieCutterItemProjection>();
    /// <summary>Committed text glyph outlines (rings, Mf-137 Q7).</summary>
    [ObservableProperty] private IReadOnlyList<IReadOnlyList<CookieCutterPoint>> _textRegions = Array.Empty<IReadOnlyList<CookieCutterPoint>>();
    /// <summary>
    /// Existing loops with a selection mark (Mf-137 Q9/Q10): rings (outer mode) and items
    /// (inner mode) alternately — exactly one of the two lists is non-empty, so the Select
    /// tool serves both. Empty outside Select mode (plan §8.2).
    /// </summary>
    [ObservableProperty] private IReadOnlyList<CookieCutterNodePath> _nodePaths = Array.Empty<CookieCutterNodePath>();
    /// <summary>The single selected ring/item (Mf-137 Q9).</summary>
    [ObservableProperty] private CookieCutterNodeRef? _selectedNode;
    /// <summary>Committed preview stroke (Mf-138 Q10): outer line/closed → the target ring's
    /// current geometry (replaced only on success); inner/Hole → the overlapped item's
    /// polyline variant (replace-or-add) or, in the background-fill context, the drawn loop.
    /// <c>[]</c> when nothing is confirmed.</summary>
    [ObservableProperty] private IReadOnlyList<CookieCutterPoint> _strokePoints = Array.Empty<CookieCutterPoint>();
    /// <summary>World-space tracing underlay (§6.8, Mf-139 Q11): the canvas draws these
    /// regions into the <b>world scene</b> beneath everything. <c>[]</c> collapses the band.</summary>
    [ObservableProperty] private IReadOnlyList<IReadOnlyList<CookieCutterPoint>> _faceRegions = Array.Empty<IReadOnlyList<CookieCutterPoint>>();
    /// <summary>
    /// Like FaceRegions, each list holds closed point rings in world space. Empty means nothing is
    /// drawn for that layer.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<IReadOnlyList<CookieCutterPoint>> _borderRegions = Array.Empty<IReadOnlyList<CookieCutterPoint>>();
    [ObservableProperty] private IReadOnlyList<IReadOnlyList<CookieCutterPoint>> _allowedRegions = Array.Empty<IReadOnlyList<CookieCutterPoint>>();
    [ObservableProperty] private IReadOnlyList<CookieCutterBridgeProjection> _bridges = Array.Empty<CookieCutterBridgeProjection>();
    [ObservableProperty] private IReadOnlyList<CookieCutterHoleProjection> _holes = Array.Empty<CookieCutterHoleProjection>();
    [ObservableProperty] private IReadOnlyList<CookieCutterIslandProjection> _islandRegions = Array.Empty<CookieCutterIslandProjection>();
    /// <summary>Reference-image tracing overlay (§6.6, Mf-139 Q8) — the ONLY screen-space
    /// element (sibling of the resize grip, outside the world scene, locked with it,
    /// drawn into the SAME buffer so one LockBits readback serves both captures);
    /// canvas-local + tool drafts: scene reload won't clear it.</summary>
    [ObservableProperty] private IImage? _traceImage;
    /// <summary>
    /// World-space placement for TraceImage. A null value means no placement has been set.
    /// </summary>
    [ObservableProperty] private CookieCutterWorldRect? _traceImageBounds;
    /// <summary>
    /// The default opacity is 0.35, so a traced image stays visible but faint under the strokes.
    /// </summary>
    [ObservableProperty] private double _traceImageOpacity = 0.35d;
    /// <summary>
    /// A null value means no view area has been set yet. Clear returns it to null when the editor
    /// closes.
    /// </summary>
    [ObservableProperty] private CookieCutterWorldRect? _viewBounds;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _statusText = "";
    /// <summary>
    /// Changing Notice also notifies HasNotice.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    [ObservableProperty] private string _notice = "";
    [ObservableProperty] private string _fillToolLabel = "";
    /// <summary>
    /// A notice counts as shown only when it is non-empty. Clear resets it to "" rather than null
    /// so Length is always safe to read.
    /// </summary>
    public bool HasNotice => Notice.Length > 0;

    // ---- Pen state mirrors (drive the palette IsChecked bindings) ----
    [NotifyPropertyChangedFor(nameof(IsInner), nameof(IsOuter), nameof(IsBridge),
        nameof(IsHole), nameof(IsDrawOrOuter), nameof(IsUnroll))]
    [ObservableProperty] private CookieCutterCanvasMode _mode;
    /// <summary>
    /// Unroll is treated as an inner pen here, so IsInner and IsUnroll are both true in Unroll
    /// mode.
    /// </summary>
    public bool IsInner => Mode is CookieCutterCanvasMode.Draw or CookieCutterCanvasMode.Unroll;
    public bool IsUnroll => Mode == CookieCutterCanvasMode.Unroll;
    public bool IsOuter => Mode == CookieCutterCanvasMode.Outer;
    public bool IsBridge => Mode == CookieCutterCanvasMode.Bridge;
    public bool IsHole => Mode == CookieCutterCanvasMode.Hole;
    /// <summary>Unroll behaves as Outer here (DP2 ③ deletion side effect consumed live).</summary>
    public bool IsDrawOrOuter => Mode is CookieCutterCanvasMode.Draw or CookieCutterCanvasMode.Outer
        or CookieCutterCanvasMode.Unroll;

    /// <summary>
    /// Same rule as Mode: every IsTool… flag must be named here, or its toggle button will not
    /// refresh when Tool changes.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsToolSelect), nameof(IsToolLine), nameof(IsToolClosed),
        nameof(IsToolFill), nameof(IsToolReplace), nameof(IsToolBridge), nameof(IsToolHole))]
    [ObservableProperty] private CookieCutterCanvasTool _tool;
    /// <summary>
    /// Only one of these flags is true at a time, because Tool holds a single value. The palette
    /// buttons therefore act as a radio group.
    /// </summary>
    public bool IsToolSelect => Tool == CookieCutterCanvasTool.Select;
    public bool IsToolLine => Tool == CookieCutterCanvasTool.Line;
    public bool IsToolClosed => Tool == CookieCutterCanvasTool.Closed;
    public bool IsToolFill => Tool == CookieCutterCanvasTool.Fill;
    public bool IsToolReplace => Tool == CookieCutterCanvasTool.Replace;
    public bool IsToolBridge => Tool == CookieCutterCanvasTool.Bridge;
    public bool IsToolHole => Tool == CookieCutterCanvasTool.Hole;

    // ---- Commands (every one delegates to the VM, which forwards to the editor) ----
    public IRelayCommand<string>? SetToolCommand { get; internal set; }
    /// <summary>
    /// Commands are assigned by the owner after construction, hence internal set. Each stays null
    /// until it is wired, and the canvas must tolerate that.
    /// </summary>
    public IRelayCommand? FinishStrokeCommand { get; internal set; }
    public IRelayCommand? UndoStrokeCommand { get; internal set; }
    public IRelayCommand? UndoCommand { get; internal set; }
    public IRelayCommand? RedoCommand { get; internal set; }
    public IRelayCommand? DeleteCommand { get; internal set; }
    public IRelayCommand? CopyCommand { get; internal set; }
    public IRelayCommand? ScaleUpCommand { get; internal set; }
    public IRelayCommand? ScaleDownCommand { get; internal set; }
    public IRelayCommand? RotLCommand { get; internal set; }
    public IRelayCommand? RotRCommand { get; internal set; }
    public IRelayCommand? DeleteNodeCommand { get; internal set; }
    /// <summary>Extended palette (Mf-139 Q12): flip Inner ↔ Outer (main-thread editor op).</summary>
    public IRelayCommand? ToggleCommand { get; internal set; }
    /// <summary>Extended palette (Mf-139 Q12): delete every OTHER loop (inner=item+hole, outer=ring).</summary>
    public IRelayCommand? KeepOnlyCommand { get; internal set; }
    /// <summary>The Merge gesture (off-canvas).</summary>
    public IRelayCommand? MergeCommand { get; internal set; }
    /// <summary>The Convert gesture (off-canvas).</summary>
    public IRelayCommand? ConvertCommand { get; internal set; }
    // ---- Outer ↔ inner context switch (Mf-137 Q15) ----
    public IRelayCommand<string>? SetContextCommand { get; internal set; }
    /// <summary>
    /// Wider and Narrower belong to the context bar, next to SetContextCommand.
    /// </summary>
    public IRelayCommand? WiderCommand { get; internal set; }
    public IRelayCommand? NarrowerCommand { get; internal set; }
    /// <summary>Whether the outer/inner context bar is shown.</summary>
    [ObservableProperty] private bool _hasContextSwitch;
    /// <summary>The active outer ring can be re-seated (not the first ring at the fold).</summary>
    [ObservableProperty] private bool _canReanchor;
    /// <summary>
    /// The blank half of the world in the active context: <c>[x, 2·half]</c> outer (right),
    /// <c>[0, x]</c> inner (left); <c>null</c> when unblanked (symmetry on). View bounds +
    /// nub extent are this interval's union. A rect (not a projection): it must fit-scale
    /// without touching slider coordinates. (§6.10, Mf-138)
    /// </summary>
    [ObservableProperty] private CookieCutterWorldRect? _activeBand;
    /// <summary>
    /// Window-resize edges are the ONE suppression context (Mf-139 Q15/Q26/Q29): the
    /// editor's padding proposal is height-wins → one axis lands at target and the other
    /// near it (pixel rounding), so the pre-preview fit may demand a stacked ~half-panel
    /// band. Canvas-local suppression: the object read is UNCHANGED (fit_keepalive's
    /// do-not-rewrite stands for non-user resize/layout events); the canvas's own focus
    /// return to the control (recapture snap) asks for one FRESH height-wins fit instead
    /// (Mf-138 Q16's guarantee). Settled once: the pre-capture fit when the &lt;picture
    /// completes (&gt;0 child; the canvas must be attached FIRST — the ordering the Mf-137
    /// rename proposal named), re-set on scene reload; consumed by that ONE ViewBounds
    /// fit. User edits don't set it — re-derived from the object.
    /// </summary>
    [ObservableProperty] private bool _fitBothAxes;

    /// <inheritdoc cref="ActiveBand"/>
    [ObservableProperty] private IReadOnlyList<CookieCutterWorldRect> _blankBands = Array.Empty<CookieCutterWorldRect>();
    /// <summary>
    /// Outer-sine seam preview (extension B): dearest-to-nub segments to render as in-flow
    /// tick lines (a cut, not an element); <c>[]</c> off/untiled. Derived freshly per flow.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<CookieCutterSeamLine> _seamLines = Array.Empty<CookieCutterSeamLine>();
    /// <summary>
    /// Ghost items share the item projection type but are kept in their own list, so they render
    /// apart from committed Items. Clear empties them so late events can't show stale ghosts.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<CookieCutterItemProjection> _ghostItems = Array.Empty<CookieCutterItemProjection>();
    /// <summary>
    /// Two mutually exclusive scene contexts are connected in the source (Mf-138 Q11):
    /// the inner toggle TRANSPARENT→GREEN. The AVD consumer animates the transition per
    /// switch; the A-task fallback is a solid toggle + tooltip.
    /// </summary>
    [ObservableProperty] private bool _hasTwoContexts;
    /// <summary>
    /// Apply and Cancel are refreshed in NotifyCommands like every other command.
    /// </summary>
    public IRelayCommand? ApplyCommand { get; internal set; }
    public IRelayCommand? CancelCommand { get; internal set; }
    /// <summary>Answer to the user's explicit seat-move request (after the nub-displacement warning).</summary>
    public IRelayCommand? ReanchorCommand { get; internal set; }
    /// <summary>
    /// Effective-hole staircase navigation (mockup Image #10) — the editor encapsulates the
    /// candidate list ⊕.
    /// </summary>
    public IRelayCommand? HoleUpCommand { get; internal set; }
    public IRelayCommand? HoleDownCommand { get; internal set; }

    /// <summary>
    /// Raised only by RequestFocus. Handlers receive this view model as the sender.
    /// </summary>
    public event EventHandler? FocusRequested;
    /// <summary>
    /// Human labels of the two connected contexts (Mf-138 Q11): outer context —
    /// "外側: 5 mm from the outer edge (keyboard-editable)"; inner context — "内側:
    /// fabric overlap region (clamped to &lt;yardage half&gt;mm)". Consumed by the AVD's
    /// tooltip and the screen-reader name (pointer-only otherwise).
    /// </summary>
    [ObservableProperty] private string _outerContextLabel = "";
    /// <summary>
    /// Starts empty and is not reset by Clear.
    /// </summary>
    [ObservableProperty] private string _innerContextLabel = "";

    /// <summary>Toolbar icon (§6.9, Mf-139 Q12): ask the host (main window) to move
    /// keyboard focus to the canvas.</summary>
    internal void RequestFocus() => FocusRequested?.Invoke(this, EventArgs.Empty);

    internal void NotifyCommands()
    {
        // Collects every command, including the ones set after construction, so a state change
        // re-queries each CanExecute at once. A command that is still null is skipped, so this is
        // safe to call before the host has wired any of them. Add any new command property to this
        // list, or its enabled state will go stale.
        foreach (var command in new IRelayCommand?[]
        {
            SetToolCommand, FinishStrokeCommand, UndoStrokeCommand, UndoCommand, RedoCommand,
            DeleteCommand, CopyCommand, ScaleUpCommand, ScaleDownCommand, RotLCommand, RotRCommand, DeleteNodeCommand,
            ToggleCommand, KeepOnlyCommand, MergeCommand, ConvertCommand, ApplyCommand,
            CancelCommand, SetContextCommand, WiderCommand, NarrowerCommand, HoleUpCommand, HoleDownCommand, ReanchorCommand,
        }) command?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Resets every projection to empty or null so the closed editor draws nothing. Empty arrays
    /// rather than null keep the canvas bindings iterating over zero elements. Mode, Tool,
    /// HasContextSwitch, FitBothAxes' partners and the label texts are not reset here and keep
    /// their last values.
    /// </summary>
    internal void Clear()
    {
        // Overlay is dropped first, so the canvas stops drawing over the host before the lists
        // empty.
        IsOverlay = false;
        Rings = Array.Empty<CookieCutterRingProjection>();
        Items = Array.Empty<CookieCutterItemProjection>();
        TextRegions = Array.Empty<IReadOnlyList<CookieCutterPoint>>();
        NodePaths = Array.Empty<CookieCutterNodePath>();
        // Clearing the selection together with NodePaths means no selection mark is left pointing
        // at a loop that is gone.
        SelectedNode = null;
        StrokePoints = Array.Empty<CookieCutterPoint>();
        FaceRegions = Array.Empty<IReadOnlyList<CookieCutterPoint>>();
        BorderRegions = Array.Empty<IReadOnlyList<CookieCutterPoint>>();
        AllowedRegions = Array.Empty<IReadOnlyList<CookieCutterPoint>>();
        Bridges = Array.Empty<CookieCutterBridgeProjection>();
        Holes = Array.Empty<CookieCutterHoleProjection>();
        IslandRegions = Array.Empty<CookieCutterIslandProjection>();
        // Anchor affordance (Mf-137 Q15): a late flow event after close must not
        // resurrect the re-anchor affordance for a null context.
        CanReanchor = false;
        // Ghost/preview/band facts (Mf-139/Mf-138): late events after close must not resurrect.
        GhostItems = Array.Empty<CookieCutterItemProjection>();
        SeamLines = Array.Empty<CookieCutterSeamLine>();
        ActiveBand = null;
        BlankBands = Array.Empty<CookieCutterWorldRect>();
        // A cleared fit request means the next ViewBounds after reopening is fitted only once the
        // scene sets this flag again.
        FitBothAxes = false;
        HasTwoContexts = false;
        // The trace image lives on the canvas, not in the scene, so it is only dropped here when
        // the editor closes.
        TraceImage = null;
        TraceImageBounds = null;
        ViewBounds = null;
        Title = "";
        StatusText = "";
        // Setting Notice also raises HasNotice through NotifyPropertyChangedFor, which hides the
        // notice band.
        Notice = "";
        // Runs last, after every property is empty, so CanExecute sees the cleared state and
        // commands tied to a selection or stroke turn off.
        NotifyCommands();
    }
}
