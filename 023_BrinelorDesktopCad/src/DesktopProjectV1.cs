using System;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;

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
