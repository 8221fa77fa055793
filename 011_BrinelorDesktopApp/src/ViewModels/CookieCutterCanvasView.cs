using System;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Event args for the simple click → point placement flow.</summary>
public sealed class CookieCutterCanvasPointEventArgs : EventArgs
{
    /// <summary>
    /// The point is stored as given and exposed read-only, so handlers see the same value the
    /// canvas raised.
    /// </summary>
    public CookieCutterCanvasPointEventArgs(CookieCutterPoint point) => Point = point;
    public CookieCutterPoint Point { get; }
}

/// <summary>
/// Event args for selecting a target, or one of its nodes when NodeIndex is non-negative.
/// </summary>
public sealed class CookieCutterCanvasSelectEventArgs : EventArgs
{
    /// <summary>
    /// A negative nodeIndex selects the whole target rather than a node; IsNode derives from it, so
    /// any value below zero, not only -1, means target selection.
    /// </summary>
    public CookieCutterCanvasSelectEventArgs(string targetId, int pathIndex, int nodeIndex)
    {
        TargetId = targetId;
        PathIndex = pathIndex;
        NodeIndex = nodeIndex;
    }
    public string TargetId { get; }
    public int PathIndex { get; }
    public int NodeIndex { get; }
    /// <summary>
    /// Zero counts as a node, since node indexes start at 0.
    /// </summary>
    public bool IsNode => NodeIndex >= 0;
}

/// <summary>Drag of a target, or of one of its nodes when NodeIndex is non-negative.</summary>
public sealed class CookieCutterCanvasDragEventArgs : EventArgs
{
    public CookieCutterCanvasDragEventArgs(string targetId, int pathIndex, int nodeIndex, CookieCutterPoint start, CookieCutterPoint current, bool isShiftPressed)
    {
        TargetId = targetId;
        PathIndex = pathIndex;
        NodeIndex = nodeIndex;
        Start = start;
        Current = current;
        IsShiftPressed = isShiftPressed;
    }
    public string TargetId { get; }
    public int PathIndex { get; }
    public int NodeIndex { get; }
    public CookieCutterPoint Start { get; }
    public CookieCutterPoint Current { get; }
    public bool IsShiftPressed { get; }
    /// <summary>
    /// Uses the same rule as selection: a non-negative NodeIndex moves one node, otherwise the
    /// whole target.
    /// </summary>
    public bool IsNodeDrag => NodeIndex >= 0;
    /// <summary>
    /// Deltas are measured from the drag start, not from the previous move. For example, Start (10,
    /// 5) and Current (13, 1) give DeltaX 3 and DeltaY -4 on every event until Start changes.
    /// </summary>
    public double DeltaX => Current.X - Start.X;
    public double DeltaY => Current.Y - Start.Y;
}

/// <summary>Path segment node insertion request.</summary>
public sealed class CookieCutterCanvasInsertNodeEventArgs : EventArgs
{
    /// <summary>
    /// SegmentIndex names the segment to split, not a node. No range check is done here, so
    /// handlers must validate it against the path.
    /// </summary>
    public CookieCutterCanvasInsertNodeEventArgs(string targetId, int pathIndex, int segmentIndex, CookieCutterPoint point)
    {
        TargetId = targetId;
        PathIndex = pathIndex;
        SegmentIndex = segmentIndex;
        Point = point;
    }
    public string TargetId { get; }
    public int PathIndex { get; }
    public int SegmentIndex { get; }
    public CookieCutterPoint Point { get; }
}

/// <summary>Event raised when the user fires a Finish trigger.</summary>
public sealed class CookieCutterCanvasFinishEventArgs : EventArgs
{
    public CookieCutterCanvasFinishEventArgs(CookieCutterFinishTrigger trigger) => Trigger = trigger;
    public CookieCutterFinishTrigger Trigger { get; }
}

/// <summary>Event raised when the user issues an editor command.</summary>
public sealed class CookieCutterCanvasCommandEventArgs : EventArgs
{
    public CookieCutterCanvasCommandEventArgs(CookieCutterCanvasCommand command) => Command = command;
    public CookieCutterCanvasCommand Command { get; }
}
