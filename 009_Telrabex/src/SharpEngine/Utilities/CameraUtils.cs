using System;
using System.Numerics;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// CameraUtils contains utility methods for calculating camera angles, creating transformation matrices, ...
/// </summary>
public static class CameraUtils
{
    /// <summary>
    /// Calculates the heading and attitude camera angles (in degrees) based on the provided lookDirection vector and specified CoordinateSystem.
    /// </summary>
    /// <param name="lookDirection">lookDirection</param>
    /// <param name="coordinateSystem">specified coordinate system</param>
    /// <param name="heading">returns the heading (in degrees)</param>
    /// <param name="attitude">returns the attitude (in degrees)</param>
    public static void CalculateCameraAngles(Vector3 lookDirection, CoordinateSystems coordinateSystem, out float heading, out float attitude)
    {
        CalculateCameraAnglesInRadians(lookDirection, coordinateSystem, out float headingInRad, out float attitudeInRad);

        heading = headingInRad * 180 / (float)Math.PI;
        attitude = attitudeInRad * 180 / (float)Math.PI;
    }

    /// <summary>
    /// Calculates the heading and attitude camera angles (in radians) based on the provided lookDirection vector and specified CoordinateSystem.
    /// </summary>
    /// <param name="lookDirection">lookDirection</param>
    /// <param name="coordinateSystem">specified coordinate system</param>
    /// <param name="headingInRad">returns the heading (in radians)</param>
    /// <param name="attitudeInRad">returns the attitude (in radians)</param>
    public static void CalculateCameraAnglesInRadians(Vector3 lookDirection, CoordinateSystems coordinateSystem, out float headingInRad, out float attitudeInRad)
    {
        // Ignore the length of the lookDirection - it does not affect the calculations of heading and attitude
        if (coordinateSystem == CoordinateSystems.YUpRightHanded ||
            coordinateSystem == CoordinateSystems.YUpLeftHanded)
        {
            float z = lookDirection.Z;

            if (coordinateSystem == CoordinateSystems.YUpRightHanded)
                z = -z;

            // Heading 0 is the GetIntoTheScreenVector direction. With YUpRightHanded, (0, 0, -1)
            // gives Atan2(0, 1) = 0 and (1, 0, 0) gives pi/2. A zero vector gives 0 for both
            // angles.
            headingInRad = MathF.Atan2(lookDirection.X, z); // heading is in radians between -pi and +pi
            // The second argument is never negative, so attitude stays within -pi/2 to +pi/2. A
            // vector pointing straight up gives +pi/2 and heading 0.
            attitudeInRad = MathF.Atan2(lookDirection.Y, MathF.Sqrt(lookDirection.X * lookDirection.X + lookDirection.Z * lookDirection.Z));
        }
        else
        {
            float y = lookDirection.Y;

            // ZUpLeftHanded points into the screen along -Y, so y is negated to make that
            // direction heading 0.
            if (coordinateSystem == CoordinateSystems.ZUpLeftHanded)
                y = -y;

            headingInRad = MathF.Atan2(lookDirection.X, y); // heading is in radians between -pi and +pi
            attitudeInRad = MathF.Atan2(lookDirection.Z, MathF.Sqrt(lookDirection.X * lookDirection.X + lookDirection.Y * lookDirection.Y));
        }
    }


