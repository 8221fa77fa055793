using System.Collections.Generic;
using System.Numerics;
using TorviNia.Core.Operations;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Selectable target-topology boundary together with its topology binding.
/// </summary>
public sealed record CadTopologySelectionVisual(
    CadTopologySelectionBinding Binding,
    IReadOnlyList<Vector3> Boundary,
    bool Selected);
