/*
 * Immutable record holding a string id, a normal vector and scalar D.
 */
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.PlantLabel;

public sealed record PlantLabelSectionPlane(string Id, CadVector3 Normal, double D);
