/*
 * Pairs a plan with its graph and parameters needing recompilation.
 */
using System.Text.Json;

namespace TorviNia.AiServer.Contracts;

public sealed record CadFeaturePlanCompilation(
    JsonElement Plan, JsonElement Graph, string[] RecompileParameters);
