using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

// Schnittebene mit Normale und Abstand, optional einer Position zugeordnet.
public sealed record KnobPullSectionPlane(
    string Id, CadVector3 Normal, double D, string? Position = null);
