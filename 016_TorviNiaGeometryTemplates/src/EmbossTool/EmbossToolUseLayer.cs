/*
 * Names a region together with its Z0..Z1 range.
 */
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.EmbossTool;

public sealed record EmbossToolUseLayer(string Name, double Z0, double Z1, Paths64 Region);
