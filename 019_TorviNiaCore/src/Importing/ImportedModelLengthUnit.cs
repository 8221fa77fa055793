/*
 * Lists the length units an imported model may be given in: millimeter, centimeter or meter.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Importing;

public enum ImportedModelLengthUnit
{
    Millimeter,
    Centimeter,
    Meter
}
