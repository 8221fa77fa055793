using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

internal sealed class DesktopDocumentConverter:
    JsonConverter<CadDocument>
{
    public override CadDocument Read(
        ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options)
    {
        // A JSON null deserializes to a null record, which is rejected here instead of being
        // returned.
        DesktopDocumentV1 value=
            JsonSerializer.Deserialize<DesktopDocumentV1>(ref reader,options)
            ?? throw new JsonException("缺少桌面文档。");
        return value.ToDomain();
    }

    public override void Write(
        Utf8JsonWriter writer,CadDocument value,JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer,DesktopDocumentV1.FromDomain(value),options);
    }
}
