using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

internal sealed record CadProjectV2Envelope(
    int Version,
    Guid ProjectId,
    CadProjectV2Document Document);

internal sealed record CadProjectV2Document
{
    public CadProjectV2Object[] Objects { get; init; }

    public Guid[] SelectedObjectIds { get; init; }

    public CadProjectV2Group[] Groups { get; init; }
}

internal static class CadProjectV2Contract
{
    public static CadProjectV2Envelope FromDomain(CadDocument document)
    {
        // The version is always 2. Selected IDs are sorted so that one selection always writes the
        // same array whatever order the domain collection yields; {b, a} and {a, b} both write [a,
        // b].
        return new CadProjectV2Envelope(
            2,
            document.ProjectId,
            new CadProjectV2Document
            {
                Objects = document.Objects.Select(FromDomain).ToArray(),
                SelectedObjectIds = document.SelectedObjectIds.Order().ToArray(),
                Groups = document.Groups.Select(FromDomain).ToArray()
            });
    }

    public static CadDocument ToDomain(CadProjectV2Envelope envelope)
    {
        // Checked first, so a file with an empty ID fails before any object is mapped.
        if (envelope.ProjectId == Guid.Empty)
        {
            throw new InvalidDataException("v2 项目缺少稳定项目 ID。");
        }

        // The null-conditional catches a missing Document as well as a missing Objects array. An
        // empty array passes and gives an empty document.
        if (envelope.Document?.Objects == null
            || envelope.Document.SelectedObjectIds == null
            || envelope.Document.Groups == null)
        {
            throw new InvalidDataException("项目文件缺少文档、对象、选择或逻辑组字段。");
        }

        return new CadDocument(
            envelope.Document.Objects.Select(ToDomain).ToArray(),
            envelope.Document.SelectedObjectIds.ToHashSet(),
            envelope.Document.Groups.Select(ToDomain).ToArray())
        {
            ProjectId = envelope.ProjectId
        };
    }

    private static CadProjectV2Object FromDomain(CadObject source)
    {
        // Enums are stored as their int values. Null primitive parameters and null mesh data stay
        // null rather than being replaced.
        return new CadProjectV2Object
        {
            Id = source.Id,
            Name = source.Name,
            ShapeKind = (int)source.ShapeKind,
            Role = (int)source.Role,
            Transform = FromDomain(source.Transform),
            PrimitiveParameters = source.PrimitiveParameters == null ? null : FromDomain(source.PrimitiveParameters),
            Appearance = FromDomain(source.Appearance),
            Text = source.Text,
            TextFontFamily = (int)source.TextFontFamily,
            MeshData = source.MeshData == null ? null : FromDomain(source.MeshData),
            IsVisible = source.IsVisible,
            IsLocked = source.IsLocked
        };
    }

    /// <summary>
    /// Checks run in a fixed order (shape kind, role, font, transform, appearance), so the first
    /// check that fails decides which message is thrown.
    /// </summary>
    private static CadObject ToDomain(CadProjectV2Object source)
    {
        // The pattern rejects a missing shape kind and also unwraps it into rawShapeKind for the
        // cast below. A value must be a defined CadShapeKind member and must not be above 10, so a
        // defined member numbered 11 would still be rejected.
        if (source.ShapeKind is not { } rawShapeKind
            || !Enum.IsDefined(typeof(CadShapeKind), rawShapeKind)
            || rawShapeKind > 10)
        {
            throw new InvalidDataException("v2 项目包含未知形状类型。");
        }

        if (!Enum.IsDefined(typeof(CadObjectRole), source.Role))
        {
            throw new InvalidDataException("v2 项目包含未知对象角色。");
        }

        if (!Enum.IsDefined(typeof(CadTextFontFamily), source.TextFontFamily))
        {
            throw new InvalidDataException("v2 项目包含未知文字字体。");
        }

        if (source.Transform == null)
        {
            throw new InvalidDataException("v2 项目对象缺少变换。");
        }

        if (source.Appearance == null)
        {
            throw new InvalidDataException("v2 项目对象缺少外观。");
        }

        // ShapeDefinitionId is derived from the shape kind here rather than read from the file.
        var shapeKind = (CadShapeKind)rawShapeKind;
        // A missing Name becomes empty and a missing Text becomes "LEO". PrimitiveParameters and
        // MeshData may stay null.
        return new CadObject
        {
            Id = source.Id,
            Name = source.Name ?? string.Empty,
            ShapeKind = shapeKind,
            ShapeDefinitionId = CadShapeDefinitionIds.FromLegacyShapeKind(shapeKind),
            Role = (CadObjectRole)source.Role,
            Transform = ToDomain(source.Transform),
            PrimitiveParameters = source.PrimitiveParameters == null ? null : ToDomain(source.PrimitiveParameters),
            Appearance = ToDomain(source.Appearance),
            Text = source.Text ?? "LEO",
            TextFontFamily = (CadTextFontFamily)source.TextFontFamily,
            MeshData = source.MeshData == null ? null : ToDomain(source.MeshData),
            IsVisible = source.IsVisible,
            IsLocked = source.IsLocked
        };
    }

