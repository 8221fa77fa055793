namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Defines the types of data channels that a mesh can hold.
/// </summary>
[Flags]
public enum MeshDataChannelTypes
{
    None = 0,
    VertexData = 1 << 0,
    Positions = 1 << 1,
    Normals = 1 << 2,
    TextureCoordinates = 1 << 3,
    TriangleIndices = 1 << 4,
    VertexColors = 1 << 5,
    PixelSizes = 1 << 6,
    EdgeLineIndices = 1 << 7,
    Metadata = 1 << 8
}

/// <summary>
/// Defines if a SceneNode is rendered and if it takes part in the bounding box of its parent.
/// </summary>
public enum SceneNodeVisibility
{
    /// <summary>The node is rendered.</summary>
    Visible = 0,
    /// <summary>The node is not rendered, but its bounding box is still used.</summary>
    Hidden = 1,
    /// <summary>The node is not rendered and is not used in the bounding box.</summary>
    Collapsed = 2
}

/// <summary>
/// Defines how the rendered view is rotated (for example for the pre-transform of a mobile swap chain).
/// </summary>
public enum ViewRotationTypes
{
    NoRotation = 0,
    Rotate90Degrees = 90,
    Rotate180Degrees = 180,
    Rotate270Degrees = 270
}

/// <summary>
/// Defines the types of texture maps a material can use.
/// </summary>
public enum TextureMapTypes
{
    Unknown = 0,
    DiffuseColor,
    Albedo,
    BaseColor,
    SpecularColor,
    Emissive,
    NormalMap,
    AmbientOcclusion,
    Metalness,
    Roughness,
    MetalnessRoughness,
    Reflection,
    EnvironmentCubeMap
}

/// <summary>
/// Defines the commonly used bitmap pixel formats.
/// </summary>
public enum StandardBitmapFormats
{
    Undefined = 0,
    Bgra = 1,
    Rgba = 2
}

/// <summary>
/// Defines the text alignment.
/// </summary>
public enum TextAlignment
{
    Left = 0,
    Center = 1,
    Right = 2
}

/// <summary>
/// Defines the types of vertex input that an effect technique is created for.
/// </summary>
public enum VertexInputTypes
{
    Other = 0,
    Position,
    PositionTexture,
    PositionNormalTexture
}

/// <summary>
/// Defines when a camera light is added to the scene.
/// </summary>
public enum ShowCameraLightType
{
    /// <summary>The camera light is shown when there is no other directional, point or spot light in the scene.</summary>
    Auto = 0,
    Always,
    Never
}

/// <summary>
/// Defines what the text position of a vector font text means: the values of <see cref="PositionTypes"/> and the text baseline.
/// </summary>
[Flags]
public enum TextPositionTypes
{
    Center = PositionTypes.Center,
    Left = PositionTypes.Left,
    Right = PositionTypes.Right,
    Top = PositionTypes.Top,
    Bottom = PositionTypes.Bottom,
    TopLeft = PositionTypes.TopLeft,
    BottomLeft = PositionTypes.BottomLeft,
    TopRight = PositionTypes.TopRight,
    BottomRight = PositionTypes.BottomRight,
    /// <summary>The position is on the baseline of the first line of text.</summary>
    Baseline = 64
}

/// <summary>
/// Defines the filter used to resolve a supersampled image.
/// </summary>
public enum SupersamplingResolveFilterType
{
    RotatedFilterSize5 = 0,
    RotatedFilterSize9
}
