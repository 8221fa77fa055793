/*
 * Holds a validated B-Rep stage record and an exception that carries B-Rep diagnostics.
 * BoundDetails checks a JSON payload and returns a cloned copy only if it is a small, flat object
 * of finite numbers, booleans, short restricted strings and short integer arrays; otherwise it
 * returns null.
 */
using System;
using System.Linq;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// A validated B-Rep stage: its sequence number, node, preview mesh and source fingerprint.
/// </summary>
public sealed record DesktopCadBrepStage(
    int Sequence,
    string Node,
    CadMeshData Preview,
    string SourceFingerprint);

/// <summary>
/// Carries B-Rep diagnostics: the error code, the failing node, an optional
/// edge failure and optional bounded details.
/// </summary>
public sealed class DesktopCadBrepException : InvalidOperationException
{
    /// <summary>
    /// Passing code to the base constructor makes the exception message the code itself.
    /// </summary>
    public DesktopCadBrepException(string code, string node) : base(code)
    {
        Code = code;
        Node = node;
    }

    public string Code { get; }

    public string Node { get; }

    public CadBrepEdgeFailure? EdgeFailure { get; init; }

    public JsonElement? Details { get; init; }

    private const int MaximumPayloadProperties = 8;
    private const int MaximumPropertyNameLength = 32;
    private const int MaximumStringLength = 64;
    private const int MaximumArrayLength = 8;

    /// <summary>
    /// Any single violation rejects the whole payload; nothing is trimmed. For example,
    /// {"edge":3,"tag":"a b"} returns null because the space fails the string rule.
    /// </summary>
    internal static JsonElement? BoundDetails(JsonElement element)
    {
        if (element.ValueKind is not JsonValueKind.Object)
        {
            return null;
        }

        var properties = element.EnumerateObject().ToArray();
        // Empty objects are rejected as well, so only 1 to 8 properties pass.
        if (properties.Length > MaximumPayloadProperties || properties.Length == 0)
        {
            return null;
        }

        foreach (var property in properties)
        {
            if (property.Name.Length > MaximumPropertyNameLength)
            {
                return null;
            }

            var child = property.Value;
            // Nested objects and null fail. Array items must fit Int64, so [1.5] fails.
            var accepted = child.ValueKind switch
            {
                JsonValueKind.Number => child.TryGetDouble(out var value) && double.IsFinite(value),
                JsonValueKind.True or JsonValueKind.False => true,
                JsonValueKind.String => child.GetString() is { Length: >= 1 and <= MaximumStringLength } text &&
                                        text.All(static character =>
                                            char.IsAsciiLetterOrDigit(character) ||
                                            character is '-' or '_' or '.' or ':'),
                JsonValueKind.Array => child.GetArrayLength() is >= 1 and <= MaximumArrayLength &&
                                       child.EnumerateArray().All(static item =>
                                           item.ValueKind is JsonValueKind.Number && item.TryGetInt64(out _)),
                _ => false
            };
            if (!accepted)
            {
                return null;
            }
        }

        // Clone detaches the result from its parent JsonDocument, so it stays valid after that
        // document is disposed.
        return element.Clone();
    }
}