    /// <summary>
    /// All four vectors are written, including MirrorScale, which the reader treats as optional.
    /// </summary>
    private static CadProjectV2Transform FromDomain(CadTransform source)
    {
        return new CadProjectV2Transform
        {
            Position = FromDomain(source.Position),
            RotationDegrees = FromDomain(source.RotationDegrees),
            Size = FromDomain(source.Size),
            MirrorScale = FromDomain(source.MirrorScale)
        };
    }

    /// <summary>
    /// Position, rotation and size are required. MirrorScale is optional and defaults to
    /// CadVector3.One when absent.
    /// </summary>
    private static CadTransform ToDomain(CadProjectV2Transform source)
    {
        if (source.Position == null
            || source.RotationDegrees == null
            || source.Size == null)
        {
            throw new InvalidDataException("v2 项目对象变换字段不完整。");
        }

        return new CadTransform(ToDomain(source.Position), ToDomain(source.RotationDegrees), ToDomain(source.Size))
        {
            MirrorScale = source.MirrorScale == null ? CadVector3.One : ToDomain(source.MirrorScale)
        };
    }

    private static CadProjectV2PrimitiveParameters FromDomain(CadPrimitiveParameters source)
    {
        return new CadProjectV2PrimitiveParameters
        {
            RadialSegments = source.RadialSegments,
            VerticalSegments = source.VerticalSegments,
            CornerSegments = source.CornerSegments,
            TubeSegments = source.TubeSegments,
            CornerRadiusRatio = source.CornerRadiusRatio,
            TopRadiusRatio = source.TopRadiusRatio,
            WallThicknessRatio = source.WallThicknessRatio,
            TubeRadiusRatio = source.TubeRadiusRatio,
            MajorRadiusRatio = source.MajorRadiusRatio,
            BevelSize = source.BevelSize
        };
    }

    private static CadPrimitiveParameters ToDomain(CadProjectV2PrimitiveParameters source)
    {
        // Copied field by field with no range checks, so segment counts and ratios load exactly as
        // stored.
        return new CadPrimitiveParameters
        {
            RadialSegments = source.RadialSegments,
            VerticalSegments = source.VerticalSegments,
            CornerSegments = source.CornerSegments,
            TubeSegments = source.TubeSegments,
            CornerRadiusRatio = source.CornerRadiusRatio,
            TopRadiusRatio = source.TopRadiusRatio,
            WallThicknessRatio = source.WallThicknessRatio,
            TubeRadiusRatio = source.TubeRadiusRatio,
            MajorRadiusRatio = source.MajorRadiusRatio,
            BevelSize = source.BevelSize
        };
    }

    private static CadProjectV2Appearance FromDomain(CadAppearance source)
    {
        // The imported material is written only when present.
        return new CadProjectV2Appearance
        {
            BaseColorHex = source.BaseColorHex,
            Opacity = source.Opacity,
            ImportedMaterial = source.ImportedMaterial == null ? null : FromDomain(source.ImportedMaterial)
        };
    }

    /// <summary>
    /// A missing color becomes an empty string. Opacity is copied without checks, and the imported
    /// material is optional.
    /// </summary>
    private static CadAppearance ToDomain(CadProjectV2Appearance source)
    {
        return new CadAppearance(
            source.BaseColorHex ?? string.Empty,
            source.Opacity,
            source.ImportedMaterial == null ? null : ToDomain(source.ImportedMaterial));
    }

    private static CadProjectV2MaterialData FromDomain(CadMaterialData source)
    {
        return new CadProjectV2MaterialData
        {
            Name = source.Name,
            DiffuseColorHex = source.DiffuseColorHex,
            RepresentativeColorHex = source.RepresentativeColorHex,
            Opacity = source.Opacity,
            DiffuseTextureFileName = source.DiffuseTextureFileName,
            DiffuseTextureData = source.DiffuseTextureData,
            UsePhysicallyBasedRendering = source.UsePhysicallyBasedRendering,
            Metalness = source.Metalness,
            Roughness = source.Roughness,
            MetallicRoughnessTextureFileName = source.MetallicRoughnessTextureFileName,
            MetallicRoughnessTextureData = source.MetallicRoughnessTextureData,
            NormalTextureFileName = source.NormalTextureFileName,
            NormalTextureData = source.NormalTextureData,
            NormalScale = source.NormalScale,
            OcclusionTextureFileName = source.OcclusionTextureFileName,
            OcclusionTextureData = source.OcclusionTextureData,
            OcclusionStrength = source.OcclusionStrength
        };
    }

