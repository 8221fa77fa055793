using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>A section plane of the shim wedge: its id ("long", "cross" or "groove"), normal and offset D along the normal.</summary>
public sealed record ShimWedgeSectionPlane(string Id, CadVector3 Normal, double D);
