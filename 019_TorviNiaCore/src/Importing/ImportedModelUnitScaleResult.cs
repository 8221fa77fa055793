/*
 * Record stating whether a unit scale was applied, its factor, sizes and reason.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Importing;

public sealed record ImportedModelUnitScaleResult(
    bool ScaleApplied,
    double ScaleFactor,
    CadVector3 SourceSize,
    CadVector3? ExpectedSize,
    string Reason);
