/*
 * Carries one modeling response with the conversation, scope and scene snapshot behind it.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Ai;

namespace TorviNia.App.Ai;

public sealed record AiGenerationResult(
    Guid ConversationId,
    string Scope,
    AiSceneContextSnapshot SceneContext,
    SubmitModelingMessageResponse Response);
