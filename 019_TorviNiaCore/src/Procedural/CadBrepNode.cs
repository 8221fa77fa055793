/*
 * Immutable record for one node, holding ids, kind, version, inputs and its parameters as raw
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Procedural;

/// <summary>
/// Deserializing JSON that has a property matching no member throws instead of ignoring it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadBrepNode(
    string Id,
    Guid Instance,
    string Kind,
    int Version,
    IReadOnlyList<string> Inputs,
    JsonElement Parameters);
