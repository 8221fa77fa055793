/*
 * Converts CadGroup to and from JSON through the DesktopGroupV1 record, copying the six group
 * fields across by hand in both directions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

internal sealed class DesktopGroupConverter:
    JsonConverter<CadGroup>
{
    public override CadGroup Read(
        ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options)
    {
        DesktopGroupV1 value=
            JsonSerializer.Deserialize<DesktopGroupV1>(ref reader,options)
            ?? throw new JsonException("缺少桌面组。");
        // ParentGroupId and IsBooleanDisabled are not constructor arguments, so they are set by
        // initializer after construction.
        return new CadGroup(
            value.Id,value.Name,value.MemberObjectIds,value.IsLocked)
        {
            ParentGroupId=value.ParentGroupId,
            IsBooleanDisabled=value.IsBooleanDisabled
        };
    }

    public override void Write(
        Utf8JsonWriter writer,CadGroup value,JsonSerializerOptions options)
    {
        // Record arguments are positional, so their order must follow the record's parameters, and
        // members are copied into a new array.
        JsonSerializer.Serialize(writer,new DesktopGroupV1(
            value.Id,value.Name,value.MemberObjectIds.ToArray(),value.IsLocked,
            value.ParentGroupId,value.IsBooleanDisabled),options);
    }
}
