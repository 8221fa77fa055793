/*
 * The three transform axes X, Y and Z, numbered 0 to 2.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Editing;

namespace TorviNia.Core.Models;

public enum TransformAxis { X, Y, Z }
