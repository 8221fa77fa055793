/*
 * Defines the optional services a host can plug into template projects, plus System.Text.Json
 * converters that turn procedural state, programs, documents, objects and groups into flat V1 wire
 * records and back. Each Read deserializes the V1 record from the same reader and options, throws
 * JsonException when the JSON value is null, and then builds the domain type. Each Write builds
 * the V1 record from the domain value and serializes it. Because the options are passed through,
 * nested domain values inside a record are handled by whatever converters those options hold.
 */
using TorviNia.Core.Models;
namespace TorviNia.Core.Services;
public sealed record CadImageDescription(
    int Width,
    int Height,
    string MediaType);
public sealed record CadTemplateProjectPreview(byte[] Summary, byte[] Png);
/// <summary>
/// Every callback is nullable and init-only, so a host sets only the ones it supplies.
/// </summary>
public sealed record CadTemplateProjectHostServices
{
    /// <summary>
    /// A single instance created once, with every callback null and MobileDesignAssets false.
    /// </summary>
    public static CadTemplateProjectHostServices None { get; } = new();
    public Func<byte[], CadImageDescription>? DescribeImage { get; init; }
    /// <summary>
    /// Returns the preview as two byte arrays, a summary and a PNG, from a project snapshot, two
    /// strings and a cancellation token.
    /// </summary>
    public Func<CadProjectSnapshot, string, string, CancellationToken, Task<CadTemplateProjectPreview>>? CreatePreview { get; init; }
    public Func<CadProjectSnapshot, string>? ReadOnlyPolicy { get; init; }
    public bool MobileDesignAssets { get; init; }
}
/// <summary>
/// Wire shape of a procedural program; Version, Seed and Inputs are positional here, while the
/// domain program takes them as init properties.
/// </summary>
internal sealed record SelritiaxProgramV1(
    Guid Id,
    int Version,
    int Seed,
    Procedural.CadParameterDefinition[] Parameters,
    Dictionary<string, double> Values,
    Procedural.CadFeatureNode[] Nodes,
    Procedural.CadProceduralInputAsset[] Inputs);
internal sealed class SelritiaxProceduralConverter
    : System.Text.Json.Serialization.JsonConverter<Procedural.CadProceduralState>
{
    public override Procedural.CadProceduralState Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        // A JSON null deserializes to null rather than throwing, so the null-coalescing throw
        // turns it into a JsonException.
        SelritiaxProceduralV1 value = System.Text.Json.JsonSerializer.Deserialize<
            SelritiaxProceduralV1>(
            ref reader,
            options) ?? throw new System.Text.Json.JsonException("缺少模板工程程序。");
        // The first five values go through the constructor and the remaining four are assigned as
        // init properties, so this split must match the record's constructor.
        return new Procedural.CadProceduralState(
            value.Program,
            value.BaseDocument,
            value.Caches,
            value.OutputBindings,
            value.ResultFingerprint)
        {
            CacheFingerprintVersion = value.CacheFingerprintVersion,
            EnvironmentFingerprint = value.EnvironmentFingerprint,
            Presentation = value.Presentation,
            DirectEdits = value.DirectEdits
        };
    }
    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        Procedural.CadProceduralState value,
        System.Text.Json.JsonSerializerOptions options)
    {
        // Caches is copied into a new array and OutputBindings into a new dictionary. DirectEdits
        // is copied only when it is non-null, so a null stays null on the wire.
        var payload = new SelritiaxProceduralV1(
            value.Program,
            value.BaseDocument,
            [.. value.Caches],
            new Dictionary<string, Guid>(
                value.OutputBindings),
            value.ResultFingerprint,
            value.CacheFingerprintVersion,
            value.EnvironmentFingerprint,
            value.Presentation,
            value.DirectEdits?.ToArray());
        System.Text.Json.JsonSerializer.Serialize(
            writer,
            payload,
            options);
    }
}
internal sealed class SelritiaxProgramConverter
    : System.Text.Json.Serialization.JsonConverter<Procedural.CadProceduralProgram>
{
    public override Procedural.CadProceduralProgram Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        // As in the other converters, a JSON null becomes a JsonException instead of a null
        // program.
        SelritiaxProgramV1 value = System.Text.Json.JsonSerializer.Deserialize<SelritiaxProgramV1>(ref reader, options) ?? throw new System.Text.Json.JsonException("缺少程序定义。");
        // Only Version, Seed and Inputs are set after construction; the other four fields go
        // through the constructor.
        return new(value.Id, value.Parameters, value.Values, value.Nodes) { Version = value.Version, Seed = value.Seed, Inputs = value.Inputs };
    }
    public override void Write(System.Text.Json.Utf8JsonWriter writer, Procedural.CadProceduralProgram value, System.Text.Json.JsonSerializerOptions options)
        => System.Text.Json.JsonSerializer.Serialize(writer, new SelritiaxProgramV1(value.Id, value.Version, value.Seed, [.. value.Parameters], new Dictionary<string, double>(value.Values), [.. value.Nodes], [.. value.Inputs]), options);
}
internal sealed class SelritiaxDocumentConverter
    : System.Text.Json.Serialization.JsonConverter<CadDocument>
{
    public override CadDocument Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
        => (System.Text.Json.JsonSerializer.Deserialize<
                SelritiaxDocumentV1>(ref reader, options)
            ?? throw new System.Text.Json.JsonException(
                "缺少模板工程文档。")).ToDomain();
    /// <summary>
    /// Mirrors Read by delegating to SelritiaxDocumentV1.FromDomain.
    /// </summary>
    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        CadDocument value,
        System.Text.Json.JsonSerializerOptions options)
        => System.Text.Json.JsonSerializer.Serialize(
            writer,
            SelritiaxDocumentV1.FromDomain(value),
            options);
}
internal sealed class SelritiaxObjectConverter
    : System.Text.Json.Serialization.JsonConverter<CadObject>
{
    /// <summary>
    /// Same pattern as the document converter, with the mapping in SelritiaxObjectV1.
    /// </summary>
    public override CadObject Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
        => (System.Text.Json.JsonSerializer.Deserialize<SelritiaxObjectV1>(
                ref reader,
                options)
            ?? throw new System.Text.Json.JsonException(
                "缺少模板工程对象。")).ToDomain();
    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        CadObject value,
        System.Text.Json.JsonSerializerOptions options)
        => System.Text.Json.JsonSerializer.Serialize(
            writer,
            SelritiaxObjectV1.FromDomain(value),
            options);
}
internal sealed class SelritiaxGroupConverter
    : System.Text.Json.Serialization.JsonConverter<CadGroup>
{
    public override CadGroup Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        SelritiaxGroupV1 value = System.Text.Json.JsonSerializer.Deserialize<SelritiaxGroupV1>(ref reader, options) ?? throw new System.Text.Json.JsonException("缺少模板工程组。");
        // ParentGroupId and IsBooleanDisabled are not constructor parameters, so they are restored
        // through the initializer.
        return new(value.Id, value.Name, value.MemberObjectIds, value.IsLocked) { ParentGroupId = value.ParentGroupId, IsBooleanDisabled = value.IsBooleanDisabled };
    }
    public override void Write(System.Text.Json.Utf8JsonWriter writer, CadGroup value, System.Text.Json.JsonSerializerOptions options)
        => System.Text.Json.JsonSerializer.Serialize(writer, new SelritiaxGroupV1(value.Id, value.Name, [.. value.MemberObjectIds], value.IsLocked, value.ParentGroupId, value.IsBooleanDisabled), options);
}
