namespace TorviNia.Core.Templates;

using TorviNia.Core.Models;

/// <summary>Plan d'une face dans l'espace de la boîte.</summary>
public sealed record SpongeRackFacePlane(
    CadVector3 Normal,
    double D,
    IReadOnlyList<CadVector3> Points);
