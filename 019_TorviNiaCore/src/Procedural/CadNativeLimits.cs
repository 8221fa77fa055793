/*
 * Defines the data used in native CAD modeling: a batch request that carries operations against an
 * expected draft revision, a budget that caps that work, and a stage record that holds a document
 * snapshot with its geometry fingerprint. Each budget default equals its hard ceiling, so Validate
 * can only accept lower limits.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Procedural;

public sealed record CadNativeStage(Guid ProjectId, Guid TaskId, Guid DraftId, string CallId, long StartingRevision, int Sequence, string NodeId, string GeometryFingerprint, CadDocument Document)
{
	public Guid Generation { get; init; }
	public string? NodeName { get; init; }
	public bool ReusedGeometry { get; init; }
}

public sealed record CadNativeBudget
{
	public bool UnmeteredLocalTask { get; init; } = true;
	public long? LocalMemoryCapacityBytes { get; init; }
	public int MaximumOperations { get; init; } = 512;
	public int MaximumCalls { get; init; } = 64;
	public int MaximumObjects { get; init; } = 1000;
	public int MaximumStoredTriangles { get; init; } = 1_000_000;
	/// <summary>
	/// 128 × 1024 × 1024 = 134,217,728 bytes, which is also the upper bound in Validate.
	/// </summary>
	public long MaximumStoredMeshBytes { get; init; } = 128L * 1024L * 1024L;
	public TimeSpan MaximumDuration { get; init; } = TimeSpan.FromMinutes(5);
	public TimeSpan MaximumBatchDuration { get; init; } = TimeSpan.FromSeconds(30);

	internal void Validate()
	{
		// Each limit must be at least 1 and each duration positive, and none may exceed its
		// default: MaximumCalls of 0 or 65 throws, 64 passes.
		if (MaximumOperations is < 1 or > 512 || MaximumCalls is < 1 or > 64 ||
			MaximumObjects is < 1 or > 1000 || MaximumStoredTriangles is < 1 or > 1_000_000 ||
			MaximumStoredMeshBytes is < 1 or > 128L * 1024L * 1024L ||
			MaximumDuration <= TimeSpan.Zero || MaximumDuration > TimeSpan.FromMinutes(5) ||
			MaximumBatchDuration <= TimeSpan.Zero || MaximumBatchDuration > TimeSpan.FromSeconds(30))
			throw new ArgumentOutOfRangeException(nameof(CadNativeBudget), "请求不能提高本机建模硬限额。");
	}
}

public sealed record CadNativeBatchRequest(Guid TaskId, Guid DraftId, string CallId, long ExpectedDraftRevision, IReadOnlyList<CadOperation> Operations)
{
	public string ProtocolVersion { get; init; } = "native-modeling-v1";
	public string CapabilityVersion { get; init; } = "cad-operations-v1";
	public CadProceduralProgram? Program { get; init; }
	/// <summary>
	/// With this attribute, a null Brep is left out of serialized JSON.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public CadNativeBrepRequest? Brep { get; init; }

}
