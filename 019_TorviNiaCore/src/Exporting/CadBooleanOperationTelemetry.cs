/*
 * Captures one boolean operation as an immutable record: its inputs, device profile, resources at
 * the start, peaks, preflight decision, memory budget against estimated peak, output counts,
 * duration, outcome and stage. The sink here takes such records and discards them.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Exporting;

public sealed record CadBooleanOperationTelemetry(
    int SchemaVersion,
    DateTimeOffset StartedAtUtc,
    string KernelId,
    BooleanOperationKind Operation,
    int ObjectCount,
    long InputVertexCount,
    long InputTriangleCount,
    double BoundingBoxOverlapRatio,
    CadDeviceProfile DeviceProfile,
    CadRuntimeResourceSnapshot StartResources,
    long PeakProcessFootprintBytes,
    long PeakManagedHeapBytes,
    long? MinimumSystemAvailableMemoryBytes,
    long? MinimumProcessAllocationHeadroomBytes,
    CadOperationDecision? PreflightDecision,
    long NativeBudgetBytes,
    long EstimatedPeakBytes,
    long OutputVertexCount,
    long OutputTriangleCount,
    TimeSpan Duration,
    CadBooleanTelemetryOutcome Outcome,
    CadBooleanTelemetryStage Stage,
    string ErrorCode);

public sealed class NullCadOperationTelemetrySink : ICadOperationTelemetrySink
{
    public static NullCadOperationTelemetrySink Instance { get; } = new();

    /// <summary>
    /// The private constructor leaves Instance as the only way to get this sink.
    /// </summary>
    private NullCadOperationTelemetrySink()
    {
    }

    public void TryEnqueue(CadBooleanOperationTelemetry telemetry)
    {
        // A null record still throws ArgumentNullException, and any other record is dropped
        // without being stored or forwarded.
        ArgumentNullException.ThrowIfNull(telemetry);
    }
}
