/*
 * Checks two kinds of CAD input and rejects bad input with an InvalidDataException carrying a code
 * string. One kind is the mirror parameters in a JSON object, and the other is a native B-rep
 * draft request. The request's JSON source is turned into a CadBrepProgram, which must then pass
 * its own Validate.
 */
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Procedural;

public static class CadMirrorParameters
{
    public static void Validate(JsonElement parameters)
    {
        // Needs exactly two properties, so {"axis":"y","offset":-3} passes, while adding a third
        // key or using an offset of 10001 fails.
        if (parameters.ValueKind != JsonValueKind.Object ||
            parameters.EnumerateObject().Count() != 2 ||
            !parameters.TryGetProperty("axis", out var axis) ||
            axis.ValueKind != JsonValueKind.String ||
            axis.GetString() is not ("x" or "y" or "z") ||
            !parameters.TryGetProperty("offset", out var offset) ||
            offset.ValueKind != JsonValueKind.Number ||
            !offset.TryGetDouble(out var value) ||
            !double.IsFinite(value) ||
            Math.Abs(value) > 10000)
        {
            throw new InvalidDataException("MIRROR_PLANE_INVALID");
        }
    }
}

/// <summary>
/// Unknown JSON members in a serialized request make deserialization throw.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadNativeBrepRequest(Guid ObjectId, string SourceJson, string Name)
{
    public CadBrepProgram ReadProgram()
    {
        if (ObjectId == Guid.Empty
            || Name is null
            || Name.Length is < 1 or > 256
            || SourceJson is null
            || System.Text.Encoding.UTF8.GetByteCount(SourceJson) > 64 * 1024 * 1024)
        {
            throw new InvalidDataException("BREP_DRAFT_REQUEST_INVALID");
        }

        var program = JsonSerializer.Deserialize<CadBrepProgram>(
            SourceJson,
            CadBrepDocumentState.SourceOptions)
            ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
        // A program is returned only after this call completes without throwing.
        program.Validate();
        return program;
    }
}
