namespace Telrabex.SharpEngine.Common;

/// <summary>
/// The LineRasterizationModes is used by Wireframe3D effect.
/// <para>
/// When set to VulkanSinglePixelWideLines or VulkanRectangular anti-aliasing cannot be used.
/// </para>
/// </summary>
public enum LineRasterizationModes
{
    /// <summary>
    /// uses Vulkan primitive filling of triangles for wireframe rendering. The lines are 1 pixel wide and cannot use anti-aliasing.
    /// </summary>
    VulkanSinglePixelWideLines = 0,

    /// <summary>
    /// uses GeometryShader for wireframe rendering (if supported) or used SinglePixelRectangle.
    /// Anti-aliasing can be used.
    /// </summary>
    GeometryShader = 1,

    /// <summary>
    /// uses two triangles for wireframe rendering. The lines can have size in screen size.
    /// Anti-aliasing cannot be used.
    /// </summary>
    VulkanRectangular = 2,

    /// <summary>
    /// uses Vulkan line rasterizer that supports Bresenham and smooth lines.
    /// Supported start from Vulkan 1.4 and must be set PhysicalDeviceDetails.IsVulkanLineRasterizeModeSupported to true.
    /// </summary>
    VulkanBresenham = 3,
 
    /// <summary>
    /// uses Vulkan line rasterizer that supports Bresenham and smooth lines.
    /// Supported start from Vulkan 1.4 and must be set PhysicalDeviceDetails.IsVulkanLineRasterizeModeSupported to true.
    /// </summary>
    VulkanRectangularSmooth = 4
}


/// <summary>
/// LineCaps defines the type of a line (or curve) end.
/// <para>All types except the Flat type add additional width two the line that can be defined with the Size parameter.</para>
/// </summary>
public enum LineCap
{
    /// <summary>
    /// No line cap - the line ends at the spcified position.
    /// </summary>
    Flat,

    /// <summary>
    /// The ArrowAnchor is similar to 'Stealth' arrow, but has more 'normal' pointy ends.
    /// </summary>
    ArrowAnchor,

    /// <summary>
    /// The WideArrowAnchor is pointy and small similar to WideArrow arrow.
    /// </summary>
    WideArrowAnchor,

    /// <summary>
    /// The WiderArrowAnchor is same as WideArrow, but its pointy end is a little less pointy.
    /// </summary>
    WiderArrowAnchor,

    /// <summary>
    /// The ShortArrowAnchor is using a simple triangle to end the line.
    /// </summary>
    ShortArrowAnchor,

    /// <summary>
    /// The StealthArrowAnchor looks like an airplane with small wings and is somewhere in between the WideArrow and WiderArrow.
    /// </summary>
    StealthArrowAnchor,

    /// <summary>
    /// The ReverseArrowAnchor has the similar shape as the ArrowAnchor, but is reversed - pointy end is away from the end of the line.
    /// </summary>
    ReverseArrowAnchor,
    
    /// <summary>
    /// The ReverseShortArrowAnchor is same as ShortArrow, but reversed - pointy end is away from the end of the line.
    /// </summary>
    ReverseShortArrowAnchor,

    /// <summary>
    /// The BoxAnchor adds a box end to the end of the line.
    /// </summary>
    BoxAnchor,

    /// <summary>
    /// The DiamondAnchor puts a diamond shape to the end of the line.
    /// </summary>
    DiamondAnchor
}


/// <summary>
/// The KeyboardModifiers enum used to define Control and Shift key modifiers.
/// </summary>
[Flags]
public enum KeyboardModifiers
{
    /// <summary>
    /// No key modifier
    /// </summary>
    None = 0,

    /// <summary>
    /// Alt key
    /// </summary>
    AltKey = 1,

    /// <summary>
    /// Control key
    /// </summary>
    ControlKey = 2,

    /// <summary>
    /// Shift key
    /// </summary>
    ShiftKey = 4,

    /// <summary>
    /// Super key
    /// </summary>
    SuperKey = 8
}


/// <summary>
/// Defines the plane that is used for drawing the 3D coordinate axes in 3D space.
/// </summary>
public enum Base3DPlaneTypes
{
    /// <summary>
    /// The plane for the Z axis (where Y is up).
    /// </summary>
    XY,

    /// <summary>
    /// The plane for the Y axis (where Z is up).
    /// </summary>
    XZ,
    
    /// <summary>
    /// The plane for the X axis.
    /// </summary>
    YZ
}

