namespace TorviNia.Core.Templates;

/// <summary>A conflict found while building the shim wedge: its tag and, when known, the key it concerns.</summary>
public sealed record ShimWedgeConflict(string Tag, string? Key = null);
