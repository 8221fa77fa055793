using System.Numerics;
using System;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Lights;

/// <summary>
/// A simple representation of a directional light.
/// </summary>
public class DirectionalLight : Light, IDirectionalLight, IShadowCastingLight, ISpecularColorLight
{
    private Vector3 _direction;
    private Vector3 _normalizedDirection; // Stored in a field to improve the performance
    private Color3 _specularColor;
    private bool _isCastingShadow;

    /// <inheritdoc />
    public Vector3 Direction
    {
        get => _direction;
        set
        {
            if (_direction == value)
                return;

            _direction = value;

            // Recomputed on every change so that GetNormalizedDirection never does a square root.
            CalculateNormalizedDirection();

            NotifyLightPropertiesChanged();
        }
    }

    /// <inheritdoc />
    public Color3 SpecularColor
    {
        get => _specularColor;
        set
        {
            if (_specularColor == value)
                return;

            _specularColor = value;
            NotifyLightPropertiesChanged(); // Notify that light's properties are changed
        }
    }

    /// <summary>
    /// Gets a flag that specifies does a light cast shadows to the scene.
    /// </summary>
    public bool IsCastingShadow
    {
        get => _isCastingShadow;
        internal set => _isCastingShadow = value;
    }


    /// <summary>
    /// Creates a new directional light with direction pointing to Z axis (Vector3.UnitZ)
    /// </summary>
    public DirectionalLight()
        : base()
    {
        // UnitZ is already unit length, so normalization is skipped. The constructors write fields
        // directly and notify nothing.
        _direction = Vector3.UnitZ;
        _normalizedDirection = _direction;
        _specularColor = Color3.White;
    }

    /// <summary>
    /// Creates a new directional light with the specified direction.
    /// </summary>
    /// <param name="xDirection">X axis direction</param>
    /// <param name="yDirection">Y axis direction</param>
    /// <param name="zDirection">Z axis direction</param>
    public DirectionalLight(float xDirection, float yDirection, float zDirection) 
        : this()
    {
        _direction = new Vector3(xDirection, yDirection, zDirection);
        CalculateNormalizedDirection();
    }

    /// <summary>
    /// Creates a new directional light with the specified direction.
    /// </summary>
    /// <param name="direction">Direction vector</param>
    public DirectionalLight(Vector3 direction) : this()
    {
        _direction = direction;
        CalculateNormalizedDirection();
    }


    /// <inheritdoc />
    public Vector3 GetNormalizedDirection()
    {
        return _normalizedDirection;
    }

    // Called from constructor and when direction changes through the Direction property
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private void CalculateNormalizedDirection()
    {
        float length = _direction.Length();

        // A zero vector yields Zero instead of the NaN from dividing 0 by 0.
        if (length == 0)
        {
            _normalizedDirection = Vector3.Zero;
            return;
        }

        // For example, (3, 0, 4) has length 5 and gives (0.6, 0, 0.8).
        _normalizedDirection = _direction / length;
    }

    /// <summary>
    /// Returns the System.String that represents the current Object.
    /// </summary>
    public override string ToString()
    {
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "DirectionalLight: Direction: {0}, DiffuseColor: {1}{2}", Direction, Color, IsEnabled ? "" : " DISABLED");
    }
}
