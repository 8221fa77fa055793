using System.Text.Json.Serialization;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// This interface supports ray hit testing for an object and should be implemented by any object that RayHitTestResult can directly reference (for example SceneNode and Shape3D).
/// </summary>
/// <remarks>
/// The implementation of this interface must implement hit testing in local coordinates. The methods can also be call by the developer.
/// This is faster than the global GetRayHitResult method that must transform the ray for each individual object.
/// </remarks>
public interface IRayHitTestedObject
{
    /// <summary>
    /// Method that performs hit testing on local coordinates of the object.
    /// </summary>
    /// <param name="localRay">local ray</param>
    /// <param name="hitTestContext">Optional HitTestContext. When doing a lot of ray hit testing it is recommended to create one HitTestContext instance and pass that instance to all GetClosestHitResult calls. This prevents allocation of HitTestContext in each GetRayHitResult method.</param>
    /// <returns>RayHitTestResult that contains more details about the hitpoint on the object (the returned RayHitTestResult has IsHit set to <c>true</c> and should not be <c>null</c>)</returns>
    public RayHitTestResult? GetClosestHitResult(ref Ray localRay, HitTestContext? hitTestContext);

    /// <summary>
    /// Method that performs hit testing on local coordinates of the object to get the next hit result (usually just after the specified previousHitResult).
    /// </summary>
    /// <param name="localRay">local ray</param>
    /// <param name="hitTestContext">Optional HitTestContext. When doing a lot of ray hit testing it is recommended to create one HitTestContext instance and pass that instance to all GetClosestHitResult calls. This prevents allocation of HitTestContext in each GetRayHitResult method.</param>
    /// <param name="previousHitResult">Previous hit result (usually from a call to GetClosestHitResult)</param>
    /// <returns>RayHitTestResult that contains more details about the hitpoint on the object (the returned RayHitTestResult has IsHit set to <c>true</c> and should not be <c>null</c>)</returns>
    public RayHitTestResult? GetNextHitResult(ref Ray localRay, HitTestContext? hitTestContext, RayHitTestResult previousHitResult);
}
