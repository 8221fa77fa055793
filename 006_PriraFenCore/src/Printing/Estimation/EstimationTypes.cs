/*
 * Contracts for estimating print time from a model stream, measuring GLB models and reading
 * profile text assets, plus a compatibility failure code and transform axes.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PriraFen.Core.Printing.Estimation;

/// <summary>
/// None is zero, so a default value means no compatibility failure.
/// </summary>
public enum AigcPrintCompatibilityFailure
{
  None = 0,
  InvalidInput = 1,
  FinalBoundsOutOfRange = 2,
  LegacyPreflightOutOfRange = 3,
}

public interface IFastPrintTimeEstimator
{
  Task<PrintEstimateResult> EstimateAsync(
    Stream modelStream,
    PrintEstimateSettings settings,
    IPrintEstimateProfileSource profileSource,
    CancellationToken cancellationToken = default);
}

public interface IGlbModelInspector
{
  /// <summary>
  /// meshMatrix is an optional jagged float array and defaults to null.
  /// </summary>
  Task<GlbModelDimensions> InspectAsync(
    Stream glbStream,
    float minimumMaximumDimension,
    float[][] meshMatrix = null,
    CancellationToken cancellationToken = default);
}

public interface IPrintEstimateProfileSource
{
  Task<string> TryReadTextAsync(string assetPath, CancellationToken cancellationToken = default);
}

public enum ModelTransformAxis
{
  X = 0,
  Y = 1,
  Z = 2,
}
