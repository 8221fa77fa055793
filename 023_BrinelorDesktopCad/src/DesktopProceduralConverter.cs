/*
 * Converts CadProceduralState to and from JSON through the DesktopProceduralV1 record, carrying
 * the program, base document, caches, output bindings and fingerprints as well as presentation,
 * direct edits and local adoption data.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

internal sealed class DesktopProceduralConverter:
    JsonConverter<CadProceduralState>
{
    public override CadProceduralState Read(
        ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options)
    {
        DesktopProceduralV1 value=
            JsonSerializer.Deserialize<DesktopProceduralV1>(ref reader,options)
            ?? throw new JsonException("缺少桌面程序。");
        // Only the first five values go through the constructor; the fingerprint version,
        // environment fingerprint and the remaining optional parts are set by initializer
        // afterwards.
        return new CadProceduralState(
            value.Program,value.BaseDocument,value.Caches,
            value.OutputBindings,value.ResultFingerprint)
        {
            CacheFingerprintVersion=value.CacheFingerprintVersion,
            EnvironmentFingerprint=value.EnvironmentFingerprint,
            Presentation=value.Presentation,
            DirectEdits=value.DirectEdits,
            LocalAdoption=value.LocalAdoption,LocalOrigin=value.LocalOrigin
        };
    }

    public override void Write(
        Utf8JsonWriter writer,CadProceduralState value,
        JsonSerializerOptions options)
    {
        // Collections are copied into an array and a new dictionary; DirectEdits stays null when
        // absent because of the null-conditional copy.
        JsonSerializer.Serialize(writer,new DesktopProceduralV1(
            value.Program,value.BaseDocument,value.Caches.ToArray(),
            new Dictionary<string,Guid>(value.OutputBindings),
            value.ResultFingerprint,value.CacheFingerprintVersion,
            value.EnvironmentFingerprint,value.Presentation,
            value.DirectEdits?.ToArray(),value.LocalAdoption,value.LocalOrigin),
            options);
    }
}
