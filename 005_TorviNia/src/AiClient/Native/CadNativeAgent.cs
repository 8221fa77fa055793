/*
 * Lists the states a native CAD agent can report. Also declares the host it calls to inspect a
 * draft snapshot against a configuration fingerprint, or to render that snapshot as raw JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Procedural;

namespace TorviNia.AiClient.Native;

public enum CadNativeAgentState { Idle, Running, WaitingForUser, ReadyForReview, BudgetExceeded, Cancelling, Cancelled, Failed }

public interface ICadNativeModelingToolHost
{
    Task<CadNativeAgentInspection> InspectAsync(CadNativeDraftSnapshot snapshot, string configurationFingerprint, CancellationToken cancellationToken = default);
    Task<JsonElement> RenderAsync(CadNativeDraftSnapshot snapshot, CancellationToken cancellationToken = default);
}
