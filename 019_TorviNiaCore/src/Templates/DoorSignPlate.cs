namespace TorviNia.Core.Templates;

/// <summary>
/// The plate's outline, as the plate script's geometry fields describe it.
/// </summary>
public sealed record DoorSignPlate(string Shape, double Width, double Height, double Corner);
