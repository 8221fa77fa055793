namespace TorviNia.AiClient.Native;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.AiServer.Contracts;

/// <summary>
/// Represents a versioned, checksummed and operation-disjoint native remote-model delivery checkpoint.
/// </summary>
public sealed record CadNativeAgentCheckpoint(
	Guid ProgramId,
	Guid ConfigurationId,
	string ConfigurationFingerprint,
	byte[] Draft,
	CadNativeAgentState State,
	CadNativeAgentUsage Usage,
	int MaximumRequests,
	long MaximumTokens,
	IReadOnlyList<CadModelMessage> Messages,
	IReadOnlyList<CadNativeAgentSavedTool> Tools,
	CadNativeAgentInspection Inspection)
{
	/// <summary>
	/// Gets the persisted format version.
	/// </summary>
	public int Version { get; init; } = 1;
}
