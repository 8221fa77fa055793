/*
 * Event data holding one bool, IsDrawing, set in the constructor and exposed through a get-only
 * property.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpScribbleDrawingStateChangedEventArgs : EventArgs
{
    public PpScribbleDrawingStateChangedEventArgs(bool isDrawing) => IsDrawing = isDrawing;
    public bool IsDrawing { get; }
}
