/*
 * Gathers the shared terms for readiness to run boolean operations: enums for check status,
 * complexity, operation decision, interference, device tier, kernel mode and telemetry stage and
 * outcome. It also declares three interfaces: one reads device and runtime resources, one hands
 * off telemetry, and one kernel turns operand meshes into one mesh.
 */
using System.Collections.Generic;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Exporting;

public enum CadGeometryCheckStatus
{
    Pass,
    Fail,
    Unknown
}

public enum CadBooleanComplexityLevel
{
    Standard,
    Complex,
    Unsupported
}

public enum CadOperationDecision
{
    Allowed,
    Warning,
    Denied
}

public enum CadInterferenceStatus
{
    Interference,
    ContactOrNear,
    NoInterferenceDetected,
    Unknown
}

public enum CadPerformanceTier
{
    Low,
    Medium,
    High,
    Desktop
}

public enum CadBooleanKernelMode
{
    Manifold,
    ManagedLimited,
    Disabled
}

public enum CadBooleanKernelUnavailableReason
{
    NativeLibraryUnavailable,
    AbiMismatch
}

public enum CadBooleanTelemetryStage
{
    Validation,
    AbiValidation,
    Preflight,
    Ingest,
    Evaluation,
    ResultInspection,
    ResultExtraction,
    Completed
}

public enum CadBooleanTelemetryOutcome
{
    Success,
    PreflightDenied,
    UserCancelled,
    Timeout,
    InvalidMesh,
    ResourceDenied,
    NativeUnavailable,
    NativeError
}

public interface ICadPlatformResourceProvider
{
    CadDeviceProfile GetDeviceProfile();
    CadRuntimeResourceSnapshot CaptureRuntimeSnapshot();
}

public interface ICadOperationTelemetrySink
{
    void TryEnqueue(CadBooleanOperationTelemetry telemetry);
}

/// <summary>
/// A kernel has an Id and runs one operation over an ordered operand list, returning a single mesh;
/// for Subtract the order of operands changes the result.
/// </summary>
public interface ICadBooleanKernel
{
    string Id { get; }
    CadMeshData Execute(
        BooleanOperationKind operation,
        IReadOnlyList<CadMeshData> operands,
        CadBooleanExecutionOptions options);
}