/// <summary>
/// Defines how texture coordinates are mapped on a circle.
/// </summary>
public enum CircleTextureMappingTypes
{
    /// <summary>
    /// Rectangular mapping.
    /// </summary>
    Rectangular = 0,

    /// <summary>
    /// Radial mapping from the center of the circle.
    /// </summary>
    RadialFromCenter = 1,

    /// <summary>
    /// Radial mapping from the inner radius.
    /// </summary>
    RadialFromInnerRadius = 2
}

/// <summary>
/// Defines the commonly used sampler types.
/// </summary>
public enum CommonSamplerTypes
{
    /// <summary>
    /// Other sampler type.
    /// </summary>
    Other = 0,

    /// <summary>
    /// Wrap sampler.
    /// </summary>
    Wrap = 1,

    /// <summary>
    /// Sampler with transparent border.
    /// </summary>
    TransparentBorder = 2,

    /// <summary>
    /// Mirror sampler.
    /// </summary>
    Mirror = 3,

    /// <summary>
    /// Clamp sampler.
    /// </summary>
    Clamp = 4,

    /// <summary>
    /// Clamp sampler without interpolation.
    /// </summary>
    ClampNoInterpolation = 5
}

/// <summary>
/// Defines how one object contains another.
/// </summary>
public enum ContainmentType
{
    /// <summary>
    /// The objects do not intersect.
    /// </summary>
    Disjoint = 0,

    /// <summary>
    /// One object fully contains the other.
    /// </summary>
    Contains = 1,

    /// <summary>
    /// The objects intersect.
    /// </summary>
    Intersects = 2
}

/// <summary>
/// Defines the coordinate axes.
/// </summary>
[Flags]
public enum CoordinateAxes
{
    /// <summary>
    /// No axis
    /// </summary>
    None = 0,

    /// <summary>
    /// X axis
    /// </summary>
    XAxis = 1,

    /// <summary>
    /// Y axis
    /// </summary>
    YAxis = 2,

    /// <summary>
    /// Z axis
    /// </summary>
    ZAxis = 4
}

/// <summary>
/// Defines the supported coordinate systems.
/// </summary>
public enum CoordinateSystems
{
    /// <summary>
    /// Y up, right-handed coordinate system.
    /// </summary>
    YUpRightHanded = 0,

    /// <summary>
    /// Y up, left-handed coordinate system.
    /// </summary>
    YUpLeftHanded = 1,

    /// <summary>
    /// Z up, right-handed coordinate system.
    /// </summary>
    ZUpRightHanded = 2,

    /// <summary>
    /// Z up, left-handed coordinate system.
    /// </summary>
    ZUpLeftHanded = 3
}

/// <summary>
/// Defines the effect technique flags.
/// </summary>
[Flags]
public enum EffectTechniqueFlags
{
    /// <summary>
    /// No flags
    /// </summary>
    None = 0,

    /// <summary>
    /// The technique supports instancing.
    /// </summary>
    InstancingSupported = 1
}

/// <summary>
/// Defines the log levels.
/// </summary>
public enum LogLevels
{
    /// <summary>
    /// Logging is disabled.
    /// </summary>
    None = 0,

    /// <summary>
    /// Trace level.
    /// </summary>
    Trace = 1,

    /// <summary>
    /// All messages are logged (same as Trace).
    /// </summary>
    All = 1,

    /// <summary>
    /// Debug level.
    /// </summary>
    Debug = 2,

    /// <summary>
    /// Info level.
    /// </summary>
    Info = 3,

    /// <summary>
    /// License level.
    /// </summary>
    License = 4,

    /// <summary>
    /// Warning level.
    /// </summary>
    Warn = 5,

    /// <summary>
    /// Error level.
    /// </summary>
    Error = 6,

    /// <summary>
    /// Fatal level.
    /// </summary>
    Fatal = 7
}

/// <summary>
/// Defines mouse buttons and keyboard modifiers conditions.
/// </summary>
[Flags]
[Obsolete("MouseAndKeyboardConditions enum is obsolete. Please use PointerAndKeyboardConditions instead.")]
public enum MouseAndKeyboardConditions
{
    /// <summary>
    /// Disabled
    /// </summary>
    Disabled = 0,

    /// <summary>
    /// Left mouse button pressed
    /// </summary>
    LeftMouseButtonPressed = 1,

    /// <summary>
    /// Right mouse button pressed
    /// </summary>
    RightMouseButtonPressed = 2,

    /// <summary>
    /// Middle mouse button pressed
    /// </summary>
    MiddleMouseButtonPressed = 4,

    /// <summary>
    /// XButton1 pressed
    /// </summary>
    XButton1ButtonPressed = 8,