    /// <summary>
    /// Calculates the heading, attitude and bank camera angles (in degrees) based on the provided lookDirection and upDirection vectors.
    /// </summary>
    /// <param name="lookDirection">look direction vector</param>
    /// <param name="upDirection">up direction vector</param>
    /// <param name="coordinateSystem">specified coordinate system</param>
    /// <param name="heading">returns heading angle in degrees</param>
    /// <param name="attitude">returns attitude angle in degrees</param>
    /// <param name="bank">returns bank angle in degrees</param>
    public static void CalculateCameraAngles(Vector3 lookDirection, Vector3 upDirection, CoordinateSystems coordinateSystem, out float heading, out float attitude, out float bank)
    {
        CalculateCameraAngles(lookDirection, coordinateSystem, out heading, out attitude);

        bool isYUp = coordinateSystem == CoordinateSystems.YUpRightHanded || coordinateSystem == CoordinateSystems.YUpLeftHanded;

        Vector3 sceneUpVector = isYUp ? new Vector3(0, 1, 0) : new Vector3(0, 0, 1);

        // When we have upside down camera, we need to reverse the calculated angles
        if (isYUp && upDirection.Y < 0 ||
            !isYUp && upDirection.Z < 0)
        {
            // An up vector below the scene horizon means the camera is past vertical. Attitude is
            // mirrored about 90 and heading is turned by 180. For example, heading 30 and attitude
            // 30 become heading -150 and attitude 150, and attitude -30 becomes 210 and then -150.
            attitude = (180 - attitude) % 360;
            heading = (heading + 180) % 360;

            if (heading > 180)
                heading = heading - 360;

            if (attitude > 180)
                attitude = attitude - 360;
        }

        // This uses upDirection before it is normalized below. The 0.99 threshold, about 8 degrees
        // from the scene up, therefore holds only for a unit-length up vector.
        if (Vector3.Dot(upDirection, sceneUpVector) > 0.99)
        {
            bank = 0;
            return;
        }

        // expectedUpVector is the up direction of an unbanked camera with this heading and
        // attitude. The angle between it and the real up direction is the bank.
        Vector3 expectedUpVector;

        if (MathUtils.IsZero(attitude))
            expectedUpVector = sceneUpVector;
        else
        {
            var cameraHeading = heading * (float)Math.PI / 180;
            var cameraAttitude = -attitude * (float)Math.PI / 180;

            if (coordinateSystem == CoordinateSystems.YUpRightHanded)
            {
                var (sh, ch) = MathF.SinCos(cameraHeading);
                var (sa, ca) = MathF.SinCos(cameraAttitude);

                // This is the same formula as the unbanked upDirection in
                // CalculateCameraDirections. Its length is 1, since sa² (sh² + ch²) + ca² = 1.
                expectedUpVector = new Vector3(sh * sa, ca, -sa * ch);
            }
            else
            {
                // The up vector is built in Y-up right-handed space and then carried into
                // coordinateSystem. For ZUpRightHanded, (0, 1, 0) becomes (0, 0, 1).
                var upVector = new Vector3(0, 1, 0);
                upVector = Vector3.TransformNormal(upVector, Matrix4x4.CreateFromYawPitchRoll(-cameraHeading, -cameraAttitude, 0));

                var transformMatrix = GetCoordinateSystemInvertedTransformMatrix(coordinateSystem);
                expectedUpVector = Vector3.TransformNormal(upVector, transformMatrix);
            }
        }

        // After this, the dot product below is the cosine of the bank, because expectedUpVector is
        // already unit length. A zero upDirection gives NaN here.
        upDirection = Vector3.Normalize(upDirection);

        var dot = Vector3.Dot(upDirection, expectedUpVector);

        // Values that MathUtils treats as 1, 0 or -1 get exact angles. MathF.Acos returns NaN for
        // inputs that rounding pushes just past ±1. The magnitude stays within 0 to 180 degrees.
        if (MathUtils.IsOne(dot))
            bank = 0;
        else if (MathUtils.IsZero(dot))
            bank = 90;
        else if (MathUtils.IsOne(-dot))
            bank = 180;
        else
            bank = MathF.Acos(dot) * 180 / (float)Math.PI;


        // The sign comes from which way expectedUpVector turns into upDirection around
        // lookDirection. A cross product pointing along the look direction keeps the bank
        // positive. At bank 0 or 180 the cross product is zero and Normalize gives NaN components.
        // The comparison below is then false, so the bank stays unsigned.
        Vector3 bankDirection = Vector3.Cross(expectedUpVector, upDirection);
        bankDirection = Vector3.Normalize(bankDirection);

        if (Vector3.Dot(lookDirection, bankDirection) < 0)
            bank = -bank;
    }

