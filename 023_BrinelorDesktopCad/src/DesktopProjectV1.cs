using System;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Save-file shape of one scene object. Renaming or removing a parameter changes the JSON property
/// name, so older files would no longer fill that value on load.
/// </summary>
internal sealed record DesktopObjectV1(
    Guid Id,
    string Name,
    CadShapeKind ShapeKind,
    string ShapeDefinitionId,
    CadObjectRole Role,
    CadTransform Transform,
    CadPrimitiveParameters PrimitiveParameters,
    CadAppearance Appearance,
    string Text,
    CadTextFontFamily TextFontFamily,
    CadMeshData MeshData,
    CadGeneratedSource GeneratedSource,
    CadBakedSource BakedSource,
    bool IsVisible,
    bool IsLocked,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? ItemId = null
)
{
    internal static DesktopObjectV1 FromDomain(CadObject value)
    {
        return new DesktopObjectV1(
            value.Id,
            value.Name,
            value.ShapeKind,
            value.ShapeDefinitionId,
            value.Role,
            value.Transform,
            value.PrimitiveParameters,
            value.Appearance,
            value.Text,
            value.TextFontFamily,
            value.MeshData,
            value.GeneratedSource,
            value.BakedSource,
            value.IsVisible,
            value.IsLocked,
            value.ItemId);
    }

    internal CadObject ToDomain()
    {
        return new CadObject
        {
            Id = Id,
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
            IsLocked = IsLocked,
            ItemId = ItemId,
        };
    }
}

/// <summary>
/// Save-file shape of one object group. ParentGroupId is null for a top-level group and is written
/// out even when null.
/// </summary>
internal sealed record DesktopGroupV1(
    Guid Id,
    string Name,
    Guid[] MemberObjectIds,
    bool IsLocked,
    Guid? ParentGroupId,
    bool IsBooleanDisabled
);

/// <summary>
/// Save-file shape of the document in model.json. Items and the active item are written only when
/// the document has items (container version 5 and later).
/// </summary>
internal sealed record DesktopDocumentV1(
    Guid ProjectId,
    long Revision,
    CadObject[] Objects,
    Guid[] SelectedObjectIds,
    CadGroup[] Groups)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadDesignItem[]? Items { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? ActiveItemId { get; init; }

    internal static DesktopDocumentV1 FromDomain(CadDocument document) => new(
        document.ProjectId,
        document.Revision,
        [.. document.Objects],
        [.. document.SelectedObjectIds.Order()],
        [.. document.Groups])
    {
        Items = document.Items?.ToArray(),
        ActiveItemId = document.ActiveItemId
    };

    internal CadDocument ToDomain()
    {
        // Missing JSON arrays read as null even where the type says otherwise.
        if (Objects is null || SelectedObjectIds is null || Groups is null)
            throw new System.Text.Json.JsonException("桌面文档缺少集合。");
        return new CadDocument(Objects, SelectedObjectIds.ToHashSet(), Groups)
        {
            ProjectId = ProjectId,
            Revision = Revision,
            Items = Items,
            ActiveItemId = ActiveItemId
        };
    }
}

/// <summary>
/// Save-file shape of model.json: the container version and everything of the snapshot that is not
/// stored as a resource or design part. Optional members are left out of the JSON when null.
/// </summary>
internal sealed record DesktopModelV1(
    int Version,
    DesktopDocumentV1 Document,
    CadProjectAuthoringContext AuthoringContext,
    TorviNia.Core.Procedural.CadProceduralState? Procedural,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CadProjectBusinessMetadata? Metadata = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CadDesignArchiveData? DesignData = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CadAssembly? Assembly = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    System.Text.Json.JsonElement? OperationsSource = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    System.Text.Json.JsonElement? CadQuery = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    TorviNia.Core.Procedural.CadBrepDocumentState? Brep = null);

/// <summary>
/// Save-file shape of a procedural state (the shape of 019's SelritiaxProceduralV1 plus the local
/// adoption and origin). DirectEdits is null when the state has none.
/// </summary>
internal sealed record DesktopProceduralV1(CadProceduralProgram Program, CadDocument BaseDocument, CadFeatureCache[] Caches,
    Dictionary<string, Guid> OutputBindings, string ResultFingerprint, int CacheFingerprintVersion, string EnvironmentFingerprint,
    CadProceduralPresentationState Presentation, CadDirectObjectEdit[]? DirectEdits,
    CadProceduralLocalAdoption? LocalAdoption, CadProceduralLocalAdoption? LocalOrigin);
