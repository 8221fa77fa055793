using System.Runtime.InteropServices;

namespace TorviNia.Native.Manifold;

/// <summary>Status codes of the brinelor_manifold C ABI v1; any other code is a native failure.</summary>
internal enum PmStatus
{
    Success = 0,
    InvalidArgument = 1,
    AllocationFailed = 2,
    ResourceLimitExceeded = 3,
    Cancelled = 4,
    NumericalFailure = 5,
    OperatorAborted = 6,
}

/// <summary>The boolean that pm_boolean_many applies across its operands.</summary>
internal enum PmBooleanOperation
{
    Union = 0,
    Difference = 1,
    Intersection = 2,
}

/// <summary>How pm_mesh_create_f64 takes a mesh in.</summary>
internal enum PmMeshIngestPolicy
{
    TryManifoldMerge = 0,
}

/// <summary>What pm_mesh_create_f64 reports about the mesh it took in.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct PmMeshIngestResult
{
    public ulong MergedVertexCount;
}
