using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

// Schnittebene mit Normale und Abstand, optional einer Position zugeordnet.
public sealed record KnobPullSectionPlane(
    string Id, CadVector3 Normal, double D, string? Position = null)
{
    /// <summary>The axis plane ("axis", or "axes" for the S03 style) is the section shown first.</summary>
    public bool Default => Id is "axis" or "axes";
}
