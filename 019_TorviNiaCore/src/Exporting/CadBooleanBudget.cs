/*
 * Sets the limits a mesh boolean operation runs under, and holds records for input complexity,
 * progress and interference results. A complexity assessment turns its level into execution
 * options. An unsupported level throws, a complex level gets larger time, triangle, work and
 * polygon limits, and any other level gets smaller ones. The execution options carry the
 * cancellation token, the progress sink and these limits to the boolean kernel, and two preset
 * factories supply ready-made limit sets.
 */
namespace TorviNia.Core.Exporting;

public sealed record CadBooleanComplexityAssessment(
    CadBooleanComplexityLevel Level,
    int ObjectCount,
    int TriangleCount,
    int VertexCount,
    int ConnectedShellCount,
    long EstimatedOverlapWork)
{
    /// <summary>
    /// Example: a Complex assessment yields 45 seconds, 180,000 input triangles, 48,000,000 work
    /// units and 450,000 result polygons. Any level that is neither Complex nor Unsupported gets 25
    /// seconds, 120,000, 32,000,000 and 300,000. ReuseFirstOperandPreparation is left false in both
    /// cases.
    /// </summary>
    public CadBooleanExecutionOptions CreateInteractiveOptions(
        CancellationToken cancellationToken,
        IProgress<CadBooleanProgress>? progress = null)
    {
        // Unsupported is rejected before any options exist, so callers must check the level first
        // or catch InvalidOperationException.
        if (Level == CadBooleanComplexityLevel.Unsupported)
        {
            throw new InvalidOperationException("超过移动端安全范围的布尔运算不能创建执行预算。");
        }
        bool isComplex = Level == CadBooleanComplexityLevel.Complex;
        return new CadBooleanExecutionOptions
        {
            CancellationToken = cancellationToken,
            MaximumDuration = isComplex ? TimeSpan.FromSeconds(45) : TimeSpan.FromSeconds(25),
            MaximumInputTriangles = isComplex ? 180_000 : 120_000,
            MaximumWorkUnits = isComplex ? 48_000_000 : 32_000_000,
            MaximumResultPolygons = isComplex ? 450_000 : 300_000,
            Progress = progress,
        };
    }
}

public sealed record CadBooleanProgress(
    string Phase,
    int CompletedSteps,
    int TotalSteps,
    long WorkUnits,
    TimeSpan Elapsed);

public sealed class CadBooleanComplexityException : InvalidOperationException
{
    public CadBooleanComplexityException(string message) : base(message) { }
}

public sealed class CadBooleanExecutionOptions
{
    /// <summary>
    /// Each access builds a new instance with the property defaults: 20 seconds, 120,000 triangles,
    /// 8,000,000 work units, 300,000 polygons, and no token or progress sink.
    /// </summary>
    public static CadBooleanExecutionOptions InteractiveDefault => new();

    /// <summary>
    /// Raises every limit above the interactive default but sets no cancellation token or progress
    /// sink.
    /// </summary>
    public static CadBooleanExecutionOptions AutomatedModelingDefault => new()
    {
        MaximumDuration = TimeSpan.FromSeconds(60),
        MaximumInputTriangles = 240_000,
        MaximumWorkUnits = 24_000_000,
        MaximumResultPolygons = 600_000,
    };

    public TimeSpan MaximumDuration { get; init; } = TimeSpan.FromSeconds(20);
    public int MaximumInputTriangles { get; init; } = 120_000;
    public long MaximumWorkUnits { get; init; } = 8_000_000;
    public int MaximumResultPolygons { get; init; } = 300_000;
    /// <summary>
    /// When left unset, this is the default token, which is never cancelled.
    /// </summary>
    public CancellationToken CancellationToken { get; init; }
    public bool ReuseFirstOperandPreparation { get; init; }
    public IProgress<CadBooleanProgress>? Progress { get; init; }
}

public sealed record CadInterferenceResult(
    CadInterferenceStatus Status,
    string Evidence,
    double? SurfaceDistanceMm,
    long Comparisons);
