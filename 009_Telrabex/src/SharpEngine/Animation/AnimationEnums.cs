namespace Telrabex.SharpEngine.Animation;

/// <summary>
/// Defines the direction of an animation.
/// </summary>
public enum AnimationDirections
{
    /// <summary>
    /// The animation runs forward.
    /// </summary>
    Normal = 0,

    /// <summary>
    /// The animation runs backward.
    /// </summary>
    Reverse = 1,

    /// <summary>
    /// The animation alternates between forward and backward.
    /// </summary>
    Alternate = 2
}

/// <summary>
/// Defines the animated properties of a camera.
/// </summary>
public enum CameraAnimatedProperties
{
    None = 0,
    TranslateX = 1,
    TranslateY = 2,
    TranslateZ = 3,
    /// <summary>
    /// These values are fixed ids, not positions: Attitude (20) is lower than Heading (21) even
    /// though it is declared after it. Keep the numbers stable, because tracks store them as int.
    /// </summary>
    Heading = 21,
    Attitude = 20,
    Bank = 22,
    Distance = 40,
    FieldOfView = 41,

    /// <summary>
    /// Shares the value 42 with ViewWidth, so both names are the same value and Enum.ToString may
    /// return either one.
    /// </summary>
    [Obsolete("CameraWidth is obsolete; use ViewWidth instead")]
    CameraWidth = 42,

    ViewWidth = 42,
    CameraPosition = 4,
    TargetPosition = 51,
    UpDirection = 52
}

/// <summary>
/// Defines the animated properties of a light.
/// </summary>
public enum LightAnimatedProperties
{
    None = 0,
    Position = 4,
    Direction = 60,
    Color = 30,
    SpecularColor = 32,
    InnerConeAngle = 61,
    OuterConeAngle = 62
}

/// <summary>
/// Defines the animated properties of a material.
/// </summary>
public enum MaterialAnimatedProperties
{
    None = 0,
    DiffuseColor = 30,
    Opacity = 31
}

/// <summary>
/// Defines the animated properties of a transformation.
/// </summary>
public enum TransformationAnimatedProperties
{
    None = 0,
    TranslateX = 1,
    TranslateY = 2,
    TranslateZ = 3,
    Scale = 10,
    ScaleX = 11,
    ScaleY = 12,
    ScaleZ = 13,
    RotateX = 20,
    RotateY = 21,
    RotateZ = 22,
    Quaternion = 30,
    QuaternionX = 31,
    QuaternionY = 32,
    QuaternionZ = 33,
    QuaternionW = 34
}
