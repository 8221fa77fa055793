using System;
using System.Numerics;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.Controls;

/// <summary>One generated B-rep plus the optional analytical diagnostic overlay.</summary>
public sealed record BrepSurfaceDiagnosticVisual(
    Guid ObjectId,
    DesktopCadBrepSurfaceDiagnostic Report,
    Matrix4x4 Transform,
    bool Zebra = false);
