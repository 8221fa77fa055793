namespace TorviNia.Core.Templates;

/// <summary>
/// One fold's clearance reading: the binding gap the fit settles to, where it binds
/// (TubeCap.jsx PATCH 33 – <c>side</c> or <c>corner</c>), and the two gaps side by side.
/// </summary>
public sealed record TubeCapClearance(
    double Value,
    string At,
    double Side,
    double Corner);
