/*
 * Immutable event data carrying a G-code preview document together with a first and last layer and
 * a segment count, all set once through the constructor.
 */
using System;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Controls;

public sealed class GCodeFrameEventArgs : EventArgs
{
    public GCodeFrameEventArgs(GCodePreviewDocument document, int firstLayer, int lastLayer, int currentSegments)
    {
        Document = document;
        FirstLayer = firstLayer;
        LastLayer = lastLayer;
        CurrentSegments = currentSegments;
    }

    public GCodePreviewDocument Document { get; }
    public int FirstLayer { get; }
    public int LastLayer { get; }
    public int CurrentSegments { get; }
}
