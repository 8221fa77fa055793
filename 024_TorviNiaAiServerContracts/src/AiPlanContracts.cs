/*
 * Immutable records describe a scene for plan validation: revision, scope, selection, permission
 * switches and a list of per-object records.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TorviNia.AiServer.Contracts;

/// <summary>
/// Only the reference and lock flag are required; objects default to addressable and visible.
/// </summary>
public sealed record AiPlanObjectContext(
    string Reference,
    bool IsLocked,
    bool IsAddressable = true,
    bool IsVisible = true);

public sealed record AiPlanValidationContext(
    string SceneRevision,
    string Scope,
    IReadOnlyList<AiPlanObjectContext> Objects,
    IReadOnlyList<string> Selection,
    int SchemaVersion = 1,
    IReadOnlyCollection<string>? EnabledOperations = null,
    bool AllowDelete = false,
    bool AllowWorkplane = false);
