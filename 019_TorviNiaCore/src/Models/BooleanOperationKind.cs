/*
 * Three boolean kinds, union, subtract and intersect, numbered 0 to 2.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Layout;

namespace TorviNia.Core.Models;

public enum BooleanOperationKind
{
    Union,
    Subtract,
    Intersect
}