    /// <summary>
    /// Normalizes the angle to 0-360 degree.
    /// </summary>
    /// <param name="angleInDegrees">angle to normalize</param>
    /// <returns>normalized angle</returns>
    public static float NormalizeAngleTo360(float angleInDegrees)
    {
        // % keeps the sign of the dividend, so -30 becomes 330 and 720 becomes 0.
        float value = angleInDegrees % 360;

        if (value < 0)
            value += 360;

        return value;
    }

    /// <summary>
    /// Normalizes the angle to -180 - 180 degree.
    /// </summary>
    /// <param name="angleInDegrees">angle to normalize</param>
    /// <returns>normalized angle</returns>
    public static float NormalizeAngleTo180(float angleInDegrees)
    {
        // The result lies in (-180, 180]: 190 becomes -170 and -180 becomes 180.
        float value = angleInDegrees % 360;

        if (value < 0)
            value += 360;

        if (value > 180)
            value -= 360;

        return value;
    }

    /// <summary>
    /// Returns true when the rotation is clockwise.
    /// </summary>
    /// <param name="startAngle">start angle</param>
    /// <param name="endAngle">end angle</param>
    /// <returns>true when the rotation is clockwise</returns>
    public static bool IsClockwiseRotation(float startAngle, float endAngle)
    {
        // A start equivalent below the end means the shortest path increases the angle, and that
        // counts as clockwise here. For example, 350 to 10 gives -10, so the result is true, while
        // 10 to 350 gives 370, so it is false. Equal angles return false.
        var startAngleEquivalent = GetClosestPathStartAngle(startAngle, endAngle);
        return startAngleEquivalent < endAngle;
    }

    /// <summary>
    /// Calculates the equivalent of the specified start angle that is closest to the specified end angle.
    /// The returned angle can be used to calculate the shortest path between the startAngle and the endAngle.
    /// </summary>
    /// <remarks>
    /// Example:
    /// GetClosestPathStartAngle(0, 90) return 0 because 0 to 90 degrees is already the shortest path between them.
    /// GetClosestPathStartAngle(0, 270) return -90 because -90 to 270 is a shorter path then 0 to 270.
    ///
    /// Note that negative values can be specified for any of the angle.
    /// </remarks>
    /// <param name="startAngle">start angle</param>
    /// <param name="endAngle">end angle</param>
    /// <returns>equivalent of the specified start angle</returns>
    public static float GetClosestPathStartAngle(float startAngle, float endAngle)
    {
        // If the difference between the start and the end angle is smaller than 180 degrees, we need to
        // to nothing - the shortest path between them is directly from start angle to end angle.

        // An example when this is not true would be with the following parameters: startAngle = 65 and endAngle = -45
        // The difference between them is already smaller than 180 degrees ( 65 - (-45) = 110), but in this case,
        // we don't want to rotate from 65 to -45, but from 65 backward to +295 (because this is smaller rotation).

        if (Math.Abs(endAngle - startAngle) <= 180)
            return startAngle;

        // Normalize the start and end angle to 0-360 degrees. This allows us to calculate the possible
        // paths that will be from 0 and 360 degrees
        var startAngle360 = NormalizeAngleTo360(startAngle);
        var endAngle360 = NormalizeAngleTo360(endAngle);

        // For example startAngle360 = 350 and endAngle360 = 10 - we want to rotate 20 degrees
        // We make start angle to 10 - and rotate backwards 20 degrees to 350
        if (endAngle360 < startAngle360)
            endAngle360 += 360;

        // now rotation from 350 to 10 is 370-350 = 20 degrees
        var a = endAngle360 - startAngle360;

        if (a < 0)
            a += 360;


        var startAngle360Closer = startAngle360;

        if (startAngle360Closer < endAngle360)
            startAngle360Closer += 360;

        // 350 - 10 = 340 degrees
        var b = startAngle360Closer - endAngle360;

        if (b < 0)
            b += 360;


        // a is the increasing-angle distance and b is the decreasing one. Their sum is 360 unless
        // both are 0, so the smaller one is at most 180. The returned value differs from
        // startAngle by a multiple of 360 and lies within 180 of endAngle. A tie at 180 goes to
        // the increasing side. For example, start 10 and end 350 give a = 340 and b = 20, and 370
        // is returned.
        if (a <= b)
        {
            // The shortest path between the start and the end angles goes clockwise
            // We need to return a start angle that has the start direction at the end - a
            return endAngle - a;
        }
        else
        {
            // The shortest path between the start and the end angles goes counter-clockwise
            // We need to return a start angle that is at the end + b
            return endAngle + b;
        }
    }


