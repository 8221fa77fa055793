namespace TorviNia.AiClient.Native;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.AiServer.Contracts;

/// <summary>
/// Represents one exactly replayable local tool result.
/// </summary>
public sealed record CadNativeAgentSavedTool(
	string CallId,
	string Fingerprint,
	CadModelToolResult Result);
