using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Lights;

/// <summary>
/// A simple representation of a point light.
/// Point light shines in all directions from a specific point.
/// </summary>
public class PointLight : Light, IPointLight, ISpecularColorLight
{
    private Color3 _specularColor;
    private Vector3 _position;
    private float _range;
    private Vector3 _attenuation;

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

    /// <inheritdoc />
    public Vector3 Position
    {
        get => _position;
        set
        {
            if (_position == value)
                return;

            _position = value;
            NotifyLightPropertiesChanged(); // Notify that light's properties are changed
        }
    }

    /// <inheritdoc />
    public float Range
    {
        get => _range;
        set
        {
            if (_range == value)
                return;

            _range = value;
            NotifyLightPropertiesChanged(); // Notify that light's properties are changed
        }
    }

    /// <inheritdoc />
    public Vector3 Attenuation
    {
        get => _attenuation;
        set
        {
            if (_attenuation == value)
                return;

            _attenuation = value;
            NotifyLightPropertiesChanged(); // Notify that light's properties are changed
        }
    }


    /// <summary>
    /// Creates a new point light at position (0,0,0)
    /// </summary>
    public PointLight()
        : base()
    {
        _specularColor = Color3.White;
        _attenuation = new Vector3(1, 0, 0);
        // The parameterless constructor uses 100000, while the other constructors default to
        // float.MaxValue.
        _range = 100000f; // We set the _range directly because we do not want to call NotifyLightPropertiesChanged in the constructor
    }

    /// <summary>
    /// Creates a new PointLight with the specified position.
    /// </summary>
    /// <param name="xPosition">X axis position</param>
    /// <param name="yPosition">Y axis position</param>
    /// <param name="zPosition">Z axis position</param>
    /// <param name="range">optional range specifies the maximum range of the light and enables us to restrict the light rendering to objects in the range</param>
    public PointLight(float xPosition, float yPosition, float zPosition, float range = float.MaxValue) 
        : this()
    {
        // Runs after this() has set the specular color and attenuation. The fields are written
        // directly, so nothing is notified.
        _position = new Vector3(xPosition, yPosition, zPosition);
        _range = range;
    }

    /// <summary>
    /// Creates a new point light at the specified position.
    /// </summary>
    /// <param name="position">position vector</param>
    /// <param name="range">optional range specifies the maximum range of the light and enables us to restrict the light rendering to objects in the range</param>
    public PointLight(Vector3 position, float range = float.MaxValue) 
        : this()
    {
        _position = position;
        _range = range;
    }

    /// <summary>
    /// Returns the System.String that represents the current Object.
    /// </summary>
    public override string ToString()
    {
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "PointLight: Position: {0}, DiffuseColor: {1}{2}", Position, Color, IsEnabled ? "" : " DISABLED");
    }
}