    /// <summary>
    /// Calculates the upDirection by projecting the sceneUpVector so that it is perpendicular to the specified lookDirection.
    /// This method is used when the user set the camera look direction with the mouse dragging and the up direction needs to be updated.
    /// </summary>
    /// <param name="lookDirection">look direction</param>
    /// <param name="sceneUpVector">scene up vector</param>
    /// <returns>updated up direction</returns>
    public static Vector3 CalculateUpDirection(Vector3 lookDirection, Vector3 sceneUpVector)
    {
        // To get the new up direction, we need to calculate the rotation part of the current camera transformation
        var newRightVector = Vector3.Cross(sceneUpVector, lookDirection);

        // Check if the newRightVector is valid (if the new look direction is in the same or opposite direction as the sceneUpVector, the newRightVector would be 0
        if (newRightVector.LengthSquared() < 0.0001f)
        {
            // In this case PerpendicularVector will always contain a valid vector that is perpendicular to up vector
            var (_, perpendicularVector) = MathUtils.GetPerpendicularVectors(sceneUpVector);
            // This branch runs when the right vector is shorter than 0.01. For unit vectors, that
            // means a look direction within about 0.6 degrees of straight up or down.
            newRightVector = perpendicularVector;
        }

        // The cross product leaves the part of sceneUpVector that is perpendicular to
        // lookDirection. A zero lookDirection still yields zero here, and Normalize then gives NaN
        // components.
        return Vector3.Normalize(Vector3.Cross(lookDirection, newRightVector));
    }


    /// <summary>
    /// Calculates the camera look direction and the up direction based on the provided camera heading, attitude and bank angle.
    /// </summary>
    /// <param name="heading">camera heading angle in degrees</param>
    /// <param name="attitude">camera attitude angle in degrees</param>
    /// <param name="bank">camera bank angle in degrees</param>
    /// <param name="lookDirection">out look direction vector</param>
    /// <param name="upDirection">out up direction vector</param>
    public static void CalculateCameraDirections(float heading, float attitude, float bank, out Vector3 lookDirection, out Vector3 upDirection)
    {
        var cameraHeading = heading * (float)Math.PI / 180;
        var cameraAttitude = -attitude * (float)Math.PI / 180;

        var sh = MathF.Sin(cameraHeading);
        var ch = MathF.Cos(cameraHeading);
        var sa = MathF.Sin(cameraAttitude);
        var ca = MathF.Cos(cameraAttitude);

        // Heading 0 and attitude 0 give look (0, 0, -1) and up (0, 1, 0), so the results are
        // always in Y-up right-handed space. Heading 90 gives look (1, 0, 0). Both vectors are
        // unit length and perpendicular.
        lookDirection = new Vector3(ca * sh, -sa, -ch * ca);
        upDirection = new Vector3(sh * sa, ca, -sa * ch);

        if (!MathUtils.IsZero(bank))
        {
            // lookDirection is unit length, as CreateFromAxisAngle expects. The rotation follows
            // the right-hand rule about lookDirection, the same rule CalculateCameraAngles uses to
            // sign the bank.
            var rotationMatrix = Matrix4x4.CreateFromAxisAngle(lookDirection, bank * (float)Math.PI / 180);
            upDirection = Vector3.Transform(upDirection, rotationMatrix);
        }
    }

