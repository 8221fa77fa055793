/*
 * Turns older project envelopes into the current CadDocument. Version 2 envelopes go directly
 * through the V2 contract. Version 1 envelopes are rebuilt object by object: shape parameters and
 * a shape definition id are derived from the legacy shape kind, and null fields are replaced with
 * defaults.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

public static class CadProjectMigrator
{
    internal static CadDocument MigrateV2(CadProjectV2Envelope envelope)
        => CadProjectV2Contract.ToDomain(envelope);

    internal static CadDocument MigrateV1(CadProjectV1Envelope envelope, Guid projectId)
    {
        // A document whose object list or selection list is missing is rejected here, before any
        // object is converted.
        if (envelope.Document?.Objects is null || envelope.Document.SelectedObjectIds is null)
            throw new InvalidDataException("项目文件缺少文档、对象或选择字段。");
        var objects = envelope.Document.Objects.Select(MigrateObject).ToArray();
        // ToHashSet drops duplicate selected ids. The project id comes from the caller's argument,
        // not from the envelope.
        return new([.. objects], envelope.Document.SelectedObjectIds.ToHashSet(), [])
        {
            ProjectId = projectId
        };
    }

    private static CadObject MigrateObject(CadProjectV1Object source)
    {
        if (source.Transform is null) throw new InvalidDataException("v1 项目对象缺少变换。");
        // A blank or whitespace color falls back to the same default color as the record
        // initializer, since deserialized values can still be null or empty.
        var color = string.IsNullOrWhiteSpace(source.ColorHex) ? "#27C6D9" : source.ColorHex;
        var shapeDefinitionId = CadShapeDefinitionIds.FromLegacyShapeKind(source.ShapeKind);
        // Combined objects get no primitive parameters. Every other shape kind gets the default
        // parameters for that kind.
        var parameters = source.ShapeKind == CadShapeKind.Combined
            ? null
            : CadPrimitiveParameters.ForShape(source.ShapeKind);
        return new()
        {
            Id = source.Id,
            Name = source.Name ?? string.Empty,
            ShapeKind = source.ShapeKind,
            ShapeDefinitionId = shapeDefinitionId,
            Role = source.Role,
            Transform = source.Transform,
            PrimitiveParameters = parameters,
            Appearance = new(color, 1, source.MaterialData),
            Text = source.Text ?? "LEO",
            TextFontFamily = source.TextFontFamily,
            MeshData = source.MeshData,
            IsVisible = source.IsVisible,
            IsLocked = source.IsLocked
        };
    }
}

#pragma warning disable CA1812
internal sealed record CadProjectV1Envelope(int Version, Guid ProjectId, CadProjectV1Document Document);
internal sealed record CadProjectV1Document(CadProjectV1Object[] Objects, Guid[] SelectedObjectIds);

internal sealed record CadProjectV1Object
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public CadShapeKind ShapeKind { get; init; }
    public CadObjectRole Role { get; init; }
    public CadTransform Transform { get; init; } = null!;
    public string ColorHex { get; init; } = "#27C6D9";
    public CadMaterialData? MaterialData { get; init; }
    public string Text { get; init; } = "LEO";
    public CadTextFontFamily TextFontFamily { get; init; } = CadTextFontFamily.NotoSansMonoCjkScBold;
    public CadMeshData? MeshData { get; init; }
    public bool IsVisible { get; init; } = true;
    public bool IsLocked { get; init; }
}
#pragma warning restore CA1812
