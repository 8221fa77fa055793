using System.Numerics;

namespace Brinelor.Desktop.App.Controls;

/// <summary>One projected curvature-comb span for an edge sample.</summary>
public sealed record BrepCurvatureCombVisual(
    string EdgeKey,
    int SampleIndex,
    int Side,
    Vector3 Origin,
    Vector3 Tip);
