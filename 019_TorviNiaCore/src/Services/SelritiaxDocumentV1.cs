using System.Text.Json.Serialization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

/// <summary>
/// The document as the template project archive stores it. Items and the active item are written
/// only when the document has items (model version 5 and later).
/// </summary>
internal sealed record SelritiaxDocumentV1(
    Guid ProjectId,
    long Revision,
    CadObject[] Objects,
    Guid[] SelectedObjectIds,
    CadGroup[] Groups)
{
    /// <summary>
    /// When no items are present, the key is omitted instead of being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadDesignItem[]? Items { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? ActiveItemId { get; init; }

    public static SelritiaxDocumentV1 FromDomain(CadDocument document) => new(
        document.ProjectId,
        document.Revision,
        [.. document.Objects],
        [.. document.SelectedObjectIds.Order()],
        [.. document.Groups])
    {
        Items = document.Items?.ToArray(),
        ActiveItemId = document.ActiveItemId
    };

    public CadDocument ToDomain()
    {
        // Missing JSON arrays read as null even where the type says otherwise.
        if (Objects is null || SelectedObjectIds is null || Groups is null)
            throw new System.Text.Json.JsonException("模板工程文档缺少集合。");
        // Selected ids become a set, so duplicates in the archive collapse into one.
        return new CadDocument(Objects, SelectedObjectIds.ToHashSet(), Groups)
        {
            ProjectId = ProjectId,
            Revision = Revision,
            Items = Items,
            ActiveItemId = ActiveItemId
        };
    }
}

/// <summary>One document object as the template project archive stores it.</summary>
internal sealed record SelritiaxObjectV1(
    Guid Id,
    string Name,
    CadShapeKind ShapeKind,
    string ShapeDefinitionId,
    CadObjectRole Role,
    CadTransform Transform,
    CadAppearance Appearance,
    string Text,
    CadTextFontFamily TextFontFamily,
    bool IsVisible,
    bool IsLocked)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? ItemId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadPrimitiveParameters? PrimitiveParameters { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadMeshData? MeshData { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadGeneratedSource? GeneratedSource { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadBakedSource? BakedSource { get; init; }

    /// <summary>
    /// Optional members are set through init, so the positional constructor covers only the fields
    /// every object has.
    /// </summary>
    public static SelritiaxObjectV1 FromDomain(CadObject value) => new(
        value.Id, value.Name, value.ShapeKind, value.ShapeDefinitionId, value.Role, value.Transform,
        value.Appearance, value.Text, value.TextFontFamily, value.IsVisible, value.IsLocked)
    {
        ItemId = value.ItemId,
        PrimitiveParameters = value.PrimitiveParameters,
        MeshData = value.MeshData,
        GeneratedSource = value.GeneratedSource,
        BakedSource = value.BakedSource
    };

    public CadObject ToDomain()
    {
        // Only reference fields can be checked this way; value-type fields such as Id take their
        // defaults when absent.
        if (Name is null || Transform is null || Appearance is null || Text is null || ShapeDefinitionId is null)
            throw new System.Text.Json.JsonException("模板工程对象缺少字段。");
        // ShapeDefinitionId is taken from the archive as stored rather than recomputed from the
        // shape kind.
        return new CadObject
        {
            Id = Id,
            ItemId = ItemId,
            Name = Name,
            ShapeKind = ShapeKind,
            ShapeDefinitionId = ShapeDefinitionId,
            Role = Role,
            Transform = Transform,
            PrimitiveParameters = PrimitiveParameters,
            Appearance = Appearance,
            Text = Text,
            TextFontFamily = TextFontFamily,
            MeshData = MeshData,
            GeneratedSource = GeneratedSource,
            BakedSource = BakedSource,
            IsVisible = IsVisible,
            IsLocked = IsLocked
        };
    }
}
