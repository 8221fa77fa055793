/*
 * Immutable records for an enhanced CAD client session: its state, a preview pairing that state
 * with a project snapshot, and a connection holding the gateway and client.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.AiServer.Contracts;

namespace TorviNia.App.Ai;

public sealed record CadEnhancedClientState(
	CadEnhancedPrepare Prepare,
	CadEnhancedJob Job,
	CadEnhancedContext Context,
	CadEnhancedCommand Start,
	CadEnhancedReceipt[] Outbox,
	bool ClientBuildStarted,
	string CandidateContentHash,
	long LocalSequence
)
{
	/// <summary>
	/// These init-only members are not in the positional constructor, so they are set through
	/// object initializers or with-expressions.
	/// </summary>
	public CadEnhancedCommand? Cancel { get; init; }

	public bool ApplyStarted { get; init; }

	public CadEnhancedResume? Resume { get; init; }

	public string? AppliedContentHash { get; init; }

	public bool CancellationRequested { get; init; }
}

public sealed record CadEnhancedPreview(
	CadEnhancedClientState State,
	TorviNia.Core.Models.CadProjectSnapshot Snapshot
);

public sealed record CadEnhancedConnection(
	ICadEnhancedGateway Gateway,
	CadEnhancedClient Client,
	Func<CancellationToken, Task>? ResetDevelopmentIdentity = null
);
