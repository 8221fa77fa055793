using System;
using System.Collections.Generic;
using System.Numerics;

namespace Brinelor.Desktop.App.Controls;

/// <summary>Exact selected topology and visible material-hinge geometry.</summary>
public sealed record BrepEngineeringVisual(
    Guid ObjectId,
    string SourceFingerprint,
    IReadOnlyList<Vector3> Points,
    bool MaterialPath = false);
