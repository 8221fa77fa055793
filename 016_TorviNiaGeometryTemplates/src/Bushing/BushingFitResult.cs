namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>Shaft fit, mount fit and stop contact for one bushing chain.</summary>
public sealed record BushingFitResult(
    BushingShaftFit? Shaft,
    BushingMountFit? Mount,
    BushingStopResult? Stop);