    /// <summary>
    /// Calculates the size that will be used to render a perspective object with the specified world size with the specified camera parameters and 3D viewport width and height.
    /// </summary>
    /// <param name="worldSize">world size (Width and Height) in world units</param>
    /// <param name="lookDirectionDistance">camera look direction distance</param>
    /// <param name="fieldOfView">camera field of view</param>
    /// <param name="viewSize">3D viewport width and height</param>
    /// <returns>perspective screen size in pixels</returns>
    public static Vector2 GetPerspectiveScreenSize(Vector2 worldSize, float lookDirectionDistance, float fieldOfView, Vector2 viewSize)
    {
        // screen ratio (e.g. 2:1)
        var screenRatio = viewSize.X / viewSize.Y;

        // Calculate the portion of the image that is visible on the screen at the distance of the object
        var viewHeight = MathF.Tan(fieldOfView * MathF.PI / 360f);

        // fieldOfView is in degrees and spans the viewport width, and fieldOfView * PI / 360 is
        // half of it in radians. For example, 90 degrees, distance 10, an 800 x 600 viewport and a
        // 2 x 2 world size give 80 x 80 pixels. screenRatio gives the height the same pixels per
        // unit.
        var width = (viewSize.X * worldSize.X) / (lookDirectionDistance * viewHeight * 2);
        var height = (viewSize.Y * worldSize.Y * screenRatio) / (lookDirectionDistance * viewHeight * 2);

        return new Vector2(width, height);
    }

    /// <summary>
    /// Calculates the size that will be used to render an orthographic object with the specified world size with the specified camera parameters and 3D viewport width and height.
    /// </summary>
    /// <param name="worldSize">world size (Width and Height) in world units</param>
    /// <param name="cameraWidth">camera width in world units</param>
    /// <param name="viewport3DSize">3D viewport width and height</param>
    /// <returns>orthographic screen size in pixels</returns>
    public static Vector2 GetOrthographicScreenSize(Vector2 worldSize, float cameraWidth, Vector2 viewport3DSize)
    {
        var viewport3DAspectRatio = viewport3DSize.X / viewport3DSize.Y;

        // cameraWidth world units fill viewport3DSize.X pixels, and both axes use that scale. For
        // example, width 20, an 800 x 600 viewport and a 2 x 2 world size give 80 x 80 pixels.
        var viewportRatio = 1f / cameraWidth;
        var viewportRatioHeight = viewportRatio * viewport3DAspectRatio;

        var screenWidth = viewport3DSize.X * worldSize.X * viewportRatio;
        var screenHeight = viewport3DSize.Y * worldSize.Y * viewportRatioHeight;

        return new Vector2(screenWidth, screenHeight);
    }

    /// <summary>
    /// Calculates the world size that will be used to a perspective object with the specified desired screen size with the specified camera parameters and 3D viewport width and height.
    /// </summary>
    /// <param name="desiredScreenSize">desired screen size</param>
    /// <param name="lookDirectionDistance">camera look direction distance</param>
    /// <param name="fieldOfView">camera field of view</param>
    /// <param name="viewport3DSize">3D viewport width and height</param>
    /// <returns>perspective world size</returns>
    public static Vector2 GetPerspectiveWorldSize(Vector2 desiredScreenSize, float lookDirectionDistance, float fieldOfView, Vector2 viewport3DSize)
    {
        // screen ratio (e.g. 2:1)
        var screenRatio = viewport3DSize.X / viewport3DSize.Y;

        // Calculate the viewport height
        var viewHeight = MathF.Tan(fieldOfView * MathF.PI / 360f);

        // Calculate the needed width and height so that the desiredScreenSize will be exactly in screen pixels when rendered
        var width = 2 * lookDirectionDistance * desiredScreenSize.X * viewHeight / viewport3DSize.X;
        // This inverts GetPerspectiveScreenSize: 80 pixels at distance 10, 90 degrees and 800 wide
        // give 2 units.
        var height = 2 * lookDirectionDistance * desiredScreenSize.Y * viewHeight / (viewport3DSize.Y * screenRatio);

        return new Vector2(width, height);
    }

