using System.Text.Json;

namespace TorviNia.Core.Procedural;

public sealed partial record CadBrepBindingConfirmation
{
    /// <summary>
    /// An edge selection is a non-empty JSON array of at most 64 KiB; anything else fails the
    /// confirmation.
    /// </summary>
    private static void ValidateEdges(string? json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > 64 * 1024) throw new InvalidDataException("BREP_CONFIRMATION_INVALID");
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
            if (document.RootElement.ValueKind != JsonValueKind.Array || document.RootElement.GetArrayLength() == 0)
                throw new InvalidDataException("BREP_CONFIRMATION_INVALID");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("BREP_CONFIRMATION_INVALID", exception);
        }
    }
}
