using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Telrabex.SharpEngine.Lights;

/// <summary>
/// A simple representation of a spot light.
/// </summary>
public class SpotLight : PointLight, ISpotLight, IDirectionalLight, IShadowCastingLight
{
    /// <summary>
    /// Default FallOff value.
    /// </summary>
    public const float DefaultFallout = 2f;

    private Vector3 _direction;
    private Vector3 _normalizedDirection;

    private float _innerConeAngle = 0;
    private float _outerConeAngle = 50;

    private float _fallOff = 2f;

    private float _spotTheta;
    private float _spotPhi;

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
            CalculateNormalizedDirection();
                
            NotifyLightPropertiesChanged();
        }
    }

    /// <summary>
    /// Defines the circle angle where the light has the full effect.
    /// </summary>
    public float InnerConeAngle
    {
        get => _innerConeAngle;
        set
        {
            if (_innerConeAngle == value)
                return;

            _innerConeAngle = value;
            // Theta and phi are recomputed before notifying, so readers see values that match the
            // new angle.
            CalculateSpotThetaAndPhi();

            NotifyLightPropertiesChanged();
        }
    }

    /// <summary>
    /// Defines the maximum circle angle to which the spot light is effective. The light effect fades between InnerConeAngle and OuterConeAngle
    /// </summary>
    public float OuterConeAngle
    {
        get => _outerConeAngle;
        set
        {
            if (_outerConeAngle == value)
                return;

            _outerConeAngle = value;
            CalculateSpotThetaAndPhi();

            NotifyLightPropertiesChanged();
        }
    }

    /// <summary>
    /// FallOff can be used to fine control the light fade between InnerCone angle and OuterCone angle.
    /// </summary>
    public float FallOff
    {
        get => _fallOff;
        set
        {
            if (_fallOff == value)
                return;

            _fallOff = value;

            // FallOff does not enter theta or phi, so nothing needs recomputing here.
            NotifyLightPropertiesChanged();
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
    /// Creates a new spot light at position (0,0,0) that points in the Z axis direction
    /// </summary>
    public SpotLight()
        : this(Vector3.Zero, Vector3.UnitZ, float.MaxValue)
    {
    }

    /// <summary>
    /// Creates a new spot light with the specified position and direction (InnerConeAngle is set to 40 and OuterConeAngle to 50)
    /// </summary>
    /// <param name="position">The location of the light in world space.</param>
    /// <param name="direction">The spot direction in world space.</param>
    /// <param name="range">optional range specifies the maximum range of the light and enables us to restrict the light rendering to objects in the range</param>
    public SpotLight(Vector3 position, Vector3 direction, float range = float.MaxValue)
        : base(position, range)
    {
        // base(position, range) has already run PointLight(), which set the specular color and
        // attenuation.
        _direction = direction;

        _innerConeAngle = 40;
        _outerConeAngle = 50;

        // Both calculations read the fields just assigned, so they must come after them.
        CalculateNormalizedDirection();
        CalculateSpotThetaAndPhi();
    }

    /// <summary>
    /// Creates a new spot light.
    /// </summary>
    /// <param name="position">The position of the spot light in world space.</param>
    /// <param name="direction">The direction of the spot light.</param>
    /// <param name="innerConeAngle">Inner cone angle specifies the radiant area where light is at full strength.</param>
    /// <param name="outerConeAngle">Outer cone angle specifies the the outer limit of the spot light. Light is faded out between InnerConeAngle and OuterConeAngle.</param>
    /// <param name="range">Maximum reachable distance of the spot light.</param>
    public SpotLight(Vector3 position, Vector3 direction, float innerConeAngle, float outerConeAngle, float range = float.MaxValue)
        : base(position, range)
    {
        _direction = direction;
            
        _innerConeAngle = innerConeAngle;
        _outerConeAngle = outerConeAngle;
            
        CalculateNormalizedDirection();
        CalculateSpotThetaAndPhi();
    }

    /// <inheritdoc />
    public Vector3 GetNormalizedDirection()
    {
        return _normalizedDirection;
    }

    /// <summary>
    /// Gets phi value that is calculated from the OuterConeAngle
    /// </summary>
    public float GetSpotLightPhi()
    {
        return _spotPhi;
    }

    /// <summary>
    /// Gets theta value that is calculated from the InnerConeAngle
    /// </summary>
    public float GetSpotLightTheta()
    {
        return _spotTheta;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private void CalculateNormalizedDirection()
    {
        float length = _direction.Length();

        if (length == 0)
        {
            _normalizedDirection = Vector3.Zero;
            return;
        }

        _normalizedDirection = _direction / length;
    }

    /// <summary>
    /// Cached cosines read through GetSpotLightTheta and GetSpotLightPhi. The stored angle
    /// properties are never modified here.
    /// </summary>
    private void CalculateSpotThetaAndPhi()
    {
        float outerConeAngle = OuterConeAngle;
        float innerConeAngle = InnerConeAngle;

        // Make sure that innerConeAngle is not larget then outerConeAngle
        if (innerConeAngle >= outerConeAngle)
        {
            float backup = outerConeAngle;
            outerConeAngle = innerConeAngle;
            innerConeAngle = backup;
        }

        // Clamp values to [0, 180]
        innerConeAngle = Math.Max(0, Math.Min(180, innerConeAngle));
        // After clamping, half of each angle lies in [0, 90] degrees, where cosine decreases.
        outerConeAngle = Math.Max(0, Math.Min(180, outerConeAngle));

        // Angles are full cone angles in degrees, and angle / 360 * PI is the half-angle in
        // radians. For example, 40 gives cos 20° ≈ 0.940 and 50 gives cos 25° ≈ 0.906.
        _spotTheta = MathF.Cos(innerConeAngle / 360 * MathF.PI);
        _spotPhi = MathF.Cos(outerConeAngle / 360 * MathF.PI);
    }
}