    /// <summary>
    /// XButton2 pressed
    /// </summary>
    XButton2ButtonPressed = 16,

    /// <summary>
    /// Alt key
    /// </summary>
    AltKey = 256,

    /// <summary>
    /// Control key
    /// </summary>
    ControlKey = 512,

    /// <summary>
    /// Shift key
    /// </summary>
    ShiftKey = 1024,

    /// <summary>
    /// Super key
    /// </summary>
    SuperKey = 2048
}

/// <summary>
/// Defines mouse buttons.
/// </summary>
[Flags]
[Obsolete("MouseButtons enum is obsolete. Please use PointerButtons instead.")]
public enum MouseButtons
{
    /// <summary>
    /// No button
    /// </summary>
    None = 0,

    /// <summary>
    /// Left button
    /// </summary>
    Left = 1,

    /// <summary>
    /// Right button
    /// </summary>
    Right = 2,

    /// <summary>
    /// Middle button
    /// </summary>
    Middle = 4,

    /// <summary>
    /// XButton1
    /// </summary>
    XButton1 = 8,

    /// <summary>
    /// XButton2
    /// </summary>
    XButton2 = 16
}

/// <summary>
/// Defines pointer buttons and keyboard modifiers conditions.
/// </summary>
[Flags]
public enum PointerAndKeyboardConditions
{
    /// <summary>
    /// Disabled
    /// </summary>
    Disabled = 0,

    /// <summary>
    /// Left pointer button pressed
    /// </summary>
    LeftPointerButtonPressed = 1,

    /// <summary>
    /// Right pointer button pressed
    /// </summary>
    RightPointerButtonPressed = 2,

    /// <summary>
    /// Middle pointer button pressed
    /// </summary>
    MiddlePointerButtonPressed = 4,

    /// <summary>
    /// XButton1 pressed
    /// </summary>
    XButton1Pressed = 8,

    /// <summary>
    /// XButton2 pressed
    /// </summary>
    XButton2Pressed = 16,

    /// <summary>
    /// Alt key
    /// </summary>
    AltKey = 256,

    /// <summary>
    /// Control key
    /// </summary>
    ControlKey = 512,

    /// <summary>
    /// Shift key
    /// </summary>
    ShiftKey = 1024,

    /// <summary>
    /// Super key
    /// </summary>
    SuperKey = 2048
}

/// <summary>
/// Defines pointer buttons.
/// </summary>
[Flags]
public enum PointerButtons
{
    /// <summary>
    /// No button
    /// </summary>
    None = 0,

    /// <summary>
    /// Left button
    /// </summary>
    Left = 1,

    /// <summary>
    /// Right button
    /// </summary>
    Right = 2,

    /// <summary>
    /// Middle button
    /// </summary>
    Middle = 4,

    /// <summary>
    /// XButton1
    /// </summary>
    XButton1 = 8,

    /// <summary>
    /// XButton2
    /// </summary>
    XButton2 = 16
}

/// <summary>
/// Defines how an object is positioned relative to its position.
/// </summary>
[Flags]
public enum PositionTypes
{
    /// <summary>
    /// Center
    /// </summary>
    Center = 0,

    /// <summary>
    /// Left
    /// </summary>
    Left = 1,

    /// <summary>
    /// Right
    /// </summary>
    Right = 2,

    /// <summary>
    /// Top
    /// </summary>
    Top = 4,

    /// <summary>
    /// Bottom
    /// </summary>
    Bottom = 8,

    /// <summary>
    /// Front
    /// </summary>
    Front = 16,

    /// <summary>
    /// Back
    /// </summary>
    Back = 32,

    /// <summary>
    /// Top left
    /// </summary>
    TopLeft = Top | Left,

    /// <summary>
    /// Bottom left
    /// </summary>
    BottomLeft = Bottom | Left,

    /// <summary>
    /// Top right
    /// </summary>
    TopRight = Top | Right,

    /// <summary>
    /// Bottom right
    /// </summary>
    BottomRight = Bottom | Right
}

/// <summary>
/// Defines how the rendered image is presented.
/// </summary>
public enum PresentationTypes
{
    /// <summary>
    /// No presentation
    /// </summary>
    None = 0,

    /// <summary>
    /// The rendered image is copied to a WriteableBitmap.
    /// </summary>
    WriteableBitmap = 1,

    /// <summary>
    /// The rendered image is shared as a texture.
    /// </summary>
    SharedTexture = 2,

    /// <summary>
    /// The rendered image is shown as an overlay texture.
    /// </summary>
    OverlayTexture = 3
}