    private static CadMaterialData ToDomain(CadProjectV2MaterialData source)
    {
        // Only Name and DiffuseColorHex get empty-string defaults. Texture file names, texture
        // data and the representative color pass through as stored, null included.
        return new CadMaterialData
        {
            Name = source.Name ?? string.Empty,
            DiffuseColorHex = source.DiffuseColorHex ?? string.Empty,
            RepresentativeColorHex = source.RepresentativeColorHex,
            Opacity = source.Opacity,
            DiffuseTextureFileName = source.DiffuseTextureFileName,
            DiffuseTextureData = source.DiffuseTextureData,
            UsePhysicallyBasedRendering = source.UsePhysicallyBasedRendering,
            Metalness = source.Metalness,
            Roughness = source.Roughness,
            MetallicRoughnessTextureFileName = source.MetallicRoughnessTextureFileName,
            MetallicRoughnessTextureData = source.MetallicRoughnessTextureData,
            NormalTextureFileName = source.NormalTextureFileName,
            NormalTextureData = source.NormalTextureData,
            NormalScale = source.NormalScale,
            OcclusionTextureFileName = source.OcclusionTextureFileName,
            OcclusionTextureData = source.OcclusionTextureData,
            OcclusionStrength = source.OcclusionStrength
        };
    }

    /// <summary>
    /// Writes no vertices or indices, only a reference to the domain mesh in DomainMesh.
    /// </summary>
    private static CadProjectV2MeshData FromDomain(CadMeshData source)
    {
        return new CadProjectV2MeshData
        {
            DomainMesh = source
        };
    }

    /// <summary>
    /// If DomainMesh is set it is returned as is, so a record built by FromDomain gives back the
    /// same mesh instance. Otherwise the mesh is rebuilt from Vertices and TriangleIndices, both of
    /// which are required.
    /// </summary>
    internal static CadMeshData ToDomain(CadProjectV2MeshData source)
    {
        if (source.DomainMesh is { } domainMesh)
        {
            return domainMesh;
        }

        if (source.Vertices == null || source.TriangleIndices == null)
        {
            throw new InvalidDataException("v2 项目组合网格字段不完整。");
        }

        // Null vertices are rejected before any conversion starts. TriangleIndices is handed to
        // CadMeshData as stored.
        if (source.Vertices.Any(vertex => vertex == null))
        {
            throw new InvalidDataException("v2 项目组合网格包含空顶点。");
        }

        return new CadMeshData(
            source.Vertices.Select(vertex => ToDomain(vertex)).ToArray(),
            source.TriangleIndices);
    }

    /// <summary>
    /// Counterpart of the vertex reader below, and it writes all three vectors.
    /// </summary>
    private static CadProjectV2MeshVertex FromDomain(CadMeshVertex source)
    {
        return new CadProjectV2MeshVertex
        {
            Position = FromDomain(source.Position),
            Normal = FromDomain(source.Normal),
            TextureCoordinate = FromDomain(source.TextureCoordinate)
        };
    }

    /// <summary>
    /// Position and Normal are required. A missing texture coordinate becomes CadVector2.Zero.
    /// </summary>
    private static CadMeshVertex ToDomain(CadProjectV2MeshVertex source)
    {
        if (source.Position == null || source.Normal == null)
        {
            throw new InvalidDataException("v2 项目组合网格顶点字段不完整。");
        }

        return new CadMeshVertex(
            ToDomain(source.Position),
            ToDomain(source.Normal),
            source.TextureCoordinate == null ? CadVector2.Zero : ToDomain(source.TextureCoordinate));
    }

    private static CadProjectV2Group FromDomain(CadGroup source)
    {
        // MemberObjectIds is copied into a new array so that the record does not share the domain
        // group's collection.
        return new CadProjectV2Group
        {
            Id = source.Id,
            Name = source.Name,
            MemberObjectIds = source.MemberObjectIds.ToArray(),
            ParentGroupId = source.ParentGroupId,
            IsBooleanDisabled = source.IsBooleanDisabled,
            IsLocked = source.IsLocked
        };
    }

    private static CadGroup ToDomain(CadProjectV2Group source)
    {
        // Members are required, but an empty list is accepted. Member IDs are not matched against
        // the loaded objects.
        if (source.MemberObjectIds == null)
        {
            throw new InvalidDataException("v2 项目逻辑组缺少成员。");
        }

        // A missing name becomes empty. ParentGroupId is copied as stored and is not matched
        // against the other groups.
        return new CadGroup(
            source.Id,
            source.Name ?? string.Empty,
            source.MemberObjectIds,
            source.IsLocked)
        {
            ParentGroupId = source.ParentGroupId,
            IsBooleanDisabled = source.IsBooleanDisabled
        };
    }

    /// <summary>
    /// The vector helpers from here down copy components one by one and serve transforms and mesh
    /// vertices.
    /// </summary>
    private static CadProjectV2Vector3 FromDomain(CadVector3 source)
    {
        return new CadProjectV2Vector3
        {
            X = source.X,
            Y = source.Y,
            Z = source.Z
        };
    }

    /// <summary>
    /// Components are copied unchanged, with no normalisation or finiteness check.
    /// </summary>
    private static CadVector3 ToDomain(CadProjectV2Vector3 source)
    {
        return new CadVector3(source.X, source.Y, source.Z);
    }

    private static CadProjectV2Vector2 FromDomain(CadVector2 source)
    {
        return new CadProjectV2Vector2
        {
            X = source.X,
            Y = source.Y
        };
    }

    private static CadVector2 ToDomain(CadProjectV2Vector2 source)
    {
        return new CadVector2(source.X, source.Y);
    }
}
