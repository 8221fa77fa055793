using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Cameras;

/// <summary>
/// Base class for all cameras that are based on spherical coordinates (Heading, Attitude, Bank, ...).
/// For example <see cref="TargetPositionCamera"/> and others that use angles to calculate camera view.
/// </summary>
public abstract class SphericalCamera : Camera, ISphericalCamera
{
    /// <summary>
    /// Heading angle that is the same as longitude angle - specifies the horizontal rotation angle on the spherical camera.
    /// </summary>
    public float Heading
    {
        get => _heading;

        set
        {
            if (_heading == value)
                return;

            _heading = value;
            OnCameraChanged();
        }
    }
    private float _heading;

    /// <summary>
    /// Attitude angle that is the same as latitude angle - specifies the vertical rotation angle on the spherical camera.
    /// </summary>
    public float Attitude
    {
        get => _attitude;

        set
        {
            if (_attitude == value)
                return;

            _attitude = value;
            OnCameraChanged();
        }
    }
    private float _attitude;

    /// <summary>
    /// Bank angle that specifies the camera's view rotation along the view direction.
    /// </summary>
    public float Bank
    {
        get => _bank;

        set
        {
            if (_bank == value)
                return;

            _bank = value;
            OnCameraChanged();
        }
    }
    private float _bank;

    /// <summary>
    /// Constructor used by the derived classes.
    /// </summary>
    /// <param name="name">camera name</param>
    protected SphericalCamera(string? name) : base(name)
    {
    }

    /// <summary>
    /// Normalizes Heading, Attitude and Bank angles to be in the range from 0 to 360.
    /// </summary>
    /// <param name="normalizeTo180Degrees">If true then angles are normalized to be in the range from -180 to 180 instead of 0 to 360.</param>
    public void NormalizeAngles(bool normalizeTo180Degrees = false)
    {
        // Normalize heading
        var normalizedHeading = GetNormalizedHeading(normalizeTo180Degrees);
        if (MathF.Abs(normalizedHeading - Heading) > 0.001f)
            Heading = normalizedHeading;

        // Normalize attitude
        var normalizedAttitude = GetNormalizedAttitude(normalizeTo180Degrees);
        if (MathF.Abs(normalizedAttitude - Attitude) > 0.001f)
            Attitude = normalizedAttitude;

        // Normalize bank
        var normalizedBank = GetNormalizedBank(normalizeTo180Degrees);
        if (MathF.Abs(normalizedBank - Bank) > 0.001f)
            Bank = normalizedBank;
    }

    /// <summary>
    /// Get a Heading angle normalized to be in the range from 0 to 360 (or from -180 to 180 if normalizeTo180Degrees=true)
    /// </summary>
    /// <param name="normalizeTo180Degrees">If true then angle is normalized to be in the range from -180 to 180 instead of 0 to 360.</param>
    /// <returns>Normalized heading</returns>
    public float GetNormalizedHeading(bool normalizeTo180Degrees = false)
    {
        var heading = Heading;

        // Normalize heading
        if (!normalizeTo180Degrees)
            return CameraUtils.NormalizeAngleTo360(heading);
        else
            return CameraUtils.NormalizeAngleTo180(heading);
    }

    /// <summary>
    /// Get an Attitude angle normalized to be in the range from 0 to 360 (or from -180 to 180 if normalizeTo180Degrees=true)
    /// </summary>
    /// <param name="normalizeTo180Degrees">If true then angle is normalized to be in the range from -180 to 180 instead of 0 to 360.</param>
    /// <returns>Normalized attitude</returns>
    public float GetNormalizedAttitude(bool normalizeTo180Degrees = false)
    {
        var attitude = Attitude;

        // Normalize attitude
        if (!normalizeTo180Degrees)
            return CameraUtils.NormalizeAngleTo360(attitude);
        else
            return CameraUtils.NormalizeAngleTo180(attitude);
    }

    /// <summary>
    /// Get an Bank angle normalized to be in the range from 0 to 360 (or from -180 to 180 if normalizeTo180Degrees=true)
    /// </summary>
    /// <param name="normalizeTo180Degrees">If true then angle is normalized to be in the range from -180 to 180 instead of 0 to 360.</param>
    /// <returns>Normalized bank</returns>
    public float GetNormalizedBank(bool normalizeTo180Degrees = false)
    {
        var bank = Bank;

        // Normalize bank
        if (!normalizeTo180Degrees)
            return CameraUtils.NormalizeAngleTo360(bank);
        else
            return CameraUtils.NormalizeAngleTo180(bank);
    }

    /// <summary>
    /// SetCameraRotation is similar to RotateCamera. The only difference is that SetCameraRotation uses absolute values for Heading and Attitude while RotateCamera uses relative changes which needs to be added to current rotation
    /// </summary>
    /// <param name="newHeading">new camera's heading</param>
    /// <param name="newAttitude">new camera's attitude</param>
    public virtual void SetCameraRotation(float newHeading, float newAttitude)
    {
        if (float.IsNaN(newHeading))
            newHeading = 0;

        if (float.IsNaN(newAttitude))
            newAttitude = 0;

        // Directly set the _heading and _attitude (to prevent additional calls to OnCameraChanged() which will mark the Matrix as dirty)
        _heading = newHeading;
        _attitude = newAttitude;
        OnCameraChanged();
    }

    /// <summary>
    /// RotateCamera is similar to SetCameraRotation. The difference is that RotateCamera is adding camera rotation change to current camera's heading and attitude while SetCameraRotation uses absolute values
    /// </summary>
    /// <param name="headingChange">change in camera's heading</param>
    /// <param name="attitudeChange">change in camera's attitude</param>
    public override void RotateCamera(float headingChange, float attitudeChange)
    {
        if (float.IsNaN(headingChange))
            headingChange = 0;

        if (float.IsNaN(attitudeChange))
            attitudeChange = 0;

        Heading += headingChange;
        Attitude += attitudeChange;
    }
}