    /// <summary>
    /// Calculates the world size that will be used to an orthographic object with the specified desired screen size with the specified camera parameters and 3D viewport width and height.
    /// </summary>
    /// <param name="desiredScreenSize">desired screen size</param>
    /// <param name="cameraWidth">camera width in world units</param>
    /// <param name="viewport3DSize">3D viewport width and height</param>
    /// <returns>orthographic world size</returns>
    public static Vector2 GetOrthographicWorldSize(Vector2 desiredScreenSize, float cameraWidth, Vector2 viewport3DSize)
    {
        var viewport3DAspectRatio = viewport3DSize.X / viewport3DSize.Y;

        // Calculate the needed width and height so that the desiredScreenSize will be exactly in screen pixels when rendered
        var worldWidth = desiredScreenSize.X * cameraWidth / viewport3DSize.X;
        // This inverts GetOrthographicScreenSize: 80 pixels, width 20 and 800 wide give 2 units.
        var worldHeight = desiredScreenSize.Y * cameraWidth / (viewport3DSize.Y * viewport3DAspectRatio);

        return new Vector2(worldWidth, worldHeight);
    }


    /// <summary>
    /// Returns a Vector3 that represents up direction of the camera with the specified coordinate system.
    /// </summary>
    /// <param name="coordinateSystem">camera coordinate system</param>
    /// <returns>up direction vector</returns>
    public static Vector3 GetUpVector(CoordinateSystems coordinateSystem)
    {
        if (coordinateSystem == CoordinateSystems.YUpRightHanded ||
            coordinateSystem == CoordinateSystems.YUpLeftHanded)
            return new Vector3(0f, 1f, 0f);
        else
            return new Vector3(0f, 0f, 1f);
    }

    /// <summary>
    /// Returns a Vector3 that represents into the screen direction of the camera with the specified coordinate system.
    /// </summary>
    /// <param name="coordinateSystem">camera coordinate system</param>
    /// <returns>into the screen direction vector</returns>
    public static Vector3 GetIntoTheScreenVector(CoordinateSystems coordinateSystem)
    {
        // The default covers YUpRightHanded.
        switch (coordinateSystem)
        {
            case CoordinateSystems.ZUpRightHanded:
                return new Vector3(0f, 1f, 0f);

            case CoordinateSystems.ZUpLeftHanded:
                return new Vector3(0f, -1f, 0f);

            case CoordinateSystems.YUpLeftHanded:
                return new Vector3(0f, 0f, 1f);

            default:
                return new Vector3(0f, 0f, -1f);
        }
    }

    /// <summary>
    /// Returns a Vector3 that represents right direction of the camera with the specified coordinate system.
    /// </summary>
    /// <param name="coordinateSystem">camera coordinate system</param>
    /// <returns>right direction vector</returns>
    public static Vector3 GetRightDirectionVector(CoordinateSystems coordinateSystem)
    {
        // +X is right in every system, so the argument does not change the result.
        return new Vector3(1f, 0f, 0f);
    }

