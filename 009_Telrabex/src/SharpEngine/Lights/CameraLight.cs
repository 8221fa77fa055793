using System;
using System.Numerics;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Lights;

/// <summary>
/// A simple representation of a camera light. The direction of this light is updated from the camera each time the camera position or orientation changes.
/// The light is assigned and updated through the camera (CameraBase.CameraLight).
/// </summary>
public class CameraLight : Light, IDirectionalLight, ISpecularColorLight
{
    /// <summary>
    /// Gets a reference to the Camera or DefaultCamera that are defining the direction of this CameraLight
    /// </summary>
    public ICameraWithLight Camera { get; }


    /// <summary>
    /// Written only by Update from the camera's look direction; the Direction setter always throws.
    /// </summary>
    private Vector3 _direction;

    /// <inheritdoc />
    public Vector3 Direction
    {
        get => _direction;
        set
        {
            // Direction of the CameraLight can never be changed.
            throw new InvalidOperationException("It is not allowed to change the Direction of CameraLight. It is set automatically from the camera's look direction.");
        }
    }

    private Color3 _specularColor;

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
        

    internal CameraLight(ICameraWithLight camera)
        : base()
    {
        if (camera == null)
            throw new ArgumentNullException(nameof(camera));

        // One CameraLight per camera: a camera that already has one is refused.
        if (camera.CameraLight != null)
            throw new ArgumentException("The specified camera already has a CameraLight! Only one CameraLight can be defined per camera");

        Camera = camera;
        // Set directly on the field, so the constructor sends no notification.
        _specularColor = Color3.White;

        // Takes the initial direction from the camera.
        Update();
    }

    /// <summary>
    /// This method is called from the camera each time the camera's position or orientation changes.
    /// </summary>
    public void Update()
    {
        Vector3 newDirection = Camera.GetLookDirection();

        // Notifies only on an actual change, so the camera can call Update on every move.
        if (_direction != newDirection)
        {
            _direction = newDirection;
            NotifyLightPropertiesChanged(); // Notify that light's properties are changed
        }
    }

    /// <inheritdoc />
    public Vector3 GetNormalizedDirection()
    {
        // Not normalized here; the value is exactly what GetLookDirection returned.
        return _direction;
    }

    /// <summary>
    /// Method that returns a string representation of this CameraLight object.
    /// </summary>
    public override string ToString()
    {
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "CameraLight: Direction: {0}, DiffuseColor: {1}{2}", _direction, Color, IsEnabled ? "" : " DISABLED");
    }
}
