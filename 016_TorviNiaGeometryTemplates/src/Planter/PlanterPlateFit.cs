/*
 * An immutable record pairing per-entry flags and size lists with one overall flag and a text
 * field.
 */
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

public sealed record PlanterPlateFit(IReadOnlyList<bool> Each, bool Plate, string How,
                                     IReadOnlyList<IReadOnlyList<double>> Sizes);
