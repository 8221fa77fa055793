/*
 * One plate body layer: Region spanning heights Z0 to Z1, labelled by Name and Part.
 */
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.Stencil;

public sealed record StencilPlateLayer(double Z0, double Z1, Paths64 Region, string Name,
                                       string Part = "body");
