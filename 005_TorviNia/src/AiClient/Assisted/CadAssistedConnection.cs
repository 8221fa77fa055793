/*
 * Pairs an assisted job gateway with a workspace root path in one immutable record.
 */
using TorviNia.App.Ai;

namespace TorviNia.AiClient.Assisted;

public sealed record CadAssistedConnection(IAiAssistedJobGateway Gateway, string WorkspaceRoot);
