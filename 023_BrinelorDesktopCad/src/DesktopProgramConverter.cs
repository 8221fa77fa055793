/*
 * Converts CadProceduralProgram to and from JSON through the DesktopProgramV1 record, mapping each
 * program field by hand.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

internal sealed class DesktopProgramConverter :
    JsonConverter<CadProceduralProgram>
{
    public override CadProceduralProgram Read(
        ref Utf8JsonReader reader,Type typeToConvert,
        JsonSerializerOptions options)
    {
        DesktopProgramV1 value=
            JsonSerializer.Deserialize<DesktopProgramV1>(ref reader,options)
            ?? throw new JsonException("缺少程序定义。");
        // Version, Seed, Inputs and OutputOwnership are set by initializer, since the constructor
        // takes only the id, parameters, values and nodes.
        return new CadProceduralProgram(
            value.Id,value.Parameters,value.Values,value.Nodes)
        {
            Version=value.Version,
            Seed=value.Seed,Inputs=value.Inputs,
            OutputOwnership=value.OutputOwnership
        };
    }

    public override void Write(
        Utf8JsonWriter writer,CadProceduralProgram value,
        JsonSerializerOptions options)
    {
        // Record arguments follow the record's own order, with Version and Seed right after Id; a
        // null OutputOwnership stays null and is then omitted from the JSON.
        JsonSerializer.Serialize(writer,new DesktopProgramV1(
            value.Id,value.Version,value.Seed,
            value.Parameters.ToArray(),new Dictionary<string,double>(value.Values),
            value.Nodes.ToArray(),value.Inputs.ToArray(),
            value.OutputOwnership?.ToArray()),options);
    }
}
