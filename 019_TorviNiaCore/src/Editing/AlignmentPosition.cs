/*
 * Names where objects line up on an axis: minimum, center or maximum.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace TorviNia.Core.Editing;

public enum AlignmentPosition
{
    Minimum,
    Center,
    Maximum
}
