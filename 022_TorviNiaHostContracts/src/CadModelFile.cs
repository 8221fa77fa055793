namespace TorviNia.HostContracts;

/// <summary>
/// Identifies a model file with measured dimensions in millimetres.
/// </summary>
public sealed record CadModelFile(
    string LocalPath,
    string DisplayName,
    float SizeX,
    float SizeY,
    float SizeZ);