    /// <summary>
    /// Returns a Matrix that can be used to transform object coordinates so they match the specified coordinateSystem
    /// </summary>
    /// <param name="coordinateSystem">coordinate system</param>
    /// <returns>transformation matrix</returns>
    public static Matrix4x4 GetCoordinateSystemTransformMatrix(CoordinateSystems coordinateSystem)
    {
        // System.Numerics multiplies row vectors, so each row is where the matching input axis
        // goes. The result maps coordinates given in coordinateSystem into Y-up right-handed
        // space. With ZUpRightHanded, (1, 2, 3) becomes (1, 3, -2). The left-handed matrices are
        // reflections, which also reverse triangle winding.
        switch (coordinateSystem)
        {
            case CoordinateSystems.ZUpRightHanded:
                return new Matrix4x4(
                    1f, 0f, 0f, 0f,
                    0f, 0f, -1f, 0f,
                    0f, 1f, 0f, 0f,
                    0f, 0f, 0f, 1f
                );

            case CoordinateSystems.ZUpLeftHanded:
                return new Matrix4x4(
                    1f, 0f, 0f, 0f,
                    0f, 0f, 1f, 0f,
                    0f, 1f, 0f, 0f,
                    0f, 0f, 0f, 1f
                );

            case CoordinateSystems.YUpLeftHanded:
                return new Matrix4x4(
                    1f, 0f, 0f, 0f,
                    0f, 1f, 0f, 0f,
                    0f, 0f, -1f, 0f,
                    0f, 0f, 0f, 1f
                );

            default:
                return Matrix4x4.Identity;
        }
    }

    /// <summary>
    /// Returns a Matrix that can be used to transform object coordinates so they match the specified coordinateSystem
    /// </summary>
    /// <param name="coordinateSystem">coordinate system</param>
    /// <returns>transformation matrix</returns>
    public static Matrix4x4 GetCoordinateSystemInvertedTransformMatrix(CoordinateSystems coordinateSystem)
    {
        // ZUpRightHanded gets the transpose of the forward matrix, which undoes that rotation. The
        // left-handed matrices are their own inverses. CalculateCameraAngles uses this to carry a
        // Y-up right-handed vector into coordinateSystem.
        switch (coordinateSystem)
        {
            case CoordinateSystems.ZUpRightHanded:
                return new Matrix4x4(
                    1f, 0f, 0f, 0f,
                    0f, 0f, 1f, 0f,
                    0f, -1f, 0f, 0f,
                    0f, 0f, 0f, 1f
                );

            case CoordinateSystems.ZUpLeftHanded:
                return new Matrix4x4(
                    1f, 0f, 0f, 0f,
                    0f, 0f, 1f, 0f,
                    0f, 1f, 0f, 0f,
                    0f, 0f, 0f, 1f
                );

            case CoordinateSystems.YUpLeftHanded:
                return new Matrix4x4(
                    1f, 0f, 0f, 0f,
                    0f, 1f, 0f, 0f,
                    0f, 0f, -1f, 0f,
                    0f, 0f, 0f, 1f
                );

            default:
                return Matrix4x4.Identity;
        }
    }

    /// <summary>
    /// Returns a movement vector in the 3D world space that is calculated from the movements in the camera's right, up and look directions.
    /// </summary>
    /// <param name="dx">movement in the right direction</param>
    /// <param name="dy">movement in the up direction</param>
    /// <param name="dz">movement in the into the screen direction</param>
    /// <param name="camera">ICamera to use</param>
    /// <returns>new movement vector in the 3D world space</returns>
    public static Vector3 StrafeCamera(float dx, float dy, float dz, ICamera? camera)
    {
        // With no camera, the movement is taken as world X, Y and Z.
        if (camera == null)
            return new Vector3(dx, dy, dz);

        var strafeVector = new Vector3(0, 0, 0);

        var lookDirection = camera.GetLookDirection();
        var upDirection = camera.GetUpDirection();

        // Each direction is normalized, so dx, dy and dz are world distances. Skipping a zero
        // component also avoids a NaN right vector when look and up are parallel. With look (0, 0,
        // -1) and up (0, 1, 0), right is (1, 0, 0).
        if (dx != 0)
        {
            var cameraRightDirection = Vector3.Normalize(Vector3.Cross(lookDirection, upDirection));
            strafeVector += cameraRightDirection * dx;
        }

        if (dy != 0)
        {
            var cameraUpDirection = Vector3.Normalize(upDirection);
            strafeVector += cameraUpDirection * dy;
        }

        if (dz != 0)
        {
            var cameraLookDirectionVector = Vector3.Normalize(lookDirection);
            strafeVector += cameraLookDirectionVector * dz;
        }

        return strafeVector;
    }
}
