namespace TorviNia.Core.Procedural;

/// <summary>A user-adjustable parameter and its valid range.</summary>
public sealed record CadParameterDefinition(
    string Id,
    string Name,
    CadParameterUnit Unit,
    double DefaultValue,
    double Minimum,
    double Maximum);
