using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

internal sealed class DesktopObjectConverter:
    JsonConverter<CadObject>
{
    public override CadObject Read(
        ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options)
    {
        // A JSON null yields a null record, which is rejected with a JsonException instead of
        // returning null.
        DesktopObjectV1 value=
            JsonSerializer.Deserialize<DesktopObjectV1>(ref reader,options)
            ?? throw new JsonException("缺少桌面对象。");
        return value.ToDomain();
    }

    public override void Write(
        Utf8JsonWriter writer,CadObject value,JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer,DesktopObjectV1.FromDomain(value),options);
    }
}
